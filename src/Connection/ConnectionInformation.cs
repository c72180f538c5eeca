/*
 * Holds what a connected device reports about its capacity: IP and hybrid slot counts, its network
 * interfaces and added cameras. Upgrade chunk size and task limit are seeded from command-line
 * settings when an instance is created.
 */
using System.Collections.Generic;
using DeploymentTool.Utilities;
using System.Collections.ObjectModel;

namespace DeploymentTool.Connection
{
    public class ConnectionInformation
    {
        public string DeviceName { get; set; } = ""; 
        public int TotalAvailableSlots => AvailableIPSlots + AvailableHybridSlots;
        public int AvailableIPSlots { get; set; }
        public int AvailableHybridSlots { get; set; }
        /// <summary>
        /// Converts the command-line chunk size from megabytes to bytes, e.g. 4 becomes 4194304.
        /// </summary>
        public int UpgradeMaximumChunkSize { get; set; } = CommandLineArgumentsHelper.ChunkSize * 1024 * 1024;
        public int UpgradeMaximumTaskNumber { get; set; }
        public ObservableCollection<NetworkInterfaceDescriptor> Interfaces { get; } = new ObservableCollection<NetworkInterfaceDescriptor>();
        public List<ConnectionInformationAddedCameras> Cameras { get; } = new List<ConnectionInformationAddedCameras>();
        public bool CanAddCameras { get; }
        public ConnectionInformation(bool canAddCameras)
        {
            // Values from 1 to 99 are kept; zero, negative, or 100 and above fall back to 100.
            UpgradeMaximumTaskNumber = CommandLineArgumentsHelper.MaxUpgrades > 0 && CommandLineArgumentsHelper.MaxUpgrades < 100 ? CommandLineArgumentsHelper.MaxUpgrades : 100;
            CanAddCameras = canAddCameras;
        }
    }
}
