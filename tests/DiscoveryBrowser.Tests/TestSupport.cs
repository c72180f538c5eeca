using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using DeploymentTool;
using DeploymentTool.Utilities;
using Newtonsoft.Json.Linq;

namespace DiscoveryBrowser.Tests
{
    /// <summary>Builds the devices and discovery replies the tests feed to the code under test.</summary>
    internal static class Make
    {
        private static readonly object Gate = new object();

        /// <summary>Status and operation setters log, and the logger needs a file first.</summary>
        public static void Log()
        {
            lock (Gate)
            {
                if (Logger.LogFileDir == null)
                {
                    Logger.Init("tests", Path.Combine(Path.GetTempPath(), "DiscoveryBrowser.Tests"), LogLevels.Error);
                }
            }
        }

        public static Device Device(string ip = "192.0.2.10", string mask = "255.255.255.0", string name = "cam1",
            string mac = "00:11:22:33:44:55", string serial = "SN1", string protocol = "LAN-Discovery",
            string vendor = "Vendor", string model = "M1", int modelId = 5, int subModelId = 2,
            DeviceClass deviceClass = DeviceClass.Camera, int videoSources = 1, int dhcp = 0, int sigPort = 80,
            string setupPage = "/index.html", bool https = false, bool proxyHas2Port = false, string lla = "",
            bool firstLogin = false, string version = "1.0.0")
        {
            Log();
            return new Device(vendor, vendor, model, "admin", "default-pw", modelId, subModelId, serial, mac, version,
                (int)deviceClass, name, protocol, 2, sigPort, 1, dhcp, ip, mask, "192.0.2.1", "", "", videoSources,
                true, setupPage, https, proxyHas2Port, true, true, true, true, 15, false, firstLogin, null, null, lla);
        }

        /// <summary>One element of the "devices" array of a discovery reply, with every required key.</summary>
        public static JObject DeviceJson(string serial = "SN1", string mac = "001122AABBCC", string ip = "192.0.2.10")
        {
            return new JObject
            {
                ["VendorName"] = "Vendor", ["DisplayVendorName"] = "Vendor Inc", ["ModelName"] = "M1",
                ["DefaultUsername"] = "admin", ["DefaultPassword"] = "default-pw", ["ModelID"] = 5, ["SubModelID"] = 2,
                ["SerialNumber"] = serial, ["MACaddress"] = mac, ["Version"] = "1.0.0", ["DeviceClass"] = 2,
                ["DeviceName"] = "cam1", ["DiscoveryProtocol"] = "LAN-Discovery", ["canSetNetwork"] = 2, ["SigPort"] = 80,
                ["StationID"] = 1, ["DHCP"] = 1, ["IP"] = ip, ["Netmask"] = "255.255.255.0", ["Gateway"] = "192.0.2.1",
                ["DNS1"] = "", ["DNS2"] = "", ["videoSources"] = 1, ["canSendBlink"] = true, ["SetupPage"] = "/",
                ["SetupIsHttps"] = false, ["ProxyHas2Port"] = false, ["CanSendFw"] = true, ["HasSetup"] = true,
                ["canSetDNS2"] = true,
            };
        }

        public static string Reply(params JObject[] devices)
        {
            Log();
            return new JObject { ["devices"] = new JArray(devices) }.ToString();
        }
    }

    /// <summary>
    /// An HTTPS server on 127.0.0.1 with the self-signed Data/localhost.pfx, answering every request with Body,
    /// for the setup page's manifest, which is always fetched over HTTPS. The test classes run one at a time
    /// (xunit.runner.json): under Mono, LocalConnection's address-change handler can close another socket's descriptor.
    /// </summary>
    internal sealed class HttpsServer : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly X509Certificate2 certificate =
            new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "localhost.pfx"), "");

        public string Body { get; set; }

        public string Url => "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/app";

        public HttpsServer()
        {
            // The test's own certificate is trusted, as App trusts a device's self-signed one.
            ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, errors) => true;
            listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (true)
            {
                using (TcpClient client = await listener.AcceptTcpClientAsync())
                using (SslStream ssl = new SslStream(client.GetStream()))
                {
                    await ssl.AuthenticateAsServerAsync(certificate);
                    StreamReader reader = new StreamReader(ssl);
                    while (!string.IsNullOrEmpty(await reader.ReadLineAsync()))
                    {
                    }

                    byte[] body = Encoding.UTF8.GetBytes(Body);
                    byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                    await ssl.WriteAsync(head, 0, head.Length);
                    await ssl.WriteAsync(body, 0, body.Length);
                }
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
