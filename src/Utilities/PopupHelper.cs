/*
 * Builds and shows the application's dialogs through Telerik RadWindow: device and DVR sign-in,
 * password setting, about, preferences, alerts, warnings, confirmations, add-device errors and a
 * browser warning. The credential methods take the AuthenticationViewModel from the dialog's
 * DataContext and configure it. They then show the window and copy the user's entries back through
 * out parameters, with passwords read from the dialog rather than the view model. Plain messages
 * go through RadWindow.Alert or Confirm with DialogParameters. Custom content is placed in a
 * window from CreateRadWindow, centred on its owner. No state is kept between calls.
 */
using DeploymentTool.Layouts;
using DeploymentTool.Layouts.Devices;
using DeploymentTool.Localization;
using DeploymentTool.ViewModel;
using ZensaLix.DeploymentTool.UI.Theme.Icons;
using Telerik.Windows.Controls;
using DeploymentTool.Enums;
using System;
using System.Collections.Generic;

namespace DeploymentTool.Utilities
{
    public class PopupHelper
    {
        /// <summary>
        /// Asks for credentials for one named device, offering default credentials as the
        /// preselected choice and, when showApplyToAllButton is true, an option to reuse the answer
        /// for other devices.
        /// </summary>
        public static void ShowAuthenticationDialog(System.Windows.Controls.ContentControl owner, bool showApplyToAllButton, string deviceName, out bool okButtonClicked, out bool applyToAllSelected, out bool useDefaultCredentialsSelected, out string username, out string password)
        {
            AuthenticationDialog authenticationDialog = new AuthenticationDialog();
            // The view model is taken from the dialog's DataContext with an "as" cast, so these
            // settings only reach the dialog the window will display.
            AuthenticationViewModel authenticationVm = authenticationDialog.DataContext as AuthenticationViewModel;
            // Init runs before the assignments below, so the values set afterwards are the ones
            // the dialog opens with.
            authenticationVm.Init();
            authenticationVm.ShowApplyToAllButton = showApplyToAllButton;
            authenticationVm.DeviceName = deviceName;
            authenticationVm.Username = string.Empty;
            authenticationVm.ShowOnlyUserAndPassword = false;
            authenticationVm.UseDefaultCredentials = true;

            // ApplyToAll starts checked exactly when its button is shown, so callers that hide the
            // button get false back unless the dialog changes it.
            if (showApplyToAllButton)
                authenticationVm.ApplyToAll = true;
            else
                authenticationVm.ApplyToAll = false;

            RadWindow window = CreateRadWindow(Strings.DeviceAuthentication, owner, new IconInformation());
            window.Content = authenticationDialog;
            window.ShowDialog();

            // Each out value is copied once ShowDialog returns. The password comes from the dialog
            // object, not from the view model.
            okButtonClicked = authenticationVm.OkButtonClicked;
            applyToAllSelected = authenticationVm.ApplyToAll;
            useDefaultCredentialsSelected = authenticationVm.UseDefaultCredentials;
            username = authenticationVm.Username;
            password = authenticationDialog.Password;
        }

        /// <summary>
        /// Variant for a DVR. It has no device name, apply-to-all button or default-credentials
        /// option, and shows only the user and password fields.
        /// </summary>
        public static void ShowDvrAuthenticationDialog(System.Windows.Controls.ContentControl owner, out bool okButtonClicked, out string username, out string password)
        {
            AuthenticationDialog authenticationDialog = new AuthenticationDialog();
            AuthenticationViewModel authenticationVm = authenticationDialog.DataContext as AuthenticationViewModel;
            authenticationVm.Init();
            authenticationVm.ShowApplyToAllButton = false;
            authenticationVm.DeviceName = string.Empty;
            authenticationVm.Username = string.Empty;
            authenticationVm.ShowOnlyUserAndPassword = true;
            authenticationVm.UseDefaultCredentials = false;
            // ApplyToAll is set but not returned to the caller here.
            authenticationVm.ApplyToAll = true;
            RadWindow window = CreateRadWindow(Strings.AuthenticationRequired, owner, new IconInformation());
            window.Content = authenticationDialog;
            window.ShowDialog();

            okButtonClicked = authenticationVm.OkButtonClicked;
            username = authenticationVm.Username;
            password = authenticationDialog.Password;
        }

