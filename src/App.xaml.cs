/*
 * Starts the WPF application and picks its mode. Command-line values are parsed first, then
 * process-wide HTTP settings are set and logging is started. After that, the app either hands a
 * configuration-page URL to an external app loader, or picks the startup window and loads the user
 * settings. If a settings file is corrupt, it is deleted and the program restarts itself with the
 * same arguments. Unhandled dispatcher exceptions are logged along with their throw site, and
 * ConnectRecorder is the shared login helper for the windows.
 */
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

            // When either session id is given, username and password are cleared so Connect relies
            // on the cookie alone; if decryption fails, the cookie also stays null and Connect
            // receives three nulls.
            if (CommandLineArgumentsHelper.SessionId != null || CommandLineArgumentsHelper.SessionId2 != null)
            {
                username = null;
                password = null;
                // SessionId2 wins when both are set, and the same test picks Decrypt2 or Decrypt1
                // below, so the source bytes and the decryption routine always match.
                var src = Encoding.UTF8.GetBytes(CommandLineArgumentsHelper.SessionId2 ?? CommandLineArgumentsHelper.SessionId);
                // dstSize goes in as the buffer's capacity of 256, and after the call it is read
                // as the count of decrypted bytes to turn into the cookie string.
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
            // Registered before any other startup step, so exceptions thrown later on the
            // dispatcher reach ReportErrorToDOM.
            this.DispatcherUnhandledException += OnUnhandledException;

            // Must run first, because the logger setup and the mode choice below read the parsed
            // values.
            CommandLineArgumentsHelper.ParseCommandLineArguments(e);

            // ServicePointManager settings are process-wide and apply to every later request; with
            // Expect100Continue off, POST bodies are sent without waiting for a 100-Continue
            // reply.
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;
            // The |= adds TLS 1.2 while keeping whatever protocols were already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            Logger.Init("DiscoveryBrowser", Path.GetTempPath(), CommandLineArgumentsHelper.LogLevel);
            Logger.Info("---- start logging session --------------------------------------------------------------");
            Logger.Error($"command line parameters: IP Address {CommandLineArgumentsHelper.Ip}, Log Debug Level {CommandLineArgumentsHelper.LogLevel}, Maximum Upgrades Supported {CommandLineArgumentsHelper.MaxUpgrades}, HTTP Requests Timeout {CommandLineArgumentsHelper.HttpTimeout}, Keep Alive Session Timer {CommandLineArgumentsHelper.KeepAliveTimer}");

            // In config-page mode no StartupUri is set, so no window opens; only the not-found and
            // fallback callbacks of StartApp shut the process down.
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
                    // On the first launch with a new settings file, Upgrade copies the previous
                    // version's values, and FirstRun is then saved as false so the copy happens
                    // only once.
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
                    // The legacy settings class goes through the same once-only upgrade,
                    // independently of UserSettings.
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
                    // Walks the chain of nested ConfigurationExceptions until one names a file; if
                    // none does, the exception is dropped and startup continues.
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
                // Quoted so a device name containing spaces stays a single argument.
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
                    // BeginInvoke queues Shutdown on the application's dispatcher, so it runs on
                    // the UI thread whichever thread ran the callback.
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

        private bool ValidateServerCertificate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // The name-mismatch flag is masked out, so a certificate whose host name differs is
            // accepted when it is otherwise valid.
            var chainErrors = sslPolicyErrors & ~SslPolicyErrors.RemoteCertificateNameMismatch;
            if (chainErrors == SslPolicyErrors.None)
            {
                return true;
            }

            // Beyond that, the only accepted case is a chain whose one status entry is
            // UntrustedRoot, such as a self-signed certificate. A second status, like
            // NotTimeValid, makes Length 2 and the certificate is rejected.
            return chainErrors == SslPolicyErrors.RemoteCertificateChainErrors
                && chain != null
                && chain.ChainStatus.Length == 1
                && chain.ChainStatus[0].Status == X509ChainStatusFlags.UntrustedRoot;
        }

        private void OnUnhandledException(object sender,
                                          System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // e.Handled is left unset, so after logging, the exception still goes on to WPF's
            // default handling.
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
                    // Frame 0 is the throw site; its file name and line come back empty or zero
                    // when no symbol files are available.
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
