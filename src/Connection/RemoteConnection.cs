/*
 * Manages an HTTPS session with a remote recorder and sends it device commands. Connect runs a
 * staged handshake on a worker task: a credential or session-token probe, an app-identity
 * challenge and response, CCM and Provisioning version checks, and a load of recorder info. It
 * then posts the outcome to the UI dispatcher. While connected, a keep-alive timer pings the
 * recorder and an info timer reloads recorder details and ONVIF camera lists, which are broadcast
 * through the MVVM Light messenger. Most requests share one cookie container and lock on it, which
 * runs them one at a time; firmware-upgrade calls use a copy instead. One cancellation source
 * aborts in-flight requests when Disconnect is called, and connection-level failures from any
 * request switch Status to Failed through SetOfflineState.
 */
using DeploymentTool.Localization;
using DeploymentTool.Messages;
using DeploymentTool.Utilities;
using DeploymentTool.ViewModel;
using GalaSoft.MvvmLight.Messaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Linq;

namespace DeploymentTool.Connection
{
    /// <summary>
    /// Only Status and CurrentNetworkInterface raise PropertyChanged. Bindings to the version
    /// strings, LastError or Devices are not notified when those values are reassigned.
    /// </summary>
    internal class RemoteConnection : IConnection, INotifyPropertyChanged
    {
        /// <summary>
        /// Sent as the app_id query value in both identity-token requests of the handshake (stage
        /// I, second and third requests).
        /// </summary>
        private const string APP_ID = "YOUR_APP_ID";

