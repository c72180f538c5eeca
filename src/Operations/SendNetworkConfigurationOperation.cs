/*
 * Network configuration step of a device save job. Priority 1 gives it the lowest value, so it is
 * picked before the firmware upgrade (10).
 */
using System;
using DeploymentTool.Connection;
using DeploymentTool.Utilities;

namespace DeploymentTool.Operations
{
    public class SendNetworkConfigurationOperation : OperationBase
    {
        public SendNetworkConfigurationOperation(IConnection connection, Device device) : base(connection, OperationType.SendNetworkConfiguration, device) { }

        public override int Priority => 1;

        /// <summary>
        /// Minutes taken from the SaveTimeoutTimer command-line setting plus 20 seconds; for
        /// example, a value of 2 gives 00:02:20.
        /// </summary>
        public override TimeSpan Timeout => new TimeSpan(0, CommandLineArgumentsHelper.SaveTimeoutTimer, 20);

        public override string ToString()
        {
            return $"{GetType().Name}; Priority: {Priority}; Timeout: {Timeout};";
        }
    }
}
