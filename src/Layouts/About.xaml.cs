using System.Windows.Controls;

namespace DeploymentTool.Layouts
{
    /// <summary>
    /// Shows the version; its DataContext is the Locator's AboutViewModel.
    /// </summary>
    public partial class About : UserControl
    {
        public About()
        {
            InitializeComponent();
        }
    }
}
