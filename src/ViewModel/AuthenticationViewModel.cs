/*
 * Holds the state of the dialog that asks for device credentials: display flags, the device name,
 * the user name, and whether default credentials or one answer for every device is used. Each
 * property setter raises a change notification for binding. The OK rule lets the dialog close when
 * the passwords match and either no user name is needed or one has been entered. The password
 * requirement text is recomputed whenever ApplyToAll is set, using Devices and CurrentDevice, so
 * those must be assigned before then.
 */
using System.Collections.Generic;
using System.Linq;
using Telerik.Windows.Controls;
using static DeploymentTool.Constants;
using static DeploymentTool.Localization.Strings;
using GalaSoft.MvvmLight;

namespace DeploymentTool.ViewModel
{
    public class AuthenticationViewModel : OkCancelDialogViewModel
    {
        private bool _showApplyToAllButton;
        public bool ShowApplyToAllButton
        {
            get
            {
                return _showApplyToAllButton;
            }
            set
            {
                _showApplyToAllButton = value;
                RaisePropertyChanged("ShowApplyToAllButton");
            }
        }

        private bool _showOnlyUserAndPassword;
        public bool ShowOnlyUserAndPassword
        {
            get
            {
                return _showOnlyUserAndPassword;
            }
            set
            {
                _showOnlyUserAndPassword = value;
                RaisePropertyChanged("ShowOnlyUserAndPassword");
            }
        }

        private string _deviceName;
        public string DeviceName
        {
            get
            {
                return _deviceName;
            }
            set
            {
                _deviceName = value;
                RaisePropertyChanged("DeviceName");
            }
        }

        private bool _useDefaultCredentials = true;
        public bool UseDefaultCredentials
        {
            get
            {
                return _useDefaultCredentials;
            }
            set
            {
                _useDefaultCredentials = value;
                RaisePropertyChanged("UseDefaultCredentials");
            }
        }

        private string _username = string.Empty;
        public string Username
        {
            get
            {
                return _username;
            }
            set
            {
                _username = value;
                RaisePropertyChanged("Username");
            }
        }

        private bool _PasswordMismatch;
        public bool PasswordMismatch
        {
            get
            {
                return _PasswordMismatch;
            }
            set
            {
                _PasswordMismatch = value;
                RaisePropertyChanged("PasswordMismatch");
            }
        }

        private bool _HideUsernameAndPassword;
        public bool HideUsernameAndPassword
        {
            get
            {
                return _HideUsernameAndPassword;
            }
            set
            {
                _HideUsernameAndPassword = value;
                RaisePropertyChanged("HideUsernameAndPassword");
            }
        }

        private bool _ApplyToAll = true;

        /// <summary>
        /// Defaults to true, and each set recomputes the password rules.
        /// </summary>
        public bool ApplyToAll
        {
            get
            {
                return _ApplyToAll;
            }
            set
            {
                _ApplyToAll = value;
                RaisePropertyChanged("ApplyToAll");
                UpdatePasswordRequirements();
            }
        }

        private string _PasswordRequirements = string.Empty;
        public string PasswordRequirements
        {
            get
            {
                return _PasswordRequirements;
            }
            set
            {
                _PasswordRequirements = value;
                RaisePropertyChanged("PasswordRequirements");
            }
        }

        public IEnumerable<Device> Devices { get; set; }
        public Device CurrentDevice { get; set; }

        /// <summary>
        /// For example, with no mismatch, UseDefaultCredentials false, HideUsernameAndPassword
        /// false and Username empty, this returns false. Typing any user name makes it true, while
        /// a mismatch makes it false whatever the other values are.
        /// </summary>
        protected override bool CanOk(RadWindow w)
        {
            return !PasswordMismatch && (UseDefaultCredentials || HideUsernameAndPassword || !string.IsNullOrEmpty(Username));
        }

        /// <summary>
        /// Builds the text from scratch each time, so it falls back to empty when no rule applies.
        /// </summary>
        private void UpdatePasswordRequirements()
        {
            string passwordRequirements = string.Empty;
            // A null or empty device list leaves the text empty, even if CurrentDevice is set.
            if (Devices != null && Devices.Any())
            {
                // The current device decides first: if it uses the Vivotek discovery protocol, the
                // Vivotek text is shown whether or not ApplyToAll is set.
                if (CurrentDevice != null && CurrentDevice.DiscoveryProtocol == DiscoveryProtocol_Vivotek)
                {
                    passwordRequirements = Vivotek_password_requirements;
                }
                else
                {
                    // Otherwise the text covers other devices only when the answer applies to all
                    // of them. In that case one Vivotek device among Devices is enough, and the
                    // loop stops at the first one found.
                    if (ApplyToAll)
                    {
                        foreach (var device in Devices)
                        {
                            if (device.DiscoveryProtocol == DiscoveryProtocol_Vivotek)
                            {
                                passwordRequirements = Vivotek_password_requirements;
                                break;
                            }
                        }
                    }
                }
            }
            PasswordRequirements = passwordRequirements;
        }
    }
}
