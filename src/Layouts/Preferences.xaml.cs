using System.Windows.Controls;

namespace DeploymentTool.Layouts
{
    /// <summary>
    /// Chooses the preferred browser; its DataContext is the Locator's PreferencesViewModel.
    /// </summary>
    public partial class Preferences : UserControl
    {
        public Preferences()
        {
            InitializeComponent();
        }
    }
}
