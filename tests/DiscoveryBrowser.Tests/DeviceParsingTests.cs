using System;
using System.Collections.ObjectModel;
using System.Linq;
using DeploymentTool;
using DeploymentTool.Utilities;
using Xunit;

namespace DiscoveryBrowser.Tests
{
    public class DeviceParsingTests
    {
        [Fact]
        public void DiscoveryReplyFillsAnEmptyGrid()
        {
            var found = Utils.ParseJsonDevices(Make.Reply(Make.DeviceJson("SN1", "001122AABBCC"), Make.DeviceJson("SN2", "001122AABBCD", "192.0.2.11")));

            var sorted = Utils.UpdateExistingDevices(new ObservableCollection<Device>(), found);

            Assert.Equal(new[] { "SN1", "SN2" }, sorted.Item1.Select(d => d.SerialNumber));
            Assert.Empty(sorted.Item2);
            Assert.Empty(sorted.Item3);
            Device first = sorted.Item1[0];
            Assert.Equal("00:11:22:aa:bb:cc", first.MACAddress);
            Assert.Equal(true, first.DHCP);
            Assert.False(first.IsModified);
        }

        [Fact]
        public void MissingRequiredKeyFailsTheWholeReply()
        {
            var broken = Make.DeviceJson("SN2");
            broken.Remove("SigPort");

            Assert.ThrowsAny<Exception>(() => Utils.ParseJsonDevices(Make.Reply(Make.DeviceJson(), broken)).ToList());
        }

        [Fact]
        public void AbsentOptionalKeysTakeTheirDefaults()
        {
            Device d = Utils.ParseJsonDevices(Make.Reply(Make.DeviceJson())).Single();

            Assert.Equal(15, d.MaxNameLength);
            Assert.False(d.CanSetMACAddress);
            Assert.False(d.CanSetDns1);
            Assert.False(d.IsFirstLogin);
            Assert.Null(d.CanSetPassword);
            Assert.Null(d.DefaultBrowser);
            Assert.Null(d.LLA);
        }

        [Fact]
        public void PresentOptionalKeysAreRead()
        {
            var json = Make.DeviceJson();
            json["canSetMAC"] = true;
            json["MaxNameLength"] = 32;
            json["canSetDNS1"] = true;
            json["isFirstLogin"] = true;
            json["DefaultBrowser"] = "IE";
            json["IpLLA"] = "169.254.3.4";

            Device d = Utils.ParseJsonDevices(Make.Reply(json)).Single();

            Assert.True(d.CanSetMACAddress);
            Assert.Equal(32, d.MaxNameLength);
            Assert.True(d.CanSetDns1);
            Assert.True(d.IsFirstLogin);
            Assert.Equal("IE", d.DefaultBrowser);
            Assert.Equal("169.254.3.4", d.LLA);
        }

        [Theory]
        [InlineData("SE2-100", "1.0.8", false, true)]   // SE2 from 1.0.8 can always set it
        [InlineData("cam-se4", "1.2.0.5", false, true)] // case-insensitive model match, four-part version
        [InlineData("SE4", "1.0.7", false, false)]      // older firmware keeps the reported value
        [InlineData("SE2", "1.0", false, false)]        // fewer than three parts
        [InlineData("SE2", "1.x.9", false, false)]      // non-numeric part
        [InlineData("M1", "2.0.0", false, false)]       // other models keep the reported value
        [InlineData("M1", "1.0.0", true, true)]
        public void CanSetPasswordFollowsTheModelAndVersionRule(string model, string version, bool reported, bool expected)
        {
            var json = Make.DeviceJson();
            json["ModelName"] = model;
            json["Version"] = version;
            json["canSetPassword"] = reported;

            Assert.Equal(expected, Utils.ParseJsonDevices(Make.Reply(json)).Single().CanSetPassword);
        }

        [Fact]
        public void CanSetPasswordStaysUnknownWithoutTheKeyEvenForSe2()
        {
            var json = Make.DeviceJson();
            json["ModelName"] = "SE2";
            json["Version"] = "1.0.8";

            Assert.Null(Utils.ParseJsonDevices(Make.Reply(json)).Single().CanSetPassword);
        }

