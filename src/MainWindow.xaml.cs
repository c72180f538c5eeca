/*
 * Creates the device connection once the window is loaded: a RemoteConnection to the recorder
 * address given on the command line, or else a LocalConnection. It announces the connection with
 * CurrentConnectionChangedMessage and follows its Status. On Connected it sets the
 * firmware-upgrade task limit and picks a network interface; on the first failure it shows an
 * error. The DiscoveryViewModel shared through ViewModelLocator receives the grid. The window
 * copies grid selection into the view model's SelectedDevices, filters its device list by
 * FilterText, and carries out StringMessage requests. Closing asks for confirmation while edits or
 * upgrades are pending, then disconnects.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DeploymentTool.Connection;
using DeploymentTool.Localization;
using DeploymentTool.Messages;
using DeploymentTool.Operations;
using DeploymentTool.Utilities;
using DeploymentTool.ViewModel;
using GalaSoft.MvvmLight.Messaging;
using ZensaLix.DeploymentTool.UI.Theme.Controls;
using ZensaLix.DeploymentTool.UI.Theme.Icons;

namespace DeploymentTool.UI.Windows
{
    /// <summary>
    /// The main window: it opens the connection (local, or the recorder of the ip= argument), shows its devices in the
    /// grid beside the panel of the selected ones, and carries out the grid requests of DiscoveryViewModel.
    /// </summary>
    public partial class MainWindow : WindowBorderless
    {
        /// <summary>
        /// The static instance from ViewModelLocator, the same one the rest of the program uses.
        /// </summary>
        private DiscoveryViewModel Vm => ViewModelLocator.DiscoveryViewModelStatic;

        public MainWindow()
        {
            InitializeComponent();

            // Lets the view model act on the grid control itself.
            Vm.Grid = DeviceGrid;
            Vm.PropertyChanged += Vm_PropertyChanged;
            Messenger.Default.Register<StringMessage>(this, ManageStringMessage);
            // Connecting waits for Loaded, because an error popup uses this window as its owner.
            Loaded += (s, e) => Connect();
        }

        /// <summary>
        /// Creates the connection, hands it to the view models, and connects it.
        /// </summary>
        private void Connect()
        {
            IConnection connection;
            if (CommandLineArgumentsHelper.IsRemoteConnection)
            {
                connection = new RemoteConnection { IpAddress = CommandLineArgumentsHelper.Ip };
            }
            else
            {
                connection = new LocalConnection();
            }
            // Subscribed before connecting, so no Status change is missed.
            connection.PropertyChanged += Connection_PropertyChanged;
            // Sent before connecting, so receivers already hold the connection when its Status
            // begins to change.
            Messenger.Default.Send(new CurrentConnectionChangedMessage(connection));

            if (connection is RemoteConnection remoteConnection)
            {
                // A recorder is connected through App.ConnectRecorder; the local connection needs
                // no credentials.
                App.ConnectRecorder(remoteConnection);
            }
            else
            {
                connection.Connect(null, null);
            }
        }

        private void Connection_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            IConnection connection = (IConnection)sender;
            // Only Status changes are handled; every other property change is ignored.
            if (e.PropertyName != nameof(IConnection.Status))
            {
                return;
            }

            if (connection.Status == ConnectionStatus.Connected)
            {
                // The upgrade concurrency limit comes from the connected side's information.
                OperationsManager.GetInstance().SetUpgradeMaximumTaskNumber(connection.Information.UpgradeMaximumTaskNumber);
                SelectNetworkInterface(connection);
            }
            else if (connection.Status == ConnectionStatus.Failed && !Utils.FatalConnectionError)
            {
                // The shared flag is set before the popup. Later Failed changes, or failures
                // elsewhere that set it, show nothing more.
                Utils.FatalConnectionError = true;
                PopupHelper.ShowAlertDialog(Strings.Error, GetConnectionErrorText(connection.LastError), this);
            }
        }

        /// <summary>
        /// UnknowError maps to the UnknownError text. Any value not listed falls back to the
        /// generic message.
        /// </summary>
        private static string GetConnectionErrorText(LastConnectionError error)
        {
            switch (error)
            {
                case LastConnectionError.ErrorLoadingCCM: return Strings.ConnectionError_ErrorLoadingCCM;
                case LastConnectionError.IncompatibleVersion: return Strings.ConnectionError_IncompatibleVersion;
                case LastConnectionError.Unauthorized: return Strings.ConnectionError_Unauthorized;
                case LastConnectionError.UnknowError: return Strings.ConnectionError_UnknownError;
                case LastConnectionError.UnreachableDevice: return Strings.ConnectionError_UnreachableDevice;
                case LastConnectionError.UnsupportedDevice: return Strings.ConnectionError_UnsupportedDevice;
                case LastConnectionError.UnsupportedDevice2: return Strings.ConnectionError_UnsupportedDevice2;
                default: return Strings.ConnectionError_GenericError;
            }
        }

        /// <summary>
        /// Once connected, selects the preferred interface, else the first, as long as none is selected.
        /// </summary>
        private static void SelectNetworkInterface(IConnection connection)
        {
            // Example: interfaces A and B where only B is preferred gives B; with none preferred
            // it gives A. An interface already chosen is kept.
            if (connection.IsConnected() && connection.CurrentNetworkInterface == null && connection.Information.Interfaces.Any())
            {
                connection.CurrentNetworkInterface = connection.Information.Interfaces.FirstOrDefault(i => i.IsPreferred) ?? connection.Information.Interfaces.First();
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);

            // bool? because the confirm dialog writes one. Only true lets closing go on; false or
            // null cancels.
            bool? close = true;
            if (Vm.Devices.GetDevicesWithPendingChanges().Any())
            {
                PopupHelper.ShowConfirmDialog(Strings.Warning, Strings.Closing_PendingChanges, out close, new IconStatus { State = "Warning" });
            }
            // The upgrade warning is asked only if the first question was confirmed or never
            // needed.
            if (close == true && OperationsManager.GetInstance().HasPendingUpgrade())
            {
                PopupHelper.ShowConfirmDialog(Strings.Warning, Strings.Closing_PendingFwUpgrade, out close, new IconStatus { State = "Warning" });
            }
            if (close != true)
            {
                e.Cancel = true;
                return;
            }

            // Disconnects only after closing is confirmed.
            Vm.CurrentConnection?.Disconnect();
        }

        private void ManageStringMessage(StringMessage message)
        {
            switch (message.Content)
            {
                // ReloadDevices is called only when a connection exists.
                case MessageConstants.Refresh:
                    Vm.CurrentConnection?.ReloadDevices();
                    break;
                case MessageConstants.SelectAll:
                    DeviceGrid.SelectAll();
                    break;
                case MessageConstants.UnselectAll:
                    DeviceGrid.UnselectAll();
                    break;
                case MessageConstants.ClearFilter:
                    Vm.FilterText = string.Empty;
                    break;
                case MessageConstants.ClearFilters:
                    // Also clears the grid's own column filters, not just the text filter.
                    DeviceGrid.FilterDescriptors.Clear();
                    Vm.FilterText = string.Empty;
                    break;
                case MessageConstants.Reset:
                    // Restores pending edits first, then recomputes duplicate-IP marks from the
                    // restored addresses. Only after that does it refresh the panel, clear its IP
                    // range end, and rebuild the channel tree.
                    Vm.Devices.GetDevicesWithPendingChanges().ForEach(d => d.RestoreOriginalValues());
                    Messenger.Default.Send(new UpdateDuplicatedIpMessage());
                    Messenger.Default.Send(new SelectedDevicesChangedMessage());
                    ((ViewModelLocator)FindResource("Locator")).DeviceProvisioningViewModel.EndIpAddress = string.Empty;
                    Messenger.Default.Send(new RefreshChannelsAddedTreeMessage(Vm.SelectedDevices));
                    break;
            }
        }

        /// <summary>
        /// Filters the grid again when the filter text changes, and gives each new device list the filter.
        /// </summary>
        private void Vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(DiscoveryViewModel.FilterText))
            {
                // Refresh runs IsShown again on every device with the new text.
                DevicesView().Refresh();
                Messenger.Default.Send(new DeviceGridFilteredMessage());
            }
            else if (e.PropertyName == nameof(DiscoveryViewModel.Devices))
            {
                // A new device collection gets a new default view without a filter, so DevicesView
                // attaches IsShown to it.
                DevicesView();
            }
        }

        private ICollectionView DevicesView()
        {
            ICollectionView view = CollectionViewSource.GetDefaultView(Vm.Devices);
            // The filter is attached only once per view, and any filter already set is kept.
            if (view.Filter == null)
            {
                view.Filter = IsShown;
            }
            return view;
        }

        /// <summary>
        /// A device stays in the grid when every word of the filter text is in its name, IP, MAC or serial number.
        /// </summary>
        private bool IsShown(object item)
        {
            Device device = (Device)item;
            string[] fields = { device.Name, device.IpAddress, device.MACAddress, device.SerialNumber };
            return (Vm.FilterText ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .All(word => fields.Any(f => f != null && f.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0));
        }

        private void DeviceGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from selectors nested inside the grid; only the grid's
            // own events are handled.
            if (e.OriginalSource != DeviceGrid)
            {
                return;
            }

            foreach (Device device in e.RemovedItems.OfType<Device>())
            {
                Vm.SelectedDevices.Remove(device);
            }
            // The Contains check keeps SelectedDevices free of duplicates.
            foreach (Device device in e.AddedItems.OfType<Device>().Where(d => !Vm.SelectedDevices.Contains(d)))
            {
                Vm.SelectedDevices.Add(device);
            }
        }

        private void AboutBtn_Click(object sender, RoutedEventArgs e)
        {
            PopupHelper.ShowAboutDialog(this);
        }

        private void PreferencesBtn_Click(object sender, RoutedEventArgs e)
        {
            PopupHelper.ShowPreferencesDialog(this);
        }

        private void ExitBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
