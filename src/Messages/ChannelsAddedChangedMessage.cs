/*
 * Message carrying the device whose channels-added setting changed, for MVVM Light messenger
 * subscribers.
 */
using GalaSoft.MvvmLight.Messaging;

namespace DeploymentTool.Messages
{
    public class ChannelsAddedChangedMessage : MessageBase
    {
        public Device Device { get; }

        public ChannelsAddedChangedMessage(Device device)
        {
            Device = device;
        }
    }
}
