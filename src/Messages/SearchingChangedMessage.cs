using GalaSoft.MvvmLight.Messaging;

namespace DeploymentTool.Messages
{
    /// <summary>
    /// Tells whether a discovery is running on the current network interface.
    /// </summary>
    public class SearchingChangedMessage : MessageBase
    {
        public bool Searching { get; }

        public SearchingChangedMessage(bool searching)
        {
            Searching = searching;
        }
    }
}
