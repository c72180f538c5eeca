using System.Collections.ObjectModel;
using System.Linq;
using DeploymentTool;
using DeploymentTool.Connection;
using DeploymentTool.Utilities;
using Xunit;

namespace DiscoveryBrowser.Tests
{
    public class AddressRulesTests
    {
        [Theory]
        [InlineData(null, true)]            // an empty optional field
        [InlineData("192.0.2.10", true)]
        [InlineData("192.0.2.255", false)]  // broadcast as last octet
        [InlineData("192.0.2", false)]
        [InlineData("169.254.1.1", false)]  // link-local
        public void IsValidIp(string ip, bool expected)
        {
            Assert.Equal(expected, ip.IsValidIP());
        }

        [Theory]
        [InlineData("192.0.2.10", "255.255.255.0", true)]
        [InlineData("10.0.1.0", "255.255.0.0", true)]        // a zero octet can still be a host
        [InlineData("192.0.2.0", "255.255.255.0", false)]    // network address
        [InlineData("10.0.255.255", "255.255.0.0", false)]   // broadcast address
        [InlineData("192.0.2.10", "mask", false)]
        [InlineData("host", "255.255.255.0", false)]
        public void IsValidIpWithMaskRejectsNetworkAndBroadcast(string ip, string mask, bool expected)
        {
            Assert.Equal(expected, ip.IsValidIP(mask));
        }

        [Theory]
        [InlineData(null, true)]
        [InlineData("00:11:22:aa:BB:cc", true)]
        [InlineData("00-11-22-AA-BB-CC", true)]
        [InlineData("001122AABBCC", false)]
        [InlineData("00:11:22:AA:BB", false)]
        public void IsValidMacAddress(string mac, bool expected)
        {
            Assert.Equal(expected, Utils.IsValidMACAddress(mac));
        }

        [Theory]
        [InlineData("001122AABBCC", "00:11:22:aa:bb:cc")]
        [InlineData("00-11-22-AA-BB-CC", "00-11-22-aa-bb-cc")]
        [InlineData("Onvif_ABC", "Onvif_ABC")]
        [InlineData("00112233445G", "00112233445G")]
        public void FormatMacAddressAddsColonsAndLowersValidAddresses(string mac, string expected)
        {
            Assert.Equal(expected, Utils.FormatMacAddress(mac));
        }

        [Theory]
        [InlineData("255.255.255.252", true)]
        [InlineData("255.255.248.0", true)]
        [InlineData("255.192.0.0", true)]
        [InlineData("128.0.0.0", true)]
        [InlineData("255.0.255.0", false)]
        [InlineData("255.255.255.1", false)]
        [InlineData("", false)]
        public void IsValidSubnet(string mask, bool expected)
        {
            Assert.Equal(expected, mask.IsValidSubnet());
        }

        [Theory]
        [InlineData("lobby-cam_2.a", true)]
        [InlineData("", true)]
        [InlineData("-lobby", false)]
        [InlineData("lobby-", false)]
        [InlineData("lobby cam", false)]
        public void IsValidHostname(string name, bool expected)
        {
            Assert.Equal(expected, Utils.IsValidHostname(name));
        }

        [Fact]
        public void NextFreeIpSkipsAddressesInTheGrid()
        {
            var grid = new ObservableCollection<Device> { Make.Device(ip: "192.0.2.11"), Make.Device(ip: "192.0.2.12") };

            Assert.Equal("192.0.2.13", Utils.GetNextFreeIp(grid, "192.0.2.10"));
        }

        [Theory]
        [InlineData("192.0.2.250", 5, "", true)]
        [InlineData("192.0.2.250", 5, "192.0.2.251", false)]  // the skip pushes the range past .254
        [InlineData("192.0.2.10", 3, "192.0.2.11", true)]
        [InlineData("192.0.2.252", 4, "", false)]             // too many from the start
        public void WillIpStayInRange(string start, int count, string used, bool expected)
        {
            var grid = new ObservableCollection<Device>(new[] { used }.Where(u => u != "").Select(u => Make.Device(ip: u)));

            Assert.Equal(expected, Utils.WillIpStayInRange(grid, start, count));
        }

        [Theory]
        [InlineData("1.0.0.0", true)]
        [InlineData("1.0.7.3", true)]    // newer build of the same interface
        [InlineData("1.1.0.0", false)]
        [InlineData("2.0.0.0", false)]
        [InlineData("1.0.0", false)]     // exactly four parts
        [InlineData("1.0.a.0", false)]
        public void CheckCcmVersion(string version, bool expected)
        {
            Assert.Equal(expected, Utils.CheckCcmVersion(version));
        }

        [Fact]
        public void RecorderInterfaceVersionCheck()
        {
            Assert.True(Utils.CheckDvrVersion("1.0.2.0"));
            Assert.False(Utils.CheckDvrVersion("0.9.0.0"));
        }

        [Theory]
        [InlineData("1.0.0.0", false)]
        [InlineData("1.0.0.1", true)]
        public void HasCameraLlaFromInterface1001(string version, bool expected)
        {
            Assert.Equal(expected, Utils.HasCameraLLA(new Library(version)));
        }

        private class Library : LocalConnection
        {
            public Library(string version)
            {
                CcmInterfaceVersion = version;
            }
        }
    }
}