        private ConnectionStatus _Status;
        public event PropertyChangedEventHandler PropertyChanged;
        public ConnectionStatus Status
        {
            get
            {
                return _Status;
            }
            // Raises PropertyChanged on every assignment, even when the value is unchanged.
            // Connect and SetOfflineState assign it on the dispatcher; Disconnect assigns it on
            // the calling thread.
            protected set
            {
                _Status = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("Status"));
                }
            }
        }
        /// <summary>
        /// A single instance that ReloadDvrInformations refills in place, so
        /// DvrInformationsLoadedMessage always carries the same object the bindings see.
        /// </summary>
        public ConnectionInformation Information { get; } = new ConnectionInformation(true);
        public string CcmInterfaceVersion { get; protected set; } = "0.0.0.0";
        public string DvrInterfaceVersion { get; protected set; } = "0.0.0.0";
        public string IpAddress { get; set; } = "";

        private NetworkInterfaceDescriptor _CurrentNetworkInterface;
        public NetworkInterfaceDescriptor CurrentNetworkInterface
        {
            get { return _CurrentNetworkInterface; }
            // The old interface's handler is detached and its NicUtility stopped with Stop(false)
            // before the new one is attached and started. Otherwise events from both interfaces
            // would reach DiscoveryRunningChanged. NicData[value] throws KeyNotFoundException for
            // an interface that ReloadDvrInformations has not registered.
            set
            {
                if (_CurrentNetworkInterface != null)
                {
                    NicData[_CurrentNetworkInterface].DiscoveryRunningChanged -= DiscoveryRunningChanged;
                    NicData[_CurrentNetworkInterface].Stop(false);
                }
                if (value != null)
                {
                    NicData[value].DiscoveryRunningChanged += DiscoveryRunningChanged;
                    NicData[value].Start();
                }

                _CurrentNetworkInterface = value;
                // Devices becomes the selected interface's own collection, not a copy. Clearing it
                // in ReloadDevices therefore clears that NicUtility's list, and setting null swaps
                // in a fresh empty collection.
                Devices = value == null ? new ObservableCollection<Device>() : NicData[value].Devices;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("CurrentNetworkInterface"));
            }
        }
        public LastConnectionError LastError { get; protected set; }

        public ObservableCollection<Device> Devices { get; protected set; } = new ObservableCollection<Device>();
        /// <summary>
        /// Entries are only added, on the dispatcher in ReloadDvrInformations, the first time an
        /// interface MAC address is seen. No shown code removes them, so Disconnect can stop every
        /// interface ever discovered.
        /// </summary>
        private Dictionary<NetworkInterfaceDescriptor, NicUtility> NicData = new Dictionary<NetworkInterfaceDescriptor, NicUtility>();

        /// <summary>
        /// Holds the session cookie and also serves as the lock object that runs requests one at a
        /// time. Connect and Disconnect replace it with a new container, dropping the session.
        /// </summary>
        private CookieContainer Cookies = new CookieContainer();

        /// <summary>
        /// Cancelled by Disconnect. Connect replaces it only when it is already cancelled, so
        /// repeated Connect calls without a Disconnect share one source.
        /// </summary>
        private CancellationTokenSource GlobalCancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Reads the token from the current source at each use, so requests made after Connect
        /// replaces the source observe the new token.
        /// </summary>
        private CancellationToken GlobalCancellationToken
        {
            get
            {
                return GlobalCancellationTokenSource.Token;
            }
        }

        /// <summary>
        /// Interval is in seconds from the command line. The timer is started in the constructor
        /// and runs for the life of the object, but ticks do nothing unless Status is Connected.
        /// </summary>
        private DispatcherTimer KeepAliveTimer = new DispatcherTimer() { Interval = TimeSpan.FromSeconds(CommandLineArgumentsHelper.KeepAliveTimer) };
        /// <summary>
        /// Ticks once a second but is only started after a successful Connect. The real reload
        /// period is counted in ticks by ReloadDvrInformationsTimerCounter.
        /// </summary>
        private DispatcherTimer GetInfoTimer = new DispatcherTimer() { Interval = TimeSpan.FromSeconds(1) };
        /// <summary>
        /// Starts one below int.MaxValue so the first tick raises it to int.MaxValue. Then 1 ×
        /// int.MaxValue is at least DvrInfoTimer and a reload happens immediately; after that the
        /// counter restarts at 0.
        /// </summary>
        private int ReloadDvrInformationsTimerCounter = int.MaxValue - 1;

        /// <summary>
        /// The last background reload started by GetInfoTimer_Tick, kept so a new reload is not
        /// started while it is still running.
        /// </summary>
        private Task ReloadDvrInformationsTask;
        /// <summary>
        /// Converts the command-line value from seconds to the milliseconds HttpWebRequest.Timeout
        /// expects; for example, 10 gives 10000.
        /// </summary>
        private int HttpTimeout
        {
            get
            {
                return CommandLineArgumentsHelper.HttpTimeout * 1000;
            }
        }
        /// <summary>
        /// The handler runs on the dispatcher thread because DispatcherTimer raises Tick there; the
        /// HTTP work is pushed to the thread pool from the handler.
        /// </summary>
        public RemoteConnection()
        {
            KeepAliveTimer.Tick += KeepAliveTimer_Tick;
            KeepAliveTimer.Start();
            GetInfoTimer.Tick += GetInfoTimer_Tick;
        }

        /// <summary>
        /// Runs on the UI thread every second after a successful connect and decides when to
        /// refresh recorder data in the background.
        /// </summary>
        private void GetInfoTimer_Tick(object sender, EventArgs e)
        {
            // A fatal connection error stops this timer permanently; nothing in the shown code
            // restarts it except a new successful Connect.
            if (Utils.FatalConnectionError)
            {
                GetInfoTimer.Stop();
                return;
            }

            // Incremented before the running check, so ticks skipped while a reload runs still
            // count and the next reload starts on the first tick after it finishes, once the
            // threshold is met.
            ReloadDvrInformationsTimerCounter++;
            if (ReloadDvrInformationsTask?.Status == TaskStatus.Running)
                return;

            // A reload is due when elapsed ticks × 1 s reach DvrInfoTimer seconds. For example,
            // DvrInfoTimer = 30 gives a reload every 30 ticks. It is also due on every tick while
            // any device is in the AddingToDvr state.
            if (GetInfoTimer.Interval.TotalSeconds * ReloadDvrInformationsTimerCounter >= CommandLineArgumentsHelper.DvrInfoTimer ||
                Devices.Any(d => d.Status == DeviceStatus.AddingToDvr))
            {
                ReloadDvrInformationsTimerCounter = 0;
                // Runs off the UI thread because both calls block on HTTP. An exception thrown by
                // GetOnvifDevices ends this task faulted and no OnvifDevicesMessage is sent that
                // round.
                ReloadDvrInformationsTask = Task.Run(() =>
                {
                    ReloadDvrInformations();
                    var onvifDevicesMessage = GetOnvifDevices();
                    Messenger.Default.Send(onvifDevicesMessage);
                });
            }
        }

        /// <summary>
        /// NicUtility may raise this from any thread, so the message is posted to the dispatcher.
        /// The flag is read when the dispatcher runs the action and is false when no interface is
        /// selected.
        /// </summary>
        private void DiscoveryRunningChanged(object sender, EventArgs e)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                Messenger.Default.Send(new SearchingChangedMessage(CurrentNetworkInterface != null && NicData[CurrentNetworkInterface].DiscoveryRunning));
            }));
        }

        /// <summary>
        /// Pings the recorder only while connected; any failure of the ping is treated as a lost
        /// connection.
        /// </summary>
        private void KeepAliveTimer_Tick(object sender, EventArgs e)
        {
            if (Utils.FatalConnectionError)
            {
                KeepAliveTimer.Stop();
                return;
            }

            if (Status == ConnectionStatus.Connected)
            {
                Task.Run(() =>
                {
                    try
                    {
                        // Taking the shared lock means the ping waits behind any longer request in
                        // progress, such as a discovery scan or an add-devices call.
                        lock (Cookies)
                        {
                            string url = "https://" + IpAddress + "/device/time";
                            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                            httpWebRequest.Timeout = HttpTimeout;
                            httpWebRequest.CookieContainer = Cookies;
                            // A cancelled token skips the ping entirely, so no failure and no
                            // offline state result from it.
                            if (!GlobalCancellationToken.IsCancellationRequested)
                            {
                                using (GlobalCancellationToken.Register(() => httpWebRequest.Abort()))
                                {
                                    // The response is disposed straight away; only whether
                                    // GetResponse throws matters.
                                    using (httpWebRequest.GetResponse())
                                    {
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // GetResponse also throws WebException for non-success HTTP statuses, so
                        // an error status from the recorder is handled here the same way as a
                        // network loss.
                        Logger.LogException(ex, "KeepAlive failed - lost connection?");
                        SetOfflineState();
                    }
                });
            }
        }

        /// <summary>
        /// Returns at once; the outcome arrives later through the Status property set on the
        /// dispatcher. When additionalParams is a string it is used as a session token, and any
        /// other value, including null, falls back to basic authentication.
        /// </summary>
        public void Connect(string username, string password, object additionalParams = null)
        {
            string token = additionalParams as string;
            // A fresh container drops cookies from any earlier session before the new login.
            Cookies = new CookieContainer();
            // A Disconnect before has cancelled the last source.
            if (GlobalCancellationTokenSource.IsCancellationRequested)
            {
                GlobalCancellationTokenSource = new CancellationTokenSource();
            }
            // Set on the caller's thread, so PropertyChanged for Connecting is raised
            // synchronously before the worker starts.
            Status = ConnectionStatus.Connecting;

            // Task.Run does not run the delegate if the token is already cancelled when
            // scheduling. In that case the dispatcher update at the end never happens and Status
            // stays Connecting.
            Task.Run(() =>
            {
                // These start at failure values and are only raised to success when every stage
                // passes; the dispatcher action below publishes whatever they hold at the end.
                ConnectionStatus newstatus = ConnectionStatus.Failed;
                LastConnectionError newError = LastConnectionError.None;
                string ccmVersion = "0.0.0.0";
                string dvrVersion = "0.0.0.0";

                // Kept so the finally blocks of stages II and III can read the x-reason header
                // from a WebException's HTTP response.
                Exception lastexcept = null;
                bool errorNotImplementedProvisioningGetVersion = false;

                // The lock is held across all stages, so keep-alive, discovery and command
                // requests wait until the whole handshake has finished.
                lock (Cookies)
                {
                    // I. Login on camera/client
                    bool result = true;
                    byte[] ServerChallenge = new byte[] { };
                    if (result)
                    {
                        try
                        {
                            // The device time request acts as the credential check; its body is
                            // ignored.
                            string url = "https://" + IpAddress + "/device/time";
                            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                            // Without a token, the request carries a Basic header with base64 of
                            // the UTF-8 text "username:password". With a token, a sessionId cookie
                            // is added for the recorder's host, and the request then sends it
                            // through the container.
                            if (token == null)
                                httpWebRequest.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password));
                            else
                                Cookies.Add(new Uri("https://" + IpAddress), new Cookie("sessionId", token));

                            httpWebRequest.CookieContainer = Cookies;
                            if (!GlobalCancellationToken.IsCancellationRequested)
                            {
                                using (GlobalCancellationToken.Register(() => httpWebRequest.Abort()))
                                {
                                    using (httpWebRequest.GetResponse())
                                    {
                                    }
                                }
                            }
                            else
                            {
                                result = false;
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogException(ex);
                            result = false;
                        }
                        finally
                        {
                            // Any failure here that is not caused by cancellation, including a
                            // timeout or an unreachable host, is reported as BadCredentials.
                            if (!result && !GlobalCancellationToken.IsCancellationRequested)
                            {
                                newError = LastConnectionError.BadCredentials;
                            }
                        }
                    }

                    if (result)
                    {
                        try
                        {
                            // The recorder answers with a base64 challenge in the
                            // X-app-id-challenge header. If the header is missing,
                            // Convert.FromBase64String receives null and throws, which the catch
                            // reports as UnsupportedDevice.
                            string url = "https://" + IpAddress + "/tokens/identity?app_id=" + APP_ID;
                            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                            httpWebRequest.CookieContainer = Cookies;
                            if (!GlobalCancellationToken.IsCancellationRequested)
                            {
                                using (GlobalCancellationToken.Register(() => httpWebRequest.Abort()))
                                {
                                    using (WebResponse response = httpWebRequest.GetResponse())
                                    {
                                        ServerChallenge = Convert.FromBase64String(response.Headers["X-app-id-challenge"]);
                                    }
                                }
                            }
                            else
                            {
                                result = false;
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogException(ex);
                            result = false;
                            // Only failures that are not caused by cancellation set an error; a
                            // cancelled attempt leaves newError at None.
                            if (!GlobalCancellationToken.IsCancellationRequested)
                            {
                                newError = LastConnectionError.UnsupportedDevice;
                            }
                        }
                    }

                    if (result)
                    {
                        try
                        {
                            // size goes in as the buffer capacity (512) and is then used as the
                            // byte count to read. Those bytes are decoded as UTF-8 and escaped
                            // before being placed in the query string.
                            byte[] appIdResponse = new byte[512];
                            int size = appIdResponse.Length;

                            DllWrapper.GetAppChallange(ServerChallenge, ServerChallenge.Length, appIdResponse, ref size);

                            // Repeats the identity request with the computed response; success is
                            // judged only by GetResponse not throwing.
                            string url = "https://" + IpAddress + "/tokens/identity?app_id=" + APP_ID + "&app_id_response=" + Uri.EscapeDataString(Encoding.UTF8.GetString(appIdResponse, 0, size));
                            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                            httpWebRequest.CookieContainer = Cookies;
                            if (!GlobalCancellationToken.IsCancellationRequested)
                            {
                                using (GlobalCancellationToken.Register(() => httpWebRequest.Abort()))
                                {
                                    using (httpWebRequest.GetResponse())
                                    {
                                    }
                                }
                            }
                            else
                            {
                                result = false;
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogException(ex);
                            result = false;
                        }
                        finally
                        {
                            // A rejected or failed response is reported as UnsupportedDevice
                            // unless the attempt was cancelled.
                            if (!result && !GlobalCancellationToken.IsCancellationRequested)
                            {
                                newError = LastConnectionError.UnsupportedDevice;
                            }
                        }
                    }

                    // II. CCM Discovery GetVersion
                    if (result)
                    {
                        try
                        {
                            // Stage II expects a flat JSON object of strings. The "version" value
                            // is stored for display even when Utils.CheckCcmVersion then rejects
                            // it.
                            string url = "https://" + IpAddress + "/rawdevice/CCM.Discovery.GetVersion";
                            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                            httpWebRequest.CookieContainer = Cookies;
                            if (!GlobalCancellationToken.IsCancellationRequested)
                            {
                                using (GlobalCancellationToken.Register(() => httpWebRequest.Abort()))
                                {
                                    using (WebResponse rsp = httpWebRequest.GetResponse())
                                    {
                                        using (Stream dataStream = rsp.GetResponseStream())
                                        {
                                            using (StreamReader reader = new StreamReader(dataStream))
                                            {
                                                string responseFromServer = reader.ReadToEnd();
                                                var respObject = JsonConvert.DeserializeObject<Dictionary<string, string>>(responseFromServer);
                                                // A response without a "version" key fails the stage
                                                // and, with no exception recorded, ends as
                                                // IncompatibleVersion.
                                                if (respObject.ContainsKey("version"))
                                                {
                                                    ccmVersion = respObject["version"];
                                                    result = Utils.CheckCcmVersion(ccmVersion);
                                                }
                                                else
                                                {
                                                    result = false;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                result = false;
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogException(ex);
                            lastexcept = ex;
                            result = false;
                        }
                        finally
                        {
                            if (!result && !GlobalCancellationToken.IsCancellationRequested)
                            {
                                // An HTTP error whose x-reason header equals "not_authorized"
                                // becomes Unauthorized. Every other failure, including a version
                                // rejected by the check (where lastexcept is null), becomes
                                // IncompatibleVersion.
                                if ((((lastexcept as WebException)?.Response as HttpWebResponse)?.Headers["x-reason"] == "not_authorized"))
                                {
                                    newError = LastConnectionError.Unauthorized;
                                }
                                else
                                {
                                    newError = LastConnectionError.IncompatibleVersion;
                                }
                            }
                        }
                    }

                    // III. Provisioning GetVersion
                    if (result)
                    {
                        try
                        {
                            // Stage III accepts two shapes: a JSON array in which one element
                            // holds a "Provisioning" value, or an object whose failReason reports
                            // the call as not implemented.
                            string url = "https://" + IpAddress + "/rawdevice/Provisioning.GetVersion";
                            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                            httpWebRequest.CookieContainer = Cookies;
                            if (!GlobalCancellationToken.IsCancellationRequested)
                            {
                                using (GlobalCancellationToken.Register(() => httpWebRequest.Abort()))
                                {
                                    using (WebResponse rsp = httpWebRequest.GetResponse())
                                    {
                                        using (Stream dataStream = rsp.GetResponseStream())
                                        {
                                            using (StreamReader reader = new StreamReader(dataStream))
                                            {
                                                string responseFromServer = reader.ReadToEnd();
                                                var respObject = JToken.Parse(responseFromServer);
                                                if (respObject is JArray)
                                                {
                                                    // The first array element containing a
                                                    // "Provisioning" token supplies the version string;
                                                    // an array without one fails the stage.
                                                    JToken provisioningEntry = (respObject as JArray).FirstOrDefault(e => e.SelectToken("Provisioning") != null);
                                                    if (provisioningEntry != null)
                                                    {
                                                        dvrVersion = provisioningEntry.SelectToken("Provisioning").ToString();
                                                        result = Utils.CheckDvrVersion(dvrVersion);
                                                    }
                                                    else
                                                    {
                                                        result = false;
                                                    }
                                                }
                                                else if ((respObject as JObject)["failReason"].ToString() == "not_implemented")
                                                {
                                                    // The flag is set while result is still true; the
                                                    // finally block below turns it into a failure with
                                                    // its own error code.
                                                    errorNotImplementedProvisioningGetVersion = true;
                                                }
                                                else
                                                {
                                                    result = false;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                result = false;
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogException(ex);
                            lastexcept = ex;
                            result = false;
                        }
                        finally
                        {
                            // Checked first, so UnsupportedDevice2 takes precedence over the
                            // generic mapping below, even when cancellation was requested.
                            if (errorNotImplementedProvisioningGetVersion)
                            {
                                result = false;
                                newError = LastConnectionError.UnsupportedDevice2;
                            }
                            else if (!result && !GlobalCancellationToken.IsCancellationRequested)
                            {
                                if ((((lastexcept as WebException)?.Response as HttpWebResponse)?.Headers["x-reason"] == "not_authorized"))
                                {
                                    newError = LastConnectionError.Unauthorized;
                                }
                                else
                                {
                                    newError = LastConnectionError.IncompatibleVersion;
                                }
                            }
                        }
                    }

                    // IV. Provisioning.GetInfo
                    if (result)
                    {
                        // ReloadDvrInformations takes the same lock again on this thread; Monitor
                        // locks are re-entrant, so this nested lock does not block. Its failure
                        // fails the whole connect.
                        result = ReloadDvrInformations();
                    }

                    if (result)
                    {
                        // The info timer starts only after every stage has passed, so periodic
                        // reloads never run during a handshake.
                        newstatus = ConnectionStatus.Connected;
                        GetInfoTimer.Start();
                    }
                }

                // LastError and the versions are assigned before Status, so handlers reacting to
                // the Status change already see the matching error and version values.
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    LastError = newError;
                    CcmInterfaceVersion = ccmVersion;
                    DvrInterfaceVersion = dvrVersion;
                    Status = newstatus;
                }));
            }, GlobalCancellationToken);
        }

        /// <summary>
        /// Stops periodic reloads, aborts in-flight requests through the cancellation source, stops
        /// discovery on every interface, and then logs out unless the connection had already
        /// failed.
        /// </summary>
        public void Disconnect()
        {
            if (GetInfoTimer.IsEnabled)
            {
                GetInfoTimer.Stop();
            }

            // Cancelling aborts every request registered on the token, including a Connect still
            // in progress, which then leaves its error at None.
            GlobalCancellationTokenSource.Cancel();

            // Clearing the selection detaches the event handler and stops the current interface
            // with Stop(false); the loop below then stops every interface, including that one,
            // with Stop(true).
            CurrentNetworkInterface = null;
            // The keys are copied with ToList before iterating, so the loop does not enumerate the
            // dictionary's live key collection.
            NicData.Keys.ToList().ForEach(nid => NicData[nid].Stop(true));

            // After a failure there is no session worth closing, so Status stays Failed and the
            // cookies are kept until the next Connect replaces them.
            if (Status == ConnectionStatus.Failed)
            {
                return;
            }

            // The logout request has no cancellation registration and no Timeout assigned, because
            // the token has just been cancelled; its errors are only logged.
            lock (Cookies)
            {
                try
                {
                    string url = "https://" + IpAddress + "/Logout";
                    HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                    httpWebRequest.CookieContainer = Cookies;
                    using (httpWebRequest.GetResponse())
                    {
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                }

                // Whatever the logout outcome, the cookies are dropped and Status returns to None.
                Cookies = new CookieContainer();
                Status = ConnectionStatus.None;
            }
        }

        /// <summary>
        /// Does nothing without a selected interface. Otherwise it calls Force when discovery is
        /// idle and Start when it is already running; what each does is up to NicUtility.
        /// </summary>
        public void StartDiscovery()
        {
            if (CurrentNetworkInterface == null)
                return;

            if (!NicData[CurrentNetworkInterface].DiscoveryRunning)
            {
                NicData[CurrentNetworkInterface].Force();
            }
            else
            {
                NicData[CurrentNetworkInterface].Start();
            }
        }

        /// <summary>
        /// Devices is the selected interface's collection, so clearing it empties that interface's
        /// discovered list before discovery runs again.
        /// </summary>
        public void ReloadDevices()
        {
            Devices.Clear();
            StartDiscovery();
        }

        /// <summary>
        /// Asks the recorder to scan from the given interface address and parses the JSON reply
        /// into devices. A cancelled token or any failure yields an empty list, and
        /// connection-level failures also mark the connection offline.
        /// </summary>
        public Task<List<Device>> DiscoveryStep(string ip, CancellationToken token)
        {
            return Task.Run(() =>
            {
                try
                {
                    lock (Cookies)
                    {
                        string url = "https://" + IpAddress + "/rawdevice/CCM.Discovery.Scan?interface=" + ip;
                        HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                        httpWebRequest.Timeout = HttpTimeout;
                        httpWebRequest.CookieContainer = Cookies;
                        // The caller's token, not the global one, both skips and aborts this
                        // request, so Disconnect stops scans through NicUtility.Stop rather than
                        // here.
                        if (!token.IsCancellationRequested)
                        {
                            using (token.Register(() => httpWebRequest.Abort()))
                            {
                                using (WebResponse response = httpWebRequest.GetResponse())
                                {
                                    using (Stream dataStream = response.GetResponseStream())
                                    {
                                        using (StreamReader reader = new StreamReader(dataStream))
                                        {
                                            string responseFromServer = reader.ReadToEnd();
                                            return Utils.ParseJsonDevices(responseFromServer).ToList();
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);

                    if (IsConnectionFailure(ex))
                    {
                        SetOfflineState();
                    }
                }
                return new List<Device>();
            });
        }
        /// <summary>
        /// Sends one blink request per device, one after another, skipping devices with
        /// CanSendBlink false. The result is false if any request failed.
        /// </summary>
        public Task<bool> SendBlinkCommand(IEnumerable<Device> devices)
        {
            return Task.Run(() =>
            {
                bool resultStatus = true;

                foreach (Device device in devices)
                {
                    if (device.CanSendBlink)
                    {
                        try
                        {
                            lock (Cookies)
                            {
                                // The current interface's IP is part of the parameters; with no
                                // interface selected this throws inside the try and counts as a
                                // failed device.
                                string url = String.Format("https://{0}{1}{2}?{3}", IpAddress, "/rawdevice/CCM.Discovery.", "Blink", OperationsParametersHelper.CreateBlinkOperationStringParams(device.DiscoveryProtocol, CurrentNetworkInterface.IP, device.CcmMacAddress, device.ReachableAddress));
                                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                                httpWebRequest.Timeout = HttpTimeout;
                                httpWebRequest.CookieContainer = Cookies;
                                // Cancellation breaks out of the whole loop, leaving the lock. The
                                // result then reflects only the devices already processed, which
                                // is true if none of them failed.
                                if (GlobalCancellationToken.IsCancellationRequested)
                                    break;
                                using (GlobalCancellationToken.Register(() => httpWebRequest.Abort()))
                                {
                                    using (httpWebRequest.GetResponse())
                                    {
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogException(ex);
                            // Lost connectivity also switches to the offline state.
                            if (IsConnectionFailure(ex))
                            {
                                SetOfflineState();
                            }
                            // A failed device does not stop the loop; the remaining devices are
                            // still sent their blink requests.
                            resultStatus = false;
                        }
                    }
                }
                return resultStatus;
            }, GlobalCancellationToken);
        }

        /// <summary>
        /// Tries first with the device's LLA when it has one and retries without it only when that
        /// attempt returns UnreachableDevice. Other errors, such as Unauthorized, are returned
        /// without a retry.
        /// </summary>
        public async Task<LastConnectionError> SendSetPasswordCommand(Device d, string username, string password, string newPassword)
        {
            bool canUseLLA = !string.IsNullOrEmpty(d.LLA);
            LastConnectionError result = await InternalSendSetPasswordCommand(d, username, password, newPassword, canUseLLA);

            if (canUseLLA && result == LastConnectionError.UnreachableDevice)
            {
                result = await InternalSendSetPasswordCommand(d, username, password, newPassword, false);
            }

            return result;
        }

        /// <summary>
        /// Sends the change-password request and maps the outcome to a LastConnectionError; None
        /// means the recorder accepted it.
        /// </summary>
        private Task<LastConnectionError> InternalSendSetPasswordCommand(Device device, string username, string password, string newPassword, bool useLLA)
        {
            return Task.Run(() =>
            {
                var result = LastConnectionError.None;
                try
                {
                    lock (Cookies)
                    {
                        string url = String.Format("https://{0}{1}{2}?{3}",
                            IpAddress, "/rawdevice/CCM.Discovery.", "ChangePassword", OperationsParametersHelper.CreateSetPasswordOperationStringParams(device, username, password, newPassword, useLLA));
                        HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                        httpWebRequest.Timeout = HttpTimeout;
                        httpWebRequest.CookieContainer = Cookies;
                        if (GlobalCancellationToken.IsCancellationRequested)
                        {
                            // A cancelled connection returns Unauthorized without sending
                            // anything.
                            return LastConnectionError.Unauthorized;
                        }
                        using (GlobalCancellationTokenSource.Token.Register(() => httpWebRequest.Abort()))
                        {
                            using (httpWebRequest.GetResponse())
                            {
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                    // Mapping of failures: a connect failure or timeout sets the offline state and
                    // returns UnreachableDevice; HTTP 401 returns Unauthorized; HTTP 500 returns
                    // UnreachableDevice, which lets the caller retry without the LLA; anything
                    // else returns UnknowError.
                    if (IsConnectionFailure(ex))
                    {
                        SetOfflineState();
                        result = LastConnectionError.UnreachableDevice;
                    }
                    else
                    {
                        result = LastConnectionError.UnknowError;
                        HttpWebResponse resp = (ex as WebException)?.Response as HttpWebResponse;
                        if (resp != null && resp.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            result = LastConnectionError.Unauthorized;
                        }
                        else if (resp != null && resp.StatusCode == HttpStatusCode.InternalServerError)
                        {
                            result = LastConnectionError.UnreachableDevice;
                        }
                    }
                }
                return result;
            }, GlobalCancellationToken);
        }

        /// <summary>
        /// True only for a WebException whose Status is ConnectFailure, KeepAliveFailure or
        /// Timeout. HTTP error statuses (ProtocolError), aborted requests (RequestCanceled) and
        /// exceptions of other types all return false.
        /// </summary>
        internal bool IsConnectionFailure(Exception ex)
        {
            var wex = ex as WebException;
            WebExceptionStatus? status = wex?.Status;
            return status == WebExceptionStatus.ConnectFailure || status == WebExceptionStatus.KeepAliveFailure || status == WebExceptionStatus.Timeout;
        }

        /// <summary>
        /// Posts to the dispatcher so it can be called from worker threads; LastError is set before
        /// Status so Status listeners see UnreachableDevice.
        /// </summary>
        internal void SetOfflineState()
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                LastError = LastConnectionError.UnreachableDevice;
                Status = ConnectionStatus.Failed;
            }));
        }

        /// <summary>
        /// Posts one firmware chunk as the request body and reports the HTTP status. It works on a
        /// copy of the cookies instead of taking the shared lock, so chunk uploads do not wait
        /// behind other requests and do not block them.
        /// </summary>
        public Task<UpgradeResponse> SendFirmwareUpgradeChunk(Dictionary<string, string> httpParams, byte[] chunk, CancellationToken token)
        {
            return Task.Run(() =>
            {
                UpgradeResponse result = new UpgradeResponse();
                try
                {
                    // The copy is taken under the lock in GetCookieContainer; cookies the recorder
                    // sets in this response do not reach the shared container.
                    var cookies = GetCookieContainer();
                    string url = string.Format("https://{0}{1}{2}?{3}", IpAddress, "/rawdevice/CCM.Discovery.", "UpgradeChunk", OperationsParametersHelper.DictToParametersString(httpParams));
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                    request.Method = "POST";
                    request.ContentLength = chunk.Length;
                    request.CookieContainer = cookies;

                    // send datas
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(chunk, 0, chunk.Length);
                    }
                    // The body is already written before this check; the token only guards waiting
                    // for and aborting the response. A cancelled token returns an UpgradeResponse
                    // with Success left unset.
                    if (!token.IsCancellationRequested)
                    {
                        using (token.Register(() => request.Abort()))
                        {
                            // Success is set whenever GetResponse returns, which only happens for
                            // success statuses; error statuses throw and fall through to the
                            // catch.
                            using (HttpWebResponse resp = (HttpWebResponse)request.GetResponse())
                            {
                                result.HttpStatus = (int)resp.StatusCode;
                                result.Success = true;
                                return result;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                    if (IsConnectionFailure(ex))
                    {
                        SetOfflineState();
                    }
                }
                return result;
            }, token);
        }

        /// <summary>
        /// Posts the first firmware chunk and expects a JSON array back in which one element
        /// carries the upgradeGuid that identifies the upgrade session.
        /// </summary>
        public Task<UpgradeResponse> SendFirmwareUpgradeStart(Dictionary<string, string> httpParams, byte[] chunk, CancellationToken token)
        {
            return Task.Run(() =>
            {
                UpgradeResponse result = new UpgradeResponse();
                try
                {
                    var cookies = GetCookieContainer();
                    string url = string.Format("https://{0}{1}{2}?{3}", IpAddress, "/rawdevice/CCM.Discovery.", "UpgradeStart", OperationsParametersHelper.DictToParametersString(httpParams));
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                    request.Method = "POST";
                    request.ContentLength = chunk.Length;
                    request.CookieContainer = cookies;

                    // send datas
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(chunk, 0, chunk.Length);
                    }
                    if (!token.IsCancellationRequested)
                    {
                        using (token.Register(() => request.Abort()))
                        {
                            using (HttpWebResponse resp = (HttpWebResponse)request.GetResponse())
                            {
                                using (Stream dataStream = resp.GetResponseStream())
                                {
                                    using (StreamReader reader = new StreamReader(dataStream))
                                    {
                                        string responseFromServer = reader.ReadToEnd();
                                        result.HttpStatus = (int)resp.StatusCode;
                                        // HttpStatus is already stored, so a reply that is not a
                                        // JSON array still returns that status, through the catch,
                                        // with Success unset.
                                        var respObject = JArray.Parse(responseFromServer);
                                        // Success is true only when some element of the array
                                        // contains an upgradeGuid token; the first such element
                                        // supplies the value.
                                        var upgradeGuid = respObject.FirstOrDefault(e => e.SelectToken("upgradeGuid") != null);
                                        if (upgradeGuid != null)
                                        {
                                            result.UpgradeGuid = upgradeGuid.SelectToken("upgradeGuid").ToString();
                                            result.Success = true;
                                        }
                                        return result;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                    if (IsConnectionFailure(ex))
                    {
                        SetOfflineState();
                    }
                }
                return result;
            }, token);
        }

        public string CreateSetupPageUri(Device d)
        {
            string setuppageprefix = "";
            if (d.ProxyHas2Port)
            {
                setuppageprefix = "/proxy?ProxySecurePort=443&ResolveHost=false&ProxyHTTPS=true&address=http://";
            }
            else if (d.SetupIsHttps)
            {
                setuppageprefix = "/proxy?address=https://";
            }
            else
            {
                setuppageprefix = "/proxy?address=http://";
            }

            // A SigPort of 0 means no port suffix, so the target uses the scheme's default port.
            string httpPort = d.SigPort == 0 ? "" : $":{d.SigPort}";
            setuppageprefix = setuppageprefix + d.ReachableAddress + httpPort;

            string setupPage = d.SetupPage;
            // A leading slash is removed because one is added below; otherwise "/index.html" would
            // produce a double slash. An empty setup page leaves just the trailing "/".
            if (setupPage.Length > 0 && setupPage[0] == '/')
            {
                setupPage = setupPage.Substring(1);
            }

            setuppageprefix = setuppageprefix + "/" + setupPage;

            return GetDeviceUrl(setuppageprefix);
        }

        private string GetDeviceUrl(string url)
        {
            return $"https://{IpAddress}{url}";
        }

        /// <summary>
        /// Sends every device in one AddCameras request. It returns null when all succeed, when
        /// cancelled, or when an exception occurs; otherwise it returns the text of the first
        /// error, while a dialog lists all of them.
        /// </summary>
        public Task<string> AddDevices(IEnumerable<Device> devicesToAdd)
        {
            return Task.Run(() =>
            {
                string resultError = null;
                try
                {
                    lock (Cookies)
                    {
                        string url = String.Format("https://{0}{1}{2}", IpAddress, "/rawdevice/Provisioning.", "AddCameras");
                        HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                        httpWebRequest.Timeout = HttpTimeout;
                        string addCamerasRequest = GetJsonForAddDevices(devicesToAdd);
                        httpWebRequest.Method = "POST";
                        // ContentLength is the UTF-8 byte count. StreamWriter on a stream writes
                        // UTF-8 without a byte-order mark by default, so the bytes written match
                        // this length.
                        httpWebRequest.ContentLength = Encoding.UTF8.GetByteCount(addCamerasRequest);
                        httpWebRequest.CookieContainer = Cookies;
                        // devicesToAdd is enumerated several times (building the body, counting,
                        // matching results), and the per-device results are matched by position.
                        // Every enumeration must therefore yield the same devices in the same
                        // order.
                        Logger.Info(string.Format("AddDevices - request for {0} device(s)", devicesToAdd.Count()));
                        using (Stream stream = httpWebRequest.GetRequestStream())
                        {
                            using (StreamWriter sw = new StreamWriter(stream)) { sw.Write(addCamerasRequest); }
                        }
                        // Checked after the body is sent; a cancelled connection returns null
                        // without reading the reply.
                        if (GlobalCancellationToken.IsCancellationRequested)
                        {
                            return resultError;
                        }
                        using (GlobalCancellationToken.Register(() => httpWebRequest.Abort()))
                        {
                            using (WebResponse rsp = httpWebRequest.GetResponse())
                            {
                                using (Stream dataStream = rsp.GetResponseStream())
                                {
                                    using (StreamReader reader = new StreamReader(dataStream))
                                    {
                                        string responseFromServer = reader.ReadToEnd();
                                        Logger.Info(string.Format("AddDevices - DVR response: {0}", responseFromServer));
                                        JToken respObject = JToken.Parse(responseFromServer);

                                        JArray addedDevicesResults = null;
                                        bool isGlobalError = false;
                                        IList<AddDeviceErrorItem> errors = null;

                                        //Object of different type if error at global level:
                                        if (respObject.Count() == 1 && respObject.SelectToken(Constants.AddDevices_RetValues_FailReason) != null)
                                        {
                                            // A global error is a reply whose only top-level entry
                                            // is failReason, for example {"failReason": "..."}. It
                                            // applies to the whole request rather than to
                                            // individual devices.
                                            isGlobalError = true;
                                        }
                                        else
                                        {
                                            // Otherwise the per-device results are read from the
                                            // addedCameras array; a reply without it produces no
                                            // errors and returns null.
                                            JToken addedCamerasToken = respObject.SelectToken("addedCameras");
                                            if (addedCamerasToken != null)
                                            {
                                                addedDevicesResults = JArray.Parse(addedCamerasToken.ToString());
                                            }
                                        }

                                        if (isGlobalError)
                                        {
                                            // A recognized global reason becomes a single item
                                            // naming all devices, and its text is also the return
                                            // value.
                                            errors = new[] { GetGlobalError(respObject) };
                                            resultError = errors[0].Error;
                                        }
                                        else if (addedDevicesResults != null)
                                        {
                                            ObservableCollection<AddDeviceErrorItem> list = CreateDeviceErrorList(devicesToAdd, addedDevicesResults);
                                            if (list != null && list.Count > 0)
                                            {
                                                // Only the first device error is returned to the
                                                // caller; the dialog below shows them all.
                                                errors = list;
                                                resultError = list[0].Error;
                                            }
                                        }

                                        // The dialog is posted to the UI thread and not awaited,
                                        // so the task may complete before the dialog is shown.
                                        if (errors != null)
                                        {
                                            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                                            {
                                                PopupHelper.ShowAddDevicesErrorDialog(Application.Current.MainWindow, errors);
                                            }));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                    // Connection failures only switch to the offline state; other exceptions,
                    // including HTTP error statuses and malformed replies, show a generic error
                    // dialog.
                    if (IsConnectionFailure(ex))
                    {
                        SetOfflineState();
                    }
                    else
                    {
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                        {
                            PopupHelper.ShowAlertDialog(Strings.Error, Strings.AddDevices_GenericError, Application.Current.MainWindow);
                        }));
                    }
                }
                return resultError;
            }, GlobalCancellationToken);
        }

        /// <summary>
        /// Maps the two known global fail reasons, too many cameras and configuration locked, to an
        /// item for all devices; any other reason yields null.
        /// </summary>
        private static AddDeviceErrorItem GetGlobalError(JToken jToken)
        {
            if (AddDevicesResponse_IsTooManyCameraError(jToken))
            {
                return new AddDeviceErrorItem(DeviceClass.Unknown, Strings.AllDevices, Strings.AddDevices_Errors_TooManyCameras);
            }
            else if (AddDevicesResponse_IsConfigLockedError(jToken))
            {
                return new AddDeviceErrorItem(DeviceClass.Unknown, Strings.AllDevices, Strings.AddDevices_Errors_ConfigLocked);
            }

            return null;
        }

        /// <summary>
        /// On a JObject the indexer returns null for a missing key, which is treated as "not this
        /// error".
        /// </summary>
        private static bool AddDevicesResponse_IsTooManyCameraError(JToken jtoken)
        {
            JToken failreason = jtoken[Constants.AddDevices_RetValues_FailReason];

            if (failreason == null)
            {
                return false;
            }

            return failreason.ToString() == Constants.AddDevices_Errors_TooManyCameras;
        }

        private static bool AddDevicesResponse_IsConfigLockedError(JToken jtoken)
        {
            JToken failreason = jtoken[Constants.AddDevices_RetValues_FailReason];

            if (failreason == null)
            {
                return false;
            }

            return failreason.ToString() == Constants.AddDevices_Errors_ConfigLocked;
        }

        /// <summary>
        /// Loads recorder details: the list of added cameras is rebuilt here on the calling thread,
        /// and interface and slot updates are posted to the dispatcher. It returns true once the
        /// reply has been parsed here, before the dispatcher work has run.
        /// </summary>
        public bool ReloadDvrInformations()
        {
            try
            {
                lock (Cookies)
                {
                    string url = "https://" + IpAddress + "/rawdevice/Provisioning.GetInfo";
                    HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                    httpWebRequest.Timeout = HttpTimeout;
                    httpWebRequest.CookieContainer = Cookies;
                    if (!GlobalCancellationToken.IsCancellationRequested)
                    {
                        using (GlobalCancellationToken.Register(() => httpWebRequest.Abort()))
                        {
                            using (WebResponse rsp = httpWebRequest.GetResponse())
                            {
                                using (Stream dataStream = rsp.GetResponseStream())
                                {
                                    using (StreamReader reader = new StreamReader(dataStream))
                                    {
                                        string responseFromServer = reader.ReadToEnd();
                                        JObject json = JObject.Parse(responseFromServer);

                                        // A reply without addedCameras throws, which the outer
                                        // catch turns into a false result.
                                        var cameras = json["addedCameras"].Children().ToList();

                                        // The camera list is cleared and refilled, so it always
                                        // mirrors the latest reply rather than accumulating
                                        // entries.
                                        Information.Cameras.Clear();
                                        foreach (JToken cam in cameras)
                                        {
                                            var ip = cam["ipAddr"].ToString();
                                            var mac = cam["hwAddr"].ToString();
                                            // A camera with a missing or non-numeric field aborts
                                            // the whole reload, unlike interfaces, which are
                                            // checked one at a time below.
                                            var channel = int.Parse(cam["channel"].ToString());
                                            var deviceDesc = new ConnectionInformationAddedCameras(ip, mac, channel);
                                            Information.Cameras.Add(deviceDesc);
                                        }

                                        List<NetworkInterfaceDescriptor> Ifaces = new List<NetworkInterfaceDescriptor>();
                                        foreach (JToken netiface in json["interfaces"].Children().ToList())
                                        {
                                            // Each interface is parsed in its own try, so one
                                            // malformed entry is logged and skipped while the rest
                                            // still load.
                                            try
                                            {
                                                var id = netiface["id"].ToString();
                                                var ip = netiface["ipAddr"].ToString();
                                                var netmask = netiface["netmask"].ToString();
                                                var hwaddr = netiface["hwAddr"].ToString();
                                                bool iscameranetwork = bool.Parse(netiface["isCameraNetwork"].ToString());
                                                var ni = new NetworkInterfaceDescriptor(id, ip, netmask, hwaddr, iscameranetwork);
                                                Ifaces.Add(ni);
                                            }
                                            catch (Exception)
                                            {
                                                Logger.Error("ReloadDvrInformations - skipping invalid interface");
                                            }
                                        }
                                        // Interfaces are matched by MAC address. A new address
                                        // gets a NicUtility and is added to the list; a known one
                                        // is updated in place, so existing bindings keep their
                                        // object. Interfaces missing from the reply are left as
                                        // they are.
                                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                                        {
                                            foreach (var netiface in Ifaces)
                                            {
                                                // sync interfaces
                                                if (!(Information.Interfaces.Any((e) => { return e.MACAddress == netiface.MACAddress; })))
                                                {
                                                    NicData.Add(netiface, new NicUtility(this, netiface));
                                                    Information.Interfaces.Add(netiface);
                                                }
                                                else
                                                {
                                                    Information.Interfaces.Where(e => e.MACAddress == netiface.MACAddress).FirstOrDefault().Update(netiface.Label, netiface.IP, netiface.Netmask, netiface.IsPreferred);
                                                }
                                            }

                                            // These reads run later on the dispatcher, outside the
                                            // try above; an exception thrown here does not reach
                                            // the catch or change the returned value.
                                            Information.DeviceName = json["deviceName"].ToString();
                                            // Fixed at 1 whatever the reply says; no field of the
                                            // reply is read for it.
                                            Information.UpgradeMaximumTaskNumber = 1;
                                            Information.AvailableHybridSlots = int.Parse(json["availableIPSlots"].ToString());
                                            Information.AvailableIPSlots = int.Parse(json["availableHybridSlots"].ToString());

                                            // Sent after the interfaces and counters are updated,
                                            // so receivers see the complete refreshed Information.
                                            Messenger.Default.Send(new DvrInformationsLoadedMessage(Information));
                                        }));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                if (IsConnectionFailure(ex))
                {
                    SetOfflineState();
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Pairs each device with the result at the same position in the array. The index advances
        /// for every device, succeeded or not. For example, three devices with results [success,
        /// NotReachable, success] produce a single error, for the second device.
        /// </summary>
        private static ObservableCollection<AddDeviceErrorItem> CreateDeviceErrorList(IEnumerable<Device> devicesToAdd, JArray json)
        {
            ObservableCollection<AddDeviceErrorItem> errors = new ObservableCollection<AddDeviceErrorItem>();
            int addedDevicesJsonResultIndex = 0;
            foreach (Device device in devicesToAdd)
            {
                if (AddDevicesResponse_IsSuccess(json[addedDevicesJsonResultIndex]))
                {
                    addedDevicesJsonResultIndex++;
                    continue;
                }

                IEnumerable<AddDeviceErrorItem> deviceErrors = AddDevicesResponse_GetErrorsForSingleResponse(device, json[addedDevicesJsonResultIndex]);
                foreach (AddDeviceErrorItem err in deviceErrors)
                {
                    errors.Add(err);
                }

                addedDevicesJsonResultIndex++;
            }

            return errors;
        }

        /// <summary>
        /// Only a success value of "false" (case-insensitive) yields errors. A known reason gives
        /// one item; already-added or out-of-range gives one item per channel listed; an unknown
        /// reason gives one item with the undefined-error text.
        /// </summary>
        private static IEnumerable<AddDeviceErrorItem> AddDevicesResponse_GetErrorsForSingleResponse(IDevice device, JToken singleResponse)
        {
            List<AddDeviceErrorItem> errors = new List<AddDeviceErrorItem>();

            JToken successJT = singleResponse[Constants.AddDevices_RetValues_Success];
            if (successJT != null && successJT.ToString().ToLower().Equals("false"))
            {
                JToken failreasonToken = singleResponse[Constants.AddDevices_RetValues_FailReason];
                if (failreasonToken != null)
                {
                    string error;
                    if (AddDevice_TryGetErrorDescription(failreasonToken, out error))
                    {
                        errors.Add(new AddDeviceErrorItem(device.DeviceClass, device.Name, error));
                    }
                    else if (failreasonToken.ToString() == Constants.AddDevices_Errors_AlreadyAdded || failreasonToken.ToString() == Constants.AddDevices_Errors_OutOfRange)
                    {
                        errors.AddRange(AddDevicesResponse_GetAlreadyAddedErrors(device, singleResponse));
                    }
                }
            }

            return errors;
        }

        /// <summary>
        /// Builds one item per channel listed in the duplicate and out-of-range arrays; entries
        /// that do not parse as integers are skipped.
        /// </summary>
        private static IEnumerable<AddDeviceErrorItem> AddDevicesResponse_GetAlreadyAddedErrors(IDevice device, JToken singleResponse)
        {
            List<AddDeviceErrorItem> errors = new List<AddDeviceErrorItem>();

            JToken duplicatedChannels = singleResponse[Constants.AddDevices_RetValues_Duplicate];
            JToken outOfRangeChannels = singleResponse[Constants.AddDevices_RetValues_OutOfRange];

            if (duplicatedChannels != null)
            {
                JArray array = duplicatedChannels as JArray;
                foreach (JToken duplicatedChannelJToken in array)
                {
                    int channelNumber;
                    if (int.TryParse(duplicatedChannelJToken.ToString(), out channelNumber))
                    {
                        errors.Add(new AddDeviceErrorItem(device.DeviceClass, AddDevicesResponse_GetDeviceAndChannelsDescription(device, channelNumber), Strings.AddDevices_Errors_ChannelDuplicated));
                    }
                }
            }

            if (outOfRangeChannels != null)
            {
                JArray array = outOfRangeChannels as JArray;
                foreach (JToken outOfRangeChannelJToken in array)
                {
                    int channelNumber;
                    if (int.TryParse(outOfRangeChannelJToken.ToString(), out channelNumber))
                    {
                        errors.Add(new AddDeviceErrorItem(device.DeviceClass, AddDevicesResponse_GetDeviceAndChannelsDescription(device, channelNumber), Strings.AddDevices_Errors_ChannelOutOfRange));
                    }
                }
            }

            return errors;
        }

        /// <summary>
        /// For example, a device named "Cam A" and channel 3 give "Cam A - " followed by the
        /// localized channel description formatted with 3.
        /// </summary>
        private static string AddDevicesResponse_GetDeviceAndChannelsDescription(IDevice device, int channelNumber)
        {
            return string.Format("{0} - {1}", device.Name, string.Format(Strings.AddDevices_ChannelDesc, channelNumber));
        }

        /// <summary>
        /// Compares the text of the value in lower case, so a JSON boolean true and the strings
        /// "true" or "True" all count as success; a missing value counts as failure.
        /// </summary>
        private static bool AddDevicesResponse_IsSuccess(JToken jtoken)
        {
            JToken success = jtoken[Constants.AddDevices_RetValues_Success];

            return success != null && success.ToString().ToLower().Equals("true");
        }

        /// <summary>
        /// Returns false, with a null error, only for the already-added and out-of-range reasons,
        /// which the caller expands per channel. Any unrecognized reason returns true with the
        /// undefined-error text.
        /// </summary>
        private static bool AddDevice_TryGetErrorDescription(JToken failreasonToken, out string error)
        {
            error = Strings.AddDevices_Errors_Undefined;

            switch (failreasonToken.ToString())
            {
                case Constants.AddDevices_Errors_UnsupportedModel:
                    error = Strings.AddDevices_Errors_UnsupportedModel;
                    break;
                case Constants.AddDevices_Errors_NotAuthorized:
                    error = Strings.AddDevices_Errors_NotAuthorized;
                    break;
                case Constants.AddDevices_Errors_NotReachable:
                    error = Strings.AddDevices_Errors_NotReachable;
                    break;
                case Constants.AddDevices_Errors_TooManyCameras:
                    error = Strings.AddDevices_Errors_TooManyCameras;
                    break;
                // Non-error
                case Constants.AddDevices_Errors_AlreadyAdded:
                case Constants.AddDevices_Errors_OutOfRange:
                    error = null;
                    return false;
                default:
                    break;
            }

            return true;
        }

        /// <summary>
        /// Produces {"devices": [ ... ]} with one object per device in enumeration order; that
        /// order is what CreateDeviceErrorList relies on to match results. Credentials are sent in
        /// the body.
        /// </summary>
        private static string GetJsonForAddDevices(IEnumerable<Device> devices)
        {
            return new JObject(new JProperty("devices",
            new JArray(from device in devices
                       select new JObject(
                           new JProperty("VendorName", device.Brand),
                           new JProperty("ModelName", device.Model),
                           new JProperty("Username", device.Username),
                           new JProperty("Password", device.Password),
                           new JProperty("ModelID", device.ModelID),
                           new JProperty("SubModelID", device.SubModelID),
                           new JProperty("DeviceName", device.Name),
                           new JProperty("SigPort", device.SigPort),
                           new JProperty("IP", device.ReachableAddress),
                           new JProperty("videoSources", new JArray(GetListOfVideoSourceToAdd(device))),
                           new JProperty("DiscoveryProtocol", device.DiscoveryProtocol)
                       )))).ToString();
        }

        /// <summary>
        /// For encoders, only channels newly added in this session are sent. For example,
        /// ChannelsAdded {1, 2, 3} with OriginalChannelsAdded {1} gives [2, 3]. Any other device
        /// always sends [1].
        /// </summary>
        private static List<int> GetListOfVideoSourceToAdd(Device device)
        {
            if (device.IsEncoder())
            {
                return device.ChannelsAdded.Where((c) => { return !device.OriginalChannelsAdded.Contains(c); }).ToList();
            }
            else
            {
                return new List<int> { 1 };
            }
        }

        /// <summary>
        /// Unlike the password command, any false result from the LLA attempt, not only an
        /// unreachable device, triggers a second attempt without the LLA.
        /// </summary>
        public async Task<bool> SendNetworkConfiguration(Device d, string username, string password)
        {
            bool canUseLLA = !string.IsNullOrEmpty(d.LLA);
            bool result = await InternalSendNetworkConfiguration(d, username, password, canUseLLA);

            if (canUseLLA && result == false)
            {
                result = await InternalSendNetworkConfiguration(d, username, password, false);
            }

            return result;
        }

        /// <summary>
        /// Returns true only when the SetAddress request succeeds; cancellation, a missing selected
        /// interface (through the exception it causes) or any request error return false.
        /// </summary>
        private Task<bool> InternalSendNetworkConfiguration(Device d, string username, string password, bool useLLA)
        {
            return Task.Run(() =>
            {
                bool resultStatus = true;
                try
                {
                    lock (Cookies)
                    {
                        string url = String.Format("https://{0}{1}{2}?{3}", IpAddress, "/rawdevice/CCM.Discovery.", "SetAddress", OperationsParametersHelper.CreateSendNetworkConfigurationStringParams(d, CurrentNetworkInterface.IP, username, password, useLLA));
                        HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                        httpWebRequest.Timeout = HttpTimeout;
                        httpWebRequest.CookieContainer = Cookies;
                        if (GlobalCancellationToken.IsCancellationRequested)
                            return false;
                        using (GlobalCancellationToken.Register(() => httpWebRequest.Abort()))
                        {
                            using (httpWebRequest.GetResponse())
                            {
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                    if (IsConnectionFailure(ex))
                    {
                        SetOfflineState();
                    }
                    resultStatus = false;
                }
                return resultStatus;
            }, GlobalCancellationToken);
        }

        /// <summary>
        /// Copies the cookies for the recorder's host under the lock. The copy is a snapshot: later
        /// logins or logouts do not change it, and changes to it do not reach the shared container.
        /// </summary>
        private CookieContainer GetCookieContainer()
        {
            CookieContainer copy = new CookieContainer();
            lock (Cookies)
            {
                copy.Add(Cookies.GetCookies(new Uri("https://" + IpAddress)));
            }

            return copy;
        }

        /// <summary>
        /// Queries the recorder twice, first for type Onvif2.4 and then for Onvif, and merges the
        /// camera entries of both XML replies into one list in that order. Exceptions are not
        /// caught here; they propagate to the caller.
        /// </summary>
        private OnvifDevicesMessage GetOnvifDevices()
        {
            var list = new List<OnvifDevicesMessage.OnvifDeviceConfiguration>();
            lock (Cookies)
            {
                for (int i = 0; i < 2; i++)
                {
                    string url = "https://" + IpAddress + $"/rawdevice/get?object=camerainfo&type={(i == 0 ? "Onvif2.4" : "Onvif")}";
                    HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                    httpWebRequest.Timeout = HttpTimeout;
                    httpWebRequest.CookieContainer = Cookies;
                    if (!GlobalCancellationToken.IsCancellationRequested)
                    {
                        using (GlobalCancellationToken.Register(() => httpWebRequest.Abort()))
                        {
                            using (WebResponse rsp = httpWebRequest.GetResponse())
                            {
                                using (Stream dataStream = rsp.GetResponseStream())
                                {
                                    using (StreamReader reader = new StreamReader(dataStream))
                                    {
                                        var xml = XElement.Parse(reader.ReadToEnd());
                                        foreach (var camera in xml.Elements("camera"))
                                        {
                                            string name = camera.Element("name").Value;
                                            // A placeholder token in the camera name is replaced
                                            // with the localized IP-camera label; other names are
                                            // kept as they are.
                                            if (name.Contains("<<ip_video>>"))
                                            {
                                                name = name.Replace("<<ip_video>>", Strings.Ip_Camera);
                                            }

                                            // address is the only optional element and defaults to
                                            // an empty string; a missing name, username, password,
                                            // port or id element throws, and a non-numeric port
                                            // throws in Convert.ToInt32.
                                            string ipAddress = camera.Element("address")?.Value ?? "";


                                            string username = camera.Element("username").Value;
                                            string password = camera.Element("password").Value;
                                            int port = Convert.ToInt32(camera.Element("port").Value);
                                            string id = camera.Element("id").Value;

                                            list.Add(new OnvifDevicesMessage.OnvifDeviceConfiguration
                                            {
                                                Id = id,
                                                Name = name,
                                                IpAddress = ipAddress,
                                                Password = password,
                                                Port = port,
                                                Username = username
                                            });
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Called after the lock is released; GetCookieContainer takes the lock again. The
            // message therefore carries a cookie snapshot rather than the shared container. When
            // cancelled, both queries are skipped and the list is empty.
            return new OnvifDevicesMessage(GetCookieContainer(), list);
        }
    }
}
