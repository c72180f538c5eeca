using GalaSoft.MvvmLight.Messaging;

namespace DeploymentTool.Messages
{
    /// <summary>
    /// A named request between view models and views; Content is one of MessageConstants.
    /// </summary>
    public class StringMessage : GenericMessage<string>
    {
        public StringMessage(string content) : base(content)
        {
        }
    }
}
