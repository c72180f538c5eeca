/*
 * Exercises SaveOperation, OperationsManager, OperationBase timeouts and error text, and
 * OperationsParametersHelper. A SaveOperation built from an edited device holds the operations
 * that device needs; GetNextOperationToRun hands them out one at a time in a fixed order, whatever
 * the list order, and Abort stops the unfinished ones and cancels the save's token. The parameter
 * tests check the dictionaries and query strings built for blink, network configuration and
 * password commands, including which address and credentials are used. Timed is a minimal
 * OperationBase whose timeout the test sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DeploymentTool;
using DeploymentTool.Localization;
using DeploymentTool.Operations;
using DeploymentTool.Utilities;
using Xunit;

namespace DiscoveryBrowser.Tests
{
    public class OperationsTests
    {
        /// <summary>
        /// The IP edit calls for network configuration, the firmware path for an upgrade, and
        /// channel 1 on a four-source encoder for adding to the recorder: all three operations.
        /// </summary>
        private static Device EditedEncoder()
        {
            Device d = Make.Device(deviceClass: DeviceClass.Encoder, videoSources: 4);
            d.IpAddress = "192.0.2.20";
            d.FirmwareFilePath = "fw.bin";
            d.AddChannel(1);
            return d;
        }

        [Fact]
        public void SavingRunsNetworkThenFirmwareThenRecorderWhateverTheListOrder()
        {
            var save = new SaveOperation(EditedEncoder(), null);
            // Reversing the list shows that the run order does not come from the list order.
            save.Operations.Reverse();

            var order = new List<OperationType>();
            // Each operation is marked completed before the next is asked for; null ends the loop.
            for (OperationBase op = save.GetNextOperationToRun(); op != null; op = save.GetNextOperationToRun())
            {
                order.Add(op.Type);
                op.SetCompleted();
            }

            Assert.Equal("SendNetworkConfiguration,FirmwareUpgrade,AddToDvr", string.Join(",", order));
        }

        /// <summary>
        /// For a camera, only adding channel 1 to a one-source device counts; removal, a partial
        /// addition on four sources, or no change adds nothing.
        /// </summary>
        [Theory]
        [InlineData(DeviceClass.Encoder, 4, new int[0], new[] { 1 }, true)]   // encoders: any channel change
        [InlineData(DeviceClass.Encoder, 1, new[] { 1 }, new int[0], true)]
        [InlineData(DeviceClass.Camera, 1, new int[0], new[] { 1 }, true)]    // others: only when fully added
        [InlineData(DeviceClass.Camera, 4, new int[0], new[] { 1 }, false)]
        [InlineData(DeviceClass.Camera, 1, new[] { 1 }, new int[0], false)]
        [InlineData(DeviceClass.Camera, 1, new[] { 1 }, new[] { 1 }, false)]  // no change
        public void AddingToTheRecorderFollowsTheChannelChange(DeviceClass type, int sources, int[] original, int[] now, bool adds)
        {
            Device d = Make.Device(deviceClass: type, videoSources: sources);
            d.OriginalChannelsAdded = original.ToList();
            d.ChannelsAdded = now.ToList();

            var save = new SaveOperation(d, null);

            Assert.Equal(adds ? "AddToDvr" : "", string.Join(",", save.Operations.Select(o => o.Type)));
        }

        [Fact]
        public void AbortStopsWhatIsLeftAndCancelsTheUpload()
        {
            // Network configuration is started and completed; the next operation is started and
            // left running when Abort comes.
            var save = new SaveOperation(EditedEncoder(), null);
            OperationBase network = save.GetNextOperationToRun();
            network.Start();
            network.SetCompleted();
            save.GetNextOperationToRun().Start();

            save.Abort();

            // The completed operation is not stopped, but every other one is, including the one
            // that never started.
            Assert.False(network.IsStopped());
            Assert.All(save.Operations.Where(o => o != network), o => Assert.True(o.IsStopped()));
            Assert.True(save.Token.IsCancellationRequested);
        }

        [Fact]
        public void AQueuedUpgradeIsPendingUntilItIsAborted()
        {
            Device device = EditedEncoder();
            // The manager is one shared instance, so the test aborts its own device to leave no
            // pending upgrade behind.
            OperationsManager manager = OperationsManager.GetInstance();

            manager.AddOperation(new SaveOperation(device, null));
            Assert.True(manager.HasPendingUpgrade());

            manager.AbortOperations(new[] { device });
            Assert.False(manager.HasPendingUpgrade());
        }

        /// <summary>
        /// A timeout of -1 seconds has already passed when checked; 3600 seconds has not.
        /// </summary>
        [Theory]
        [InlineData(-1, true, OperationBaseStatus.Timeout)]
        [InlineData(3600, true, OperationBaseStatus.Started)]
        [InlineData(-1, false, OperationBaseStatus.NotStarted)]  // only a started operation times out
        public void CheckTimeoutEndsAStartedOperationOnlyAfterItsTimeout(int seconds, bool start, OperationBaseStatus expected)
        {
            Make.Log();
            var op = new Timed(TimeSpan.FromSeconds(seconds));
            if (start)
            {
                op.Start();
            }

            op.CheckTimeout();

            Assert.Equal(expected, op.Status);
            Assert.Equal(expected == OperationBaseStatus.Timeout, op.IsFinishedWithErrors());
            Assert.Equal(expected == OperationBaseStatus.Timeout ? Strings.Operation_Error_Timeout : "", op.GetErrorDescription());
        }

        /// <summary>
        /// A null key means the free text itself is expected, and "" means an empty description:
        /// generic errors keep their own text and fall back to the generic string only when it is
        /// empty, a specific type overrides the text, and None gives nothing.
        /// </summary>
        [Theory]
        [InlineData(OperationErrorType.GenericError, "disk full", null)]
        [InlineData(OperationErrorType.GenericError, "", nameof(Strings.Operation_Error_FirmwareUpgrade_Generic))]
        [InlineData(OperationErrorType.FirmwareUploadAuthErr, "disk full", nameof(Strings.Operation_Error_FirmwareUpgrade_AuthenticationError))]
        [InlineData(OperationErrorType.None, "disk full", "")]
        public void ErrorDescriptionPrefersTheSpecificText(OperationErrorType error, string desc, string expectedKey)
        {
            var op = new SendFirmwareUpgradeOperation(null, null) { ErrorType = error, ErrorDesc = desc };

            string expected = expectedKey == null ? desc : expectedKey == "" ? "" : Strings.ResourceManager.GetString(expectedKey);
            Assert.Equal(expected, op.GetErrorDescription());
        }

        [Fact]
        public void BlinkParameters()
        {
            // The colons of the MAC are percent-encoded as %3A.
            Assert.Equal("DiscoveryProtocol=LAN-Discovery&DVR_IP=192.0.2.1&MAC=00%3A11%3A22%3A33%3A44%3A55&IPAddress=192.0.2.10",
                OperationsParametersHelper.CreateBlinkOperationStringParams("LAN-Discovery", "192.0.2.1", "00:11:22:33:44:55", "192.0.2.10"));
        }

        [Fact]
        public void NetworkParametersCarryTheEditsAndTheReportedIdentity()
        {
            // Make sets the reported address and MAC; the lines after are the user's edits.
            Device d = Make.Device(ip: "192.0.2.10", mac: "001122AABBCC");
            d.IpAddress = "192.0.2.20";
            d.MACAddress = "00:11:22:aa:bb:dd";

            var p = OperationsParametersHelper.CreateSendNetworkConfigurationDictParams(d, "192.0.2.1", "u", "p", false);

            Assert.Equal("192.0.2.20", p["IP"]);
            Assert.Equal("192.0.2.10", p["old_IP"]);
            // MAC and old_IP carry what the device reported, and NEWMAC and IP carry the edits.
            Assert.Equal("001122AABBCC", p["MAC"]);
            Assert.Equal("00:11:22:aa:bb:dd", p["NEWMAC"]);
            Assert.Equal("False", p["NameChanged"]);
        }

        [Theory]
        [InlineData(true, null, null, "169.254.3.4", "admin", "default-pw")]  // no credentials: the device defaults
        [InlineData(false, "u", null, "192.0.2.10", "u", null)]               // one given: both as given
        public void NetworkParametersAddressAndCredentials(bool useLla, string user, string password, string oldIp, string expectedUser, string expectedPassword)
        {
            Device d = Make.Device(ip: "192.0.2.10", lla: "169.254.3.4");

            var p = OperationsParametersHelper.CreateSendNetworkConfigurationDictParams(d, "192.0.2.1", user, password, useLla);

            // With useLla true, old_IP is the link-local address instead of the reported IP.
            Assert.Equal(oldIp, p["old_IP"]);
            Assert.Equal(expectedUser, p["username"]);
            Assert.Equal(expectedPassword, p["password"]);
        }

        [Theory]
        [InlineData(true, true, "", "", "169.254.3.4")]       // first login: no current credentials
        [InlineData(false, false, "u", "p", "192.0.2.10")]
        public void SetPasswordParameters(bool firstLogin, bool useLla, string expectedUser, string expectedPassword, string expectedIp)
        {
            // On first login the device has no current credentials, so username and password are
            // sent empty.
            Device d = Make.Device(ip: "192.0.2.10", lla: "169.254.3.4", firstLogin: firstLogin);

            var p = OperationsParametersHelper.CreateSetPasswordOperationDictParams(d, "u", "p", "new-pw", useLla);

            Assert.Equal(expectedUser, p["username"]);
            Assert.Equal(expectedPassword, p["password"]);
            Assert.Equal(expectedIp, p["IP"]);
            Assert.Equal("new-pw", p["newPassword"]);
        }

        [Fact]
        public void ParametersStringJoinsPairsAndEmptiesNulls()
        {
            // Null and empty dictionaries both give an empty string.
            Assert.Equal("", OperationsParametersHelper.DictToParametersString(null));
            Assert.Equal("", OperationsParametersHelper.DictToParametersString(new Dictionary<string, string>()));
            Assert.Equal("a=1&b=", OperationsParametersHelper.DictToParametersString(new Dictionary<string, string> { { "a", "1" }, { "b", null } }));
            // & and = inside a value are encoded, so they cannot split the pair.
            Assert.Equal("password=a%26b%3Dc", OperationsParametersHelper.DictToParametersString(new Dictionary<string, string> { { "password", "a&b=c" } }));
        }

        private class Timed : OperationBase
        {
            private readonly TimeSpan _timeout;

            /// <summary>
            /// No device is needed; the operation type is fixed and only the timeout changes.
            /// </summary>
            public Timed(TimeSpan timeout) : base(null, OperationType.SendNetworkConfiguration)
            {
                _timeout = timeout;
            }

            public override TimeSpan Timeout => _timeout;

            public override int Priority => 1;
        }
    }
}
