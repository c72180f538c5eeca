/*
 * Finds devices on the machine's own network adapters and sends them commands through the native
 * NetCamMng wrapper. Connect lists the usable IPv4 adapters into Information.Interfaces and
 * creates one NicUtility per adapter in NicData. It then loads the native library, checks its
 * version and starts a 15-second timer and an address-change handler; both re-scan the adapters
 * and choose a current one when none is set. Setting CurrentNetworkInterface stops the old
 * adapter's NicUtility, starts the new one and exposes its Devices. Device commands pass a command
 * name and a parameter dictionary to NetCamMng, and Disconnect undoes Connect in reverse.
 */
namespace DeploymentTool.Connection
{
    using DeploymentTool.Messages;
    using DeploymentTool.Utilities;
    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.Messaging;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using System.Net.NetworkInformation;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Threading;
    using static DeploymentTool.Utilities.Defaults;

    /// <summary>
    /// Only Status and CurrentNetworkInterface raise PropertyChanged here; Devices and the version
    /// strings change without any notification.
    /// </summary>
    class LocalConnection : IConnection, INotifyPropertyChanged
    {
        private ConnectionStatus _Status;
        /// <summary>
        /// Holds the adapter list that UpdateNetworkInterfaces fills and the refresh handlers read;
        /// this class only adds or updates entries, matched by MAC address.
        /// </summary>
        public ConnectionInformation Information { get; } = new ConnectionInformation(false);
        /// <summary>
        /// CCM Version as X.X.X.X
        /// </summary>
        public string CcmInterfaceVersion { get; protected set; } = "0.0.0.0";
        public string DvrInterfaceVersion { get; protected set; } = "0.0.0.0";
        public string IpAddress { get; set; } = "";
        /// <summary>
        /// Replaced by the selected adapter's NicUtility.Devices whenever CurrentNetworkInterface
        /// is set, so it is the same collection that adapter fills, or a fresh empty one when no
        /// adapter is selected.
        /// </summary>
        public ObservableCollection<Device> Devices { get; protected set; } = new ObservableCollection<Device>();
        /// <summary>
        /// Holds one NicUtility per descriptor, added the first time a MAC address is seen and kept
        /// for the life of the object; every lookup indexes it directly, so a descriptor that
        /// UpdateNetworkInterfaces did not create would throw KeyNotFoundException.
        /// </summary>
        private Dictionary<NetworkInterfaceDescriptor, NicUtility> NicData = new Dictionary<NetworkInterfaceDescriptor, NicUtility>();

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Shared by the blink, password and network-configuration tasks; CancelOperations cancels
        /// it during Disconnect.
        /// </summary>
        private CancellationTokenSource CancellationTokenSource = new CancellationTokenSource();

        private CancellationToken CancellationToken
        {
            get { return CancellationTokenSource.Token; }
        }

        #region NetCamMng interface implementation
        /// <summary>
        /// The parameterless constructor does not load the native library; this instance gives
        /// Connect's first lock an object, and Connect replaces it with the initialized one.
        /// </summary>
        NetCamMng NetCamMng = new NetCamMng(); // DLL C# wrapper
        #endregion

        /// <summary>
        /// The setter raises PropertyChanged on every assignment, even when the value is unchanged.
        /// </summary>
        public ConnectionStatus Status
        {
            get { return _Status; }
            protected set
            {
                _Status = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Status"));
            }
        }

        private NetworkInterfaceDescriptor _CurrentNetworkInterface;

        /// <summary>
        /// The network interface to use for the current connection
        /// </summary>
        public NetworkInterfaceDescriptor CurrentNetworkInterface
        {
            get { return _CurrentNetworkInterface; }
            // The order is: detach and stop the old adapter, attach and start the new one, then
            // store it. Assigning the adapter that is already current therefore stops and restarts
            // it. Assigning null only stops the old one and leaves Devices as an empty collection.
            set
            {
                // Stop the current network interface listening
                if (_CurrentNetworkInterface != null)
                {
                    NicData[_CurrentNetworkInterface].DiscoveryRunningChanged -= DiscoveryRunningChanged;
                    NicData[_CurrentNetworkInterface].Stop(false);
                }

                // Start the new network interface listening
                if (value != null)
                {
                    // The handler is attached before Start, so a running-state change raised
                    // during Start still reaches DiscoveryRunningChanged.
                    NicData[value].DiscoveryRunningChanged += DiscoveryRunningChanged;
                    NicData[value].Start();
                }

                // Set the new value
                _CurrentNetworkInterface = value;
                Devices = value == null ? new ObservableCollection<Device>() : NicData[value].Devices;

                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CurrentNetworkInterface"));
            }
        }

