namespace DeploymentTool {

    public class DllWrapper {

        [System.Runtime.InteropServices.DllImportAttribute("DbLib.dll", EntryPoint="GetAppChallange", CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.I1)]
        [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
        public static extern bool GetAppChallange(
            byte[ ]                     src,
            int                       srcSize,
            byte[ ]                     dst, ref int                       dstSize);

        [System.Runtime.InteropServices.DllImportAttribute("DbLib.dll", EntryPoint="Decrypt1", CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.I1)]
        [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
        public static extern bool Decrypt1(
            byte[ ]                     src,
            int                       srcSize,
            byte[ ]                     dst, ref int                       dstSize);

        [System.Runtime.InteropServices.DllImportAttribute("DbLib.dll", EntryPoint="Decrypt2", CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.I1)]
        [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
        public static extern bool Decrypt2(
            byte[ ]                     src,
            int                       srcSize,
            byte[ ]                     dst, ref int                       dstSize);
    }
}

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

        public OnvifWindow()
        {
            this.InitializeComponent();

            if (CommandLineArgumentsHelper.OnvifId != null)
            {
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
                Messenger.Default.Unregister<OnvifDevicesMessage>(this, ManageOnvifDevicesMessage);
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
                                return;
                            }
                        }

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
                    var tabItems = VisualTreeHelper.GetChild(page as DependencyObject, 0)?.ChildrenOfType<RadTabControl>()?.FirstOrDefault()?.ChildrenOfType<RadTabItem>();

                    if (tabItems == null || !tabItems.Any())
                    {
                        throw new Exception("Cannot find RadTabItem in OnvifLib - maybe the path is changed");
                    }

                    foreach (var item in tabItems)
                    {
                        item.SetValue(System.Windows.Shell.WindowChrome.IsHitTestVisibleInChromeProperty, true);
                    }
                };

            page.SetCookie(this.Cookie);
            page.SetDevices(this.Devices);
            page.Load();

            this.ContentCtrl.Children.Add(page as UIElement);

            this.Closed += (s, e) =>
            {
                page.Close();
            };

            page.CloseEvent += (x, y) =>
            {
                this.Close();
            };

            RadWindowInteropHelper.SetShowInTaskbar(this, true);
            this.Show();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);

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

namespace DeploymentTool {
    using DeploymentTool.Utilities;
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Security;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Threading;
    using System.Windows;
    using System.Windows.Threading;

    public partial class App : System.Windows.Application {

