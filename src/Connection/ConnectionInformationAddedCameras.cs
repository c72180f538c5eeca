namespace DeploymentTool.Connection
{
    /// <summary>
    /// A camera the recorder already has, on one of its channels.
    /// </summary>
    public class ConnectionInformationAddedCameras
    {
        public string IP { get; }
        public string MACAddress { get; }
        public int Channel { get; }

        public ConnectionInformationAddedCameras(string ip, string mac, int channel)
        {
            IP = ip;
            MACAddress = mac;
            Channel = channel;
        }
    }
}