        [Fact]
        public void RediscoveredDeviceIsUpdatedOnlyWhenItsReportedValuesDiffer()
        {
            Device inGrid = Make.Device(name: "cam1");
            var grid = new ObservableCollection<Device> { inGrid };
            Device renamed = Make.Device(name: "lobby");

            var same = Utils.UpdateExistingDevices(grid, new[] { Make.Device(name: "cam1") });
            var changed = Utils.UpdateExistingDevices(grid, new[] { renamed });

            Assert.True(same.Item1.Count + same.Item2.Count + same.Item3.Count == 0);
            Assert.Empty(changed.Item1);
            Assert.Same(inGrid, changed.Item2.Single().Item1);
            Assert.Same(renamed, changed.Item2.Single().Item2);
        }

        [Fact]
        public void ExtendedEntryReplacesTheWsDiscoveryEntryForTheSameAddress()
        {
            Device ws = Make.Device(protocol: "WS-Discovery", mac: "Onvif_1", serial: "", sigPort: 8080);
            Device extended = Make.Device();

            var sorted = Utils.UpdateExistingDevices(new ObservableCollection<Device> { ws }, new[] { extended });

            Assert.Empty(sorted.Item1);
            Assert.Same(ws, sorted.Item3.Single().Item1);
            Assert.Same(extended, sorted.Item3.Single().Item2);
            Assert.True(extended.SupportsOnvif);
            Assert.Equal(8080, extended.OnvifPort);
        }

        [Fact]
        public void WsDiscoveryEntryForAGridDeviceOnlyAddsItsOnvifPort()
        {
            Device extended = Make.Device();
            Device ws = Make.Device(protocol: "WS-Discovery", mac: "Onvif_1", serial: "", sigPort: 8080);

            var sorted = Utils.UpdateExistingDevices(new ObservableCollection<Device> { extended }, new[] { ws });

            Assert.True(sorted.Item1.Count + sorted.Item2.Count + sorted.Item3.Count == 0);
            Assert.Equal(8080, extended.OnvifPort);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void OnlyTheExtendedEntryOfAPairInOneReplyIsAdded(bool wsFirst)
        {
            Device ws = Make.Device(protocol: "WS-Discovery", mac: "Onvif_1", serial: "");
            Device extended = Make.Device();

            var sorted = Utils.UpdateExistingDevices(new ObservableCollection<Device>(), wsFirst ? new[] { ws, extended } : new[] { extended, ws });

            Assert.Same(extended, sorted.Item1.Single());
        }

        [Theory]
        [InlineData(-1, true)]  // DHCP unknown: the address is copied
        [InlineData(1, false)]  // DHCP on: left without address
        public void PairingByLinkLocalAddressCopiesTheAddressToADeviceWithout(int dhcp, bool copied)
        {
            Device extended = Make.Device(ip: "", lla: "169.254.3.4", dhcp: dhcp);
            Device ws = Make.Device(ip: "192.0.2.10", lla: "169.254.3.4", protocol: "WS-Discovery", mac: "Onvif_1", serial: "");

            Assert.Same(extended, ws.PreferredDevice(extended));
            Assert.Equal(copied ? "192.0.2.10" : "", extended.OriginalIpAddress);
            Assert.Equal(copied ? "192.0.2.10" : "", extended.IpAddress);
        }

        [Theory]
        [InlineData("LAN-Discovery", "00:11:22:33:44:55", "SN1", true)]
        [InlineData("WS-Discovery", "00:11:22:33:44:55", "SN1", false)]  // other protocol
        [InlineData("LAN-Discovery", "00:11:22:33:44:55", "", true)]     // serial not known yet
        [InlineData("LAN-Discovery", "00:11:22:33:44:55", "SN9", false)] // other serial
        [InlineData("LAN-Discovery", "00:11:22:33:44:66", "SN1", false)] // other MAC
        public void SameDeviceNeedsProtocolMacAndSerialToAgree(string protocol, string mac, string serial, bool expected)
        {
            Assert.Equal(expected, Make.Device().SameDevice(Make.Device(protocol: protocol, mac: mac, serial: serial)));
        }

        [Fact]
        public void RecorderDiscoveryMatchesOnMacAlone()
        {
            Device a = Make.Device(protocol: "MND-Discovery", serial: "SN1");

            Assert.True(a.SameDevice(Make.Device(protocol: "MND-Discovery", serial: "SN9")));
        }
    }
}