        /// <summary>
        /// The last error encountered when using the connection
        /// </summary>
        public LastConnectionError LastError { get; protected set; }

        /// <summary>
        /// Its interval and Tick handler are set, and the timer started, only in a Connect that
        /// passes the version check.
        /// </summary>
        private DispatcherTimer _refreshNetworkInterfaceTimer = new DispatcherTimer();

        // Constants attribute
        private const int NetworkInterfaceTimer = 15; // 15 seconds

        /// <summary>
        /// Initialize the local connection
        /// </summary>
        public void Connect(string username = null, string password = null, object additionalParams = null)
        {
            // Adapters are listed before the native library loads, so Information.Interfaces is
            // filled even when Connect ends in Failed.
            GetNetworkInfo();

            // Connect diagnostic tool
            bool isInitialized = false;
            lock (this.NetCamMng)
            {
                // Loads the native client from the NCPlugins folder under the application base
                // directory; IsInitialized is true when the native init returns zero or more.
                NetCamMng = new NetCamMng(AppDomain.CurrentDomain.BaseDirectory + @"\NCPlugins");
                isInitialized = NetCamMng.IsInitialized;
            }

            if (isInitialized)
            {
                // Connecting is set only after the library has loaded; a load failure goes
                // straight to Failed.
                Status = ConnectionStatus.Connecting;

                // Check if CCM version is compatible (for GetAddress and SetAddress commands)
                if (ReadCcmVersion() && Utils.CheckCcmVersion(CcmInterfaceVersion))
                {
                    // Set CCM log path and enable logger
                    SetCcmLogPath();
                    // Connect never chooses a current adapter itself. The first address change, or
                    // the first timer tick 15 seconds later, selects one because
                    // _CurrentNetworkInterface is still null.
                    NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
                    _refreshNetworkInterfaceTimer.Interval = TimeSpan.FromSeconds(NetworkInterfaceTimer);
                    _refreshNetworkInterfaceTimer.Tick += RefreshNetworkInterfaceTimer_Tick;
                    _refreshNetworkInterfaceTimer.Start();
                    Status = ConnectionStatus.Connected;
                }
                else
                {
                    // The library loaded but the version could not be read or was rejected; the
                    // handlers above stay detached.
                    LastError = LastConnectionError.IncompatibleVersion;
                    Status = ConnectionStatus.Failed;
                }
            }
            else
            {
                // Unable to connect local diagnostic CCM connection
                LastError = LastConnectionError.ErrorLoadingCCM;
                Status = ConnectionStatus.Failed;
            }
        }

