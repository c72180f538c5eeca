/*
 * Message with no payload; sending it signals that the device grid was filtered.
 */
using GalaSoft.MvvmLight.Messaging;

namespace DeploymentTool.Messages
{
    public class DeviceGridFilteredMessage : MessageBase
    {
    }
}
