// Stand-in for the maker's theme assembly (DeploymentTool.UI.Theme): a plain window, a menu item and the named icons.
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace ZensaLix.DeploymentTool.UI.Theme.Controls
{
    public class WindowBorderless : Window
    {
    }

    public class RadMenuItemApplication : RadMenuItem
    {
    }
}

namespace ZensaLix.DeploymentTool.UI.Theme.Icons
{
    /// <summary>
    /// An icon: a control, and the State (Normal, Error, Warning, ...) it shows.
    /// </summary>
    public class Icon : Control
    {
        public string State { get; set; } = "";
    }

    public class IconStatus : Icon { }
    public class IconInformation : Icon { }
    public class IconAbout : Icon { }
    public class IconPreferences : Icon { }
    public class IconWarning : Icon { }
    public class IconEncoder : Icon { }
    public class IconCameraIp : Icon { }
    public class IconDvr : Icon { }
    public class IconMonitor : Icon { }
    public class IconIOBoard : Icon { }
    public class IconCameraIpDome : Icon { }
    public class IconPtzCamera : Icon { }
    public class IconUnknownDevice : Icon { }
}
