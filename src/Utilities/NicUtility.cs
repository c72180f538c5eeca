/*
 * Keeps an observable device list in step with what one network interface discovers through a
 * connection. A dispatcher timer, together with Start, Stop and Force, triggers Discovery.
 * Discovery runs repeated discovery steps on a background task and hands each batch to the UI
 * thread, which adds, updates or replaces devices. After the loop it runs a removal pass that uses
 * a miss counter, then prompts for first-login passwords. A lock-guarded DiscoveryRunning flag
 * allows only one run at a time, and each run gets a fresh cancellation source that Stop cancels.
 */
using DeploymentTool.Connection;
using DeploymentTool.Localization;
using DeploymentTool.Messages;
using GalaSoft.MvvmLight.Messaging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace DeploymentTool.Utilities
{
    public class NicUtility
    {
        #region Members
        /// <summary>
        /// Replaced at the start of every Discovery run and null before the first one, which is why
        /// Stop checks it with a null-conditional.
        /// </summary>
        private CancellationTokenSource GlobalCancellationTokenSource;
        private CancellationToken GlobalCancellationToken { get => GlobalCancellationTokenSource.Token; }

        private IConnection Connection = null;
        private NetworkInterfaceDescriptor NIC = null;

        /// <summary>
        /// Store the latest scan.
        /// </summary>
        private DateTime? LastScan;

        #region DiscoveryRunning
        private bool _DiscoveryRunning = false;
        /// <summary>
        /// Is the discovery is running.
        /// </summary>
        public bool DiscoveryRunning
        {
            get => _DiscoveryRunning;
            // Raises the event on every assignment, even when the value is unchanged, and on the
            // assigning thread, which is the background task when a run ends.
            protected set { _DiscoveryRunning = value; DiscoveryRunningChanged?.Invoke(this, new EventArgs()); }
        }
        public event EventHandler DiscoveryRunningChanged;
        #endregion

        public ObservableCollection<Device> Devices { get; } = new ObservableCollection<Device>();

        /// <summary>
        /// Timer to continuously refresh devices.
        /// </summary>
        private readonly DispatcherTimer Timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(Math.Min(CommandLineArgumentsHelper.DiscoveryTimer, CommandLineArgumentsHelper.DiscoveryTimerOperationInProgress))
        };

        /// <summary>
        /// Counts, per device, the consecutive runs in which a device without pending changes was
        /// not seen; the entry is dropped once the device reappears or is removed.
        /// </summary>
        private Dictionary<Device, int> missingDevices = new Dictionary<Device, int>();

        private object DiscoveryRunningLock = new object();
        #endregion

        #region Constructors
        public NicUtility(IConnection connection, NetworkInterfaceDescriptor nic)
        {
            Connection = connection;
            NIC = nic;

            // A DispatcherTimer raises Tick on the dispatcher of the thread that created it, so
            // Timer_Tick reads Devices on that thread.
            Timer.Tick += Timer_Tick;
        }
        #endregion


        #region Implementation
        private void Timer_Tick(object sender, EventArgs e)
        {
            // After a fatal connection error the timer stays stopped until Start or Force is
            // called.
            if (Utils.FatalConnectionError)
            {
                Timer.Stop();
                return;
            }

            var now = DateTime.Now;
            // The timer fires at the shorter of the two intervals. With DiscoveryTimer 30 and the
            // in-progress value 5, it ticks every 5 s but scans only every 30 s, unless some
            // device has an operation running, in which case every tick scans.
            if (LastScan == null || LastScan.Value.AddSeconds(CommandLineArgumentsHelper.DiscoveryTimer) <= now || Devices.Any(d => d.IsOperationRunning))
            {
                LastScan = now;
                Discovery();
            }
        }

        /// <summary>
        /// Starts refreshing the lists.
        /// </summary>
        public void Start()
        {
            // Calling Start while the timer runs does nothing.
            if (Timer.IsEnabled) return;

            Discovery();
            Timer.Start();
        }

        /// <summary>
        /// Stops refreshing the lists.
        /// </summary>
        public void Stop(bool force = false)
        {
            if (!force)
            {
                // Without force, Stop is refused while any device has unsaved changes, and the
                // timer keeps running.
                if (Devices.Any(e => e.IsModified)) return;
            }
            Timer.Stop();
            // send a stop signal
            if (GlobalCancellationTokenSource?.IsCancellationRequested == false)
                GlobalCancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Refresh the lists.
        /// </summary>
        public void Force()
        {
            // Reset discovery time
            Timer.Stop();
            // Restarting resets the countdown, so the next tick comes a full interval after this
            // forced scan.
            Timer.Start();

            // Launch discovery
            Discovery();
        }

        /// <summary>
        /// Callers return as soon as the background task is started and cannot await the run or see
        /// its exceptions.
        /// </summary>
        private async void Discovery()
        {
            lock (DiscoveryRunningLock)
            {
                // A call made while a run is active is dropped, not queued.
                if (DiscoveryRunning) return;
                DiscoveryRunning = true;
            }

            // The previous source is disposed before replacement; Stop cancels whichever source is
            // current.
            GlobalCancellationTokenSource?.Dispose();
            GlobalCancellationTokenSource = new CancellationTokenSource();
            await Task.Run(() =>
            {
                var discoveredDevices = new List<Device>();

                try
                {
                    var whileCounter = 0;
                    // The loop ends after 10 steps in a row that fail or change nothing, or as
                    // soon as cancellation is requested.
                    while (whileCounter < 10 && !GlobalCancellationToken.IsCancellationRequested)
                    {
                        // Each step asks the connection for the devices reachable from this
                        // interface's IP address.
                        var retrieveNetworkCameras = Connection.DiscoveryStep(ipToDiscover: NIC.IP, token: GlobalCancellationToken);

                        // Waits without throwing, so a failed or cancelled step is counted below.
                        Task.WhenAny(retrieveNetworkCameras).Wait();

                        // A faulted or cancelled step counts toward the limit, and its Result is
                        // never read.
                        if (retrieveNetworkCameras.Status != TaskStatus.RanToCompletion)
                        {
                            whileCounter++;
                        }
                        else
                        {
                            var newDevices = retrieveNetworkCameras.Result;

                            // Devices from every successful step are collected here; the removal
                            // pass uses them to decide which devices were not seen.
                            discoveredDevices.AddRange(newDevices);

                            var pendingChanges = false;
                            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                            {
                                // As the loops below use it, Item1 holds new devices, Item2 holds
                                // pairs of an existing device and its fresh data, and Item3 holds
                                // pairs of an existing device and the device that replaces it.
                                var updatedLists = Utils.UpdateExistingDevices(Devices, newDevices);
                                pendingChanges = updatedLists.Item1.Any() || updatedLists.Item2.Any() || updatedLists.Item3.Any();

                                // Add new devices
                                foreach (var added in updatedLists.Item1)
                                    Devices.Add(added);

                                // Update existing devices and set their status
                                foreach (var modified in updatedLists.Item2)
                                {
                                    // Both differences are measured before Update copies the fresh
                                    // values over; afterwards the comparison would find nothing.
                                    var configurationChanged = modified.Item1.ConfigurationIsDifferent(modified.Item2);
                                    var firmwareChanged = modified.Item1.FirmwareIsDifferent(modified.Item2);

                                    modified.Item1.Update(modified.Item2);

                                    if (configurationChanged)
                                    {
                                        Logger.Debug("[Discovery] configurationChanged");
                                        // A device with an operation running keeps its current
                                        // status, so the field-change status does not overwrite
                                        // it.
                                        if (!modified.Item1.IsOperationRunning)
                                        {
                                            Logger.Debug("[Discovery] setting status ConfigurationChangedFromField");
                                            modified.Item1.SetStatus(DeviceStatus.ConfigurationChangedFromField);
                                        }
                                        else
                                        {
                                            Logger.Debug("[Discovery] SKIP setting status ConfigurationChangedFromField");
                                        }

                                    }
                                    if (firmwareChanged)
                                    {
                                        Logger.Debug("[Discovery] firmwareChanged");
                                        if (!modified.Item1.IsOperationRunning)
                                        {
                                            Logger.Debug("[Discovery] setting status FirmwareChangedFromField");
                                            modified.Item1.SetStatus(DeviceStatus.FirmwareChangedFromField);
                                        }
                                        else
                                        {
                                            Logger.Debug("[Discovery] SKIPPING setting status FirmwareChangedFromField");
                                        }
                                    }
                                    if (!configurationChanged && !firmwareChanged)
                                    {
                                        // With neither change, the status is cleared even if an
                                        // operation is running.
                                        modified.Item1.SetStatus(DeviceStatus.None);
                                    }
                                }

                                // Replace existing entries that could not be updated with the newly discovered devices
                                foreach (var replaced in updatedLists.Item3)
                                {
                                    // Inserting before removing keeps the replacement at the old
                                    // device's position in the grid.
                                    var indexOfReplacedDevice = Devices.IndexOf(replaced.Item1);
                                    Devices.Insert(indexOfReplacedDevice, replaced.Item2);
                                    Devices.Remove(replaced.Item1);
                                }

                                // Check Duplicate IP
                                if (pendingChanges)
                                {
                                    // Duplicate-IP and selection messages are sent only when this
                                    // step changed the list.
                                    Messenger.Default.Send<UpdateDuplicatedIpMessage>(new UpdateDuplicatedIpMessage());
                                    Messenger.Default.Send<SelectedDevicesChangedMessage>(new SelectedDevicesChangedMessage());

                                    Devices.SetChannelsAdded(Connection.Information.Cameras);
                                }
                            })).Wait();

                            // Valid only because Wait above blocks until the UI thread has run the
                            // delegate and set pendingChanges.
                            if (pendingChanges)
                            {
                                // Each step that changes something grants ten more tries, so
                                // discovery continues while devices keep arriving.
                                whileCounter = 0;
                            }
                            else
                            {
                                whileCounter++;
                            }
                        }
                        // Pauses 300 ms between steps; the wait ends early when Stop cancels the
                        // token.
                        if (!GlobalCancellationToken.IsCancellationRequested)
                            GlobalCancellationToken.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(300));
                    }

                    // Update devices that went missing.
                    // We don't do this at the same time with updates to avoid having a device that disappears and reappear in the grid.
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(async () =>
                    {
                        var n = CommandLineArgumentsHelper.NHysteresis;

                        // Remove devices that went missing
                        foreach (var d in Devices.ToList())
                        {
                            // Devices with pending changes are never counted as missing or
                            // removed.
                            if (!d.IsModified)
                            {
                                if (discoveredDevices.Any(e => d.SameDevice(e)))
                                {
                                    // Device has been seen.
                                    if (missingDevices.ContainsKey(d)) missingDevices.Remove(d);
                                }
                                else
                                {
                                    // Device is missing
                                    if (!missingDevices.ContainsKey(d)) missingDevices.Add(d, 1);
                                    else missingDevices[d]++;

                                    if (missingDevices.ContainsKey(d))
                                    {
                                        // With n = 3, a device is removed on the third consecutive
                                        // run without being seen; being seen once resets its
                                        // count.
                                        if (missingDevices[d] == n)
                                        {
                                            // Device is missing for too long.
                                            missingDevices.Remove(d);
                                            Devices.Remove(d);
                                        }
                                    }
                                }
                            }
                        }

                        // Prompt new devices that need to have there password changed
                        var firstLoginDevice = Devices.Where(ex => ex.IsFirstLogin && !ex.IsFirstLoginNotified).ToList();
                        // Devices are marked before the prompt, so later runs never ask again for
                        // them, whatever the user answers.
                        foreach (var f in firstLoginDevice) f.IsFirstLoginNotified = true;

                        var credentials = firstLoginDevice.TryReadSetPasswordCredentials(Application.Current.MainWindow, false);
                        foreach (var c in credentials)
                        {
                            // Credentials are sent one after another, and only a successful reply
                            // clears IsFirstLogin.
                            var result = await Connection.SendSetPasswordCommand(c.Device, c.Username, c.Password, c.NewPassword);
                            switch (result)
                            {
                                case LastConnectionError.None:
                                    c.Device.IsFirstLogin = false;
                                    break;

                                case LastConnectionError.Unauthorized:
                                    PopupHelper.ShowWarningDialog(Strings.Error, Strings.ChangePassword_NotAuthorized, Application.Current.MainWindow);
                                    break;

                                default:
                                    PopupHelper.ShowWarningDialog(Strings.Error, Strings.ChangePassword_GenericError, Application.Current.MainWindow);
                                    break;

                            }
                        }
                    }));
                }
                catch (Exception exn)
                {
                    Logger.LogException(exn);
                    // A connection failure on a remote connection switches it to the offline
                    // state; other errors are only logged.
                    if ((Connection is RemoteConnection) && (Connection as RemoteConnection).IsConnectionFailure(exn))
                    {
                        (Connection as RemoteConnection).SetOfflineState();
                    }
                }

                // Reached whether the loop finishes or throws, so a failed run does not block
                // later discoveries. The token is not passed to Task.Run, so a Stop before the
                // task starts cannot skip this.
                lock (DiscoveryRunningLock)
                {
                    // Reached after the loop or after a caught exception, so a failed run does not
                    // block later discoveries.
                    DiscoveryRunning = false;
                }
            });
        }

        internal void RemoveDiscoveryRunningChangedHandler()
        {
            // Removing the whole invocation list from itself leaves null, which drops every
            // subscriber.
            DiscoveryRunningChanged -= DiscoveryRunningChanged;
        }

        #endregion
    }
}
