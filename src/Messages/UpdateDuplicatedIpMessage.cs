using GalaSoft.MvvmLight.Messaging;

namespace DeploymentTool.Messages
{
    /// <summary>
    /// Asks for the duplicate-IP marks of the devices to be brought up to date.
    /// </summary>
    public class UpdateDuplicatedIpMessage : MessageBase
    {
    }
}
