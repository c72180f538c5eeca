/*
 * Serves as the data-binding source for the device discovery and add-devices screen, tracking the
 * active connection, its device list, the user's device selection and the tri-state header
 * checkbox. Connection changes, DVR information, grid filtering and channel selection arrive as
 * MVVM Light messages registered in the constructor, and most button commands answer by
 * broadcasting StringMessage constants for other listeners to act on. Each change to
 * SelectedDevices is mirrored into DevicesVM as DeviceViewModel wrappers, and the header checkbox
 * and license counts are recomputed from those wrappers. Save and Abort hand work to the
 * OperationsManager singleton, while OpenConfig fetches a device setup page through
 * ConfigAppLoader and opens it in Internet Explorer or the default browser.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Threading;
using DeploymentTool.Connection;
using DeploymentTool.Enums;
using DeploymentTool.Localization;
using DeploymentTool.Messages;
using DeploymentTool.Operations;
using DeploymentTool.UI;
using DeploymentTool.UI.Windows;
using DeploymentTool.Utilities;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using ZensaLix.DeploymentTool.UI.Theme.Icons;
using Telerik.Windows.Controls;
using DeploymentTool.ViewModel.AddDevices;

/// <summary>
/// This class contains properties that a View can data bind to.
/// <para>
/// See http://www.galasoft.ch/mvvm
/// </para>
/// </summary>
namespace DeploymentTool.ViewModel
{
    public class DiscoveryViewModel : ViewModelBase
    {
        /// <summary>
        /// Mirrors the flag carried by SearchingChangedMessage; nothing in this class sets it
        /// otherwise.
        /// </summary>
        private bool _searching;
        private bool _IsBusy;

        private string _BusyText = "";
        private string _filterText = string.Empty;

        private ObservableCollection<Device> _Devices = new ObservableCollection<Device>();
        public ObservableCollection<Device> SelectedDevices { get; private set; } = new ObservableCollection<Device>();
        private ObservableCollection<DeviceViewModel> _DevicesVM = new ObservableCollection<DeviceViewModel>();

        private IConnection _currentConnection;
        /// <summary>
        /// Tri-state value behind the grid header checkbox: true for all checked, false for none,
        /// null for indeterminate. UpdateHeaderCheckboxBackValue writes this field directly so that
        /// recomputing it does not run SetCheckStateOnEveryDevice.
        /// </summary>
        private bool? _isHeaderCheckboxChecked = false;

        /// <summary>
        /// Assigned from outside; CanClearFilters reads its FilterDescriptors whenever a connection
        /// is active, so it has to be set before that command is evaluated while connected.
        /// </summary>
        public RadGridView Grid { get; set; }
        public bool Searching
        {
            get { return _searching; }
            set
            {
                _searching = value;
                RaisePropertyChanged("Searching");
            }
        }
        private int _numberOfAvailableLicenses;
        private bool _SupportsLLA = true;

        public bool IsBusy
        {
            get { return _IsBusy; }
            set
            {
                _IsBusy = value; RaisePropertyChanged("IsBusy");
            }
        }

        public string BusyText
        {
            get { return _BusyText; }
            set { _BusyText = value; RaisePropertyChanged("BusyText"); }
        }

        public string FilterText
        {
            get { return _filterText; }
            set
            {
                _filterText = value; RaisePropertyChanged("FilterText");
            }
        }

        /// <summary>
        /// Rebuilt on every selection change: no selection gives NoDevicesSelected, exactly one
        /// gives that device's Name, and two or more give Multiple_names.
        /// </summary>
        public string SelectedDeviceName
        {
            get
            {
                if (this.SelectedDevices == null || this.SelectedDevices.Count == 0)
                {
                    return Localization.Strings.NoDevicesSelected;
                }
                else if (this.SelectedDevices.Count == 1)
                {
                    return this.SelectedDevices[0].Name;
                }
                else
                {
                    return Localization.Strings.Multiple_names;
                }
            }
        }

        /// <summary>
        /// Swapping connections moves the PropertyChanged subscription so events from the previous
        /// connection stop reaching this view model. Devices is only replaced when the new value is
        /// non-null, so setting null leaves the old device list bound. The DVR-dependent properties
        /// are raised here because they all read from the connection.
        /// </summary>
        public IConnection CurrentConnection
        {
            get { return _currentConnection; }
            set
            {
                if (_currentConnection != null)
                {
                    _currentConnection.PropertyChanged -= currentConnection_PropertyChanged;
                }
                _currentConnection = value;
                if (_currentConnection != null)
                {
                    _currentConnection.PropertyChanged += currentConnection_PropertyChanged;
                    // Goes through the Devices setter, which rehooks CollectionChanged onto the
                    // connection's list.
                    Devices = _currentConnection.Devices;
                }
                RaisePropertyChanged("CurrentConnection");
                RaisePropertyChanged("DvrMode");
                RaisePropertyChanged("DvrDescription");
                RaisePropertyChanged("DvrAvailableChannelLicensesText");
            }
        }

        /// <summary>
        /// Falls back to 0 while there is no connection or no Information, so the label still
        /// formats, for example as "0 available" rather than failing.
        /// </summary>
        public string DvrAvailableChannelLicensesText
        {

            get
            {
                var numChannels = 0;
                if (CurrentConnection != null && CurrentConnection.Information != null)
                {
                    numChannels = CurrentConnection.Information.TotalAvailableSlots;
                }

                return string.Format(Localization.Strings.Discovery_AvailableChannelLicenses, numChannels);
            }
        }
        /// <summary>
        /// The currently selected NetworkInterface
        /// </summary>
        public NetworkInterfaceDescriptor SelectedNetworkInterface
        {
            get { return CurrentConnection?.CurrentNetworkInterface; }
            set
            {
                CurrentConnection.CurrentNetworkInterface = value;
            }
        }
        /// <summary>
        /// Every property change on the connection raises DvrDescription, since the device name or
        /// address may be part of what changed.
        /// </summary>
        void currentConnection_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.CompareTo("CurrentNetworkInterface") == 0)
            {
                // The connection switches its Devices to the new interface's list before raising this.
                Devices = CurrentConnection.Devices;
                RaisePropertyChanged("SelectedNetworkInterface");
            }
            RaisePropertyChanged("DvrDescription");
        }

        /// <summary>
        /// False when there is no connection; otherwise the connection Information's CanAddCameras
        /// flag. OpenConfig does nothing while this is true.
        /// </summary>
        public bool DvrMode
        {
            get { return CurrentConnection?.Information.CanAddCameras ?? false; }
        }

        public string DvrDescription
        {
            get
            {
                if (CurrentConnection == null)
                {
                    return "";
                }
                string ip = CurrentConnection.IpAddress;
                if (ip.Contains(":"))
                {
                    ip = ip.Split(':').First();
                }

                if (CurrentConnection.Information.DeviceName == "")
                {
                    return ip;
                }
                else
                {
                    return CurrentConnection.Information.DeviceName + " (" + ip + ")";
                }
            }
        }

        /// <summary>
        /// Initializes a new instance of the DiscoveryViewModel class.
        /// </summary>
        public DiscoveryViewModel()
        {
            // Commands are created before the message registrations so the handlers that call
            // RaiseCanExecuteChanged never see them null.
            SaveCommand = new RelayCommand(Save, CanSave);
            ResetCommand = new RelayCommand(Reset, CanReset);
            RefreshCommand = new RelayCommand(Refresh);
            SelectAllCommand = new RelayCommand(SelectAll, CanSelectAll);
            UnselectAllCommand = new RelayCommand(UnselectAll, CanUnselectAll);
            ClearFilterCommand = new RelayCommand(ClearFilter, CanClearFilter);
            ClearFiltersCommand = new RelayCommand(ClearFilters, CanClearFilters);
            // CanAbort always returns true, so this command is always enabled; the parameter is
            // the device whose operation is being aborted.
            AbortOperationCommand = new RelayCommand<Device>((Device obj) => { Abort(obj); }, (Device obj) => { return CanAbort(); });

            // respond to events when the collection changes so your view model can decide whether or not to update the UI elements
            SelectedDevices.CollectionChanged += SelectedDevices_CollectionChanged;

            // Each registration is keyed on this instance; every handler below runs when a
            // matching message is sent through Messenger.Default.
            Messenger.Default.Register<CurrentConnectionChangedMessage>(this, ManageCurrentConnectionChanged);
            Messenger.Default.Register<DvrInformationsLoadedMessage>(this, ManageDvrInformationsLoadedMessage);
            Messenger.Default.Register<DeviceGridFilteredMessage>(this, ManageDeviceGridFilteredMessage);
            Messenger.Default.Register<SearchingChangedMessage>(this, ManageSearchingChangedMessage);
            Messenger.Default.Register<SelectedChannelsChangedMessage>(this, ManageSelectedChannelsChangedMessage);
            Messenger.Default.Register<ChannelsAddedChangedMessage>(this, ManageChannelsAddedChangedMessage);
            Messenger.Default.Register<RefreshChannelsAddedTreeMessage>(this, ManageRefreshChannelsAddedTreeMessage);
            Messenger.Default.Register<OpenConfigMessage>(this, OpenConfig);
        }

        /// <summary>
        /// The grid reports filter changes through this message so that the Clear Filters button
        /// re-evaluates CanClearFilters, which depends on the grid's filter descriptors.
        /// </summary>
        private void ManageDeviceGridFilteredMessage(DeviceGridFilteredMessage obj)
        {
            if (ClearFiltersCommand != null)
                ClearFiltersCommand.RaiseCanExecuteChanged();
        }

        private void ManageSearchingChangedMessage(SearchingChangedMessage obj)
        {
            Searching = obj.Searching;
        }

       private void SaveCommand_CanExecuteChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Marks the reported cameras as added on the current device list, then sends a
        /// RefreshChannelsAddedTreeMessage with the current selection, which this view model also
        /// receives, and ManageRefreshChannelsAddedTreeMessage rebuilds DevicesVM so the tree
        /// reflects the added state. The license count is set last, which also raises
        /// HeaderMessage.
        /// </summary>
        private void ManageDvrInformationsLoadedMessage(DvrInformationsLoadedMessage obj)
        {
            RaisePropertyChanged("DvrAvailableChannelLicensesText");
            Devices.SetChannelsAdded(obj.Informations.Cameras);
            Messenger.Default.Send(new RefreshChannelsAddedTreeMessage(this.SelectedDevices));
            
            this.NumberOfAvailableLicenses= obj.Informations.TotalAvailableSlots;
        }

        /// <summary>
        /// Select All and Unselect All are only enabled under the same rule as every other
        /// connection-dependent command: see Connected.
        /// </summary>
        private bool CanUnselectAll()
        {
            return Connected();
        }

        private bool CanSelectAll()
        {
            return Connected();
        }

        private void ManageCurrentConnectionChanged(CurrentConnectionChangedMessage obj)
        {
            CurrentConnection = obj.CurrentConnection;
        }
        /// <summary>
        /// The underlying list of Devices underneath the grid
        /// </summary>
        public ObservableCollection<Device> Devices
        {
            get { return _Devices; }
            set
            {
                if (_Devices == value)
                {
                    return;
                }

                if (_Devices != null)
                {
                    Devices.CollectionChanged -= Devices_CollectionChanged;
                }

                _Devices = value;

                if (_Devices != null)
                {
                    Devices.CollectionChanged += Devices_CollectionChanged;
                }
                RaisePropertyChanged("Devices");
            }
        }

        private void Devices_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RaisePropertyChanged("Devices");
        }

        #region Handle Selections
        /// <summary>
        /// Keeps DevicesVM in step with SelectedDevices: a Reset clears the wrappers, new items are
        /// wrapped in fresh DeviceViewModels, and removed items drop the first wrapper whose Device
        /// equals them. After that the header checkbox state and every selection-derived property
        /// are refreshed, and AddDevicesModelChanged is broadcast.
        /// </summary>
        private void SelectedDevices_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                DevicesVM.Clear();
            }
            if (e.NewItems != null)
            {
                foreach (Device d in e.NewItems)
                {
                    DevicesVM.Add(new DeviceViewModel(d, true));
                }
            }
            if (e.OldItems != null)
            {
                foreach (Device d in e.OldItems)
                {
                    // Matching uses Device.Equals, so a removed device that has no wrapper yields
                    // null, and Remove(null) leaves the collection unchanged.
                    var tbd = DevicesVM.Where(dvm => { return dvm.Device.Equals(d); }).FirstOrDefault();
                    DevicesVM.Remove(tbd);
                }
            }
            UpdateHeaderCheckboxBackValue();
            RaisePropertyChanged("SelectedDeviceName");

            RaisePropertyChanged("SelectedDevices");
            RaisePropertyChanged("NumberOfSelectedItems");
            RaisePropertyChanged("HeaderMessage");
            RaisePropertyChanged("DevicesVM");

            Messenger.Default.Send<StringMessage>(new StringMessage(MessageConstants.AddDevicesModelChanged));
        }

        #endregion

        #region ICommand Implementations


        /// <summary>
        /// Command that Select all devices
        /// </summary>
        public RelayCommand SelectAllCommand { get; private set; }

        /// <summary>
        /// Command called from SelectAll button
        /// </summary>
        private void SelectAll()
        {
            // Selection itself happens wherever SelectAll is handled; this view model only sees
            // the result through SelectedDevices.
            Messenger.Default.Send<StringMessage>(new StringMessage(MessageConstants.SelectAll));
        }

        /// <summary>
        /// Command that clears the filter text
        /// </summary>
        public RelayCommand ClearFilterCommand { get; private set; }

        /// <summary>
        /// Command called from ClearFilter button
        /// </summary>
        private void ClearFilter()
        {
            Messenger.Default.Send<StringMessage>(new StringMessage(MessageConstants.ClearFilter));
        }

        /// <summary>
        /// Command that Clear all filters on columns
        /// </summary>
        public RelayCommand ClearFiltersCommand { get; private set; }

        /// <summary>
        /// Command called from ClearFilters button
        /// </summary>
        private void ClearFilters()
        {
            // CanExecuteChanged is raised right after the broadcast so the button can turn itself
            // off once the grid's filters are cleared.
            Messenger.Default.Send<StringMessage>(new StringMessage(MessageConstants.ClearFilters));
            if (ClearFiltersCommand != null)
                ClearFiltersCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// When should the Clear filters button enabled
        /// </summary>
        private bool CanClearFilters()
        {
            // Enabled only while connected and when either free-text filter text or at least one
            // grid column filter is present.
            if (!Connected())
                return false;
            return (!string.IsNullOrEmpty(FilterText) || Grid.FilterDescriptors.Count > 0);
        }

        /// <summary>
        /// When should the Clear filter button be enabled
        /// </summary>
        private bool CanClearFilter()
        {
            // Unlike CanClearFilters, this only looks at the free-text filter, not at column
            // filters.
            if (!Connected())
                return false;
            return (!string.IsNullOrEmpty(FilterText));
        }

        /// <summary>
        /// Command that UnSelect all devices
        /// </summary>
        public RelayCommand UnselectAllCommand { get; private set; }

        /// <summary>
        /// Command called from UnSelect button
        /// </summary>
        private void UnselectAll()
        {
            Messenger.Default.Send<StringMessage>(new StringMessage(MessageConstants.UnselectAll));
        }

        /// <summary>
        /// Command called from UnSelect all Except that are currently being modified
        /// </summary>
        private void UnselectAllButUnmodified()
        {
            Messenger.Default.Send<StringMessage>(new StringMessage(MessageConstants.UnselectAllButUnmodified));
        }

        /// <summary>
        /// Command that enables or disables certain functions depending of discovery state.
        /// </summary>
        private bool Connected()
        {
            // Requires a connection, an active connection and a selected network interface; any
            // one missing disables every command that calls it.
            return CurrentConnection != null && CurrentConnection.IsConnected() && CurrentConnection.CurrentNetworkInterface != null;
        }

        /// <summary>
        /// Our Refresh Relay Command
        /// </summary>
        public RelayCommand RefreshCommand { get; private set; }

        /// <summary>
        /// Does the refresh
        /// </summary>
        private void Refresh()
        {
            Messenger.Default.Send<StringMessage>(new StringMessage(MessageConstants.Refresh));
        }


        public RelayCommand<Device> AbortOperationCommand { get; private set; }

        /// <summary>
        /// The clicked device is always aborted. If it is part of the selection, every other
        /// selected device with an operation still running is aborted with it. For example,
        /// clicking A with selection {A, B, C} where only B and C are running aborts A, B and C,
        /// while clicking an unselected D aborts D alone.
        /// </summary>
        private void Abort(Device abortedDevice)
        {
            //we need a list of devices to abort
            List<Device> devices = new List<Device>();

            // if the loop below for some odd reason did not loop at least once - we still need to abort the operation that initiated from the target device
            devices.Add(abortedDevice);

            if (this.SelectedDevices.Contains(abortedDevice))
            {
                //check if there are other devices in the selected list
                foreach (Device device in this.SelectedDevices.Where(d => { return d.IsOperationRunning; }))
                {
                    //add the device that should be aborted
                    //we need this check to be not done multiple times (aka if there is a condition where during this operation above we have another control which changes the state and devices are now not anymore IsOperationRunning, this check
                    //is needed to stop the double savings happening
                    if (!devices.Contains(device))
                    {
                        devices.Add(device);
                    }
                }
            }

            //abort all requests
            OperationsManager.GetInstance().AbortOperations(devices);
        }

        private bool CanAbort()
        {
            return true;
        }

        /// <summary>
        /// Asks WPF's CommandManager to raise RequerySuggested, which makes the WPF RelayCommands
        /// re-run their CanExecute delegates.
        /// </summary>
        internal void RefreshBindings()
        {
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Our save Relay Command
        /// </summary>
        public RelayCommand SaveCommand { get; private set; }

        /// <summary>
        /// Should SavePassword button be enabled
        /// </summary>
        private bool CanSave()
        {
            if (!Connected())
            {
                return false;
            }

            return Devices.GetDevicesWithPendingChanges().Where(d => d.IsSavable == true && d.IsOperationRunning == false).Any();
        }

        /// <summary>
        /// Commits the change of password to our devices and add SaveOperation to OperationManager
        /// </summary>
        private void Save()
        {
            //Determine which devices to save
            List<Device> devicesWithPendingChanges = Devices.GetDevicesWithPendingChanges();
            // Pending devices are split three ways. For example, with pending A (savable), B (not
            // savable) and C (running), devicesToSave is just A. A device that is both unsavable
            // and running is removed twice by Except without harm.
            List<Device> devicesNotSavable = devicesWithPendingChanges.Where(d => d.IsSavable == false).ToList();
            List<Device> devicesOperationRunning = devicesWithPendingChanges.Where(d => d.IsOperationRunning == true).ToList();
            List<Device> devicesToSave = devicesWithPendingChanges.Except(devicesNotSavable).Except(devicesOperationRunning).ToList();

            //If there are devices that are not savable, give a warning to the user
            if (devicesNotSavable.Any())
            {
                IconStatus warningIcon = new IconStatus();
                warningIcon.State = "Warning";
                PopupHelper.ShowConfirmDialog(Strings.Warning, Localization.Strings.Save_DevicesWithErrors, out bool? confirmed, warningIcon);
                if (confirmed != true)
                {
                    return;
                }
            }

            // The credentials dialog is shown for the devices to save; a false result cancels the
            // whole save and queues nothing.
            if (!DeviceExtensions.TryGetDevicesCredentials(devicesToSave, Application.Current.MainWindow, out List<DeviceCredentials> deviceCredentials))
            {
                return;
            }

            //respect the set definition
            foreach (DeviceCredentials deviceCredential in deviceCredentials)
            {
                deviceCredential.Device.ResetOperations();
                deviceCredential.Device.Password = deviceCredential.Password;
                deviceCredential.Device.Username = deviceCredential.Username;
                // The password is written as asterisks of the same length, so the log shows only
                // how long it is.
                Utilities.Logger.Debug($"Adding to operation list device {deviceCredential.Device.Name}; user={deviceCredential.Device.Username}; password={new string('*', deviceCredential.Device.Password.Length)};");
                SaveOperation op = new SaveOperation(deviceCredential.Device, CurrentConnection);
                OperationsManager.GetInstance().AddOperation(op);
            }
        }

        /// <summary>
        /// Command called by Reset Button
        /// </summary>
        public RelayCommand ResetCommand { get; private set; }

        /// <summary>
        /// Clears all changes made to the devices passwords
        /// </summary>
        private void Reset()
        {
            if (Devices.GetDevicesWithPendingChanges().Any())
            {
                IconStatus warningIcon = new IconStatus();
                warningIcon.State = "Warning";
                PopupHelper.ShowConfirmDialog(Strings.Warning, Strings.WarningPendingChanges, out bool? confirmed, warningIcon);
                if (confirmed != true)
                {
                    return;
                }
            }

            Messenger.Default.Send<StringMessage>(new StringMessage(MessageConstants.Reset));
        }

        /// <summary>
        /// When should the reset button become enabled
        /// </summary>
        private bool CanReset()
        {
            if (!Connected())
            {
                return false;
            }
            return true;
        }

        #endregion ICommand Implementations

        #region Open Device Config App

        /// <summary>
        /// Public entry point for the view; it follows the same path as an OpenConfigMessage.
        /// </summary>
        public void OpenDeviceConfigPage(Device device, BrowserPreference launcherBrowserPreference)
        {
            OpenConfig(device, launcherBrowserPreference);
        }

        private void OpenConfig(OpenConfigMessage msg)
        {
            OpenConfig(msg.Device, msg.BrowserPreference);
        }

        private void OpenConfig(Device device, BrowserPreference browserPreference)
        {
            // The setup page is only opened outside DVR mode, for a device that has a setup page,
            // and while a connection exists; any other call does nothing.
            if (DvrMode != true && device != null && device.HasSetup == true && CurrentConnection != null)
            {
                string url = CurrentConnection.CreateSetupPageUri(device);
                // The first attempt uses an empty NetworkCredential; real credentials are only
                // supplied through the authentication retry in StartApp.
                var loader = new ConfigAppLoader { BaseUrl = url, Credential = new NetworkCredential() };
                StartApp(loader, browserPreference, device.DefaultBrowser, device, "");
            }
        }

        /// <summary>
        /// Passes four callbacks to ConfigAppLoader.StartApp: the first shows the Downloading busy
        /// text, the second and third each keep the busy indicator up for five seconds, and the
        /// fourth decides what happens once the loader's DownloadStatusCode is known.
        /// </summary>
        private void StartApp(ConfigAppLoader loader, BrowserPreference launcherBrowserPreference, string cameraDefaultBrowser, Device device, string runArgs = "")
        {
            loader.StartApp(runArgs, () =>
            {
                IsBusy = true;
                BusyText = Strings.Downloading;
            },
            () =>
            {
                StartingApp(5);
            },
            () =>
            {
                StartingApp(5);
            },
            () =>
            {
                // A 401 or 403 answer shows the authentication dialog on the UI thread. If the
                // user confirms, the loader gets the new credentials and StartApp runs again with
                // the same arguments, which can repeat until the server accepts them or the user
                // cancels. The return skips opening a browser for the rejected attempt.
                if (loader.DownloadStatusCode == HttpStatusCode.Unauthorized || loader.DownloadStatusCode == HttpStatusCode.Forbidden)
                {
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
                    {
                        bool dialogResult;
                        string usernameDialog, passwordDialog;

                        PopupHelper.ShowDvrAuthenticationDialog(Application.Current.MainWindow, out dialogResult, out usernameDialog, out passwordDialog);
                        if (dialogResult)
                        {
                            loader.Credential = new NetworkCredential(usernameDialog, passwordDialog);
                            StartApp(loader, launcherBrowserPreference, cameraDefaultBrowser, device, runArgs);
                        }
                    }));
                    return;
                }

                StartingApp(1);

                string url = loader.BaseUrl;

                // The launcher preference chosen by the caller wins unless it is Automatic. In
                // that case the application setting decides, and only when that setting is also
                // Automatic does the device's own DefaultBrowser apply. An unrecognised
                // application setting falls back to Internet Explorer.
                switch (launcherBrowserPreference)
                {
                    case BrowserPreference.Automatic:
                        UserSettings userSettings = new UserSettings();
                        //if the application settings for the default browser are on automatic, only then check camera level setting
                        if (userSettings.BrowserPreference == BrowserPreference.Automatic.ToString())
                        {
                            //this is application settings on automatic
                            if (cameraDefaultBrowser == DefaultBrowserState.OSDefault.ToString() || (string.IsNullOrEmpty(cameraDefaultBrowser) && Utils.IsInternetExplorerAvailable == false))
                            {
                                //camera is on OSDefault or on Automatic with no IE available
                                StartBrowserOSDefault(url);
                            }
                            else
                            {
                                //camera on IE or on Automatic with IE available
                                StartBrowserIE(url, device, launcherBrowserPreference);
                            }
                        }
                        else if (userSettings.BrowserPreference == BrowserPreference.IE.ToString())
                        {
                            StartBrowserIE(url, device, launcherBrowserPreference);
                        }
                        else if (userSettings.BrowserPreference == BrowserPreference.Default.ToString())
                        {
                            StartBrowserOSDefault(url);
                        }
                        else
                        {
                            StartBrowserIE(url, device, launcherBrowserPreference);
                        }
                        break;
                    case BrowserPreference.IE:
                        StartBrowserIE(url, device, launcherBrowserPreference);
                        break;
                    case BrowserPreference.Default:
                        StartBrowserOSDefault(url);
                        break;
                }
            });
        }

        /// <summary>
        /// Starts iexplore.exe with the page address. Any exception from starting the process is
        /// caught and shown as the IE warning dialog instead of being thrown.
        /// </summary>
        private void StartBrowserIE(string url, Device device, BrowserPreference chosenBrowser)
        {
            try
            {
                Process.Start("IExplore.exe", url);
            }
            catch
            {
                // Any failure to start Internet Explorer lands here; the warning is about the
                // device whose page was opened, which may be outside the selection.
                PopupHelper.ShowWarningIEDialog(device, chosenBrowser);
            }
        }

        private void StartBrowserOSDefault(string url)
        {
            // Passing a URL to Process.Start lets the shell open it with the system's default
            // handler for that address.
            Process.Start(url);
        }

        /// <summary>
        /// Shows Launching_Application, then schedules a one-shot DispatcherTimer on the UI thread
        /// that stops itself and clears IsBusy after timerSec seconds. BusyText is left as it is
        /// when the timer fires.
        /// </summary>
        private void StartingApp(int timerSec)
        {
            IsBusy = true;
            BusyText = Strings.Launching_Application;

            // allow some seconds for process to start up
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
            {
                DispatcherTimer timer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(timerSec),
                };

                timer.Tick += (s, e) =>
                {
                    timer.Stop();
                    IsBusy = false;
                };

                timer.Start();
            }));
        }

        #endregion Open Device Config App

        /// <summary>
        /// When set, header checkbox changes apply only to these items instead of to every wrapper
        /// in DevicesVM.
        /// </summary>
        public ObservableCollection<DeviceViewModel> FilteredItems { get; set; }
        public ObservableCollection<DeviceViewModel> DevicesVM { get => _DevicesVM; private set { _DevicesVM = value; } }

        /// <summary>
        /// Setting this from the view pushes the new state down to the devices through
        /// SetCheckStateOnEveryDevice; internal recalculation avoids the setter for that reason.
        /// </summary>
        public bool? IsHeaderCheckboxChecked
        {
            get { return _isHeaderCheckboxChecked; }
            set
            {
                _isHeaderCheckboxChecked = value;
                RaisePropertyChanged("IsHeaderCheckboxChecked");
                SetCheckStateOnEveryDevice();
            }
        }
        /// <summary>
        /// Decides whether to check or uncheck and applies that to every device wrapper that can be
        /// added and is not already added. The result is check when the header is true, or when at
        /// least one channel is selected and the number of selected channels equals the number of
        /// added channels. For example, with 3 selected and 3 added channels, even a false header
        /// leads to checking. When checking, only devices whose IsNotLLAAddress is true are
        /// changed; unchecking applies to all of them.
        /// </summary>
        private void SetCheckStateOnEveryDevice()
        {
            bool forceCheck = false;
            ObservableCollection<DeviceViewModel> devicesToCheck;
            if (FilteredItems != null)
                devicesToCheck = FilteredItems;
            else
                devicesToCheck = DevicesVM;
            if (IsHeaderCheckboxChecked.HasValue)
            {
                if (IsHeaderCheckboxChecked.Value)
                {
                    forceCheck = true;
                }
            }
            //find out if all checked
            var allChecked = devicesToCheck.SelectMany(device => device.Channels.ToList()).Sum(c => (c.IsSelected.HasValue && c.IsSelected.Value) ? 1 : 0); 
            var allNSelectable = devicesToCheck.SelectMany(device => device.Channels.ToList()).Sum(c => (c.IsAdded == true) ? 1 : 0); 
            if (allChecked > 0)
                if (allChecked == allNSelectable)
                    forceCheck = true;
            //now set check marks
            devicesToCheck.
                Where(c => c.CanAdd && (c.IsAdded == false || c.IsAdded == null)).
                ToList().
                ForEach(d => { if ((forceCheck == true && d.Device.IsNotLLAAddress == true) || forceCheck == false) d.SetCheckStateOnDeviceAndChannels(forceCheck); });
        }
        /// <summary>
        /// Discards every wrapper and rebuilds DevicesVM from the message's device list, then
        /// recomputes the header state. If the application's "Locator" resource holds a
        /// DeviceProvisioningViewModel, its bindings are refreshed as well.
        /// </summary>
        private void ManageRefreshChannelsAddedTreeMessage(RefreshChannelsAddedTreeMessage obj)
        {
            DevicesVM.Clear();
            var devices = obj.Devices;
            if (devices != null)
                foreach (var d in devices)
                {
                    DevicesVM.Add(new DeviceViewModel(d, true));
                }
            UpdateHeaderCheckboxBackValue();
            
            var devProv = ((ViewModelLocator)System.Windows.Application.Current.TryFindResource("Locator"))?.DeviceProvisioningViewModel;
            
            if (devProv != null)
                devProv.RefreshBindings();
        }

        /// <summary>
        /// The Channel licenses available label
        /// </summary>
        public int NumberOfAvailableLicenses
        {
            get { return _numberOfAvailableLicenses; }
            set
            {
                _numberOfAvailableLicenses = value;
                this.RaisePropertyChanged("NumberOfAvailableLicenses");
                this.RaisePropertyChanged("HeaderMessage");
            }
        }

        /// <summary>
        /// Adds up NumberOfJustSelectedLicenses across every wrapper in DevicesVM; it is only
        /// re-read when a selection or channel message raises it.
        /// </summary>
        public int NumberOfSelectedItems
        {
            get
            {
                return DevicesVM.Sum(d => d.NumberOfJustSelectedLicenses);
            }
        }
        /// <summary>
        /// Formats the available and selected license counts into one header string, so it has to
        /// be raised whenever either count changes.
        /// </summary>
        public string HeaderMessage
        {
            get { return String.Format(Strings.AddDevices_SelectDevices, NumberOfAvailableLicenses, NumberOfSelectedItems); }
        }

        /// <summary>
        /// Uses MVVM Light's Set with broadcast off, so PropertyChanged is raised only when the
        /// value actually changes and no message is sent.
        /// </summary>
        public bool SupportsLLA { get => _SupportsLLA; set => Set(ref _SupportsLLA, value, false); }
        /// <summary>
        /// Counts every channel plus every device wrapper that is not an Encoder, and checked items
        /// among the same set. For example, two non-encoder devices with three channels each give a
        /// total of 8: 0 checked sets false, 8 checked sets true, and anything in between sets null
        /// (indeterminate).
        /// </summary>
        private void UpdateHeaderCheckboxBackValue()
        {
            var allDVMChanelsVM = DevicesVM.SelectMany(device => device.Channels.ToList()).ToList();
            var allCount = allDVMChanelsVM.Count();
            var allChecked = allDVMChanelsVM.Sum(c => (c.IsSelected.HasValue && c.IsSelected.Value) ? 1 : 0);

            var allDVMCount = DevicesVM.Sum(c => (c.DeviceClass == DeviceClass.Encoder) ? 0 : 1);
            var allDVMChecked = DevicesVM.Sum(c => (c.DeviceClass == DeviceClass.Encoder || c.IsSelected != true) ? 0 : 1);
            allCount += allDVMCount;
            allChecked += allDVMChecked;
            if (allChecked == 0)
            {
                _isHeaderCheckboxChecked = false;//unchecked
            }
            else if (allChecked == allCount)
            {
                _isHeaderCheckboxChecked = true;//checked
            }
            else
            {
                _isHeaderCheckboxChecked = null;//indeterminate
            }
            this.RaisePropertyChanged("IsHeaderCheckboxChecked");
        }


        /// <summary>
        /// Channel selection changes inside the tree reach this class only through this message,
        /// which refreshes the header checkbox and both license counts.
        /// </summary>
        private void ManageSelectedChannelsChangedMessage(SelectedChannelsChangedMessage obj)
        {
            UpdateHeaderCheckboxBackValue();
            RaisePropertyChanged("NumberOfSelectedItems");
            RaisePropertyChanged("HeaderMessage");
        }

        /// <summary>
        /// Makes the device wrapper's selection follow the device's Added flag; devices without a
        /// wrapper in DevicesVM are ignored.
        /// </summary>
        private void ManageChannelsAddedChangedMessage(ChannelsAddedChangedMessage obj)
        {
            var dvm = this.GetDeviceViewModelFromDevice(obj.Device);
            if (dvm == null) return;
            dvm.IsSelected = obj.Device.Added;
        }
        /// <summary>
        /// Returns the first wrapper whose Device equals d, or null when the device is not in
        /// DevicesVM.
        /// </summary>
        private DeviceViewModel GetDeviceViewModelFromDevice(Device d)
        {
            var devViewModel = this.DevicesVM.Where(dvm => { return dvm.Device.Equals(d); }).FirstOrDefault();
            return devViewModel;
        }

    }
}
