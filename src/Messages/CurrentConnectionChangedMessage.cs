/*
 * Message carrying the connection that has just become current, so MVVM Light messenger
 * subscribers can switch to it.
 */
using GalaSoft.MvvmLight.Messaging;
using DeploymentTool.Connection;

namespace DeploymentTool.Messages
{
    public class CurrentConnectionChangedMessage : MessageBase
    {
        public IConnection CurrentConnection { get; }

        public CurrentConnectionChangedMessage(IConnection connection)
        {
            CurrentConnection = connection;
        }
    }
}
