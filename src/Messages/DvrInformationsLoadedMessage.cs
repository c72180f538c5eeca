using DeploymentTool.Connection;
using GalaSoft.MvvmLight.Messaging;

namespace DeploymentTool.Messages
{
    /// <summary>
    /// Carries the recorder's information once it is (re)loaded.
    /// </summary>
    public class DvrInformationsLoadedMessage : MessageBase
    {
        public ConnectionInformation Informations { get; }

        public DvrInformationsLoadedMessage(ConnectionInformation informations)
        {
            Informations = informations;
        }
    }
}
