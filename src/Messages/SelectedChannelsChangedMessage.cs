using GalaSoft.MvvmLight.Messaging;

namespace DeploymentTool.Messages
{
    /// <summary>
    /// Tells that the sender's channel selection in the add-to-recorder list changed.
    /// </summary>
    public class SelectedChannelsChangedMessage : MessageBase
    {
        public SelectedChannelsChangedMessage(object sender) : base(sender)
        {
        }
    }
}