        private void DiscoveryRunningChanged(object sender, EventArgs e)
        {
            // The event can come from a worker thread, so the message is posted to the UI
            // dispatcher and the current adapter is read when the posted action runs; with no
            // adapter left, nothing is searching.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                Messenger.Default.Send(new SearchingChangedMessage(CurrentNetworkInterface != null && NicData[CurrentNetworkInterface].DiscoveryRunning));
            }));
        }

        private bool ReadCcmVersion()
        {
            Dictionary<string, string> result;

            lock (NetCamMng)
            {
                if (NetCamMng.ProcessDeploymentClientCmdToJsonDictionary("GetVersion", new Dictionary<string, string> { }, null, out result, out string contentType, out int httpStatus) != (int)CcmFunctionReturn.NC_FUNCTION_SUCCESS
                    || httpStatus != (int)CcmFunctionStatusCode.NC_FUNCTION_SUCCESS_CODE
                    || !result.ContainsKey("version"))
                {
                    return false;
                }
            }

            CcmInterfaceVersion = result["version"];
            return true;
        }

        /// <summary>
        /// Sends Logger.LogFileDir as "Path" to the native "LogPath" command; the result and status
        /// are ignored.
        /// </summary>
        private void SetCcmLogPath()
        {
            lock (NetCamMng)
            {
                NetCamMng.ProcessDeploymentClientCmdToJsonDictionary("LogPath", new Dictionary<string, string>
                {
                    { "Path", Logger.LogFileDir },
                }, null, out Dictionary<string, string> result, out string contentType, out int httpStatus);
            }
        }

        /// <summary>
        /// Scans in two passes. The first keeps only adapters that Utils.IsValidNetworkInterface
        /// accepts. The second pass runs only when the list is still empty and drops that filter.
        /// Both passes sort by gateway count, descending, so on the first scan an adapter with a
        /// gateway is added first and becomes the preferred one.
        /// </summary>
        private void GetNetworkInfo()
        {
            var networkInterfaces = from x in NetworkInterface.GetAllNetworkInterfaces()
                                    where Utils.IsValidNetworkInterface(x)
                                    orderby x.GetIPProperties().GatewayAddresses.Count descending
                                    select x;

            UpdateNetworkInterfaces(networkInterfaces);

            // Loopback network interface is visible only if other network interface does not exist
            if (Information.Interfaces.Count == 0)
            {
                networkInterfaces = from x in NetworkInterface.GetAllNetworkInterfaces()
                                    orderby x.GetIPProperties().GatewayAddresses.Count descending
                                    select x;

                UpdateNetworkInterfaces(networkInterfaces);
            }
        }

        /// <summary>
        /// Each adapter that is up, supports IPv4 and is not loopback contributes its first IPv4
        /// address with a non-zero mask; adapters with no such address are skipped. The MAC is
        /// built from the hardware bytes as upper-case hex pairs, for example {0x0A, 0xFF} gives
        /// "0A:FF", and serves as the identity key.
        /// </summary>
        private void UpdateNetworkInterfaces(IOrderedEnumerable<NetworkInterface> networkInterfaces)
        {
            foreach (NetworkInterface adapter in networkInterfaces)
            {
                if (adapter.OperationalStatus == OperationalStatus.Up)
                {
                    if (adapter.Supports(NetworkInterfaceComponent.IPv4))
                    {
                        IPInterfaceProperties adapterProperties = adapter.GetIPProperties();

                        // Loopback adapters are filtered out here
                        if (adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                        {
                            UnicastIPAddressInformation ip = adapterProperties.UnicastAddresses.Where(e => (e.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) && e.IPv4Mask.ToString() != "0.0.0.0").FirstOrDefault();
                            if (ip != null)
                            {
                                string Description = adapter.Name + " (" + ip.Address.ToString() + ")";

                                string mac = string.Join(":", (from z in adapter.GetPhysicalAddress().GetAddressBytes()
                                                               select z.ToString("X2")).ToArray());
                                string ip_address = ip.Address.ToString();
                                string mask = ip.IPv4Mask.ToString();
                                // An existing adapter keeps its preferred marker on a later
                                // refresh.
                                bool isPreferred = !Information.Interfaces.Any() || Information.Interfaces.Any(e => e.MACAddress == mac && e.IsPreferred);

                                if (!Information.Interfaces.Any(e => e.MACAddress == mac))
                                {
                                    // The last argument is true only when the list is empty, so of
                                    // the adapters added, only the very first is marked preferred.
                                    NetworkInterfaceDescriptor descriptor = new NetworkInterfaceDescriptor(Description, ip.Address.ToString(), ip.IPv4Mask.ToString(), mac, !Information.Interfaces.Any());
                                    // This branch runs only for a MAC not yet listed, so each
                                    // adapter gets exactly one NicUtility for the life of the
                                    // connection.
                                    NicData.Add(descriptor, new NicUtility(this, descriptor)); // Prepare the class to manage this network interface

                                    Information.Interfaces.Add(descriptor);
                                }
                                else
                                {
                                    // update adapter properties
                                    Information.Interfaces.Where(e => e.MACAddress == mac).FirstOrDefault()
                                        .Update(Description, ip_address, mask, isPreferred);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handle refresh network interface timer tick
        /// </summary>
        private void RefreshNetworkInterfaceTimer_Tick(object sender, EventArgs e)
        {
            // Re-scans the adapters, and only when nothing is selected picks the preferred one, or
            // else the first. An adapter that is already selected stays selected even if its
            // address changed. With an empty list, FirstOrDefault gives null, and assigning null
            // just resets Devices.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                // Get network info
                GetNetworkInfo();

                // Update current adapter if needed
                if (_CurrentNetworkInterface == null)
                {
                    NetworkInterfaceDescriptor d = Information.Interfaces.FirstOrDefault(conn => conn.IsPreferred);
                    CurrentNetworkInterface = d == null ? Information.Interfaces.FirstOrDefault() : d;
                }
            }));
        }

        /// <summary>
        /// Handles network address modified
        /// </summary>
        private void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            // NOTE: It is possible to get "Cannot change ObservableCollection during a CollectionChanged event." when
            // a network interface goes offline/online, even with dispatcher invoke.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                // Get network info
                GetNetworkInfo();

                // Update current adapter if needed
                if (_CurrentNetworkInterface == null)
                {
                    NetworkInterfaceDescriptor d = Information.Interfaces.FirstOrDefault(conn => conn.IsPreferred);
                    CurrentNetworkInterface = d == null ? Information.Interfaces.FirstOrDefault() : d;
                }
            }));
        }

        /// <summary>
        /// The address handler and the timer are detached first, so that this class does not start
        /// a new refresh that would reselect an adapter after the current one is cleared below.
        /// </summary>
        public void Disconnect()
        {
            NetworkChange.NetworkAddressChanged -= NetworkChange_NetworkAddressChanged;
            _refreshNetworkInterfaceTimer.Tick -= RefreshNetworkInterfaceTimer_Tick;
            _refreshNetworkInterfaceTimer.Stop();

            // Current interface will not be active anymore
            CurrentNetworkInterface = null;

            // Stop listening on all interfaces
            foreach (NetworkInterfaceDescriptor nid in NicData.Keys.ToList())
            {
                NicData[nid].Stop(true); // will stop the discovery
            }

            // Tasks started with CancellationToken that have not yet run are cancelled, and the
            // blink loop and network-configuration step stop when they next check it.
            CancelOperations();

            // Release diagnostic tool
            lock (NetCamMng)
            {
                // After this the field is null; the blink and password paths check for null and
                // send nothing.
                NetCamMng.Release();
                NetCamMng = null;
            }

            Status = ConnectionStatus.None;
        }

        /// <summary>
        /// Depending on the current status, this either force the discovery to run or starts it
        /// if it is already/still running. This is used when pressing the search button in the UI.
        /// </summary>
        public void StartDiscovery()
        {
            // Does nothing until an adapter has been selected.
            if (CurrentNetworkInterface == null)
                return;

            if (!NicData[CurrentNetworkInterface].DiscoveryRunning)
            {
                // Force it if it is not running
                NicData[CurrentNetworkInterface].Force();
            }
            else
            {
                // Start it if it is already running
                NicData[CurrentNetworkInterface].Start();
            }
        }

        /// <summary>
        /// Clears the list of devices and then start resending the discovery
        /// </summary>
        public void ReloadDevices()
        {
            // Devices is the selected adapter's own collection, so this empties that adapter's
            // list before discovery is resent.
            Devices.Clear();
            StartDiscovery();
        }

        /// <summary>
        /// Sends "Scan" with the adapter address as the "interface" parameter. The native lock is
        /// held through both the call and the parsing, so scans on several adapters run one after
        /// another.
        /// </summary>
        public Task<List<Device>> DiscoveryStep(string ip, CancellationToken token)
        {
            return Task.Run(() =>
            {
                lock (NetCamMng)
                {
                    // Call "Scan" and parse JSON
                    string jsonRet, contentType; int status;

                    Dictionary<string, string> httpParams = new Dictionary<string, string>
                    {
                        { "interface", ip },
                    };

                    NetCamMng.ProcessDeploymentClientCmd("Scan", httpParams, null, out jsonRet, out contentType, out status);
                    return Utils.ParseJsonDevices(jsonRet).ToList();
                }
            });
        }

        /// <summary>
        /// Sends a blink to each device whose CanSendBlink is true and keeps going after a failure.
        /// The result is false if any attempted blink failed, and true when nothing was attempted.
        /// Cancellation breaks the loop and returns the status reached so far.
        /// </summary>
        public Task<bool> SendBlinkCommand(IEnumerable<Device> devices)
        {
            return Task.Run(() =>
            {
                bool status = true;

                foreach (Device d in devices)
                {
                    if (CancellationToken.IsCancellationRequested)
                        break;

                    if (d.CanSendBlink)
                    {
                        Dictionary<string, string> httpParams = OperationsParametersHelper.CreateBlinkOperationDictParams(d.DiscoveryProtocol, CurrentNetworkInterface.IP, d.CcmMacAddress, d.ReachableAddress);
                        if (NetCamMng != null)
                        {
                            int retValue = NetCamMng.ProcessDeploymentClientCmd("Blink", httpParams, null, out string content, out string contentType, out int httpStatus);
                            if (retValue != (int)CcmFunctionReturn.NC_FUNCTION_SUCCESS
                                || httpStatus != (int)CcmFunctionStatusCode.NC_FUNCTION_SUCCESS_CODE)
                            {
                                LogError("Blink", retValue, httpStatus, content);
                                status = false;
                            }
                        }
                    }
                }

                return status;
            }, CancellationToken);
        }

        /// <summary>
        /// When the device has a link-local address, that address is tried first, and a retry
        /// without it happens only on UnreachableDevice. For example, an Unauthorized result over
        /// the link-local address is returned at once, without a second attempt.
        /// </summary>
        public async Task<LastConnectionError> SendSetPasswordCommand(Device d, string username, string password, string newPassword)
        {
            bool canUseLLA = !string.IsNullOrEmpty(d.LLA);
            LastConnectionError status = await InternalSendSetPasswordCommand(d, username, password, newPassword, useLLA: canUseLLA);
            if (canUseLLA && status == LastConnectionError.UnreachableDevice)
            {
                status = await InternalSendSetPasswordCommand(d, username, password, newPassword, useLLA: false);
            }

            return status;
        }

        /// <summary>
        /// Maps a failed call by HTTP status: the unauthorized code gives Unauthorized, the
        /// internal-error code gives UnreachableDevice, and any other status gives UnknowError. A
        /// successful call returns None.
        /// </summary>
        private Task<LastConnectionError> InternalSendSetPasswordCommand(Device d, string username, string password, string newPassword, bool useLLA)
        {
            return Task.Run(() =>
            {
                LastConnectionError status = LastConnectionError.None;

                Dictionary<string, string> httpParams = OperationsParametersHelper.CreateSetPasswordOperationDictParams(d, username, password, newPassword, useLLA);
                if (NetCamMng != null)
                {
                    int retValue = NetCamMng.ProcessDeploymentClientCmd("ChangePassword", httpParams, null, out string content, out string contentType, out int httpStatus);
                    if (retValue != (int)CcmFunctionReturn.NC_FUNCTION_SUCCESS
                        || httpStatus != (int)CcmFunctionStatusCode.NC_FUNCTION_SUCCESS_CODE)
                    {
                        LogError("ChangePassword", retValue, httpStatus, content);

                        if (httpStatus == (int)CcmFunctionStatusCode.NC_FUNCTION_UNAUTHORIZED_CODE)
                        {
                            status = LastConnectionError.Unauthorized;
                        }
                        else if (httpStatus == (int)CcmFunctionStatusCode.NC_FUNCTION_INTERNAL_ERROR_CODE)
                        {
                            status = LastConnectionError.UnreachableDevice;
                        }
                        else
                        {
                            status = LastConnectionError.UnknowError;
                        }
                    }
                }

                return status;
            }, CancellationToken);
        }

        public string CreateSetupPageUri(Device d)
        {
            string proto = string.Format("http{0}", d.SetupIsHttps ? "s" : string.Empty);
            string path = d.SetupPage;
            if (path.StartsWith("/"))
            {
                // Make sure base URI will append the path without double "/"
                path = path.Substring(1);
            }

            string port = d.SigPort == 0 ? "" : string.Format(":{0}", d.SigPort);

            return proto + "://" + d.ReachableAddress + port + "/" + path;
        }

        /// <summary>
        /// Unlike the password path, any failure over the link-local address leads to one retry
        /// without it.
        /// </summary>
        public async Task<bool> SendNetworkConfiguration(Device d, string username, string password)
        {
            bool canUseLLA = !string.IsNullOrEmpty(d.LLA);
            bool success = await InternalSendNetworkConfiguration(d, username, password, useLLA: canUseLLA);
            if (canUseLLA && !success)
            {
                success = await InternalSendNetworkConfiguration(d, username, password, useLLA: false);
            }

            return success;
        }

        /// <summary>
        /// Returns false without sending if cancellation was already requested. Otherwise it sends
        /// "SetAddress" built from the device, the selected adapter's IP and the credentials, and
        /// succeeds only when both the native return code and the HTTP status show success.
        /// </summary>
        private Task<bool> InternalSendNetworkConfiguration(Device d, string username, string password, bool useLLA)
        {
            return Task.Run(() =>
            {
                Logger.Debug(string.Format("Created thread {0}", Thread.CurrentThread.ManagedThreadId));
                bool status = true;

                // Cancelation was requested?
                if (CancellationToken.IsCancellationRequested)
                    return false;

                // Send the IP info to the device
                var cmdName = "SetAddress";
                var httpParams = OperationsParametersHelper.CreateSendNetworkConfigurationDictParams(d, CurrentNetworkInterface.IP, username, password, useLLA);
                int retValue = NetCamMng.ProcessDeploymentClientCmd(cmdName, httpParams, null, out string content, out string contentType, out int httpStatus);
                if (retValue != (int)CcmFunctionReturn.NC_FUNCTION_SUCCESS
                    || httpStatus != (int)CcmFunctionStatusCode.NC_FUNCTION_SUCCESS_CODE)
                {
                    LogError(cmdName, retValue, httpStatus, content);
                    status = false;
                }

                Logger.Debug(string.Format("End of thread {0}", Thread.CurrentThread.ManagedThreadId));
                return status;
            });
        }

        /// <summary>
        /// Writes the command name, native return code, HTTP status and response body to one error
        /// log entry.
        /// </summary>
        private void LogError(string commandName, int retValue, int httpStatus, string content)
        {
            Logger.Error(string.Format("local connection message error:\n" +
                "commandName: '{0}' - retValue: '{1}' - httpStatus: '{2}' - content: '{3}'",
                commandName, retValue, httpStatus, content));
        }

        /// <summary>
        /// Success is judged by the HTTP status alone. A success status without "upgradeGuid"
        /// returns with Success unset and Error null. A failure status reads the "error" key, and
        /// if that key is absent the exception handler below turns it into HttpStatus -1. Any
        /// exception, including one from the native call or JSON parsing, gives HttpStatus -1 with
        /// Error and UpgradeGuid null.
        /// </summary>
        public Task<UpgradeResponse> SendFirmwareUpgradeStart(Dictionary<string, string> httpParams, byte[] chunk, CancellationToken token)
        {
            return Task.Run(() =>
            {
                UpgradeResponse res = new UpgradeResponse();

                try
                {
                    NetCamMng.ProcessDeploymentClientCmdToJsonDictionary("UpgradeStart", httpParams, chunk, out Dictionary<string, string> response, out string contentType, out res.HttpStatus);

                    if (res.HttpStatus == (int)CcmFunctionStatusCode.NC_FUNCTION_SUCCESS_CODE)
                    {
                        // Get the upgradeGuid
                        if (!response.ContainsKey("upgradeGuid"))
                        {
                            Logger.Error(string.Format("Upgrade start operation response miss the {0} parameter", "upgradeGuid"));
                            res.Error = null;
                            return res;
                        }

                        res.UpgradeGuid = response["upgradeGuid"];
                        res.Success = true;
                        return res;
                    }
                    else
                    {
                        // Error
                        res.Error = response["error"];
                        return res;
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                    res.Error = null;
                    res.HttpStatus = -1;
                    res.UpgradeGuid = null;
                    return res;
                }
            }, token);
        }


        /// <summary>
        /// Sends one firmware chunk under the given httpParams. As with the start call, success
        /// rests only on the HTTP status, a failure reads "error", and any exception gives
        /// HttpStatus -1 with Error null.
        /// </summary>
        public Task<UpgradeResponse> SendFirmwareUpgradeChunk(Dictionary<string, string> httpParams, byte[] chunk, CancellationToken token)
        {
            return Task.Run(() =>
            {
                UpgradeResponse res = new UpgradeResponse();

                try
                {
                    NetCamMng.ProcessDeploymentClientCmdToJsonDictionary("UpgradeChunk", httpParams, chunk, out Dictionary<string, string> response, out string contentType, out res.HttpStatus);

                    if (res.HttpStatus == (int)CcmFunctionStatusCode.NC_FUNCTION_SUCCESS_CODE)
                    {
                        res.Success = true;
                        return res;
                    }
                    else
                    {
                        res.Error = response["error"];
                        return res;
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                    res.Error = null;
                    res.HttpStatus = -1;
                    return res;
                }
            }, token);
        }

        public Task<string> AddDevices(IEnumerable<Device> devices)
        {
            // A local connection cannot add devices, so this always throws NotSupportedException.
            throw new NotSupportedException("LocalConnection does not support AddDevices()");
        }

        /// <summary>
        /// Cancel all the running operations
        /// </summary>
        private void CancelOperations()
        {
            CancellationTokenSource.Cancel();
        }
    }
}
