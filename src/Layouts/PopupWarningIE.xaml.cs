using System.Windows.Controls;
using DeploymentTool.Enums;
using DeploymentTool.Utilities;
using DeploymentTool.ViewModel;

namespace DeploymentTool.Layouts
{
    /// <summary>
    /// Warns before a device page opens in the legacy browser; OK sends the open request.
    /// </summary>
    public partial class PopupWarningIE : UserControl
    {
        public PopupWarningIE(Device device, BrowserPreference chosenBrowser)
        {
            InitializeComponent();
            MessageText.Text = Utils.GetIEPopupWarningMessage(device, chosenBrowser);
            DataContext = new PopupWarningIEViewModel(device, chosenBrowser);
        }
    }
}
