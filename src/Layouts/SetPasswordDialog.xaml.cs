using System.Windows;
using System.Windows.Controls;
using DeploymentTool.ViewModel;

namespace DeploymentTool.Layouts
{
    /// <summary>
    /// Asks for the current credentials and a new password; the view model only learns whether
    /// the new password and its confirmation differ.
    /// </summary>
    public partial class SetPasswordDialog : UserControl
    {
        private readonly AuthenticationViewModel _viewModel = new AuthenticationViewModel();

        public SetPasswordDialog(string messageText, string confirmText)
        {
            InitializeComponent();
            MessageText.Text = messageText;
            ConfirmText.Text = confirmText;
            DataContext = _viewModel;
        }

        public string Password => PasswordBox.Password;

        public string NewPassword => NewPasswordBox.Password;

        private void NewPassword_Changed(object sender, RoutedEventArgs e)
        {
            _viewModel.PasswordMismatch = NewPasswordBox.Password != ConfirmPasswordBox.Password;
        }
    }
}
