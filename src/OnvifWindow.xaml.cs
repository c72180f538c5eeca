/*
 * Hosts the configurator page loaded from "OnvifLib" for a list of devices and a cookie container.
 * In the first path, a caller passes both through SetParameters and then calls Load, and the page
 * shows without the header. In the second, an onvif id on the command line makes the constructor
 * register for OnvifDevicesMessage and connect to the recorder. The first such message is then
 * turned into one device reached through the recorder's forwarding URL, or shuts the application
 * down when no camera has that id. LoadOnvif hands the cookie and devices to the page, shows the
 * window, and ties the page's closing to the window's.
 */
namespace DeploymentTool {
    using CameraConfigurators.Common;
    using DeploymentTool.Localization;
    using DeploymentTool.Messages;
    using DeploymentTool.Utilities;
    using GalaSoft.MvvmLight.Messaging;
    using ZensaLix.DeploymentTool.UI.Theme.Controls;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using Telerik.Windows;
    using Telerik.Windows.Controls;
    using Telerik.Windows.Controls.Navigation;

    public partial class OnvifWindow : ZensaLix.DeploymentTool.UI.Theme.Controls.WindowBorderless {

        private List<DeviceConfiguration> Devices;

        private CookieContainer Cookie;

        private Connection.RemoteConnection Connection;

        /// <summary>
        /// With an onvif id, Load runs here, before SetParameters could be called. Devices is
        /// therefore null, and Load either connects to the recorder or throws.
        /// </summary>
        public OnvifWindow()
        {
            this.InitializeComponent();

            if (CommandLineArgumentsHelper.OnvifId != null)
            {
                // Registered before Load starts the connection, so the reply is not missed.
                Messenger.Default.Register<OnvifDevicesMessage>(this, ManageOnvifDevicesMessage);
                this.Load();
            }
        }

        internal void SetParameters(List<DeviceConfiguration> devices, CookieContainer cookie)
        {
            this.Devices = devices;
            this.Cookie = cookie;
        }

        internal void Load()
        {
            // Set only through SetParameters.
            if (this.Devices != null)
            {
                // Do not show the header
                this.HeaderCtrl.Visibility = Visibility.Collapsed;
                this.ContentCtrl.Margin = new Thickness(0);

                this.LoadOnvif();
            }
            else if (CommandLineArgumentsHelper.OnvifId != null && CommandLineArgumentsHelper.IsRemoteConnection)
            {
                Logger.Info("onvif - logging to remote connection");
                this.Connection = new Connection.RemoteConnection();
                this.Connection.IpAddress = CommandLineArgumentsHelper.Ip;
                App.ConnectRecorder(this.Connection);
            }
            else
            {
                throw new Exception("Invalid Operation - No parameter passed and neither odcId");
            }
        }

        private void ManageOnvifDevicesMessage(OnvifDevicesMessage obj)
        {
            if (CommandLineArgumentsHelper.OnvifId != null)
            {
                // Unregistered at once, so only the first message is handled.
                Messenger.Default.Unregister<OnvifDevicesMessage>(this, ManageOnvifDevicesMessage);
                // The work is queued on the application dispatcher, where the page and dialogs are
                // created.
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
                    {
                        foreach (OnvifDevicesMessage.OnvifDeviceConfiguration d in obj.OnvifDevices)
                        {
                            if (d.Id == CommandLineArgumentsHelper.OnvifId)
                            {
                                DeviceConfiguration device = new DeviceConfiguration
                                {
                                    DeviceName = d.Name,
                                    Password = d.Password,
                                    ProxyURL = "https://" + this.Connection.IpAddress + "/fwd/channel/" + d.Id + "/http/" + (d.Port <= 0 ? "80" : d.Port.ToString()) + "/",
                                    Username = d.Username
                                };

                                // A timeout is set only when it is positive; otherwise the
                                // DeviceConfiguration default stays.
                                if (CommandLineArgumentsHelper.OnvifTimeout > 0)
                                {
                                    device.ConnectionTimeoutSecs = CommandLineArgumentsHelper.OnvifTimeout;
                                }

                                this.Devices = new List<DeviceConfiguration>
                                {
                                    device
                                };

                                this.Cookie = obj.Cookie;

                                this.LoadOnvif();
                                // Stops at the first camera with a matching id.
                                return;
                            }
                        }

                        // Reached only when no camera matched: warns, then ends the application.
                        PopupHelper.ShowWarningDialog(Strings.Error, Strings.Invalid_Onvif_id, Application.Current.MainWindow);
                        Application.Current.Shutdown();
                    }));
            }
        }

        private void LoadOnvif()
        {
            var page = CameraConfigurators.Common.Utils.LoadConfiguratorInterface("OnvifLib");
            (page as FrameworkElement).Loaded += (s, e) =>
                {
                    // Searches the page's tab items after it is loaded, because before that the
                    // visual tree is not built.
                    var tabItems = VisualTreeHelper.GetChild(page as DependencyObject, 0)?.ChildrenOfType<RadTabControl>()?.FirstOrDefault()?.ChildrenOfType<RadTabItem>();

                    if (tabItems == null || !tabItems.Any())
                    {
                        throw new Exception("Cannot find RadTabItem in OnvifLib - maybe the path is changed");
                    }

                    foreach (var item in tabItems)
                    {
                        // Marks each tab as hit-testable inside the window chrome, so the tabs
                        // stay clickable there.
                        item.SetValue(System.Windows.Shell.WindowChrome.IsHitTestVisibleInChromeProperty, true);
                    }
                };

            // Cookie and devices are given to the page before its Load.
            page.SetCookie(this.Cookie);
            page.SetDevices(this.Devices);
            page.Load();

            this.ContentCtrl.Children.Add(page as UIElement);

            // Closing the window closes the page, and the page's close event closes the window.
            this.Closed += (s, e) =>
            {
                page.Close();
            };

            page.CloseEvent += (x, y) =>
            {
                this.Close();
            };

            RadWindowInteropHelper.SetShowInTaskbar(this, true);
            // The window shows itself once the page is added.
            this.Show();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);

            // Connection is null in the SetParameters path, so nothing is disconnected there.
            this.Connection?.Disconnect();
        }

        private void ExitBtn_Click(object sender, RadRoutedEventArgs e)
        {
            this.Close();
        }

        private void AboutBtn_Click(object sender, RadRoutedEventArgs e)
        {
            PopupHelper.ShowAboutDialog(this);
        }
    }
}
