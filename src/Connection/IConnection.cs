/*
 * The contract that the local device library and a recorder connection both fulfil, so the views
 * and view models work through one type. It raises PropertyChanged, and MainWindow watches Status
 * to learn when Information and the interfaces can be read. Device operations return tasks, and
 * the long ones take a CancellationToken.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace DeploymentTool.Connection
{
    /// <summary>
    /// A way to reach the devices: the local device library, or a recorder.
    /// </summary>
    public interface IConnection : INotifyPropertyChanged
    {
        ConnectionStatus Status { get; }
        ConnectionInformation Information { get; }
        string CcmInterfaceVersion { get; }
        string DvrInterfaceVersion { get; }
        string IpAddress { get; }
        /// <summary>
        /// Settable. MainWindow fills it once after Connected, and only while it is still null.
        /// </summary>
        NetworkInterfaceDescriptor CurrentNetworkInterface { get; set; }
        ObservableCollection<Device> Devices { get; }
        LastConnectionError LastError { get; }

        /// <summary>
        /// The local connection is connected with null username and password. additionalParams may
        /// be left out.
        /// </summary>
        void Connect(string username, string password, object additionalParams = null);
        void Disconnect();
        void StartDiscovery();
        void ReloadDevices();
        Task<List<Device>> DiscoveryStep(string ipToDiscover, CancellationToken token);
        Task<bool> SendBlinkCommand(IEnumerable<Device> devices);
        /// <summary>
        /// Returns the error kind rather than a bool, so the caller can tell why a password change
        /// failed.
        /// </summary>
        Task<LastConnectionError> SendSetPasswordCommand(Device d, string username, string password, string newPassword);
        string CreateSetupPageUri(Device d);
        Task<bool> SendNetworkConfiguration(Device d, string username, string password);
        /// <summary>
        /// A firmware upgrade is a start call followed by chunk calls. Each carries HTTP parameters
        /// and one byte chunk and can be cancelled.
        /// </summary>
        Task<UpgradeResponse> SendFirmwareUpgradeStart(Dictionary<string, string> httpParams, byte[] chunk, CancellationToken token);
        Task<UpgradeResponse> SendFirmwareUpgradeChunk(Dictionary<string, string> httpParams, byte[] chunk, CancellationToken token);
        Task<string> AddDevices(IEnumerable<Device> devices);
    }
}
