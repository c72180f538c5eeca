using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DeploymentTool.Messages;
using DeploymentTool.Utilities;
using DeploymentTool.ViewModel;
using GalaSoft.MvvmLight.Messaging;

namespace DeploymentTool.Layouts.Devices
{
    /// <summary>
    /// The panel of the selected devices. Its fields show the selection through SelectionValueConverter; an edit is
    /// applied here, to every selected device, because no view model does it.
    /// </summary>
    public partial class DeviceProvisioning : UserControl
    {
        public DeviceProvisioning()
        {
            InitializeComponent();
        }

        private DeviceProvisioningViewModel Vm => (DeviceProvisioningViewModel)DataContext;

        /// <summary>
        /// Sets the edited text (the field is the parameter of the text's binding) on every selected device, unless it
        /// still shows the selection's value. Several devices take an IP address as the first of a range: each gets
        /// the next free address from it, and EndIpAddress the last; a range that would pass .254 is refused.
        /// </summary>
        private void Field_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox box = (TextBox)sender;
            string field = (string)BindingOperations.GetBinding(box, TextBox.TextProperty).ConverterParameter;
            List<Device> devices = Vm.SelectedDevices.ToList();
            string shown = new SelectionValueConverter().Convert(devices, typeof(string), field, null) as string;
            if (!devices.Any() || box.Text == (shown ?? ""))
            {
                return;
            }

            if (field == "IpAddress" && devices.Count > 1 && box.Text.IsValidIP())
            {
                string ip = box.Text;
                if (Utils.WillIpStayInRange(Vm.Devices, ip, devices.Count))
                {
                    foreach (Device device in devices)
                    {
                        if (Utils.IsIpAlreadyInUse(Vm.Devices, ip))
                        {
                            ip = Utils.GetNextFreeIp(Vm.Devices, ip);
                        }
                        device.IpAddress = ip;
                    }
                    Vm.EndIpAddress = ip;
                }
            }
            else
            {
                devices.ForEach(d => typeof(Device).GetProperty(field).SetValue(d, box.Text));
            }
            SelectionEdited(field == "IpAddress");
        }

        private void Dhcp_Click(object sender, RoutedEventArgs e)
        {
            bool? dhcp = ((CheckBox)sender).IsChecked;
            foreach (Device device in Vm.SelectedDevices)
            {
                device.DHCP = dhcp;
            }
            SelectionEdited(true);
        }

        private void AddToDvr_Click(object sender, RoutedEventArgs e)
        {
            Messenger.Default.Send(new AddDeviceCheckedMessage(((CheckBox)sender).IsChecked));
        }

        /// <summary>
        /// Brings the duplicate-IP marks up to date after an address edit, then the panel's fields.
        /// </summary>
        private void SelectionEdited(bool addressChanged)
        {
            if (addressChanged)
            {
                Messenger.Default.Send(new UpdateDuplicatedIpMessage());
            }
            Messenger.Default.Send(new SelectedDevicesChangedMessage());
        }
    }
}