        /// <summary>
        /// Logs in to the recorder: with the command line's session id as cookie (sessionid2 decrypted by Decrypt2,
        /// else sessionid by Decrypt1), or else as admin/admin. Shared by the main window and the odcid= start.
        /// </summary>
        internal static void ConnectRecorder(Connection.RemoteConnection connection)
        {
            string username = "admin";
            string password = "admin";
            string sessionCookie = null;

            if (CommandLineArgumentsHelper.SessionId != null || CommandLineArgumentsHelper.SessionId2 != null)
            {
                username = null;
                password = null;
                var src = Encoding.UTF8.GetBytes(CommandLineArgumentsHelper.SessionId2 ?? CommandLineArgumentsHelper.SessionId);
                var dst = new byte[256];
                var dstSize = dst.Length;

                if (CommandLineArgumentsHelper.SessionId2 != null ? !DllWrapper.Decrypt2(src, src.Length, dst, ref dstSize) : !DllWrapper.Decrypt1(src, src.Length, dst, ref dstSize))
                {
                    Logger.Error("Error reading SessionId");
                }
                else
                {
                    sessionCookie = Encoding.UTF8.GetString(dst, 0, dstSize);
                }
            }

            connection.Connect(username, password, sessionCookie);
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            this.DispatcherUnhandledException += OnUnhandledException;

            CommandLineArgumentsHelper.ParseCommandLineArguments(e);

            ServicePointManager.Expect100Continue = false;
            ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertficate;
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            Logger.Init("DiscoveryBrowser", Path.GetTempPath(), CommandLineArgumentsHelper.LogLevel);
            Logger.Info("---- start logging session --------------------------------------------------------------");
            Logger.Error($"command line parameters: IP Address {CommandLineArgumentsHelper.Ip}, Log Debug Level {CommandLineArgumentsHelper.LogLevel}, Maximum Upgrades Supported {CommandLineArgumentsHelper.MaxUpgrades}, HTTP Requests Timeout {CommandLineArgumentsHelper.HttpTimeout}, Keep Alive Session Timer {CommandLineArgumentsHelper.KeepAliveTimer}");

            if (CommandLineArgumentsHelper.ConfigPage != null)
            {
                this.StartConfigPage(CommandLineArgumentsHelper.ConfigPage, CommandLineArgumentsHelper.ConfigDeviceName);
            }
            else
            {
                if (CommandLineArgumentsHelper.OnvifId != null)
                {
                    this.StartupUri = new Uri("OnvifWindow.xaml", UriKind.Relative);
                }
                else
                {
                    this.StartupUri = new Uri("MainWindow.xaml", UriKind.Relative);
                }

                try
                {
                    UserSettings settings = new UserSettings();
                    if (settings.FirstRun)
                    {
                        settings.Upgrade();
                        settings.Reload();
                        settings.FirstRun = false;
                        settings.Save();
                    }
                    else
                    {
                        settings.Reload();
                    }

                    // old settings
                    Properties.Settings oldSettings = DeploymentTool.Properties.Settings.Default;
                    if (oldSettings.FirstRun)
                    {
                        oldSettings.Upgrade();
                        oldSettings.Reload();
                        oldSettings.FirstRun = false;
                        oldSettings.Save();
                    }
                    else
                    {
                        oldSettings.Reload();
                    }
                }
                catch (Exception ex)
                {
                    string file = null;
                    while (file == null && ex is ConfigurationException)
                    {
                        file = (ex as ConfigurationException).Filename;
                        ex = ex.InnerException;
                    }

                    if (file != null)
                    {
                        File.Delete(file);
                        Process.Start(Application.ResourceAssembly.Location, string.Join(" ", System.Environment.GetCommandLineArgs().Skip(1).Select(a => "\"" + a + "\"")));
                        Application.Current.Shutdown();
                    }
                }
            }
        }

        private void StartConfigPage(string url, string deviceName)
        {
            string queryStr = url.Substring(url.IndexOf("?") + 1, url.Length - url.IndexOf("?") - 1);
            queryStr = queryStr.Replace('&', ' ');
            if (deviceName != null)
            {
                queryStr += " \"NameOfHost=" + deviceName + "\"";
            }

            ConfigAppLoader configAppLoader = new ConfigAppLoader();
            configAppLoader.BaseUrl = url;
            configAppLoader.StartApp(queryStr, () =>
                {
                    // On success, do nothing
                }, () =>
                {
                    // On failure, do nothing
                }, () =>
                {
                    // App or Silverlight plugin not found: wait then shutdown
                    Thread.Sleep(2000);
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        this.Shutdown();
                    }));
                }, () =>
                {
                    // Fallback: find app w/ IExplore
                    Process.Start("IExplore.exe", url);

                    // Wait 2 seconds then shutdown app
                    Thread.Sleep(2000);
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        this.Shutdown();
                    }));
                });
        }

        private bool ValidateServerCertficate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            var chainErrors = sslPolicyErrors & ~SslPolicyErrors.RemoteCertificateNameMismatch;
            if (chainErrors == SslPolicyErrors.None)
            {
                return true;
            }

            return chainErrors == SslPolicyErrors.RemoteCertificateChainErrors
                && chain != null
                && chain.ChainStatus.Length == 1
                && chain.ChainStatus[0].Status == X509ChainStatusFlags.UntrustedRoot;
        }

        private void OnUnhandledException(object sender,
                                          System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    this.ReportErrorToDOM(e);
                }));
        }

        private void ReportErrorToDOM(System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                Logger.Error(e.Exception.ToString());
                var st = new StackTrace(e.Exception, true);
                if (st != null && st.FrameCount > 0)
                {
                    var frame = st.GetFrame(0);
                    Logger.Error($"Unhandled Exception Details: file: '{frame.GetFileName()}:{frame.GetFileLineNumber()}', method: '{frame.GetMethod()}', ex: '{e.Exception}'");
                }
            }
            catch (Exception)
            {
                // ignored.. let it be so
            }
        }
    }
}