        public static void ShowReadSetPasswordCredentialDialog(System.Windows.Controls.ContentControl owner, bool showApplyToAllButton,
                                                               string deviceName, bool hideUsernameAndPassword, bool userInteraction,
                                                               out bool okButtonClicked, out bool applyToAllSelected,out string username, out string password, out string newPassword,
                                                               Device currentDevice, IEnumerable<Device> devices)
        {
            // Example: with userInteraction false, the found-cameras message and the CamerasFound
            // confirm text are used, whatever hideUsernameAndPassword is. With userInteraction
            // true and hide true, it uses AuthenticationRequiredText with
            // AuthenticationConfirmText. With hide false, it uses the NoFirstPassword confirm text
            // instead.
            string messageText = userInteraction ? Strings.AuthenticationRequiredText : Strings.FoundCamerasNeedSetPassword; 
            string confirmText = !userInteraction ? Strings.AuthenticationConfirmText_CamerasFound : hideUsernameAndPassword ? Strings.AuthenticationConfirmText : Strings.AuthenticationConfirmText_NoFirstPassword; 

            SetPasswordDialog setPassword = new SetPasswordDialog(messageText, confirmText);
            AuthenticationViewModel authenticationVm = setPassword.DataContext as AuthenticationViewModel;
            authenticationVm.Init();
            authenticationVm.ShowApplyToAllButton = showApplyToAllButton;
            authenticationVm.DeviceName = deviceName;
            authenticationVm.Username = string.Empty;
            authenticationVm.ShowOnlyUserAndPassword = false;
            authenticationVm.UseDefaultCredentials = false;
            authenticationVm.HideUsernameAndPassword = hideUsernameAndPassword;
            // The device list and current device are handed to the view model along with the other
            // settings, before the window is shown.
            authenticationVm.Devices = devices;
            authenticationVm.CurrentDevice = currentDevice;
            
            if (showApplyToAllButton)
                authenticationVm.ApplyToAll = true;
            else
                authenticationVm.ApplyToAll = false;

            RadWindow window = CreateRadWindow(Strings.ChangeDevicePassword, owner, new IconInformation());
            window.Content = setPassword;
            window.ShowDialog();

            okButtonClicked = authenticationVm.OkButtonClicked;
            applyToAllSelected = authenticationVm.ApplyToAll;
            username = authenticationVm.Username;
            // Both the current and the new password are read from the SetPasswordDialog itself
            // after it closes.
            password = setPassword.Password;
            newPassword = setPassword.NewPassword;
        }

        public static void ShowAboutDialog(System.Windows.Controls.ContentControl owner)
        {
            RadWindow window = CreateRadWindow(Strings.About, owner, new IconAbout());
            window.Content = new About();
            window.ShowDialog();
        }

        public static void ShowPreferencesDialog(System.Windows.Controls.ContentControl owner)
        {
            RadWindow window = CreateRadWindow(Strings.Preferences, owner, new IconPreferences());
            window.Content = new Preferences();
            window.ShowDialog();
        }
        
        /// <summary>
        /// Differs from the two-argument ShowWarningDialog only in the "Error" icon state.
        /// </summary>
        public static void ShowAlertDialog(string header, string content, System.Windows.Controls.ContentControl owner)
        {
            DialogParameters parms = new DialogParameters
            {
                Content = content,
                DialogStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                Owner = owner,
                Header = header,
                IconContent = new IconStatus { State = "Error" }
            };

            RadWindow.Alert(parms);
        }

        public static void ShowWarningDialog(string header, string content, System.Windows.Controls.ContentControl owner)
        {
            DialogParameters parms = new DialogParameters
            {
                Content = content,
                DialogStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                Owner = owner,
                Header = header,
                IconContent = new IconStatus { State = "Warning" }
            };

            RadWindow.Alert(parms);
        }


