/*
 * Drives LocalConnection through IConnection against the device library, with the library's scan
 * pointed at Data/devices.json in the test output folder. xUnit makes a new instance for each
 * test, so every test gets a connection that the constructor connects and Dispose disconnects
 * after clearing the chosen interface with reflection. Discovery, network configuration, password,
 * blink and firmware upgrade calls are each checked through their results. The two firmware tests
 * show that a chunk is accepted under a GUID returned by a start and refused under one that no
 * start returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using DeploymentTool;
using DeploymentTool.Connection;
using Xunit;

namespace DiscoveryBrowser.Tests
{
    /// <summary>
    /// The local jobs through LocalConnection, used as IConnection as the view models use it, with the
    /// device library's stand-in (stubs/netcammng) answering; its Scan returns Data/devices.json.
    /// </summary>
    public class LocalConnectionTests : IDisposable
    {
        /// <summary>
        /// A static constructor runs once, before the first instance, so the setup below is in
        /// place for every Connect.
        /// </summary>
        static LocalConnectionTests()
        {
            // Connect sends the log folder to the library, so the logger is set up first, as App does.
            Make.Log();
            // The path is built from the test output folder, so Data/devices.json has to be copied
            // there for discovery to return its devices.
            Environment.SetEnvironmentVariable("NETCAMMNG_SCAN_FILE",
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "devices.json"));
        }

        // Used through IConnection, as the view models use it.
        readonly IConnection connection = new LocalConnection();

        /// <summary>
        /// Null arguments are passed here; the test below expects Connect to reach Connected with
        /// them.
        /// </summary>
        public LocalConnectionTests()
        {
            connection.Connect(null, null);
        }

        /// <summary>
        /// The interface is cleared before Disconnect, so each test ends with no chosen interface.
        /// </summary>
        public void Dispose()
        {
            SelectInterface(null);
            connection.Disconnect();
        }

        // The CurrentNetworkInterface setter starts that interface's discovery, which reports through
        // Application.Current (PresentationFramework, absent under Mono). Blink and SetAddress only read
        // the interface's IP, so the field is set as it stands once the user has chosen an interface.
        void SelectInterface(NetworkInterfaceDescriptor nic) => typeof(LocalConnection)
            .GetField("_CurrentNetworkInterface", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(connection, nic);

        static readonly NetworkInterfaceDescriptor TestInterface =
            new NetworkInterfaceDescriptor("test (192.0.2.1)", "192.0.2.1", "255.255.255.0", "02:00:00:00:00:01", true);

        /// <summary>
        /// The address given matches TestInterface's IP.
        /// </summary>
        Task<List<Device>> Discover() => connection.DiscoveryStep("192.0.2.1", CancellationToken.None);

        [Fact]
        public void ConnectReachesConnectedWithTheLibraryVersion()
        {
            Assert.Equal(ConnectionStatus.Connected, connection.Status);
            // The library reports this version once Connect has finished.
            Assert.Equal("1.0.0.0", connection.CcmInterfaceVersion);
        }

        [Fact]
        public async Task DiscoveryStepReturnsTheDevicesOfTheScanFile()
        {
            var devices = await Discover();

            // The devices come back in the order of the scan file: camera first, then encoder.
            Assert.Equal(2, devices.Count);
            var camera = devices[0];
            Assert.Equal(("Example", "CAM-100", "SN0001", "Lobby"), (camera.Brand, camera.Model, camera.SerialNumber, camera.Name));
            // CcmMacAddress is the same MAC with its separators removed.
            Assert.Equal(("00:11:22:33:44:55", "001122334455", DeviceClass.Camera), (camera.MACAddress, camera.CcmMacAddress, camera.DeviceClass));
            Assert.Equal(("198.51.100.21", "255.255.255.0", "198.51.100.1", "169.254.10.21"), (camera.IpAddress, camera.Netmask, camera.Gateway, camera.LLA));
            Assert.Equal(((bool?)false, 80, true, true), (camera.DHCP, camera.SigPort, camera.CanSendBlink, camera.SupportsOnvif));
            var encoder = devices[1];
            Assert.Equal(("ENC-4", DeviceClass.Encoder, "Gate", "198.51.100.22"), (encoder.Model, encoder.DeviceClass, encoder.Name, encoder.IpAddress));
            Assert.Equal(((bool?)true, 8080, false, true), (encoder.DHCP, encoder.SigPort, encoder.CanSendBlink, encoder.SetupIsHttps));
        }

        [Fact]
        public async Task SendNetworkConfigurationSucceeds()
        {
            SelectInterface(TestInterface);
            // The name edit is what the configuration carries; the interface must be chosen first,
            // as the comment on SelectInterface explains.
            var device = (await Discover())[0];
            device.Name = "Lobby 2";

            Assert.True(await connection.SendNetworkConfiguration(device, "admin", "admin"));
        }

        [Fact]
        public async Task SendSetPasswordCommandSucceeds()
        {
            // No interface is chosen here, so setting the password does not depend on one.
            var device = (await Discover())[1];

            Assert.Equal(LastConnectionError.None, await connection.SendSetPasswordCommand(device, "admin", "admin", "N3w-secret"));
        }

        [Fact]
        public async Task SendBlinkCommandSucceeds()
        {
            SelectInterface(TestInterface);

            // All discovered devices are sent in one blink call.
            Assert.True(await connection.SendBlinkCommand(await Discover()));
        }

        [Fact]
        public async Task FirmwareUpgradeStartReturnsTheGuidAndChunkSucceeds()
        {
            var device = (await Discover())[0];
            // filesize 8 with chunkSize 4 describes two chunks: bytes 1–4 go with the start, and
            // bytes 5–8 follow as the chunk marked final.
            var start = await connection.SendFirmwareUpgradeStart(new Dictionary<string, string>
            {
                { "brand", device.Brand }, { "model", device.Model }, { "IP", device.ReachableAddress },
                { "port", "80" }, { "filesize", "8" }, { "chunkSize", "4" },
            }, new byte[] { 1, 2, 3, 4 }, CancellationToken.None);

            Assert.True(start.Success);
            Assert.True(Guid.TryParse(start.UpgradeGuid, out _));
            // The chunk is sent under the GUID the start returned; the following test shows any
            // other GUID is refused.
            var chunk = await connection.SendFirmwareUpgradeChunk(ChunkParams(start.UpgradeGuid), new byte[] { 5, 6, 7, 8 }, CancellationToken.None);
            Assert.True(chunk.Success);
            Assert.Equal(200, chunk.HttpStatus);
        }

        [Fact]
        public async Task FirmwareUpgradeChunkOfAnUnknownUpgradeFails()
        {
            // This GUID was never returned by a start, so the connection is expected to report
            // HTTP 500 and the "unknown upgradeGuid" error.
            var chunk = await connection.SendFirmwareUpgradeChunk(ChunkParams("00000000-0000-0000-0000-000000000000"), new byte[] { 1 }, CancellationToken.None);

            Assert.False(chunk.Success);
            Assert.Equal(500, chunk.HttpStatus);
            Assert.Equal("unknown upgradeGuid", chunk.Error);
        }

        /// <summary>
        /// Every chunk here is numbered 1 and flagged final, which fits the two-chunk upload above.
        /// </summary>
        static Dictionary<string, string> ChunkParams(string upgradeGuid) => new Dictionary<string, string>
        {
            { "upgradeGuid", upgradeGuid }, { "chunkSize", "4" }, { "chunkNumber", "1" }, { "finalChunk", "1" },
        };
    }
}
