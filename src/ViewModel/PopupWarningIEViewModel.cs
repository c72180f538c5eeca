/*
 * Drives the browser warning popup shown before a device's configuration opens. The "do not show
 * again" checkbox is written to its own UserSettings instance. OK persists that setting,
 * broadcasts an OpenConfigMessage carrying the device and the chosen browser, then closes the
 * window and cleans up.
 */
using DeploymentTool.Enums;
using DeploymentTool.Utilities;
using GalaSoft.MvvmLight.CommandWpf;
using Telerik.Windows.Controls;

namespace DeploymentTool.ViewModel
{
    public class PopupWarningIEViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        public RelayCommand<RadWindow> OkCommand { get; private set; }
        public RelayCommand<RadWindow> CancelCommand { get; private set; }

        private UserSettings UserSettings;

        private bool _IsDisableWarningChecked;

        public bool IsWin11OrAboveDesktopAndServer => Utils.IsWin11OrAboveDesktopAndServer;

        public Device Device { get; set; }
        public BrowserPreference ChosenBrowser { get; set; }

        public bool IsDisableWarningChecked
        {
            get { return _IsDisableWarningChecked; }
            set
            {
                // Set returns true only when the value actually changes, so the setting is touched
                // only then. It is persisted only when OK calls Save.
                if (Set(ref _IsDisableWarningChecked, value))
                {
                    UserSettings.DontShowIEWarning = value;
                }
            }
        }

        public PopupWarningIEViewModel(Device device, BrowserPreference chosenBrowser)
        {
            Device = device;
            ChosenBrowser = chosenBrowser;
            UserSettings = new UserSettings();
            InitCommands();
        }

        private void InitCommands()
        {
            OkCommand = new RelayCommand<RadWindow>((window) =>
            {
                UserSettings.Save();
                GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(new DeploymentTool.Messages.OpenConfigMessage(Device, ChosenBrowser));
                window.Close();
                Cleanup();
            });

            // Cancel closes the window without saving the settings or sending the message.
            CancelCommand = new RelayCommand<RadWindow>((window) =>
            {
                window.Close();
                Cleanup();
            });
        }
    }
}