        /// <summary>
        /// Offers Retry and Cancel. retryAction runs from the Closed handler only when DialogResult
        /// is true. Cancel, or closing with a false or null result, does nothing.
        /// </summary>
        public static void ShowWarningDialog(string header, string content, System.Windows.Controls.ContentControl owner, Action retryAction)
        {
            DialogParameters parms = new DialogParameters
            {
                Content = content,
                DialogStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                Owner = owner,
                Header = header,
                IconContent = new IconStatus { State = "Warning" },
                CancelButtonContent = Strings.Cancel,
                OkButtonContent = Strings.Retry,
                Closed = (s, e) =>
                {
                    if (e.DialogResult == true)
                    {
                        retryAction();
                    }
                }
            };

            RadWindow.Confirm(parms);
        }

        /// <summary>
        /// Shortcut that uses the Ok and Cancel strings and the application's main window as owner.
        /// </summary>
        public static void ShowConfirmDialog(string header, string message, out bool? result, object iconContent = null)
        {
            ShowConfirmDialog(header, message, Strings.Ok, Strings.Cancel, System.Windows.Application.Current.MainWindow, out result, iconContent);
        }

        public static void ShowConfirmDialog(string header, string message, string okButtonContent, string cancelButtonContent, System.Windows.Controls.ContentControl owner, out bool? result, object iconContent = null)
        {
            // Holds the result written by the Closed handler. If Confirm returns before the dialog
            // has closed, the caller receives null.
            bool? myResult = null;
            DialogParameters parms = new DialogParameters
            {
                Content = message,
                DialogStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                Owner = owner,
                Header = header,
                OkButtonContent = okButtonContent,
                CancelButtonContent = cancelButtonContent
            };

            // When no icon is passed, IconContent is left unset, so the DialogParameters default
            // applies.
            if (iconContent != null)
            {
                parms.IconContent = iconContent;
            }

            parms.Closed = (sndr, evArgs) =>
            {
                myResult = evArgs.DialogResult;
            };

            RadWindow.Confirm(parms);
            // The out parameter can't be assigned inside the lambda, so the result is copied from
            // the captured local after Confirm returns.
            result = myResult;
        }
            
        public static void ShowAddDevicesErrorDialog(System.Windows.Controls.ContentControl owner, IEnumerable<AddDeviceErrorItem> errors)
        {
            AddDeviceError addDeviceError = new AddDeviceError();
            // The error items are wrapped in their own view model and set as DataContext, unlike
            // the credential dialogs, which reuse the view model their view already carries.
            AddDeviceErrorsViewModel vm = new AddDeviceErrorsViewModel(errors);
            addDeviceError.DataContext = vm;
            RadWindow window = CreateRadWindow(Strings.AddDevices_ErrorMessageTitle, owner, new IconStatus { State = "Error" });
            window.Content = addDeviceError;
            window.ShowDialog();
        }

        /// <summary>
        /// Queues the window on the application dispatcher with BeginInvoke, so it can be called
        /// from any thread. It returns before the window opens, and the window is owned by the main
        /// window.
        /// </summary>
        public static void ShowWarningIEDialog(Device device, BrowserPreference chosenBrowser)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                RadWindow window = CreateRadWindow(Strings.Warning, System.Windows.Application.Current.MainWindow, new IconWarning());
                window.Content = new PopupWarningIE(device, chosenBrowser);
                window.ShowDialog();
            }));
        }

        /// <summary>
        /// Shared by every custom-content dialog, so each one gets a header, an icon and centring
        /// on its owner. Callers set Content and then call ShowDialog.
        /// </summary>
        private static RadWindow CreateRadWindow(string header, System.Windows.Controls.ContentControl owner, object icon)
        {
            RadWindow window = new RadWindow
            {
                Header = header,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                Owner = owner,
                Icon = icon
            };

            return window;
        }
    }
}
