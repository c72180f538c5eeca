using GalaSoft.MvvmLight.Messaging;

namespace DeploymentTool.Messages
{
    /// <summary>
    /// Tells that the selected devices or their values changed.
    /// </summary>
    public class SelectedDevicesChangedMessage : MessageBase
    {
    }
}
