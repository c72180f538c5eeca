using System.Collections.Generic;
using System.Linq;
using DeploymentTool;
using DeploymentTool.Connection;
using DeploymentTool.Utilities;
using Xunit;

namespace DiscoveryBrowser.Tests
{
    /// <summary>
    /// Devices come from Make.Device, so each test starts from reported values with no edits and no
    /// pending changes.
    /// </summary>
    public class DeviceTests
    {
        [Fact]
        public void EditingAnAddressMarksTheDeviceChangedUntilItIsTypedBack()
        {
            // Change flags compare against the reported value, so typing that value back clears
            // every flag again.
            Device d = Make.Device(ip: "192.0.2.10");

            d.IpAddress = "192.0.2.20";
            Assert.True(d.IsIpAddressChanged);
            Assert.True(d.IsNetworkConfigurationChanged);
            Assert.True(d.IsModified);
            Assert.True(d.IsSavable);

            d.IpAddress = "192.0.2.10";
            Assert.False(d.IsNetworkConfigurationChanged);
            Assert.False(d.IsModified);
        }

        [Theory]
        [InlineData("10.1.2.3", "255.255.0.0", "", true, true)]
        [InlineData("10.1.0.0", "255.255.0.0", "", false, true)]        // network address
        [InlineData("10.1.255.255", "255.255.0.0", "", false, true)]    // broadcast address
        [InlineData("10.1.0.0", "255.0.255.0", "", true, false)]        // bad netmask: address not checked against it
        [InlineData("10.1.2.3", "", "", true, true)]                    // empty netmask allowed
        [InlineData("", "255.255.0.0", "169.254.3.4", true, true)]      // no address, reachable by LLA
        [InlineData("", "255.255.0.0", "", false, true)]
        public void AddressIsCheckedAgainstTheNetmask(string ip, string mask, string lla, bool ipValid, bool maskValid)
        {
            // All starting values are valid, so each row's result comes only from the three fields
            // it sets.
            Device d = Make.Device(ip: "192.0.2.10", mask: "255.255.255.0", lla: "169.254.9.9");

            d.Netmask = mask;
            d.IpAddress = ip;
            d.LLA = lla;

            Assert.Equal(ipValid, d.IsIpAddressValid);
            Assert.Equal(maskValid, d.IsNetmaskValid);
            // IsValid holds only when both the address and the netmask checks pass.
            Assert.Equal(ipValid && maskValid, d.IsValid);
        }

        [Theory]
        [InlineData("Gateway", "", true)]
        [InlineData("Gateway", "192.0.2.300", false)]
        [InlineData("DNS1", "192.0.2.53", true)]
        [InlineData("DNS1", "192.0.2", false)]
        [InlineData("DNS2", "169.254.1.1", false)]   // link-local is no server address
        [InlineData("MAC", "", true)]
        [InlineData("MAC", "Onvif_12", true)]        // stand-in MAC of ONVIF-only devices
        [InlineData("MAC", "00-11-22-33-44-AA", true)]
        [InlineData("MAC", "00:11:22:33:44", false)]
        public void OtherAddressFieldsAcceptEmptyOrWellFormedValues(string field, string value, bool valid)
        {
            Device d = Make.Device();

            switch (field)
            {
                case "Gateway": d.Gateway = value; Assert.Equal(valid, d.IsGatewayValid); break;
                case "DNS1": d.DNS1 = value; Assert.Equal(valid, d.IsDNS1Valid); break;
                case "DNS2": d.DNS2 = value; Assert.Equal(valid, d.IsDNS2Valid); break;
                case "MAC": d.MACAddress = value; Assert.Equal(valid, d.IsMACAddressValid); break;
            }
            // Only one field changes per row, so IsValid follows that field's check.
            Assert.Equal(valid, d.IsValid);
        }

