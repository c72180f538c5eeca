/*
 * Internal message carrying the device collection that the channels-added tree should be rebuilt
 * from.
 */
using GalaSoft.MvvmLight.Messaging;
using System.Collections.ObjectModel;

namespace DeploymentTool.Messages
{
    class RefreshChannelsAddedTreeMessage : MessageBase
    {
        public ObservableCollection<Device> Devices { get; }

        public RefreshChannelsAddedTreeMessage(ObservableCollection<Device> devices)
        {
            Devices = devices;
        }
    }
}
