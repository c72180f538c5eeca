/*
 * Drives the preferences window where the browser used to open devices is chosen. At start, the
 * stored string setting is read into both SavedBrowser and SelectedBrowser. Changing the selection
 * writes the matching string back to UserSettings, and OK is enabled only while the selection
 * differs from the saved value. OK persists the settings and makes the selection the new saved
 * value, while Cancel closes without saving.
 */
using DeploymentTool.Enums;
using DeploymentTool.Localization;
using DeploymentTool.Utilities;
using GalaSoft.MvvmLight.CommandWpf;
using Telerik.Windows.Controls;

namespace DeploymentTool.ViewModel
{
    public class PreferencesViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        public RelayCommand<RadWindow> OkCommand { get; private set; }
        public RelayCommand<RadWindow> CancelCommand { get; private set; }

        private UserSettings UserSettings;

        private BrowserPreference _SavedBrowser;
        public string WarningMessage => Utils.GetPreferencesWarningMessage();

        public BrowserPreference SavedBrowser
        {
            get { return _SavedBrowser; }
            set
            {
                if (Set(ref _SavedBrowser, value))
                {
                    OkCommand?.RaiseCanExecuteChanged();
                }
            }
        }

        private BrowserPreference _SelectedBrowser;
        public BrowserPreference SelectedBrowser
        {
            get { return _SelectedBrowser; }
            set
            {
                // Set returns true only on a real change. Any enum value beyond the three listed
                // leaves the stored string as it was.
                if (Set(ref _SelectedBrowser, value))
                {
                    switch (value)
                    {
                        case BrowserPreference.Automatic:
                            UserSettings.BrowserPreference = "Automatic";
                            break;
                        case BrowserPreference.IE:
                            UserSettings.BrowserPreference = "IE";
                            break;
                        case BrowserPreference.Default:
                            UserSettings.BrowserPreference = "Default";
                            break;
                        default:
                            break;
                    }
                    OkCommand?.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Commands are built before Setup so that the CanExecute refresh raised by the property
        /// setters reaches an existing OK command.
        /// </summary>
        public PreferencesViewModel()
        {
            UserSettings = new UserSettings();

            InitCommands();

            Setup();
        }

        private void InitCommands()
        {
            OkCommand = new RelayCommand<RadWindow>((window) =>
            {
                UserSettings.Save();
                // Copying the selection into SavedBrowser after saving makes the OK condition
                // false again, which disables the button.
                SavedBrowser = SelectedBrowser;
                window.Close();
                Cleanup();
            },
            (window) =>
            {
                return SelectedBrowser != SavedBrowser;
            });

            CancelCommand = new RelayCommand<RadWindow>((window) =>
            {
                window.Close();
                Cleanup();
            });
        }

        public void Setup()
        {
            BrowserPreference browser;

            // A null or unrecognized stored string falls to the default branch and becomes
            // Automatic. For example, a stored "IE" sets both properties to IE, so OK starts
            // disabled; picking Default then stores "Default" and enables OK.
            switch (UserSettings.BrowserPreference)
            {
                case "Automatic":
                    browser = BrowserPreference.Automatic;
                    break;
                case "IE":
                    browser = BrowserPreference.IE;
                    break;
                case "Default":
                    browser = BrowserPreference.Default;
                    break;
                default:
                    browser = BrowserPreference.Automatic;
                    break;
            }
            SavedBrowser = browser;
            SelectedBrowser = browser;
        }
    }
}
