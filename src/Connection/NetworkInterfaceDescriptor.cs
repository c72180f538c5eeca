/*
 * Describes one network interface and notifies listeners when its details are refreshed. The MAC
 * address is fixed at construction; Update replaces everything else.
 */
using System.ComponentModel;

namespace DeploymentTool.Connection
{
    /// <summary>
    /// A network interface the devices are discovered on; its MAC address identifies it.
    /// </summary>
    public class NetworkInterfaceDescriptor : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public string Label { get; private set; }
        public string IP { get; private set; }
        public string Netmask { get; private set; }
        /// <summary>
        /// Get-only, so it is the one value Update never changes.
        /// </summary>
        public string MACAddress { get; }
        public bool IsPreferred { get; private set; }

        public NetworkInterfaceDescriptor(string label, string ip, string netmask, string macAddress, bool isPreferred)
        {
            MACAddress = macAddress;
            // The constructor goes through Update. No handler can be attached yet, so the event
            // reaches no one here.
            Update(label, ip, netmask, isPreferred);
        }

        public void Update(string label, string ip, string netmask, bool isPreferred)
        {
            Label = label;
            IP = ip;
            Netmask = netmask;
            IsPreferred = isPreferred;
            // An empty property name tells WPF bindings that every property of the object changed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }

        public override string ToString()
        {
            return Label;
        }
    }
}
