/*
 * Defines the add-to-DVR operation for a single device by passing OperationType.AddToDvr to the
 * base class and fixing its priority and timeout values. The base class's CheckTimeout compares
 * the time elapsed since Start against this Timeout.
 */
using System;
using DeploymentTool.Connection;

namespace DeploymentTool.Operations
{
    /// Operation to add device to DVR list
    public class AddToDvrOperation : OperationBase
    {
        /// Constructor
        public AddToDvrOperation(IConnection connection, Device device)
            : base(connection, OperationType.AddToDvr, device)
        {
        }

        /// Priority
        public override int Priority
        {
            get { return 20; }
        }

        /// Timeout
        public override TimeSpan Timeout
        {
            // Hours 0, minutes 10, seconds 0, so a ten-minute limit.
            get { return new TimeSpan(0, 10, 0); }
        }

        /// string representation
        public override string ToString()
        {
            return String.Format("{0}; Priority: {1}; Timeout: {2};", GetType().Name, Priority, Timeout);
        }
    }
}
