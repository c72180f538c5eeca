/*
 * Holds the rows for the add-device error dialog, which are each failed device's class, name and
 * error text, along with a localized header and an OK command that closes the window passed as its
 * parameter.
 */
using DeploymentTool.Localization;
using GalaSoft.MvvmLight.CommandWpf;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Telerik.Windows.Controls;

namespace DeploymentTool.ViewModel
{
    public class AddDeviceErrorsViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        public RelayCommand<RadWindow> OkCommand { get; private set; }

        public string HeaderMessage => Strings.AddDevices_ErrorMessageHeader;
        public ObservableCollection<AddDeviceErrorItem> Errors { get; set; }

        public AddDeviceErrorsViewModel(IEnumerable<AddDeviceErrorItem> errors)
        {
            OkCommand = new RelayCommand<RadWindow>(ManageOkClick);
            // The given errors are copied into a new observable collection, so later changes to
            // the source sequence do not reach the displayed list.
            Errors = new ObservableCollection<AddDeviceErrorItem>(errors);
        }

        private void ManageOkClick(RadWindow w) => w?.Close();
    }

    public class AddDeviceErrorItem
    {
        public DeviceClass Type { get; }
        public string Name { get; }
        public string Error { get; }

        public AddDeviceErrorItem(DeviceClass type, string name, string error)
        {
            Type = type;
            Name = name;
            Error = error;
        }
    }
}
