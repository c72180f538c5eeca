/*
 * Groups the operations needed to save one device and orders their execution. The constructor adds
 * network configuration, firmware upgrade and Add To DVR operations depending on the device flags.
 * OperationsManager then asks for the current or next operation on each tick. A private
 * CancellationTokenSource gives the firmware upload a token that Abort cancels.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DeploymentTool.Connection;
using DeploymentTool.Localization;
using DeploymentTool.Utilities;

namespace DeploymentTool.Operations
{
    // aka Task : encapsulates a list of operations for a device
    // if an error occurs, the list of operations is not performed
	// this class is not thread safe
	public class SaveOperation
	{
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Passed to ExecuteSendFirmwareUpgradeOperation, which checks it between chunks.
        /// </summary>
        public CancellationToken Token => _cancellationTokenSource.Token;

        public Device Device { get; }
		public List<OperationBase> Operations { get; }

		public SaveOperation(Device device, IConnection connection)
		{
            _cancellationTokenSource = new CancellationTokenSource();
            Device = device;
			Operations = new List<OperationBase>();

            if (Device.IsNetworkConfigurationChanged)
			{
				Operations.Add(new SendNetworkConfigurationOperation(connection, device));
			}

			if (Device.IsFirmwareFileSelected)
			{
				Operations.Add(new SendFirmwareUpgradeOperation(connection, device));
            }

            // Encoders get an Add To DVR operation whenever channels changed. Other devices get
            // one only when Added is true, and Added being null or false adds nothing.
            if (Device.IsChannelsAddedChanged)
            {
                if (Device.IsEncoder())
                {
                    Operations.Add(new AddToDvrOperation(connection, device));
                }
                else
                {
                    if (Device.Added.HasValue)
                    {
                        if (Device.Added.Value)
                        {
                            Operations.Add(new AddToDvrOperation(connection, device));
                        }
                    }
                }
            }
		}

		internal OperationBase GetFirstOperation()
		{
			// Lowest Priority value first, whatever the operation's status.
			return Operations.OrderBy(o => o.Priority).FirstOrDefault();
        }

		internal OperationBase GetRunningOperation()
		{
            return GetRunningOperations().FirstOrDefault();
        }

        internal IEnumerable<OperationBase> GetRunningOperations()
        {
            return Operations.Where(op => op.IsRunning());
        }

        internal OperationBase GetCurrentOperation()
        {
            return GetCurrentOperations().FirstOrDefault();
        }

        internal IEnumerable<OperationBase> GetCurrentOperations()
        {
            // Queued counts as current, so ExecuteOperations retries a queued operation before
            // moving on to the next NotStarted one.
            return Operations.Where(op => op.IsRunning() || op.IsQueued());
        }

        internal OperationBase GetNextOperationToRun()
        {
            // Picks the NotStarted operation with the lowest Priority value; network configuration
            // (1) comes before firmware upgrade (10).
            return Operations.Where(o => o.Status == OperationBaseStatus.NotStarted).OrderBy(o => o.Priority).FirstOrDefault();
		}

        /// <summary>
        /// Stops every operation not completed or already stopped, including ones that failed. It
        /// then cancels the token so an upload in progress ends at its next chunk.
        /// </summary>
        internal void Abort()
        {
            foreach (OperationBase op in Operations)
            {
                if (!op.IsCompleted() && !op.IsStopped())
                {
                    op.Stop();
                }
            }
            _cancellationTokenSource?.Cancel();
        }
    }

}
