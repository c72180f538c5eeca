using DeploymentTool.Connection;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeploymentTool.Utilities
{
    static class OperationsParametersHelper
    {
        /// <summary>
        /// Creates the string of parameters for a blink operation.
        /// </summary>
        /// <param name="discoveryProtocol"></param>
        /// <param name="dvrIp"></param>
        /// <param name="mac"></param>
        /// <param name="ipAddress"></param>
        /// <returns></returns>
        public static string CreateBlinkOperationStringParams(string discoveryProtocol, string dvrIp, string mac, string ipAddress)
        {
            return DictToParametersString(CreateBlinkOperationDictParams(discoveryProtocol, dvrIp, mac, ipAddress));
        }
        /// <summary>
        /// Creates the dictionary of parameters for a blink operation.
        /// </summary>
        /// <param name="discoveryProtocol"></param>
        /// <param name="dvrIp"></param>
        /// <param name="mac"></param>
        /// <param name="ipAddress"></param>
        /// <returns></returns> 
        public static Dictionary<string, string> CreateBlinkOperationDictParams(string discoveryProtocol, string dvrIp, string mac, string ipAddress)
        {
            return new Dictionary<string, string>
                {
                    { "DiscoveryProtocol", discoveryProtocol },
                    { "DVR_IP", dvrIp },
                    { "MAC", mac },
                    { "IPAddress", ipAddress }
                };
        }
        /// <summary>
        /// Creates the string of parameters for a send network configuration operation.
        /// </summary>
        /// <param name="device"></param>
        /// <param name="dvrIp"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="useLLA"></param>
        /// <returns></returns>
        public static string CreateSendNetworkConfigurationStringParams(Device device, string dvrIp, string username, string password, bool useLLA)
        {
            return DictToParametersString(CreateSendNetworkConfigurationDictParams(device, dvrIp, username, password, useLLA));
        }
        /// <summary>
        /// Creates the dictionary of parameters for a send network configuration operation.
        /// </summary>
        /// <param name="device"></param>
        /// <param name="dvrIp"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="useLLA"></param>
        /// <returns></returns>
        public static Dictionary<string, string> CreateSendNetworkConfigurationDictParams(Device device, string dvrIp, string username, string password, bool useLLA)
        {
            // The device defaults are used only when both values are null; if just one is null,
            // both are passed through as given.
            if (username == null && password == null)
            {
                username = device.DefaultUsername;
                password = device.DefaultPassword;
            }

            return new Dictionary<string, string>
            {
                { "DiscoveryProtocol", device.DiscoveryProtocol },
                { "DVR_IP", dvrIp },
                { "MAC", device.CcmMacAddress },
                { "NEWMAC", device.MACAddress },
                { "old_IP", useLLA ? device.LLA : device.OriginalIpAddress },

                { "Name", device.Name },
                { "IP", device.IpAddress },
                { "SubnetMask", device.Netmask },
                { "port", device.SigPort.ToString() },
                { "username", username },
                { "password", password },
                { "Gateway", device.Gateway },
                { "DNS1", device.DNS1 },
                { "DNS2", device.DNS2 },
                { "DHCP", device.DHCP?.ToString() },

                { "ModelName", device.Model },

                { "NameChanged", device.IsNameChanged.ToString() },
                { "SubnetMaskChanged", device.IsNetmaskChanged.ToString() },
                { "GatewayChanged", device.IsGatewayChanged.ToString() },
                { "DNS1Changed", device.IsDNS1Changed.ToString() },
                { "DNS2Changed", device.IsDNS2Changed.ToString() },
                { "DHCPChanged", device.IsDHCPChanged.ToString() },
            };
        }
        /// <summary>
        /// Creates the dictionary of parameters for the first operation of a firmware upgrade.
        /// </summary>
        /// <param name="device"></param>
        /// <param name="fileSize"></param>
        /// <param name="chunkLength"></param>
        /// <returns></returns>
        public static Dictionary<string, string> CreateFirmwareUpgradeStartOperationDictParams(Device device, long fileSize, int chunkLength)
        {
            return new Dictionary<string, string>
                {
                    { "brand", device.Brand },
                    { "model", device.Model },
                    { "username", device.Username },
                    { "password", device.Password },
                    { "IP", device.ReachableAddress },
                    { "port", device.SigPort.ToString() },
                    { "filesize", fileSize.ToString() },
                    { "chunkSize", chunkLength.ToString() },                };
        }
        /// <summary>
        /// Creates the string of parameters for a following operation of a firmware upgrade.
        /// </summary>
        /// <param name="upgradeGuid"></param>
        /// <param name="chunkLength"></param>
        /// <param name="chunkNumber"></param>
        /// <param name="finalChunk"></param>
        /// <returns></returns>
        public static string CreateFirmwareUpgradeChunkOperationStringParams(string upgradeGuid, int chunkLength, int chunkNumber, bool finalChunk)
        {
            return DictToParametersString(CreateFirmwareUpgradeChunkOperationDictParams(upgradeGuid, chunkLength, chunkNumber, finalChunk));
        }
        /// <summary>
        /// Creates the dictionary of parameters for a following operation of a firmware upgrade.
        /// </summary>
        /// <param name="upgradeGuid"></param>
        /// <param name="chunkLength"></param>
        /// <param name="chunkNumber"></param>
        /// <param name="finalChunk"></param>
        /// <returns></returns>
        public static Dictionary<string, string> CreateFirmwareUpgradeChunkOperationDictParams(string upgradeGuid, int chunkLength, int chunkNumber, bool finalChunk)
        {
            return new Dictionary<string, string>
                {
                    { "upgradeGuid",    upgradeGuid },
                    { "chunkSize",      chunkLength.ToString() },
                    { "chunkNumber",    chunkNumber.ToString() },
                    { "finalChunk",     NetCamMng.BoolToString(finalChunk)
                },                };
        }
        /// <summary>
        /// Creates the string of parameters for a set password command.
        /// </summary>
        /// <param name="device"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="newPassword"></param>
        /// <param name="useLLA"></param>
        /// <returns></returns>
        public static string CreateSetPasswordOperationStringParams(Device device, string username, string password, string newPassword, bool useLLA)
        {
            return DictToParametersString(CreateSetPasswordOperationDictParams(device, username, password, newPassword, useLLA));
        }

        internal static Dictionary<string, string> CreateSetPasswordOperationDictParams(Device device, string username, string password, string newPassword, bool useLLA)
        {
            return new Dictionary<string, string> {
                { "brand",       device.Brand },
                { "model",       device.Model },
                { "username",    device.IsFirstLogin ? "" : username },
                { "password",    device.IsFirstLogin ? "" : password },
                { "IP",          useLLA ? device.LLA : device.OriginalIpAddress },
                { "port",        device.SigPort.ToString() },
                { "newPassword", newPassword }};
        }

        public static string DictToParametersString(Dictionary<string, string> dict)
        {
            // Values are URL-encoded, so & or = inside a value stays part of it; null values turn
            // into empty text.
            return dict == null || dict.Count == 0 ? string.Empty : string.Join("&", dict.Select(s => $"{s.Key}={Uri.EscapeDataString(s.Value ?? string.Empty)}"));
        }
    }
}