        [Theory]
        [InlineData("lobby-cam_2.a", true)]
        [InlineData("", false)]
        [InlineData("sixteen-chars-xx", false)]  // over MaxNameLength 15
        [InlineData("lobby cam", false)]
        public void EditedNameMustBeAShortHostname(string name, bool valid)
        {
            Device d = Make.Device();

            d.Name = name;

            Assert.Equal(valid, d.IsNameValid);
            Assert.Equal(valid, d.IsValid);
        }

        [Fact]
        public void ReportedNameIsValidEvenWhenTooLong()
        {
            // The length limit applies only to a name the user edits; a 30-character reported name
            // still passes.
            Assert.True(Make.Device(name: "a reported name of 30 chars..").IsNameValid);
        }

        /// <summary>
        /// A duplicated address blocks saving only when the address was edited; an untouched device
        /// with the same flag stays savable.
        /// </summary>
        [Fact]
        public void DuplicatedNewAddressBlocksSaving()
        {
            Device edited = Make.Device();
            Device untouched = Make.Device();

            edited.IpAddress = "192.0.2.20";
            edited.IsIpAddressDuplicated = true;
            untouched.IsIpAddressDuplicated = true;

            Assert.False(edited.IsSavable);
            Assert.True(untouched.IsSavable);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void RestoreRevertsEditsAndKeepsNameAndMacOnRequest(bool restoreNameAndMac)
        {
            // Every edited field differs from its reported value, so a reverted field can be told
            // apart from one left alone.
            Device d = Make.Device(name: "cam1", ip: "192.0.2.10", mac: "00:11:22:33:44:55");
            d.Name = "lobby";
            d.MACAddress = "00:11:22:33:44:66";
            d.IpAddress = "192.0.2.20";
            d.DHCP = true;
            d.FirmwareFilePath = "fw.bin";
            d.AddChannel(1);

            // Network values, DHCP, the firmware file and the channels are reverted either way;
            // name and MAC are reverted only when true is passed.
            d.RestoreOriginalValues(restoreNameAndMac);

            Assert.Equal("192.0.2.10", d.IpAddress);
            Assert.Equal(false, d.DHCP);
            Assert.False(d.IsFirmwareFileSelected);
            Assert.Empty(d.ChannelsAdded);
            Assert.Equal(restoreNameAndMac ? "cam1" : "lobby", d.Name);
            Assert.Equal(restoreNameAndMac ? "00:11:22:33:44:55" : "00:11:22:33:44:66", d.MACAddress);
        }

        [Fact]
        public void RediscoveryShowingTheSavedValuesClearsTheChange()
        {
            Device d = Make.Device(ip: "192.0.2.10");
            d.IpAddress = "192.0.2.20";

            // A rediscovered value equal to the pending edit becomes the new original, so the edit
            // no longer counts as a change.
            d.Update(Make.Device(ip: "192.0.2.20"));

            Assert.Equal("192.0.2.20", d.IpAddress);
            Assert.Equal("192.0.2.20", d.OriginalIpAddress);
            Assert.False(d.IsNetworkConfigurationChanged);
        }

        [Fact]
        public void RediscoveryKeepsPendingEditsAndFollowsTheRest()
        {
            Device d = Make.Device(name: "cam1", ip: "192.0.2.10", lla: "");
            d.Name = "lobby";

            // Only the edited name keeps the user's value; the address, LLA and first-login flag
            // follow the rediscovered device.
            d.Update(Make.Device(name: "cam1", ip: "192.0.2.30", lla: "169.254.3.4", firstLogin: true));

            Assert.Equal("lobby", d.Name);
            Assert.True(d.IsNameChanged);
            Assert.Equal("192.0.2.30", d.IpAddress);
            Assert.False(d.IsIpAddressChanged);
            Assert.Equal("169.254.3.4", d.LLA);
            Assert.True(d.IsFirstLogin);
        }

        [Fact]
        public void ChannelsCountOnceAndCompareWithoutOrder()
        {
            // Four video sources give channels 1 to 4.
            Device d = Make.Device(deviceClass: DeviceClass.Encoder, videoSources: 4);

            d.AddChannel(2);
            // Adding a channel already in the list leaves a single entry.
            d.AddChannel(2);
            Assert.Equal(new[] { 2 }, d.ChannelsAdded);
            // With one of four channels added, Added is neither true nor false.
            Assert.Null(d.Added);
            Assert.True(d.IsChannelsAddedChanged);
            Assert.True(d.IsModified);
            // Channel edits mark the device modified without counting as a network change.
            Assert.False(d.IsNetworkConfigurationChanged);

            d.AddChannel(1); d.AddChannel(4); d.AddChannel(3);
            // The comparison ignores order: 2, 1, 4, 3 matches 1, 2, 3, 4.
            d.OriginalChannelsAdded = new List<int> { 1, 2, 3, 4 };
            Assert.Equal(true, d.Added);
            Assert.False(d.IsChannelsAddedChanged);
        }

        [Fact]
        public void ChannelsReportedByTheRecorderKeepAPendingSelection()
        {
            Device d = Make.Device(deviceClass: DeviceClass.Encoder, videoSources: 4, mac: "00:11:22:33:44:aa");
            d.AddChannel(3);
            // Channel 1 matches by MAC despite the different case, channel 2 by IP; the third
            // entry has another MAC and address, so channel 4 is not taken.
            var cameras = new List<ConnectionInformationAddedCameras>
            {
                new ConnectionInformationAddedCameras("192.0.2.99", "00:11:22:33:44:AA", 1),
                new ConnectionInformationAddedCameras("192.0.2.10", "", 2),
                new ConnectionInformationAddedCameras("192.0.2.98", "00:11:22:33:44:BB", 4),
            };

            new[] { d }.SetChannelsAdded(cameras);

            Assert.Equal(new[] { 1, 2 }, d.OriginalChannelsAdded);
            // Pending channel 3 is kept next to the recorder's channels 1 and 2.
            Assert.Equal(new[] { 1, 2, 3 }, d.ChannelsAdded.OrderBy(c => c));
        }

        [Fact]
        public void PendingChangesAreNetworkEditsFirmwareFilesAndChannels()
        {
            Device untouched = Make.Device(), edited = Make.Device(), firmware = Make.Device(), channel = Make.Device();
            edited.Gateway = "192.0.2.254";
            firmware.FirmwareFilePath = "fw.bin";
            channel.AddDefaultCameraChannel();

            var pending = new[] { untouched, edited, firmware, channel }.GetDevicesWithPendingChanges();

            // The untouched device is left out and the others keep their input order.
            Assert.Equal(new[] { edited, firmware, channel }, pending);
        }

        [Fact]
        public void EndStatesAreNotRunning()
        {
            var ended = new[] { DeviceStatus.Error, DeviceStatus.Aborted, DeviceStatus.ConfigurationChangedFromField, DeviceStatus.FirmwareChangedFromField };

            Assert.All(ended, s => Assert.False(s.IsOperationRunning()));
            Assert.True(DeviceStatus.SendingFirmware.IsOperationRunning());
        }

        [Fact]
        public void FirmwareChangedFromTheFieldDropsTheChosenFile()
        {
            Device d = Make.Device();
            d.FirmwareFilePath = "fw.bin";

            // This status drops the chosen firmware file.
            d.SetStatus(DeviceStatus.FirmwareChangedFromField);

            Assert.False(d.IsFirmwareFileSelected);
            Assert.False(d.IsOperationRunning);
        }

        [Fact]
        public void FailedDeviceCanBeUpgradedAgain()
        {
            Device d = Make.Device();
            d.FirmwareFilePath = "fw.bin";

            // Error keeps the chosen file, so the upgrade can be retried without choosing it
            // again.
            d.SetStatus(DeviceStatus.Error);

            Assert.False(d.IsOperationRunning);
            Assert.True(d.IsFirmwareFileSelected);
        }
    }
}
