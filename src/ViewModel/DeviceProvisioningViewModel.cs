/*
 * Exposes the device-provisioning actions (blink, open configuration, change password, ONVIF,
 * firmware selection, revert) for the devices currently selected in the shared DiscoveryViewModel,
 * and reports name validation errors for them. Selection and device list are read straight from
 * DiscoveryViewModel, so this view model keeps no copy of its own. It follows selection changes by
 * re-subscribing to each selected device's PropertyChanged. It learns about the active connection,
 * duplicate IPs, channel checks and ONVIF cookies through messenger messages. Commands are created
 * with automatic CanExecute re-evaluation turned off, so RaiseSelectedDevicesChanged and
 * Device_PropertyChanged raise StartOnvifCommand's CanExecuteChanged by hand.
 */
using CameraConfigurators.Common;
using DeploymentTool.Connection;
using DeploymentTool.Enums;
using DeploymentTool.Localization;
using DeploymentTool.Messages;
using DeploymentTool.Utilities;
using DeploymentTool.UI;
using Utils = DeploymentTool.Utilities.Utils;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using ZensaLix.DeploymentTool.UI.Theme.Icons;
using System;
using System.Collections;
using Telerik.Windows;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace DeploymentTool.ViewModel
{
    public class DeviceProvisioningViewModel : ViewModelBase, INotifyDataErrorInfo
    {
        /// <summary>
        /// Resolved once in the constructor from the application's "Locator" resource; every
        /// selection and device property below reads through it.
        /// </summary>
        private DiscoveryViewModel DiscoveryVm;
        /// <summary>
        /// Both this and SelectedDevicesForName return the same DiscoveryViewModel collection; the
        /// second name exists so GetErrors can attach name errors to one binding path only.
        /// </summary>
        public ObservableCollection<Device> SelectedDevices
        {
            get { return DiscoveryVm.SelectedDevices; }
            set { } 
        }
        public ObservableCollection<Device> SelectedDevicesForName
        {
            get { return DiscoveryVm.SelectedDevices; }
            set { }
        }
        /// <summary>
        /// True for an empty selection, because All over no elements is true.
        /// </summary>
        public bool IsNotLLAAddress => SelectedDevices.All(d => d.IsNotLLAAddress);
        public bool MacAddressEditable => CommandLineArgumentsHelper.FullControl;
		public ObservableCollection<Device> Devices => DiscoveryVm.Devices;

        private IConnection _currentConnection;
        /// <summary>
        /// DvrMode is derived from the connection, so the setter raises its change as well as its
        /// own.
        /// </summary>
        public IConnection CurrentConnection
        {
            get { return _currentConnection; }
            set
            {
                _currentConnection = value;
                RaisePropertyChanged(nameof(DvrMode));
                RaisePropertyChanged(nameof(CurrentConnection));
            }
        }

        /// <summary>
        /// False while no connection is set; otherwise it follows the connection's ability to add
        /// cameras, which also switches StartOnvif to the proxy URL form.
        /// </summary>
        public bool DvrMode => CurrentConnection != null ? CurrentConnection.Information.CanAddCameras : false;

        private bool _SetPasswordAvailable;
        public bool SetPasswordAvailable
        {
            get { return _SetPasswordAvailable; }
            protected set
            {
                if (_SetPasswordAvailable != value)
                {
                    _SetPasswordAvailable = value;
                    RaisePropertyChanged(nameof(SetPasswordAvailable));
                }
            }
        }

        private string _EndIpAddress;
        public string EndIpAddress
        {
            get
            {
                return _EndIpAddress;
            }
            set
            {
                if (value != _EndIpAddress)
                {
                    _EndIpAddress = value;
                    // Validity is recomputed on every change, including the reset to an empty
                    // string done when the selection changes or is reverted.
                    IsEndIpAddressValid = Utils.IsValidIP(value);
                    RaisePropertyChanged(nameof(EndIpAddress));
                }
            }
        }

        private bool _isEndIpAddressValid = false;
        public bool IsEndIpAddressValid
        {
            get
            {
                return _isEndIpAddressValid;
            }
            set
            {
                if (value != _isEndIpAddressValid)
                {
                    _isEndIpAddressValid = value;
                    RaisePropertyChanged(nameof(IsEndIpAddressValid));
                }
            }
        }

        public bool IsBusy
        {
            // Checks run in order: empty selection is not busy, any running operation is busy,
            // then busy unless every selected device can execute an operation. For example, two
            // idle devices where one returns false from CanExecuteOperation give true.
            get
            {
                if (SelectedDevices == null || !SelectedDevices.Any())
                {
                    Logger.Debug("IsBusy = FALSE (no device selected)");
                    return false;
                }
                else if (SelectedDevices.Any(d => d.IsOperationRunning))
                {
                    Logger.Debug("IsBusy = TRUE (operation running)");
                    return true;
                }
                else if(SelectedDevices.All(d => d.CanExecuteOperation()))
                {
                    Logger.Debug("IsBusy = FALSE");
                    return false;
                }
                else
                {
                    Logger.Debug("IsBusy = TRUE");
                    return true;
                }
            }
        }

        public bool IsBrowserChoiceEnabled
        {
            get
            {
                // With no selection, selectedDevice is null, the comparison is null != "Config",
                // and the choice is enabled.
                var selectedDevice = SelectedDevices.FirstOrDefault();
                return selectedDevice?.DefaultBrowser != "Config";
            }
        }

        public RelayCommand BlinkCommand { get; private set; }

        public RelayCommand<BrowserPreference> ConfigCommand { get; private set; }

        public RelayCommand SetPasswordCommand { get; private set; }

	    public RelayCommand RevertSelectedDevicesCommand { get; private set; }

        public RelayCommand SelectFirmwareCommand { get; private set; }


		public RelayCommand StartOnvifCommand { get; private set; }

        public DeviceProvisioningViewModel()
        {
            // DiscoveryVm must be assigned before SelectedDevices is touched, because that
            // property reads through it.
            var viewModelLocator = (ViewModelLocator)Application.Current.TryFindResource("Locator");
            this.DiscoveryVm = viewModelLocator?.DiscoveryViewModel;
            this.DiscoveryVm.PropertyChanged += DiscoveryVm_PropertyChanged;            
            SelectedDevices.CollectionChanged += SelectedDevices_CollectionChanged;

            ConfigCommand = new RelayCommand<BrowserPreference>(Config, CanConfig, false);
            SetPasswordCommand = new RelayCommand(SetPassword, CanSetPassword, false);
            RevertSelectedDevicesCommand = new RelayCommand(RevertSelectedDevices, CanRevertSelectedDevices, false);

			BlinkCommand = new RelayCommand(Blink, CanBlink, false);

            SelectFirmwareCommand = new RelayCommand(SelectFirmware, CanSelectFirmware, false);
            StartOnvifCommand = new RelayCommand(StartOnvif, CanStartOnvif, false);

            // These registrations keep the view model in step with other parts of the tool:
            // connection switches, selection refreshes, duplicate-IP rechecks, channel toggles and
            // ONVIF session data.
            Messenger.Default.Register<CurrentConnectionChangedMessage>(this, ManageCurrentConnectionChanged);
            Messenger.Default.Register<SelectedDevicesChangedMessage>(this, ManageSelectedDeviceChangedMessage);
            Messenger.Default.Register<UpdateDuplicatedIpMessage>(this, ManageUpdateDuplicatedIpMessage);
            Messenger.Default.Register<AddDeviceCheckedMessage>(this, ManageAddDeviceCheckedMessage);
            Messenger.Default.Register<OnvifDevicesMessage>(this, ManageOnvifDevicesMessage);
        }

        /// <summary>
        /// Keeps only the latest ONVIF message; StartOnvif reads its Cookie under the same lock
        /// before opening the ONVIF window.
        /// </summary>
        OnvifDevicesMessage LastOnvifDevicesMessage = new OnvifDevicesMessage();
        private void ManageOnvifDevicesMessage(OnvifDevicesMessage obj)
        {
            lock(LastOnvifDevicesMessage)
            {
                LastOnvifDevicesMessage = obj;
            }
        }

        private void ManageAddDeviceCheckedMessage(AddDeviceCheckedMessage obj)
        {
            // A null IsChecked does nothing; true adds and false removes the default channel on
            // each selected device, with a channel message and a property refresh sent per device.
            if (!obj.IsChecked.HasValue) return;
            foreach (var device in SelectedDevices)
            {
                // Encoders are skipped; only the other devices get or lose their default channel.
                if (device.IsEncoder()) continue;

                if (obj.IsChecked.Value)
                {
                    device.AddDefaultCameraChannel();
                }
                else
                {
                    device.RemoveDefaultCameraChannel();
                }
                Messenger.Default.Send(new ChannelsAddedChangedMessage(device));
                RaiseSelectedDevicesChanged();
            }
        }

        /// <summary>
        /// Snapshot of the selection at the last change, so the handlers attached then can be
        /// detached even after the live collection has changed.
        /// </summary>
        private List<Device> OldSelectedDevices;
        private void SelectedDevices_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Any change to the selection also clears the end IP address the user typed.
            RaiseSelectedDevicesChanged();
            EndIpAddress = "";
            if (OldSelectedDevices != null)
            {
                foreach (var oldDevice in OldSelectedDevices)
                {
                    oldDevice.PropertyChanged -= Device_PropertyChanged;
                }
            }
            // The snapshot is copied with ToList so later edits to the live collection do not
            // alter the list used for unsubscribing.
            OldSelectedDevices = SelectedDevices.ToList();
            foreach (var device in SelectedDevices)
            {
                device.PropertyChanged += Device_PropertyChanged;
            }
        }

        private void DiscoveryVm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Devices")
            {
                // CanSetPassword is a nullable flag; any non-null value, true or false, counts as
                // the device supporting the password feature.
                SetPasswordAvailable = Devices.Any(d => d.CanSetPassword != null);
            }
        }

		private void Device_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "SupportsOnvif")
			{
                // The CanExecuteChanged raise is posted to the application dispatcher so WPF
                // re-queries StartOnvif on the UI thread.
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    StartOnvifCommand.RaiseCanExecuteChanged();
                }));

            }
            // Forwarded because IsNotLLAAddress here is an aggregate over all selected devices.
            if (e.PropertyName == "IsNotLLAAddress")
			{
				RaisePropertyChanged(nameof(IsNotLLAAddress));
			}
		}
		
		private void ManageCurrentConnectionChanged(CurrentConnectionChangedMessage obj)
        {
            CurrentConnection = obj.CurrentConnection;
        }

        private void ManageSelectedDeviceChangedMessage(SelectedDevicesChangedMessage obj)
        {
            RaiseSelectedDevicesChanged();
        }

        private void ManageUpdateDuplicatedIpMessage(UpdateDuplicatedIpMessage obj)
        {
            MarkAllDuplicatedIp();
        }

        /// <summary>
        /// Requires both a connection object and a live link; CanBlink and CanStartOnvif use it as
        /// their first gate.
        /// </summary>
        bool Connected()
		{
            return CurrentConnection != null && CurrentConnection.IsConnected();
        }

        private bool CanBlink()
        {
            if (!Connected()) return false;

            // Enabled when at least one selected device can blink; Blink itself deals with a mixed
            // selection.
            return SelectedDevices != null && SelectedDevices.Any(d => d.CanSendBlink);
        }

        private void Blink()
        {
            if (CurrentConnection != null && SelectedDevices != null && SelectedDevices.Count > 0)
            {
                // With a mixed selection, the user sees which devices will be skipped and must
                // confirm; closing the dialog (null) counts as a refusal.
                if (SelectedDevices.Any(d => !d.CanSendBlink))
                {
                    var devicesCannotBlink = SelectedDevices.Where(d => !d.CanSendBlink);                    
                    PopupHelper.ShowConfirmDialog(Strings.Warning, string.Format(Strings.Blink_SomeDeviceCannotBlink, devicesCannotBlink.GetDevicesDescription(",")),
                        out bool? result, new IconStatus { State = "Warning" });
                    if (result == null || !result.Value) return;
                }
                // Only capable devices are sent. The continuation may not run on the UI thread, so
                // the failure alert is posted through the dispatcher.
                CurrentConnection.SendBlinkCommand(SelectedDevices.Where(d => d.CanSendBlink).ToList()).ContinueWith(a =>
                {
                    if (!a.Result)
                    {
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                        {
                            PopupHelper.ShowAlertDialog(Strings.Error, Strings.Blink_ErrorMessage, Application.Current.MainWindow);
                        }));
                    }
                });
            }
        }

        private bool CanConfig(BrowserPreference browserPreference)
        {
            // Enabled only for exactly one selected device that reports HasSetup.
            return SelectedDevices.Count() == 1 && SelectedDevices.First().HasSetup;
        }

        private void Config(BrowserPreference browserPreference)
        {
            var settings = new UserSettings();
            var dontShowIEWarning = settings.DontShowIEWarning;
            var msg = Utils.GetIEPopupWarningMessage(SelectedDevices.First(), browserPreference);

            // On Windows 11 or later, when the user has not turned off the warning and there is
            // warning text for this device and browser, the warning dialog is shown in place of
            // sending the open-config message.
            if (Utils.IsWin11OrAboveDesktopAndServer && !dontShowIEWarning && msg != null && msg != string.Empty)
            {
                PopupHelper.ShowWarningIEDialog(SelectedDevices.First(), browserPreference);
            }
            else
            {
                if (SelectedDevices.Count == 1)
                {
                    Messenger.Default.Send(new OpenConfigMessage(SelectedDevices.First(), browserPreference));
                }
            }
        }

        private bool CanSetPassword()
        {
            // The nullable flag is compared with true, so devices with null or false are left out.
            return SelectedDevices.Any(d => d.CanSetPassword == true);
        }

        private void SetPassword()
        {
            SetPassword(SelectedDevices.Where(d => d.CanSetPassword == true));
        }

        /// <summary>
        /// async void so it can be started from the command and from the retry callback; the
        /// credential dialog runs first, and its result decides which devices are contacted.
        /// </summary>
        private async void SetPassword(IEnumerable<Device> devices)
        {
            var devicesCredentials = devices.TryReadSetPasswordCredentials(Application.Current.MainWindow, true);
            var devicesCredentialsOk = new List<Device>();
            var devicesCredentialsUnauthorized = new List<Device>();
            var devicesCredentialsGenericFailure = new List<Device>();

            // Devices are contacted one after another, each awaited, and sorted into success,
            // unauthorized and other-failure lists from the returned error code.
            foreach (var cred in devicesCredentials)
            {
                var returnCode = await CurrentConnection.SendSetPasswordCommand(cred.Device, cred.Username, cred.Password, cred.NewPassword);
                if (returnCode == LastConnectionError.None)
                {
                    cred.Device.IsFirstLogin = false;
                    devicesCredentialsOk.Add(cred.Device);
                }
                else if(returnCode == LastConnectionError.Unauthorized)
                {
                    devicesCredentialsUnauthorized.Add(cred.Device);
                }
                else
                {
                    devicesCredentialsGenericFailure.Add(cred.Device);
                }
            }

            // No dialog appears when no credentials came back. Example: three devices with two
            // successes and one Unauthorized show the not-authorized message, and OK calls this
            // method again for that single device.
            if (devicesCredentials.Any())
            {
                if (devicesCredentialsOk.Count() == devicesCredentials.Count())
                {
                    PopupHelper.ShowWarningDialog(Strings.Warning, Strings.ChangePassword_Succeeded, Application.Current.MainWindow);
                }
                else
                {
                    // Any generic failure takes priority over unauthorized results when choosing
                    // the message text.
                    var errorMsg = devicesCredentialsGenericFailure.Any() ? Strings.ChangePassword_GenericError : Strings.ChangePassword_NotAuthorized;
                    Action onOk = delegate ()
                    {
                        // The retry combines both failure lists, so authorization failures and
                        // other failures are asked for credentials again together.
                        SetPassword(devicesCredentialsUnauthorized.Concat(devicesCredentialsGenericFailure));
                    };
                    PopupHelper.ShowWarningDialog(Strings.Error, errorMsg, Application.Current.MainWindow, onOk);
                }
            }
        }

        private void StartOnvif()
        {
            var devicesConfigurations = new List<DeviceConfiguration>();
            System.Net.CookieContainer cookie;

            // Cookie is read under the lock because ManageOnvifDevicesMessage can replace the
            // message object.
            lock(LastOnvifDevicesMessage)
            {
                cookie = LastOnvifDevicesMessage.Cookie;
            }

            // Only selected devices that support ONVIF and have a valid IP are offered for
            // credentials; if that step returns false, no configuration is built and no window
            // opens.
            if (DeviceExtensions.TryGetDevicesCredentials(SelectedDevices.Where(d => d.SupportsOnvif && d.IsIpAddressValid).ToList(), Application.Current.MainWindow, out List<DeviceCredentials> devicesCredentials))
            {
                foreach (var deviceCredential in devicesCredentials)
                {
                    Device d = deviceCredential.Device;
                    // A port of zero or below falls back to "80".
                    string port = (d.OnvifPort <= 0) ? "80" : d.OnvifPort.ToString();

                    DeviceConfiguration dc = new DeviceConfiguration()
                    {
                        DeviceName = d.Name,
                        Password = deviceCredential.Password,
                        Username = deviceCredential.Username,
                    };
                    if (!DvrMode)
                    {
                        dc.Address = d.ReachableAddress + ":" + port;
                    }
                    else
                    {
                        dc.ProxyURL = "https://" + CurrentConnection.IpAddress + "/proxy?address=http://" + d.ReachableAddress + ":" + port + "/";
                    }
                    dc.ResolveProxyURL = DvrMode;
                    // The command-line timeout only overrides the configuration default when it is
                    // positive.
                    if (CommandLineArgumentsHelper.OnvifTimeout > 0)
                    {
                        dc.ConnectionTimeoutSecs = CommandLineArgumentsHelper.OnvifTimeout;
                    }
                    devicesConfigurations.Add(dc);
                }
            }

            if (devicesConfigurations.Any())
            {
                OnvifWindow win = new OnvifWindow();
                win.SetParameters(devicesConfigurations, cookie);
                win.Load();
            }
        }

        private bool CanStartOnvif()
        {
            if (!Connected()) return false;

            // Uses the same device filter as StartOnvif, so the command is enabled exactly when
            // that filter would find a candidate.
            return SelectedDevices.Any(e => e.SupportsOnvif && e.IsIpAddressValid);
        }

        private bool CanSelectFirmware()
        {        
            // Enabled when at least one selected device can take firmware and is idle; the rest
            // are filtered in SelectFirmware.
            if (SelectedDevices.Any(d => d.CanSendFw && !d.IsOperationRunning))
                return true;
            else
                return false;
        }

        private async void SelectFirmware()
        {
            if (SelectedDevices.Count <= 0) return;
            // Captured here but not used further down.
            var syncContext = TaskScheduler.FromCurrentSynchronizationContext();

            List<Device> devicesToUpgrade;
            // Devices that cannot take firmware or are busy are listed in a confirmation; if the
            // user accepts, only the eligible ones continue.
            if (SelectedDevices.Any(d => !d.CanSendFw || d.IsOperationRunning))
            {
                var devicesCannotBeUpgraded = SelectedDevices.Where(d => !d.CanSendFw || d.IsOperationRunning);
                devicesToUpgrade = SelectedDevices.Where(d => d.CanSendFw && !d.IsOperationRunning).ToList();
                PopupHelper.ShowConfirmDialog(Strings.Warning, string.Format(Strings.FwUpgrade_SomeDeviceCannotBeUpdated, devicesCannotBeUpgraded.GetDevicesDescription(",")),
                    out bool? result, new IconStatus { State = "Warning" });
                if (result == null || !result.Value) return;
            }
            else
            {
                devicesToUpgrade = SelectedDevices.ToList();
            }

            if (devicesToUpgrade.Count <= 0) return;

            ObservableCollection<Device> devicesForUpgrade = new ObservableCollection<Device>();
            // Holds the devices to upgrade, so they show the OpeningFirmware status while the file
            // is analysed.
            devicesToUpgrade.ForEach(d => { devicesForUpgrade.Add(d); });

            // A false return ends the flow with no message; a file that is selected but fails
            // validation gets the invalid-file alert below.
            if(!Utils.TrySelectFirmwareFile(out string fileName, out bool zdbSuccess, out bool isZipFile))
            {
                return;
            }

            if (!zdbSuccess)
            {
                PopupHelper.ShowAlertDialog(Strings.Error, Strings.FirmwareFileNotValid, Application.Current.MainWindow);
                return;
            }

            // Status is set only after a valid file is chosen and reset to None once analysis
            // ends, whatever its result.
            devicesForUpgrade.ToList().ForEach(d => { d.SetStatus(DeviceStatus.OpeningFirmware); });

            var descriptor = new Utils.UpgradeFileDescriptor()
            {
                UpgradeFileName = fileName,
            };

            if (isZipFile)
            {
                // Only zip packages are analysed; a plain file keeps a descriptor holding only its
                // name, so version and compatibility data stay unset and the zip-only checks below
                // are skipped.
                descriptor = await Utils.AnalyzeFirmwarePackage(fileName);
            }
            else
            {
                descriptor.IsZipFileFormat = false;
            }

            devicesForUpgrade.ToList().ForEach(d => { d.SetStatus(DeviceStatus.None); });

            if (descriptor == null)
            {
                PopupHelper.ShowAlertDialog(Strings.Error, Strings.FwUpgradeError_InvalidFile, Application.Current.MainWindow);
                return;
            }

            var version = descriptor.Version;
            var upgradeFileName = descriptor.UpgradeFileName;

            // The size is not used afterwards; this call serves to stop with its error message
            // when the file cannot be read.
            if (!Utils.GetFileSize(upgradeFileName, out long fileSize, out string errorMessage))
            {
                PopupHelper.ShowAlertDialog(Strings.Error, errorMessage, Application.Current.MainWindow);
                return;
            }

            if (descriptor.IsZipFileFormat)
            {
                // Version checks need a version string; devices whose OriginalVersion text equals
                // it are treated as already upgraded.
                if (!string.IsNullOrEmpty(version))
                {
                    // Already upgraded?
                    var devicesAlreadyUpgraded = devicesToUpgrade.Where(d => d.OriginalVersion.ToString() == version);
                    if (devicesAlreadyUpgraded.Any())
                    {
                        // If every candidate is already at that version the flow stops: one device
                        // gets a message naming the version, several get the all-updated message.
                        if(devicesAlreadyUpgraded.Count() == devicesToUpgrade.Count())
                        {
                            if (devicesAlreadyUpgraded.Count() == 1)
                            {
                                PopupHelper.ShowWarningDialog(Strings.Warning, string.Format(Strings.FwUpgrade_DeviceAlreadyUpdated, version), Application.Current.MainWindow);
                                return;
                            }
                            else
                            {
                                PopupHelper.ShowWarningDialog(Strings.Warning, Strings.FwUpgrade_AllDevicesAlreadyUpdated, Application.Current.MainWindow);
                                return;
                            }
                        }

                        // Otherwise the user confirms and the already-upgraded devices are removed
                        // from the list.
                        var newDevicesToUpgrade = devicesToUpgrade.Except(devicesAlreadyUpgraded);
                        PopupHelper.ShowConfirmDialog(Strings.Warning, string.Format(Strings.FwUpgrade_SomeDevicesAlreadyUpdated, version),
                            out bool? result, new IconStatus { State = "Warning" });
                        if (result == null || !result.Value) return;
                        devicesToUpgrade = newDevicesToUpgrade.ToList();
                    }
                }

                // Compatibility is the union of three optional descriptor sections: Ccm rules, an
                // Idcp model/type match, and a family list.
                var filteredDevicesToUpgrade = new List<Device>();

                if (descriptor.Ccm != null)
                {
                    filteredDevicesToUpgrade.AddRange(devicesToUpgrade.Where(d => descriptor.Ccm.IsCompatible(d)));
                }
                if (descriptor.Idcp != null)
                {
                    var idcpCompatibleDevices = devicesToUpgrade.Where(d => d.ModelID == descriptor.Idcp.Model && d.SubModelID == descriptor.Idcp.Type);
                    if (idcpCompatibleDevices.Count() > 0)
                    {
                        filteredDevicesToUpgrade.AddRange(idcpCompatibleDevices);
                    }
                }
                if (descriptor.FamilyList != null)
                {
                    filteredDevicesToUpgrade.AddRange(devicesToUpgrade.Where(d => descriptor.FamilyList.IsCompatible(d)));
                }

                // Distinct removes devices matched by more than one section, so the count
                // comparison below reflects real exclusions. Example: four candidates, Ccm matches
                // two and FamilyList matches one of them plus one more, giving three, so the user
                // is asked about the fourth.
                filteredDevicesToUpgrade = filteredDevicesToUpgrade.Distinct().ToList();

                if (!filteredDevicesToUpgrade.Any())
                {
                    PopupHelper.ShowAlertDialog(Strings.Error, Strings.FwUpgrade_NoSelectedDevicesCompatible, Application.Current.MainWindow);
                    return;
                }

                if (filteredDevicesToUpgrade.Count != devicesToUpgrade.Count)
                {
                    PopupHelper.ShowConfirmDialog(Strings.Warning, string.Format(Strings.FwUpgrade_SomeDevicesNotCompatible, devicesToUpgrade.Except(filteredDevicesToUpgrade).GetDevicesDescription(",")),
                        out bool? result, new IconStatus { State = "Warning" });
                    if (result == null || !result.Value) return;
                }

                devicesToUpgrade = filteredDevicesToUpgrade;
            }

            // The chosen file and version are stored on each device; the actual upgrade is not
            // started here. A missing version is shown as "Unknown".
            foreach(var d in devicesToUpgrade)
            {
                d.FirmwareFilePath = upgradeFileName;
                if (version == null)
                    d.Version = "Unknown";
                else
                    d.Version = version;
            }

            RaisePropertyChanged(nameof(SelectedDevices));
            RaisePropertyChanged(nameof(IsBrowserChoiceEnabled));
            // The discovery view refreshes its own bindings too, since it shows the same device
            // objects.
            DiscoveryVm.RefreshBindings();
        }

        private bool CanRevertSelectedDevices()
        {
            return SelectedDevices.GetDevicesWithPendingChanges().Any();
        }

        private void RevertSelectedDevices()
        {
            // Only devices with pending changes are restored, so the command's enablement and its
            // effect use the same set.
            foreach (var device in SelectedDevices.GetDevicesWithPendingChanges())
            {
                device.RestoreOriginalValues(true);
            }
            // Restored IPs can create or remove clashes, so duplicate flags are recomputed over
            // all devices before the views are refreshed.
            MarkAllDuplicatedIp();
            EndIpAddress = string.Empty;
            RaiseSelectedDevicesChanged();
            // The channel tree is rebuilt because restoring values can change the channels added
            // to the devices.
            Messenger.Default.Send(new RefreshChannelsAddedTreeMessage(SelectedDevices));
        }

        public IEnumerable GetErrors(string propertyName)
        {
            // Errors are only reported for the SelectedDevicesForName binding and only for a
            // single selection; a name that is invalid but neither empty, too long nor illegal
            // yields null.
            if (propertyName == nameof(SelectedDevicesForName))
            {
                if (SelectedDevices.Count != 1 || SelectedDevices.First().IsNameValid())
                {
                    return null;
                }

                // Checks run in order, so an empty name reports only the empty-name error even if
                // it would also fail a later check.
                if (SelectedDevices.First().IsNameEmpty())
                {
                    return new List<string> { Strings.Empty };
                }

                if (SelectedDevices.First().IsNameLong())
                {
                    return new List<string> { string.Format(Strings.Max_n_characters, SelectedDevices.First().MaxNameLength) };
                }

                if (SelectedDevices.First().IsNameIllegal())
                {
                    return new List<string> { Strings.Invalid_characters };
                }
            }

            return null;
        }

        public bool HasErrors => SelectedDevices.Count == 1 && !SelectedDevices.First().IsNameValid;
        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        /// <summary>
        /// Raises every selection-dependent property. StartOnvifCommand has no automatic re-query,
        /// so it is refreshed here by hand.
        /// </summary>
        private void RaiseSelectedDevicesChanged()
        {
            RaisePropertyChanged(nameof(IsNotLLAAddress));            
            RaisePropertyChanged(nameof(SelectedDevicesForName));            
            RaisePropertyChanged(nameof(SelectedDevices));            
            RaisePropertyChanged(nameof(IsBrowserChoiceEnabled));
        
            StartOnvifCommand.RaiseCanExecuteChanged();
        }

        private void MarkAllDuplicatedIp()
        {
            // Every device in the full list is checked, not only the selection, because a change
            // on one device can clear or create a clash on another.
            foreach (var device in Devices)
            {
                // An empty IP is never flagged.
                if (device.IpAddress == "")
                {
                    device.IsIpAddressDuplicated = false;
                    continue;
                }

                // A clash needs the same IP and SigPort on another device, and neither side may
                // have a pending change that turns DHCP on. Example: two devices at the same IP
                // and port, one newly switched to DHCP, are not flagged.
                device.IsIpAddressDuplicated = Devices.Any(e => e != device && e.IpAddress == device.IpAddress && e.SigPort == device.SigPort && !(e.DHCP == true && e.IsDHCPChanged) && !(device.DHCP == true && device.IsDHCPChanged));
            }
        }

        /// <summary>
        /// Called from outside this class; the log call evaluates IsBusy, which writes its own
        /// debug line, before the change notifications go out.
        /// </summary>
        internal void RefreshBindings()
        {
            Logger.Debug(String.Format("refresh... IsBusy? {0}", IsBusy));
            RaisePropertyChanged(nameof(IsBusy));
            RaisePropertyChanged(nameof(SelectedDevices));
            RaisePropertyChanged(nameof(IsBrowserChoiceEnabled));
        }
    }
}
