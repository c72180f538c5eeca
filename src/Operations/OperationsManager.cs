/*
 * Runs queued device save jobs on the WPF dispatcher through a single shared manager. Callers add
 * a SaveOperation per device, and a DispatcherTimer then ticks every two seconds. Each tick first
 * settles finished jobs, setting the device to Aborted, Error or Completed and removing the job,
 * and then refreshes the view-model bindings. It then starts or re-checks at most one
 * sub-operation per job. Firmware uploads and Add To DVR runs are throttled across all jobs.
 * Network configuration and Add To DVR only fail from their async callbacks; their success is
 * inferred on later ticks from the device's change flags going false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using DeploymentTool.Connection;
using DeploymentTool.Localization;
using DeploymentTool.Properties;
using DeploymentTool.Utilities;
using DeploymentTool.ViewModel;

namespace DeploymentTool.Operations
{
    class OperationsManager
    {
        /// <summary>
        /// Static so that the double-checked lock in GetInstance guards creation across all
        /// threads.
        /// </summary>
        private static object _lockObject = new object();
        /// <summary>
        /// First tick fires at zero interval so new work starts at once; later ticks use this 2000
        /// ms period.
        /// </summary>
        private const int _timerIntervalInMilliSeconds = 2000;
        TimeSpan TimeSpanZero = TimeSpan.Zero;
        TimeSpan TimeSpanDefault = new TimeSpan(0, 0, 0, 0, _timerIntervalInMilliSeconds);

        /// <summary>
        /// Jobs still in progress; entries are removed by RemoveFinishedOperations once the device
        /// reaches a final status.
        /// </summary>
        private readonly List<SaveOperation> _operations;
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Stays 0 until SetUpgradeMaximumTaskNumber is called, and with 0 no firmware upgrade can
        /// pass OperationCanBeExecuted, so those operations remain Queued.
        /// </summary>
        private int _maximumNumberOfConcurrentFwUpgrades;
        public bool IsBusy { get; private set; }

        /// <summary>
        /// Volatile so the unlocked null check in GetInstance sees an instance only after it is
        /// fully constructed.
        /// </summary>
        private static volatile OperationsManager _instance;

        private OperationsManager()
        {
            _operations = new List<SaveOperation>();
            _timer = new DispatcherTimer();
            // A zero interval makes the first tick come as soon as the dispatcher is free;
            // _timer_Tick then switches it to the 2000 ms default.
            _timer.Interval = TimeSpanZero;
            _timer.Tick += _timer_Tick;
        }

        /// <summary>
        /// Stops polling and unhooks the handler; jobs left in _operations are not aborted or
        /// reported.
        /// </summary>
        private void Dispose()
        {
            _timer.Stop();
            _timer.Tick -= _timer_Tick;
        }

        /// <summary>
        /// Double-checked locking: the outer check skips the lock once the instance exists, and the
        /// inner check stops two threads that both saw null from creating two managers.
        /// </summary>
        public static OperationsManager GetInstance()
        {
            if (_instance == null)
            {
                lock (_lockObject)
                {
                    if (_instance == null)
                    {
                        _instance = new OperationsManager();
                    }
                }
            }
            return _instance;
        }

        //this method is for release OperationsManager object
        public static void ReleaseInstance()
        {
            // After this, the next GetInstance call builds a fresh manager with an empty job list
            // and no concurrency limit set.
            if (_instance != null)
            {
                _instance.Dispose();
                _instance = null;
            }
        }

        /// <summary>
        /// Dispatcher tick handler and the only place jobs advance. The order matters: finished
        /// jobs are settled before new operations start, so a stopped or failed job never launches
        /// its next step.
        /// </summary>
        void _timer_Tick(object sender, EventArgs e)
        {
            // A zero interval means this is the first tick after AddOperation started the timer.
            // The timer is restarted with the 2000 ms period for the following ticks.
            if (_timer.Interval == TimeSpanZero)
            {
                Logger.Debug("timer set to default");
                _timer.Stop();
                _timer.Interval = TimeSpanDefault;
                _timer.Start();
            }

            Logger.Debug("processing operations...");

            RemoveFinishedOperations();
            RefreshBusyStatus();

            // With no jobs left the timer stops, and AddOperation starts it again when new work
            // arrives.
            if (_operations.Count == 0)
            {
                Logger.Debug("No more operations. Stopping timer.");
                _timer.Stop();
                RefreshBusyStatus();
                return;
            }
            ExecuteOperations();
        }

        /// <summary>
        /// Looks up the "Locator" resource in the application. If the lookup finds nothing, no
        /// bindings are refreshed.
        /// </summary>
        private static void RefreshBusyStatus()
        {
            Logger.Debug("updating status...");
            ViewModelLocator vm = (ViewModelLocator)Application.Current.TryFindResource("Locator");
            vm?.DeviceProvisioningViewModel.RefreshBindings();
            if (vm != null)
                vm.DiscoveryViewModel.RefreshBindings();
        }

        /// <summary>
        /// Settles each job in priority order: any stopped operation makes the job Aborted,
        /// otherwise any failed operation makes it Error, otherwise it is Completed once every
        /// operation is Completed. Settled jobs are removed, so they never reach ExecuteOperations.
        /// </summary>
        private void RemoveFinishedOperations()
        {
            // Iterates over a copy because jobs are removed from _operations inside the loop, and
            // removing from a List while enumerating it would throw.
            foreach (var saveOperation in _operations.ToList())
            {
                // These LINQ queries are deferred and are re-evaluated each time they are
                // enumerated below.
                var errorOperations = saveOperation.Operations.Where(o => o.IsFinishedWithErrors());
                var stoppedOperations = saveOperation.Operations.Where(o => o.IsStopped());
                var completedOperations = saveOperation.Operations.Where(o => o.IsCompleted());

                // Builds a multi-line message. Example: network config Completed, firmware Stopped
                // while the device is SendingFirmware, Add To DVR Stopped. This gives an aborted
                // line for firmware with the partial "sending firmware" text, a completed line
                // naming network config, and a not-executed line naming Add To DVR.
                if (stoppedOperations.Any())
                {
                    List<string> doneOpDescriptions = new List<string>();
                    // The completed operations are reported as "done" in the abort message.
                    foreach (OperationBase completedOp in completedOperations)
                    {
                        doneOpDescriptions.Add(completedOp.GetDescription());
                    }

                    OperationBase firstStoppedOperation = stoppedOperations.First();
                    // The device status at abort time tells how far the interrupted step had got;
                    // statuses outside the mapped four give an empty string.
                    string inProgressOpDescription = GetPartiallyDoneOperationStatusDescription(firstStoppedOperation.Device.Status);

                    List<String> notRunOpDescriptions = new List<string>();
                    // Every stopped operation other than the first is reported as not executed,
                    // since the job runs one step at a time.
                    IEnumerable<OperationBase> notRunOperations = stoppedOperations.Where(el => el != firstStoppedOperation);
                    if (notRunOperations.Any())
                    {
                        foreach (OperationBase notRunOp in notRunOperations)
                        {
                            notRunOpDescriptions.Add(notRunOp.GetDescription());
                        }
                    }

                    StringBuilder infoMsg = new StringBuilder();
                    infoMsg.AppendLine(String.Format(Strings.StopBehavior_Aborted, firstStoppedOperation.GetDescription(), inProgressOpDescription));
                    if (completedOperations.Any())
                    {
                        infoMsg.AppendLine(String.Format(Strings.StopBehavior_Completed, String.Join(",", doneOpDescriptions)));
                    }
                    if (notRunOperations.Any())
                    {
                        infoMsg.AppendLine(String.Format(Strings.StopBehavior_NotExecuted, String.Join(",", notRunOpDescriptions)));
                    }

                    saveOperation.Device.ErrorMessage = infoMsg.ToString().Trim();
                    saveOperation.Device.SetStatus(DeviceStatus.Aborted);
                    _operations.Remove(saveOperation);
                }
                else if (errorOperations.Any())
                {
                    // Only the first failed operation's description is shown, even if several
                    // failed.
                    OperationBase failedOp = errorOperations.FirstOrDefault();
                    saveOperation.Device.SetStatus(DeviceStatus.Error);
                    saveOperation.Device.ErrorMessage = failedOp.GetErrorDescription();
                    _operations.Remove(saveOperation);
                }
                else
                {
                    // Marks Started operations Completed when the device shows their effect,
                    // before the all-completed test below.
                    CheckBaseOperationsCompleted(saveOperation);

                    // True when no operation differs from Completed, so a job with an empty
                    // Operations list is marked Completed and removed on its first tick.
                    if (!saveOperation.Operations.Any(o => o.Status != OperationBaseStatus.Completed))
                    {
                        saveOperation.Device.SetStatus(DeviceStatus.Completed);
                        _operations.Remove(saveOperation);
                    }
                }
            }
        }

        /// <summary>
        /// Maps the device status at abort time to the localized text describing the interrupted
        /// step.
        /// </summary>
        private string GetPartiallyDoneOperationStatusDescription(DeviceStatus status)
        {
            switch (status)
            {
                case DeviceStatus.SendingNetworkParameters:
                    return Strings.Partial_SendingNetworkParameters;
                case DeviceStatus.SendingFirmware:
                    return Strings.Partial_SendingFirmware;
                case DeviceStatus.FirmwareSent:
                    return Strings.Partial_FirmwareSent;
                case DeviceStatus.AddingToDvr:
                    return Strings.Partial_AddingToDvr;
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// The network and Add To DVR callbacks report only failure, so success is detected here. A
        /// Started operation is completed once the matching device flag is false:
        /// IsNetworkConfigurationChanged for network config, IsVersionChanged for firmware,
        /// IsChannelsAddedChanged for Add To DVR. Queued and NotStarted operations are left
        /// untouched.
        /// </summary>
        private void CheckBaseOperationsCompleted(SaveOperation op)
        {
            if (op.Operations.Any(o => o is SendNetworkConfigurationOperation))
            {
                Logger.Debug($"Checking end of Send network configuration on {op.Device.OriginalName}");
                if (!op.Device.IsNetworkConfigurationChanged)
                {
                    foreach (OperationBase networkConfigurationOperation in op.Operations.Where(o => o is SendNetworkConfigurationOperation))
                    {
                        if (networkConfigurationOperation.Status == OperationBaseStatus.Started)
                        {
                            Logger.Debug($"Set SendNetworkConfiguration completed");
                            networkConfigurationOperation.SetCompleted();
                            op.Device.SetStatus(DeviceStatus.NetworkParametersSent);
                            op.Device.AddCompletedOperation(networkConfigurationOperation.Type);
                        }
                    }
                }
            }

            if (op.Operations.Any(o => o is SendFirmwareUpgradeOperation))
            {
                if (!op.Device.IsVersionChanged)
                {
                    // While the device is still SendingFirmware the upload loop has not finished,
                    // so the upgrade is not yet treated as done even if the version flag is
                    // already clear.
                    if (op.Device.Status != DeviceStatus.SendingFirmware)
                    {
                        foreach (OperationBase firmwareUpgradeOperation in op.Operations.Where(o => o is SendFirmwareUpgradeOperation))
                        {
                            if (firmwareUpgradeOperation.Status == OperationBaseStatus.Started)
                            {
                                Logger.Debug($"Set Send Firmware Upgrade completed");
                                firmwareUpgradeOperation.SetCompleted();
                                op.Device.SetStatus(DeviceStatus.FirmwareInstalled);
                                op.Device.AddCompletedOperation(firmwareUpgradeOperation.Type);
                            }
                        }
                    }
                }
            }

            if (op.Operations.Any(o => o is AddToDvrOperation))
            {
                if (!op.Device.IsChannelsAddedChanged)
                {
                    foreach (OperationBase addToDvrOperation in op.Operations.Where(o => o is AddToDvrOperation))
                    {
                        if (addToDvrOperation.Status == OperationBaseStatus.Started)
                        {
                            Logger.Debug($"Set Add to Dvr completed");
                            addToDvrOperation.SetCompleted();
                            op.Device.SetStatus(DeviceStatus.AddedToDvr);
                            op.Device.AddCompletedOperation(addToDvrOperation.Type);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Advances each job by at most one step. A running operation only gets a timeout check. A
        /// queued one is retried if the limits now allow it. Otherwise the lowest-priority-number
        /// NotStarted operation is picked.
        /// </summary>
        private void ExecuteOperations()
        {
            foreach (SaveOperation op in _operations)
            {
                OperationBase currentOperation = op.GetCurrentOperation();
                // Running operations are left alone apart from the timeout check, so a job never
                // has two sub-operations in flight.
                if (currentOperation != null && currentOperation.IsRunning())
                {
                    currentOperation.CheckTimeout();
                    continue;
                }

                OperationBase operationToRun = null;
                if (currentOperation != null && currentOperation.IsQueued())
                {
                    // A queued operation stays queued until a firmware slot or the Add To DVR slot
                    // frees up.
                    if (!OperationCanBeExecuted(currentOperation))
                    {
                        continue;
                    }
                    operationToRun = currentOperation;
                }

                if (operationToRun == null)
                {
                    // Reached when nothing is running or queued, for example at the start or after
                    // CheckBaseOperationsCompleted finished the previous step. Returns null when
                    // no NotStarted operation is left.
                    operationToRun = op.GetNextOperationToRun();
                }

                if (operationToRun != null)
                {
                    if (!OperationCanBeExecuted(operationToRun))
                    {
                        // Only firmware and Add To DVR can be refused, so only those get a
                        // device-level queued status.
                        operationToRun.Status = OperationBaseStatus.Queued;

                        if (operationToRun.Type == OperationType.AddToDvr)
                        {
                            op.Device.SetStatus(DeviceStatus.AddToDvrQueued);
                        }
                        else
                        {
                            if (operationToRun.Type == OperationType.FirmwareUpgrade)
                            {
                                op.Device.SetStatus(DeviceStatus.FirmwareQueued);
                            }
                        }

                    }
                    else
                    {
                        // Resets to NotStarted because ExecuteOperation only dispatches operations
                        // in that status; a queued operation would otherwise just be logged.
                        operationToRun.Status = OperationBaseStatus.NotStarted;
                        ExecuteOperation(operationToRun, op.Device, op.Token);
                    }
                }
            }
        }

        /// <summary>
        /// Two global limits: running firmware uploads must be below the configured maximum, and
        /// only one Add To DVR may run across all jobs. Network configuration is never throttled.
        /// </summary>
        private bool OperationCanBeExecuted(OperationBase nextOperation)
        {
            if (nextOperation.Type == OperationType.FirmwareUpgrade)
            {
                if (GetNumberOfUploadings() >= _maximumNumberOfConcurrentFwUpgrades)
                {
                    return false;
                }
            }
            if (nextOperation.Type == OperationType.AddToDvr)
            {
                if (GetNumberOfRunningOperationsByType(OperationType.AddToDvr) > 0)
                {
                    return false;
                }
            }
            return true;
        }

        private int GetNumberOfRunningOperationsByType(OperationType type)
        {
            int count = 0;
            foreach (SaveOperation saveOperation in _operations)
            {
                count += saveOperation.GetRunningOperations().Where(op => op.Type == type).Count();
            }
            return count;
        }

        /// <summary>
        /// Counts only running firmware operations whose device is still SendingFirmware. A device
        /// already at FirmwareSent frees its slot while waiting for the install. Example: limit 2,
        /// device A SendingFirmware, device B FirmwareSent gives a count of 1, so a third upload
        /// may start.
        /// </summary>
        private int GetNumberOfUploadings()
        {
            int count = 0;
            foreach (SaveOperation saveOperation in _operations)
            {
                count += saveOperation.GetRunningOperations().Where(op => op.Type == OperationType.FirmwareUpgrade && op.Device.Status == DeviceStatus.SendingFirmware).Count();
            }
            return count;
        }

        /// <summary>
        /// Dispatches by concrete type. The firmware upload's Task is not awaited, so it continues
        /// across later ticks while the other jobs are processed.
        /// </summary>
        private void ExecuteOperation(OperationBase operationBase, Device device, CancellationToken token)
        {
            if (operationBase.Status == OperationBaseStatus.NotStarted)
            {
                if (operationBase is SendNetworkConfigurationOperation)
                {
                    ExecuteSendNetworkConfigurationOperation(device, operationBase as SendNetworkConfigurationOperation);
                    return;
                }
                if (operationBase is SendFirmwareUpgradeOperation)
                {
                    ExecuteSendFirmwareUpgradeOperation(device, operationBase as SendFirmwareUpgradeOperation, token);
                    return;
                }
                if (operationBase is AddToDvrOperation)
                {
                    ExecuteAddToDvrOperation(device, operationBase as AddToDvrOperation);
                    return;
                }
            }
            else
            {
                Logger.Debug($"operation {operationBase.GetType().Name} in status ({operationBase.Status})");
            }
        }

        /// <summary>
        /// Starts the operation and then leaves it Started. A non-empty result string from
        /// AddDevices counts as an error and fails the operation. Success is detected later in
        /// CheckBaseOperationsCompleted.
        /// </summary>
        private void ExecuteAddToDvrOperation(Device device, AddToDvrOperation op)
        {
            Logger.Debug($"Executing Add To DVR of device {device.OriginalName} ({device.ReachableAddress})");

            op.Start();
            device.SetStatus(DeviceStatus.AddingToDvr);
            RefreshBusyStatus();
            // The callback reads error.Result, which rethrows if the AddDevices task itself
            // faulted.
            op.Connection.AddDevices(new List<Device> { device })
                .ContinueWith(error => {
                if (!String.IsNullOrEmpty(error.Result))
                {
                    op.ErrorDesc = error.Result;
                    op.SetFailed();
                }
             });
        }

        /// <summary>
        /// Starts the operation and then leaves it Started. A false result from the connection
        /// fails it, and success is detected later through IsNetworkConfigurationChanged.
        /// </summary>
        private void ExecuteSendNetworkConfigurationOperation(Device device, SendNetworkConfigurationOperation op)
        {
            Logger.Debug($"Executing Send Network Configuration to device {device.OriginalName} ({device.ReachableAddress})");

            op.Start();

            device.SetStatus(DeviceStatus.SendingNetworkParameters);
            
            RefreshBusyStatus();
            op.Connection.SendNetworkConfiguration(device, device.Username, device.Password)
                .ContinueWith(result => {
                    if (!result.Result)
                    {
                        op.SetFailed();
                    }
                });
        }

        /// <summary>
        /// Uploads the firmware file in chunks. The first chunk goes through an upgrade-start call
        /// that returns an UpgradeGuid, and each later chunk is sent under that guid. Cancellation
        /// of the job token is checked before each chunk. Any failed response fails the operation
        /// with an error type mapped from the response.
        /// </summary>
        private async Task ExecuteSendFirmwareUpgradeOperation(Device device, SendFirmwareUpgradeOperation op, CancellationToken token)
        {
            Logger.Debug($"Executing FirmwareUpgrade to device {device.OriginalName} ({device.ReachableAddress})");

            op.Start();

            device.UpgradeProgress = 0;
            device.SetStatus(DeviceStatus.SendingFirmware);

            RefreshBusyStatus();

            // With no file path the method returns with the operation Started and the device in
            // SendingFirmware.
            if (string.IsNullOrEmpty(device.FirmwareFilePath))
            {
                return;
            }

            int chunkNumber = 0;

            string upgradeGuid = null;
            long fileSize;
            int totalNumOfChunks;
            string chunkReadingError;
            // Splits the file into chunks no larger than the connection's UpgradeMaximumChunkSize,
            // and also reports the file size and chunk count. A non-empty chunkReadingError means
            // the file could not be used.
            var chunks = FwUpgradeUtils.GetChunks(device.FirmwareFilePath, op.Connection.Information.UpgradeMaximumChunkSize, out fileSize, out totalNumOfChunks, out chunkReadingError);
            if (!String.IsNullOrEmpty(chunkReadingError))
            {
                op.SetFailed(OperationErrorType.FirmwareFileNotValid);
                PopupHelper.ShowAlertDialog(Strings.Error, chunkReadingError, Application.Current.MainWindow);
                return;
            }

            Logger.Debug($"NUMBER OF CHUNKS : {totalNumOfChunks}");

            foreach (var chunk in chunks)
            {
                // The check runs before each chunk is sent, so an abort takes effect between
                // chunks rather than during one.
                if (token.IsCancellationRequested)
                {
                    Logger.Info("Aborting Upgrade - UpgradeGuid=" + upgradeGuid);
                    // if there is an Upgrade in-progress, then send an "abort request"
                    if (upgradeGuid != null)
                    {
                        // The abort request reuses the chunk call, with the final index
                        // totalNumOfChunks - 1 and the last-chunk flag set to true.
                        var httpParams = OperationsParametersHelper.CreateFirmwareUpgradeChunkOperationDictParams(upgradeGuid, chunk.Length, totalNumOfChunks - 1, true);
                        // Sent with a default token because the job token is already cancelled and
                        // would cancel this request too.
                        await op.Connection.SendFirmwareUpgradeChunk(httpParams, chunk, default(CancellationToken));
                    }

                    // Stopping the operation lets RemoveFinishedOperations report the job as
                    // Aborted on a later tick.
                    op.Stop(OperationErrorType.FirmwareUploadStopped);
                    return;
                }
                else if (chunkNumber == 0)
                {
                    var httpParams = OperationsParametersHelper.CreateFirmwareUpgradeStartOperationDictParams(device, fileSize, chunk.Length);

                    Logger.Info($"Calling Upgrade Start for IP {httpParams["IP"]}");

                    // A failure here ends the upload before any guid exists, so no abort request
                    // is ever needed for it.
                    var response = await op.Connection.SendFirmwareUpgradeStart(httpParams, chunk, token);
                    if (!response.Success)
                    {
                        Logger.Debug($"FIRST CHUNK ERROR ({httpParams["IP"]})");
                        if (response.Error == FirmwareUpgradeConstants.Error_CameraNotAuthorized)
                        {
                            op.SetFailed(OperationErrorType.FirmwareUploadAuthErr);
                        }
                        else
                        {
                            op.SetFailed();
                        }
                        return;
                    }
                    // Every later chunk and any abort request refer to the upgrade by this guid.
                    upgradeGuid = response.UpgradeGuid;
                    Logger.Debug($"FIRST CHUNK OK ({httpParams["IP"]}); UpgradeGuid={upgradeGuid}");
                }
                else
                {
                    // Indexes are zero-based; with 4 chunks, chunk 3 carries the last-chunk flag.
                    bool isLastChunk = (chunkNumber == totalNumOfChunks - 1);
                    var httpParams = OperationsParametersHelper.CreateFirmwareUpgradeChunkOperationDictParams(upgradeGuid, chunk.Length, chunkNumber, isLastChunk);
                    var response = await op.Connection.SendFirmwareUpgradeChunk(httpParams, chunk, token);

                    if (!response.Success)
                    {
                        Logger.Error($"ERROR => CHUNK #{chunkNumber} FAILED ({device.ReachableAddress}); UpgradeGuid={upgradeGuid} - errmsg: {response.Error}");
                        // Set the correct error message if it's a connection error, else generic error.
                        if (response.Error == FirmwareUpgradeConstants.Error_TimeoutError)
                        {
                            op.SetFailed(OperationErrorType.FirmwareUploadTimeout);
                        }
                        else if (response.Error == FirmwareUpgradeConstants.Error_CommunicationError)
                        {
                            op.SetFailed(OperationErrorType.FirmwareUploadCommErr);
                        }
                        else if (response.Error == FirmwareUpgradeConstants.Error_CameraNotAuthorized)
                        {
                            op.SetFailed(OperationErrorType.FirmwareUploadAuthErr);
                        }
                        else if (response.Error == FirmwareUpgradeConstants.Error_InvalidFile)
                        {
                            op.SetFailed(OperationErrorType.FirmwareFileNotValid);
                        }
                        else
                        {
                            op.SetFailed();
                        }
                        return;
                    }

                    Logger.Debug($"CHUNK #{chunkNumber} OK ({device.ReachableAddress}); UpgradeGuid={upgradeGuid}");
                }

                chunkNumber++;
                // Integer percentage of chunks sent. For example, with 3 chunks progress goes 33,
                // 66, 100.
                device.UpgradeProgress = (chunkNumber) * 100 / totalNumOfChunks;
            }

            // FirmwareSent frees the upload slot in GetNumberOfUploadings. The operation stays
            // Started until CheckBaseOperationsCompleted sees IsVersionChanged go false.
            device.SetStatus(DeviceStatus.FirmwareSent);
        }

        /// <summary>
        /// Sets the limit that OperationCanBeExecuted checks for concurrent firmware uploads; a
        /// value of 0 or less blocks every upgrade.
        /// </summary>
        public void SetUpgradeMaximumTaskNumber(int upgradeMaximumTaskNumber)
        {
            _maximumNumberOfConcurrentFwUpgrades = upgradeMaximumTaskNumber;
        }

        /// <summary>
        /// True if any job has a firmware operation that has not completed, failed or stopped, so
        /// NotStarted and Queued operations count too.
        /// </summary>
        public bool HasPendingUpgrade()
        {
            return _operations.Any(saveOperation => saveOperation.Operations.Any(op => op.Type == OperationType.FirmwareUpgrade
                && !op.IsCompleted() && !op.IsFinishedWithErrors() && !op.IsStopped()));
        }

        /// <summary>
        /// When the timer is already running, the new job is only appended and gets picked up on
        /// the next 2000 ms tick. Otherwise the zero interval makes it start at once.
        /// </summary>
        public void AddOperation(SaveOperation operation)
        {
            _operations.Add(operation);
            if (!_timer.IsEnabled)
            {
                _timer.Interval = TimeSpanZero;
                Logger.Debug("Start timer");
                _timer.Start();
            }
        }

        /// <summary>
        /// Matches jobs to devices with Contains. Each matched job is aborted, and the result is
        /// reported as Aborted on the next tick.
        /// </summary>
        public void AbortOperations(IEnumerable<Device> devices)
        {
            foreach (SaveOperation op in _operations.Where(op => devices.Contains(op.Device)))
            {
                op.Abort();
            }
        }
    }
}
