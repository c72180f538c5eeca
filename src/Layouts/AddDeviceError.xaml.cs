using System.Windows.Controls;

namespace DeploymentTool.Layouts
{
    /// <summary>
    /// Lists the devices that could not be added; the caller sets an AddDeviceErrorsViewModel as
    /// DataContext.
    /// </summary>
    public partial class AddDeviceError : UserControl
    {
        public AddDeviceError()
        {
            InitializeComponent();
        }
    }
}
