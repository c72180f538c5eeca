/*
 * Firmware upgrade step of a device save job. Priority 10 puts it after network configuration (1)
 * when the next NotStarted operation is chosen, and it allows 15 minutes before timing out.
 */
using System;
using DeploymentTool.Connection;
using DeploymentTool.Utilities;

namespace DeploymentTool.Operations
{
    public class SendFirmwareUpgradeOperation : OperationBase
    {
        public SendFirmwareUpgradeOperation(IConnection connection, Device device) : base(connection, OperationType.FirmwareUpgrade, device) { }

        public override int Priority => 10;

        public override TimeSpan Timeout => TimeSpan.FromMinutes(15);

        public override string ToString()
        {
            return $"{GetType().Name}; Priority: {Priority}; Timeout: {Timeout};";
        }
    }
}
