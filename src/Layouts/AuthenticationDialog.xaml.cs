using System.Windows.Controls;
using DeploymentTool.ViewModel;

namespace DeploymentTool.Layouts
{
    /// <summary>
    /// Asks for a device's credentials; the view model is created here because PopupHelper reads
    /// DataContext straight after construction.
    /// </summary>
    public partial class AuthenticationDialog : UserControl
    {
        public AuthenticationDialog()
        {
            InitializeComponent();
            DataContext = new AuthenticationViewModel();
        }

        public string Password => PasswordBox.Password;
    }
}
