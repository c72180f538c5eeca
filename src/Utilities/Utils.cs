/*
 * Collects stateless helpers used across the tool: interface-version checks, parsing discovered
 * devices from JSON and merging them into an observable device list, field validation for IP,
 * netmask, MAC and host names, and sequential IP allocation built on GetNetworkPart,
 * GetAddressPart and IsIpAlreadyInUse. For firmware, AnalyzeFirmwarePackage runs
 * GetUpgFileAndDetailsFromZip on a worker thread. That method checks every ZIP entry with
 * IsPathInsideFolder, extracts the package into a fresh temporary folder and reads upgrade.xml
 * into an UpgradeFileDescriptor, whose nested nodes later answer whether a device is compatible.
 * The only shared state is the version constants and two lazily filled caches, for the OS family
 * and for Internet Explorer availability. The browser warning helpers read these caches and choose
 * a localized message from them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Xml;
using System.Xml.Linq;
using DeploymentTool.Enums;
using DeploymentTool.Localization;
using ZensaLix.DeploymentTool.UI.Theme.Icons;
using Microsoft.Win32;
using Ionic.Zip;
using Newtonsoft.Json.Linq;
using CommonServiceLocator;
using CameraConfigurators.Common;
using DeploymentTool.Connection;

namespace DeploymentTool.Utilities
{
    /// <summary>
    /// Contains all general utility functions
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Four-part version used for interface compatibility; IsValid tells callers whether the
        /// string form parsed, so an invalid instance holds zeros and must not be compared.
        /// </summary>
        private class InterfaceVersion
        {
            /// <summary>
            /// Public fields rather than properties because the string constructor passes them
            /// directly as out arguments to int.TryParse.
            /// </summary>
            public int Major;
            public int Minor;
            public int Build;
            public int Revision;
            public bool IsValid { get; protected set; }

            /// <summary>
            /// Builds an always-valid version from known numbers, as used for the built-in CCM and
            /// DVR versions.
            /// </summary>
            public InterfaceVersion(int major, int minor, int build, int revision)
            {
                Major = major;
                Minor = minor;
                Build = build;
                Revision = revision;
                IsValid = true;
            }

            public InterfaceVersion(string version)
            {
                IsValid = false;

                Major = 0;
                Minor = 0;
                Build = 0;
                Revision = 0;

                // Exactly four parts are required, so "1.0.3" or "1.0.3.7.2" are rejected before
                // any number is parsed.
                string[] parts = version.Split('.');
                if (parts.Count() != 4)
                {
                    return;
                }

               // Each failed TryParse sets its field to 0 and returns early, so a value like
               // "1.x.3.7" ends with Major 1, Minor 0 and IsValid false.
               if (!int.TryParse(parts[0], out Major)) return;
               if (!int.TryParse(parts[1], out Minor)) return;
               if (!int.TryParse(parts[2], out Build)) return;
               if (!int.TryParse(parts[3], out Revision)) return;

                // Only reached when all four parts parsed as integers.
                IsValid = true;
            }

            /// <summary>
            /// Compares this required version against a reported one; Revision is ignored entirely.
            /// </summary>
            public bool IsInterfaceCompatible(InterfaceVersion v2)
            {
                return (this.Major == v2.Major && this.Minor == v2.Minor && this.Build <= v2.Build);
            }
        }
        /// <summary>
        /// Required interface versions; each is the left side of IsInterfaceCompatible, so a
        /// reported version needs Major 1, Minor 0 and any Build of 0 or more.
        /// </summary>
        static InterfaceVersion CcmVersion = new InterfaceVersion(1, 0, 0, 0);
        static InterfaceVersion DvrVersion = new InterfaceVersion(1, 0, 0, 0);


        public static bool FatalConnectionError { get; internal set; }

        /// <summary>
        /// Checks if the interface version in the argument is compatible with the version coding in the Discovery Browser
        /// </summary>
        /// <param name="version"></param>
        /// <returns></returns>
        public static bool CheckCcmVersion(string version)
        {
            // The reported string is parsed first; an unparsable value short-circuits to false
            // before the compatibility rule is applied.
            InterfaceVersion compatVersion = new InterfaceVersion(version);
            return compatVersion.IsValid && Utils.CcmVersion.IsInterfaceCompatible(compatVersion);
        }

        public static bool HasCameraLLA(IConnection connection)
        {
            var version = new Version(connection.CcmInterfaceVersion);
            return version >= new Version("1.0.0.1");
        }

        /// <summary>
        /// Same rule as CheckCcmVersion, but measured against the DVR interface version.
        /// </summary>
        public static bool CheckDvrVersion(string version)
        {
            InterfaceVersion compatVersion = new InterfaceVersion(version);
            return compatVersion.IsValid && Utils.DvrVersion.IsInterfaceCompatible(compatVersion);
        }

        /// <summary>
        /// Reports the size through out parameters; on any failure sizeInBytes is -1 and
        /// errorMessage holds the localized file-not-found text.
        /// </summary>
        public static bool GetFileSize(string filePath, out long sizeInBytes, out string errorMessage)
        {
            try
            {
                FileInfo info = new FileInfo(filePath);
                // A missing file is an expected case and is returned without logging.
                if (!info.Exists)
                {
                    errorMessage = string.Format(Strings.FwUpgradeError_FileNotFound, filePath);
                    sizeInBytes = -1;
                    return false;
                }
                else
                {
                    sizeInBytes = info.Length;
                    errorMessage = null;
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from FileInfo, such as an illegal path, are logged but reported to
                // the caller with the same not-found message as a missing file.
                Logger.LogException(ex);
                errorMessage = string.Format(Strings.FwUpgradeError_FileNotFound, filePath);
                sizeInBytes = -1;
                return false;
            }
        }

        /// <summary>
        /// Parses a JSON string into a list of devices
        /// </summary>
        /// <param name="json">JSON string to parse</param>
        /// <returns>Collection of parsed devices</returns>
        public static IEnumerable<Device> ParseJsonDevices(string json)
        {
            // Every key read without a null check is required and must parse; a missing or
            // malformed required value throws, so no partial list is returned.
            List<Device> list = new List<Device>();

            // Expects a root object whose "devices" property holds one object per device; ToList
            // takes a snapshot before iterating.
            foreach (var deviceJson in JObject.Parse(json)["devices"].Children().ToList())
            {
                var vendorName = deviceJson["VendorName"].ToString();
                var displayVendorName = deviceJson["DisplayVendorName"].ToString();
                var modelName = deviceJson["ModelName"].ToString();
                var username = deviceJson["DefaultUsername"].ToString();
                var password = deviceJson["DefaultPassword"].ToString();
                // Numeric fields arrive as JSON values and are converted through their string
                // form, so both 5 and "5" parse.
                var modelId = int.Parse(deviceJson["ModelID"].ToString());
                var subModelId = int.Parse(deviceJson["SubModelID"].ToString());
                var serialNumber = deviceJson["SerialNumber"].ToString();
                var macAddress = deviceJson["MACaddress"].ToString();
                var version = deviceJson["Version"].ToString();
                int deviceClassId = int.Parse(deviceJson["DeviceClass"].ToString());
                var name = deviceJson["DeviceName"].ToString();
                var discoveryProtocol = deviceJson["DiscoveryProtocol"].ToString();
                int canSetNetwork = int.Parse(deviceJson["canSetNetwork"].ToString());
                var sigPort = int.Parse(deviceJson["SigPort"].ToString());
                var stationId = int.Parse(deviceJson["StationID"].ToString());
                var dhcp = int.Parse(deviceJson["DHCP"].ToString());
                string ip = deviceJson["IP"].ToString();
                string mask = deviceJson["Netmask"].ToString();
                string gate = deviceJson["Gateway"].ToString();
                string dns1 = deviceJson["DNS1"].ToString();
                string dns2 = deviceJson["DNS2"].ToString();
                var videoSources = int.Parse(deviceJson["videoSources"].ToString());
                var canBlink = bool.Parse(deviceJson["canSendBlink"].ToString());
                var setupPage = deviceJson["SetupPage"].ToString();
                var setupIsHttps = bool.Parse(deviceJson["SetupIsHttps"].ToString());
                var proxyHas2Port = bool.Parse(deviceJson["ProxyHas2Port"].ToString());
                var canSendFw = bool.Parse(deviceJson["CanSendFw"].ToString());
                var hasSetup = bool.Parse(deviceJson["HasSetup"].ToString());
                var canSetDNS2 = bool.Parse(deviceJson["canSetDNS2"].ToString());
                // The optional flags that follow fall back to a default when the key is absent:
                // canSetMAC, canSetDNS1 and isFirstLogin become false and MaxNameLength uses the
                // constant for older devices.
                var canSetMAC = false;
                if (deviceJson["canSetMAC"] != null)
                {
                    canSetMAC = bool.Parse(deviceJson["canSetMAC"].ToString());
                }
                var maxNameLength = Constants.MaxNameLengthOldDevices;
                if (deviceJson["MaxNameLength"] != null)
                {
                    maxNameLength = int.Parse(deviceJson["MaxNameLength"].ToString());
                }
                var canSetDNS1 = false;
                if (deviceJson["canSetDNS1"] != null)
                {
                    canSetDNS1 = bool.Parse(deviceJson["canSetDNS1"].ToString());
                }
                var isFirstLogin = false;
                if (deviceJson["isFirstLogin"] != null)
                {
                    isFirstLogin = bool.Parse(deviceJson["isFirstLogin"].ToString());
                }
                // Stays null when the device does not report the flag, so later code can tell "not
                // reported" from an explicit false.
                bool? canSetPassword = null;
                if (deviceJson["canSetPassword"] != null)
                {
                    canSetPassword = bool.Parse(deviceJson["canSetPassword"].ToString());
                    // Model names containing se2 or se4, in any letter case, get an override, but
                    // only when canSetPassword was present in the JSON.
                    if ((modelName.ToLower().Contains("se2") || modelName.ToLower().Contains("se4")))
                    {
                        string[] splitversion = version.Split('.');
                        int majorversion, minorversion, build;
                        if (splitversion.Count() >= 3)
                        {
                            if (int.TryParse(splitversion[0], out majorversion) && int.TryParse(splitversion[1], out minorversion) && int.TryParse(splitversion[2], out build))
                            {
                                if ((new Version(majorversion, minorversion, build)) >= (new Version(1, 0, 8)))
                                {
                                    canSetPassword = true;
                                }
                            }
                        }
                    }
                }

                // DefaultBrowser and IpLLA use null-conditional reads, so an absent key yields
                // null instead of an exception.
                string defaultBrowser = deviceJson["DefaultBrowser"]?.ToString();

                var ipLLA = deviceJson["IpLLA"]?.ToString();

                // Argument order must match the Device constructor exactly; several neighbouring
                // parameters share a type, so a swap would compile silently.
                Device item = new Device(vendorName, displayVendorName, modelName, username, password, modelId, subModelId, serialNumber, macAddress, version, deviceClassId, name, discoveryProtocol, canSetNetwork, sigPort, stationId, dhcp, ip, mask, gate, dns1, dns2, videoSources, canBlink, setupPage, setupIsHttps, proxyHas2Port, canSendFw, hasSetup, canSetDNS1, canSetDNS2, maxNameLength, canSetMAC, isFirstLogin, canSetPassword, defaultBrowser, ipLLA);
                list.Add(item);
            }

            return list;
        }

        /// <summary>
        /// Updates or replaces devices with the same serial number
        /// </summary>
        /// <param name="devices">The collection of devices to update</param>
        /// <param name="newDevices">Devices to insert</param>
        /// <returns></returns>
        public static Tuple<List<Device>, List<Tuple<Device, Device>>, List<Tuple<Device, Device>>> UpdateExistingDevices(ObservableCollection<Device> devices, IEnumerable<Device> newDevices)
        {
            // Three result lists: new devices to insert, pairs of (existing, incoming) to update
            // in place, and pairs of (existing, incoming) where the incoming device takes the
            // existing one's place.
            List<Device> devicesToAdd = new List<Device>();
            List<Tuple<Device, Device>> devicesToReplace = new List<Tuple<Device, Device>>();
            List<Tuple<Device, Device>> devicesToUpdate = new List<Tuple<Device, Device>>();

            // ToList snapshots the incoming sequence so it is enumerated only once, even if it is
            // lazy.
            foreach (Device newDevice in newDevices.ToList())
            {
                // A device already in the list as the same device is handled as an update
                // candidate.
                Device existingDevice = devices.FirstOrDefault(e => e.SameDevice(newDevice));
                // PreferredDevice is treated as returning null when two devices do not conflict
                // and, otherwise, the one to keep; this finds the first existing device that
                // conflicts with the incoming one and takes the winner.
                Device preferredDevice = devices.FirstOrDefault(e => e.PreferredDevice(newDevice) != null)?.PreferredDevice(newDevice);

                if (existingDevice != null)
                {
                    // An identical existing device produces no entry at all; only a changed one is
                    // queued for update.
                    if (existingDevice.IsDifferent(newDevice))
                    {
                        devicesToUpdate.Add(new Tuple<Device, Device>(existingDevice, newDevice));
                        // If an earlier incoming device was queued for insertion and conflicts
                        // with this one, the queued insert is dropped because this device is being
                        // handled as an update.
                        Device existingInDevicesToAdd = devicesToAdd.FirstOrDefault(e => e.PreferredDevice(newDevice) != null);
                        if (existingInDevicesToAdd != null)
                        {
                            devicesToAdd.Remove(existingInDevicesToAdd);
                        }

                    }
                }
                else if (preferredDevice != null && preferredDevice == newDevice)
                {
                    // The incoming device beat an existing conflicting device, so that existing
                    // device is paired with it for replacement; when the existing device wins
                    // instead, nothing is queued.
                    Device existingInDevices = devices.FirstOrDefault(e => e.PreferredDevice(newDevice) != null);
                    devicesToReplace.Add(new Tuple<Device, Device>(existingInDevices, newDevice));
                }
                else if (preferredDevice == null)
                {
                    // With no conflict in the current list, conflicts are checked among devices
                    // already queued from this same batch.
                    Device existingInDevicesToAdd = devicesToAdd.FirstOrDefault(e => e.PreferredDevice(newDevice) != null);

                    // No queued conflict means a plain insert.
                    if (existingInDevicesToAdd == null)
                    {
                        devicesToAdd.Add(newDevice);
                    }
                    else if (existingInDevicesToAdd.PreferredDevice(newDevice) == newDevice)
                    {
                        // The queued device lost to the newcomer and is swapped out; if the queued
                        // device wins, the newcomer is discarded.
                        devicesToAdd.Remove(existingInDevicesToAdd);
                        devicesToAdd.Add(newDevice);
                    }
                }
            }

            // Tuple order is (add, update, replace), which differs from the order the lists are
            // declared; callers read Item2 as updates and Item3 as replacements.
            return new Tuple<List<Device>, List<Tuple<Device, Device>>, List<Tuple<Device, Device>>>(devicesToAdd, devicesToUpdate, devicesToReplace);
        }

        /// <summary>
        /// Convenient function to return an icon for a specific device class
        /// </summary>
        /// <param name="deviceClass"></param>
        /// <returns></returns>
        public static Icon GetIconByDeviceClass(DeviceClass deviceClass, string state = "")
        {
            // Each call creates a new icon instance with the given State string.
            switch (deviceClass)
            {
                case DeviceClass.Encoder: return new IconEncoder { State = state };
                case DeviceClass.Camera: return new IconCameraIp { State = state };
                case DeviceClass.Nvr_vms: return new IconDvr { State = state };
                case DeviceClass.Monitor: return new IconMonitor { State = state };
                case DeviceClass.IoBoard: return new IconIOBoard { State = state };
                case DeviceClass.FixedDome: return new IconCameraIpDome { State = state };
                case DeviceClass.PtzDome: return new IconPtzCamera { State = state };
                case DeviceClass.Unknown: return new IconUnknownDevice { State = state };

                // Enum values with no case return null, so callers must handle a missing icon.
                default: return null;
            }
        }

        /// <summary>
        /// Convenient function to return an human friendly description to the specified device class
        /// </summary>
        /// <param name="deviceClass"></param>
        /// <returns></returns>
        public static string GetDeviceClassDescription(DeviceClass deviceClass)
        {
            switch (deviceClass)
            {
                // Unknown maps to the localized "not available" text; values with no case return
                // null.
                case DeviceClass.Unknown: return Strings.Not_available;
                case DeviceClass.Encoder: return Strings.Encoder;
                case DeviceClass.Camera: return Strings.Camera;
                case DeviceClass.Nvr_vms: return Strings.Nvr_vms;
                case DeviceClass.Monitor: return Strings.Monitor;
                case DeviceClass.IoBoard: return Strings.IO_board;
                case DeviceClass.FixedDome: return Strings.Fixed_dome;
                case DeviceClass.PtzDome: return Strings.Ptz_dome;
                default: return null;
            }
        }
        /// <summary>
        /// Check if a field has watermark local wizard
        /// </summary>
        /// <param name="field">field to validate</param>
        /// <returns></returns>
        public static bool HasWatermark(string field)
        {
            // Only these property names show a watermark in the multi-device wizard.
            if (field == "Name" || field == "IpAddress" || field == "Netmask" || field == "Gateway" || field == "DNS1" || field == "DNS2")
            {
                return true;
            }
            else if (CommandLineArgumentsHelper.FullControl && field == "MACAddress")
            {
                // The MAC address field is only watermarked when the application runs in
                // full-control mode.
                return true;
            }
            return false;

        }
        /// <summary>
        /// check if a field has a watermark in wizard, gets text to set
        /// </summary>
        /// <param name="field">field name name to fetch</param>
        /// <returns></returns>
        public static string GetWatermarkMultipleValues(string field)
        {
            // Returns the localized placeholder shown when the selected devices have differing
            // values; DNS, MAC and LLA fields share the generic multiple-addresses text.
            if (field == "Name")
            {
                return Strings.Multiple_names;
            }
            else if (field == "IpAddress")
            {
                return Strings.Multiple_addresses;
            }
            else if (field == "Netmask")
            {
                return Strings.Multiple_netmasks;
            }
            else if (field == "Gateway")
            {
                return Strings.Multiple_gateways;
            }
            else if (field == "DNS1")
            {
                return Strings.Multiple_addresses;
            }
            else if (field == "DNS2")
            {
                return Strings.Multiple_addresses;
            }
            else if (field == "MACAddress")
            {
                return Strings.Multiple_addresses;
            }
            else if (field == "Model")
            {
                return Strings.Multiple_models;
            }
            else if (field == "DeviceClass")
            {
                return Strings.Multiple_types;
            }
            else if (field == "DisplayBrand")
            {
                return Strings.Multiple_Manufacturers;
            }
            else if (field == "Version")
            {
                return Strings.Multiple_versions;
            }
            else if (field == "StationID")
            {
                return Strings.Multiple_stationids;
            }
            else if (field == "SerialNumber")
            {
                return Strings.Multiple_Serial_Numbers;
            }
            if (field == "LLA")
            {
                return Strings.Multiple_addresses;
            }
            // Unrecognised field names yield an empty placeholder.
            return "";
        }
        /// <summary>
        /// convert devie version to string for sorting
        /// </summary>
        /// <param name="value">string to convert</param>
        /// <returns></returns>
        public static string ToAlphaNumericString(this string value)
        {
            // Splits the string into runs of digits and runs of non-digits, then left-pads each
            // digit run to 10 characters so ordinal string sorting matches numeric order.
            List<string> parts = new List<string>();

            // Null before the first character so the first character always starts a new run.
            bool? IsDigit = null;
            string current = "";

            for (int i = 0; i < value.Length; i++)
            {
                // A change between digit and non-digit closes the current run; the guard avoids
                // adding an empty run at the start.
                if (char.IsDigit(value[i]) != IsDigit)
                {
                    if (current != "")
                    {
                        parts.Add(current);
                        current = "";
                    }
                    IsDigit = char.IsDigit(value[i]);
                }
                current += value[i].ToString();
            }

            // The final run is added unconditionally; for an empty input this adds an empty string
            // and the result is "".
            parts.Add(current);

            string str = "";

            foreach (var v in parts)
            {
                current = v;

                // Example: "1.10.2" becomes "0000000001.0000000010.0000000002", so it sorts after
                // "1.9.x" as text; runs of 10 or more digits are left unchanged.
                if (current.Length > 0)
                {
                    if (char.IsDigit(current[0]))
                    {
                        while (current.Length < 10)
                        {
                            current = "0" + current;
                        }
                    }
                }

                str += current;
            }


            return str;
        }

        /// <summary>
        /// Opens a file dialog to select a firmware file or package
        /// </summary>
        /// <param name="fileName">Variable to store the selected file (if any was selected)</param>
        /// <param name="isValidFile">Variable to store if the filename is valid</param>
        /// <param name="isZipFile">True if the selected file is a ZIP package</param>
        /// <returns>True if a file was selected with a valid extension</returns>
        public static bool TrySelectFirmwareFile(out string fileName, out bool isValidFile, out bool isZipFile)
        {
            // Uses the Win32 OpenFileDialog, whose ShowDialog returns a nullable bool; anything
            // other than true counts as cancelled.
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Multiselect = false;
            isValidFile = false;
            isZipFile = false;
            // The filter only guides the dialog; the All Files entry lets any file through.
            dialog.Filter = "ZIP Files (*.zip)|*.zip|All Files (*.*)|*.*";

            // On cancel fileName is null and the flags stay false.
            if (dialog.ShowDialog() != true)
            {
                fileName = null;
                return false;
            }

            fileName = dialog.FileName;
            // The extension test ignores case, so ".ZIP" is also treated as a package.
            isZipFile = string.Equals(Path.GetExtension(fileName), ".zip", StringComparison.OrdinalIgnoreCase);
            // Any chosen file is reported as valid and true is returned; only the ZIP flag depends
            // on the extension.
            isValidFile = true;
            return true;
        }


        /// <summary>
        /// Checks if valid upgrade zip file package and parses the descriptor
        /// </summary>
        /// <param name="inFileName">file path of the selected file</param>
        /// <returns>Parsed descriptor</returns>
        public static async Task<UpgradeFileDescriptor> AnalyzeFirmwarePackage(string inFileName)
        {
            // Assigned inside the lambda and read after the await, so the result moves from the
            // worker thread back to the caller.
            UpgradeFileDescriptor descriptor = null;

            // Extraction and XML parsing run on the thread pool so the calling thread is not
            // blocked.
            await Task.Run(() =>
            {
                string upgradeFileName;
                // The boolean result is not used; failure is detected through a null descriptor.
                Utils.GetUpgFileAndDetailsFromZip(inFileName, out upgradeFileName, out descriptor);
                if (descriptor != null)
                {
                    // Stores the full path of the extracted firmware file, not the name listed in
                    // the XML.
                    descriptor.UpgradeFileName = upgradeFileName;
                }
            });

            // Null when the package could not be read, extracted or parsed.
            return descriptor;
        }

        /// <summary>
        /// Checks that a device's address is not a link-local address
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        public static bool IsNotLLAAddress(Device device)
        {
            // A null device counts as not link-local; otherwise the address is compared by prefix
            // with the LLA constant.
            return device == null || !device.IpAddress.StartsWith(Constants.LLA_ADDRESS);
        }

        /// <summary>
        /// Checks if a string is a valid IP v4 address
        /// </summary>
        /// <param name="ip">string to check</param>
        /// <returns></returns>
        public static bool IsValidIP(this string ip)
        {
            // Null counts as valid so that an unset optional field does not fail validation.
            if (ip == null)
            {
                return true;
            }

            // Four dotted numbers of 0-255, except that the last one only allows 0-254; leading
            // zeros such as "010" are accepted.
            Regex regEx = new Regex(@"^((25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.){3}(25[0-4]|2[0-4][0-9]|[01]?[0-9][0-9]?)$");
            Match match = regEx.Match(ip);

            // Addresses in the link-local range are rejected even when the pattern matches.
            if (match.Success && !ip.StartsWith(Constants.LLA_ADDRESS))
            {
                return true;
            }

            return false;
        }


        /// <summary>
        /// Check if device address belongs to network
        /// </summary>
        /// <param name="ipAddress">IP to check</param>
        /// <param name="netmask">net mask</param>
        /// <returns></returns>
        public static bool IsValidIP(this string ipAddress, string netmask)
        {
            // Despite the name, this checks that the address is a usable host within the mask: the
            // host bits must be neither all zero nor all one.
            IPAddress ipMask;
            if (!IPAddress.TryParse(netmask, out ipMask))
            {
                return false;
            }
            IPAddress ip;
            if (!IPAddress.TryParse(ipAddress, out ip))
            {
                return false;
            }
            // BitArray orders bits within each byte from the lowest, but mask and address are read
            // at the same positions, so the order does not change the result.
            var addressBits = new BitArray(ip.GetAddressBytes());
            var maskBits = new BitArray(ipMask.GetAddressBytes());

            // length counts host bits, where the mask bit is 0, and ones counts how many of those
            // are set in the address.
            var length = 0;
            var ones = 0;

            for (var i = 0; i < addressBits.Length; i++)
            {
                // Only positions cleared in the mask are host bits.
                if (!maskBits.Get(i))
                {
                    length++;

                    if (addressBits.Get(i))
                    {
                        ones++;
                    }
                }

            }

            return length != ones && ones != 0;
        }

        /// <summary>
        /// validates a MAC address
        /// </summary>
        /// <param name="mac">string to validate</param>
        /// <returns></returns>
        public static bool IsValidMACAddress(string mac)
        {
            // Null counts as valid, matching IsValidIP.
            if (mac == null)
            {
                return true;
            }

            // Six hex pairs with ':' or '-' after each of the first five; each separator is
            // checked on its own, so mixed separators such as "aa:bb-cc:dd:ee:ff" pass.
            Regex regEx = new Regex(@"^([0-9A-Fa-f]{2}[:-]){5}([0-9A-Fa-f]{2})$");
            Match match = regEx.Match(mac);

            if (match.Success)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// validates a mac address and returns it from it does not have it
        /// </summary>
        /// <param name="macAddress">mac string to validate</param>
        /// <returns></returns>
        public static string FormatMacAddress(string macAddress)
        {
            // If it is a valid MAC address without columns but we don't have the columns, add them.
            if (macAddress.Length == 12 && Utils.IsMACAddressWithoutSeparators(macAddress))
            {
                // Example: "001122AABBCC" becomes "00:11:22:AA:BB:CC" and is then lower-cased by
                // the next step.
                macAddress = Utils.AddMACAddressColumns(macAddress);
            }

            // If it has the columns and is a valid address, we want it in lower case letters for the future comparisons.
            if (macAddress.Length == 17 && Utils.IsValidMACAddress(macAddress))
            {
                // Lower case makes later string comparisons independent of how the address was
                // typed; other inputs are returned unchanged.
                macAddress = macAddress.ToLower();
            }
            return macAddress;
        }

        /// <summary>
        /// Verifies if it is a valid MAC address without any separators between its characters
        /// </summary>
        /// <param name="mac"></param>
        /// <returns></returns>
        public static bool IsMACAddressWithoutSeparators(string mac)
        {
            // Accepts exactly 12 hex characters in any case and nothing else.
            Regex regEx = new Regex(@"^([0-9A-Fa-f]{12})$");
            Match match = regEx.Match(mac);

            if (match.Success)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Adds the columns to a MAC address with 12 characters (no columns)
        /// </summary>
        /// <param name="mac"></param>
        /// <returns></returns>
        public static string AddMACAddressColumns(string mac)
        {
            // Any other length returns an empty string instead of throwing on Substring.
            if (mac.Length != 12)
            {
                return "";
            }

            // Inserts ':' after every second character without checking that the characters are
            // hex.
            return (mac.Substring(0, 2) + ":" + mac.Substring(2, 2) + ":" + mac.Substring(4, 2) + ":" + mac.Substring(6, 2) + ":" + mac.Substring(8, 2) + ":" + mac.Substring(10, 2));
        }

        /// <summary>
        /// Checks if a pattern matches and the block is within the address range
        /// </summary>
        /// <param name="gw">gateway to validate</param>
        /// <returns></returns>
        public static bool IsValidGateway(string gw)
        {
            // Gateways use the same rule as host addresses, so null is accepted and link-local and
            // ".255" endings are rejected.
            return IsValidIP(gw);
        }

        /// <summary>
        /// validates a subnet mask
        /// </summary>
        /// <param name="sm">string to validate</param>
        /// <returns></returns>
        public static bool IsValidSubnet(this string sm)
        {
            // Unlike IsValidIP, null or empty is invalid here.
            if (string.IsNullOrEmpty(sm)) {
                return false;
            }

            // block lists every value a single octet can take in a contiguous mask; part is one
            // full "255." octet.
            string block = "(255|254|252|248|240|224|192|128|0)";
            string part = @"(255\.)";
            Regex regEx = new Regex(@"^((" + part + "{3}" + block + ")|(" + part + "{2}" + block + @"\.0)|(" + part + block + @"(\.0){2})|(" + block + @"(\.0){3}))$");
            Match match = regEx.Match(sm);

            if (match.Success)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Check if a host name format is valid
        /// </summary>
        /// <param name="hn">name to validate</param>
        /// <returns></returns>
        public static bool IsValidHostname(string hn)
        {
            // Letters, digits, '-', '.' and '_' in any amount; an empty string matches and is
            // accepted.
            Regex regEx = new Regex(@"^([A-Za-z0-9\-\._]*)$");
            Match match = regEx.Match(hn);

            // A hyphen at either end is rejected even though the character set allows it.
            if (match.Success && !hn.StartsWith("-") && !hn.EndsWith("-"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// gets the last address octet
        /// </summary>
        /// <param name="ip">address</param>
        /// <returns>last octect</returns>
        public static int GetAddressPart(string ip)
        {
            try
            {
                // With no dot, last is -1 and Substring(0, -1) throws, which leads to the -1
                // result.
                int last = ip.LastIndexOf(".");
                string first = ip.Substring(0, last);
                string second = ip.Substring(last + 1, ip.Length - (last + 1));
                return Convert.ToInt32(second);
            }
            catch (Exception ex)
            {
                // Failures are logged; callers receive -1 and must check for it.
                Logger.LogException(ex);
                return -1;
            }
        }

        /// <summary>
        /// gets the network part of an ip
        /// </summary>
        /// <param name="ip">address</param>
        /// <returns>network part</returns>
        public static string GetNetworkPart(string ip)
        {
            try
            {
                int last = ip.LastIndexOf(".");

                return (ip.Substring(0, last));
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                return "";
            }
        }


        /// <summary>
        /// Checks whether count addresses, starting at ip and skipping ones already used in
        /// devices, all fit at or below 254 in the last octet.
        /// </summary>
        public static bool WillIpStayInRange(ObservableCollection<Device> devices, string ip, int count)
        {
            // The start address itself is one of the count addresses, unlike GetNextFreeIp which
            // starts after it.
            int apart = Utils.GetAddressPart(ip);
            // Quick rejection when even a gap-free run would pass 254: starting at .250, a count
            // of 5 needs .254, while 6 would need .255.
            if(apart + count - 1 > 254)
            {
                return false;
            }
            string network = Utils.GetNetworkPart(ip);
            // j is the running number of skipped addresses and is never reset, because each
            // skipped address pushes every later one up.
            int j = 0;

            for (int i = apart; i < apart + count; ++i)
            {
                // Example with start .250 and count 3: i=250 takes .250; at i=251, .251 is in use
                // so j becomes 1 and .252 is taken; i=252 then takes .253, which is still within
                // range.
                string next = network + "." + (i + j).ToString();
                while (Utils.IsIpAlreadyInUse(devices, next))
                {
                    ++j;
                    next = network + "." + (i + j).ToString();
                }
                // Checked after skipping, so a run pushed past .254 by used addresses fails even
                // if the first check passed.
                if(i+j > 254)
                {
                    return false;
                }
            }

            return true;
        }


        /// <summary>
        /// Exact, case-sensitive string comparison against every device's IpAddress; different
        /// spellings of one address are treated as different.
        /// </summary>
        public static bool IsIpAlreadyInUse(ObservableCollection<Device> devices, string ip)
        {
            foreach (Device gridDevice in devices)
            {
                if (gridDevice.IpAddress == ip)
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Gets the next IP available for addressing
        /// </summary>
        /// <param name="ip">IP of the first device so calculations can be done</param>
        /// <returns></returns>
        public static string GetNextFreeIp(ObservableCollection<Device> devices, string ip)
        {
            // Works only on the last octet and keeps the network part as text.
            string network = GetNetworkPart(ip);
            // Starts one above the given address: ".10" begins testing at ".11".
            int address = GetAddressPart(ip) + 1;
            string next = network + "." + address.ToString();

            // Keeps increasing the last number until IsIpAlreadyInUse finds no device with that
            // address, with no upper bound in this loop.
            while (IsIpAlreadyInUse(devices, next))
            {
                ++address;
                next = network + "." + address.ToString();
            }

            return next;
        }


        /// <summary>
        /// Extracts the contents of an upgrade file package (.zip) and retrieves the filenames and details of
        /// the firmware package
        /// </summary>
        /// <param name="ZipPath">Path of the ZIP file</param>
        /// <param name="UpgFilePath">Variable that will hold the firmware file path</param>
        /// <param name="descriptor">Variable that will hold the firmware file descriptor</param>
        /// <returns>True if successful</returns>
        public static bool GetUpgFileAndDetailsFromZip(string ZipPath, out string UpgFilePath, out UpgradeFileDescriptor descriptor)
        {
            try
            {
                // Extraction goes under the user's temp folder.
                string tempFolder = Path.GetTempPath();

                using ZipFile zipFile = ZipFile.Read(ZipPath);
                // A new GUID per call gives every package its own folder, so repeated analyses
                // never mix files.
                string extractPath = Path.Combine(tempFolder, "DiscoveryBrowser_upgradeFiles", Guid.NewGuid().ToString());
                Directory.CreateDirectory(extractPath);

                // Every entry name is checked before anything is written, so one entry resolving
                // outside the folder aborts the whole package.
                foreach (ZipEntry entry in zipFile)
                {
                    if (!IsPathInsideFolder(extractPath, entry.FileName))
                    {
                        throw new InvalidDataException(entry.FileName);
                    }
                }

                // Files are overwritten silently, which only matters for duplicate entries inside
                // the same package because the folder is new.
                zipFile.ExtractAll(extractPath, ExtractExistingFileAction.OverwriteSilently);

                XmlDocument doc = new XmlDocument();
                // Without a resolver the document cannot load external resources referenced from
                // upgrade.xml.
                doc.XmlResolver = null;
                // upgrade.xml is required at the root of the package; if it is missing, the
                // exception lands in the catch and the method fails.
                doc.Load(extractPath + @"\upgrade.xml");

                // filename and version are required; a missing node throws on InnerText and the
                // whole package is rejected.
                XmlNode filenameNode = doc.DocumentElement.SelectSingleNode("/upgrade/filename");
                XmlNode versionNode = doc.DocumentElement.SelectSingleNode("/upgrade/version");

                descriptor = new UpgradeFileDescriptor(filenameNode.InnerText, versionNode.InnerText);
                descriptor.IsZipFileFormat = true;

                // The IDCP section is optional, and when present model and type are read as
                // hexadecimal.
                if (doc.DocumentElement.SelectSingleNode("/upgrade/IDCP") != null)
                {
                    XmlNode modelNode = doc.DocumentElement.SelectSingleNode("/upgrade/IDCP/model");
                    XmlNode typeNode = doc.DocumentElement.SelectSingleNode("/upgrade/IDCP/type");

                    NumberStyles hex = NumberStyles.HexNumber;

                    int model, type;
                    // A failed TryParse leaves the value 0 instead of rejecting the package.
                    int.TryParse(modelNode.InnerText, hex, CultureInfo.InvariantCulture, out model);
                    int.TryParse(typeNode.InnerText, hex, CultureInfo.InvariantCulture, out type);

                    descriptor.Idcp = new UpgradeFileDescriptor.IdcpNode(model, type);
                }

                // The compatibility block may be named either CCM or compatibility; CCM is checked
                // first.
                XmlNode compatibilityNode = doc.DocumentElement.SelectSingleNode("/upgrade/CCM");
                if (compatibilityNode == null){
                    compatibilityNode = doc.DocumentElement.SelectSingleNode("/upgrade/compatibility");
                }

                if (compatibilityNode != null){
                    XmlNode vendorName = compatibilityNode.SelectSingleNode("vendorName");
                    XmlNode manufacturerId = compatibilityNode.SelectSingleNode("manufacturerId");

                    // Inside the block, vendorName and manufacturerId are required.
                    descriptor.Ccm = new UpgradeFileDescriptor.CcmNode(vendorName.InnerText, manufacturerId.InnerText);

                    // Each device entry adds one model/submodel pair; a non-numeric ID is stored
                    // as 0.
                    XmlNodeList list = compatibilityNode.SelectNodes("compatibilityList/device");

                    for (int i = 0; i < list.Count; i++)
                    {
                        XmlNode device = list[i];
                        XmlNode modelName = device.SelectSingleNode("modelName");
                        XmlNode modelId = device.SelectSingleNode("modelId");
                        XmlNode subModelId = device.SelectSingleNode("submodelId");

                        int ModelId;
                        int SubmodelId;

                        int.TryParse(modelId.InnerText, NumberStyles.Integer, CultureInfo.InvariantCulture, out ModelId);
                        int.TryParse(subModelId.InnerText, NumberStyles.Integer, CultureInfo.InvariantCulture, out SubmodelId);
                        descriptor.Ccm.AddDeviceCompatible(modelName.InnerText, ModelId, SubmodelId);

                    }

                }
                // The same file is loaded again with LINQ to XML to read the family list.
                XDocument xdoc = XDocument.Load(extractPath + @"\upgrade.xml");
                XElement rootNode = xdoc.Root;

                // familyList is optional and sits directly under the root element.
                if (rootNode.Element("familyList") != null)
                {
                    foreach (XElement node in rootNode.Element("familyList").Elements("family"))
                    {
                        // Each family replaces FamilyList, so after the loop the descriptor holds
                        // only the last family and its models.
                        descriptor.FamilyList = new UpgradeFileDescriptor.FamilyListNode
                        {
                            ManufacturerName = node.Element("manufacturerName").Value,
                            ManufacturerId = node.Element("manufacturerId").Value,
                            FamilyName = node.Element("familyName").Value,
                            FamilyId = node.Element("familyId").Value,
                        };

                        // modelList is required in each family; IDs stay strings here and are
                        // parsed in FamilyListNode.IsCompatible.
                        foreach (XElement itemNode in node.Element("modelList").Elements("model"))
                        {
                            descriptor.FamilyList.Models.Add(new UpgradeFileDescriptor.FamilyListNode.FamilyListNodeModel
                            {
                                ModelId = itemNode.Element("modelId").Value,
                                ModelName = itemNode.Element("modelName").Value
                            });
                        }

                    }
                }
                // The firmware name taken from the XML is checked the same way as the archive
                // entries before a path is built from it.
                if (!IsPathInsideFolder(extractPath, filenameNode.InnerText))
                {
                    throw new InvalidDataException(filenameNode.InnerText);
                }
                // Built with a backslash separator, matching the Windows paths used throughout
                // this method.
                UpgFilePath = extractPath + @"\" + filenameNode.InnerText;
                return true;
            }
            catch(Exception)
            {
                // Any failure reports an empty path and a null descriptor; the exception itself is
                // neither logged nor passed on.
                UpgFilePath = "";

                descriptor = null;
                return false;
            }
        }

        /// <summary>
        /// True when relativePath, resolved against folder, stays inside folder.
        /// </summary>
        private static bool IsPathInsideFolder(string folder, string relativePath)
        {
            // Exactly one trailing separator is forced so that a folder "...\abc" does not accept
            // a sibling "...\abcd".
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath collapses ".." segments: "sub\..\fw.bin" stays inside, while "..\fw.bin"
            // resolves to the parent and fails. An absolute relativePath replaces root in
            // Path.Combine and so also fails.
            string full = Path.GetFullPath(Path.Combine(root, relativePath));
            // Compared without case, matching Windows paths.
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks if the network interface is valid for discovery, filtering out virtualization interfaces
        /// </summary>
        /// <param name="networkInterface"></param>
        /// <returns></returns>
        public static bool IsValidNetworkInterface(NetworkInterface networkInterface)
        {
            // A command-line switch turns the filter off and accepts every interface.
            if (CommandLineArgumentsHelper.ShowVirtualInterfaces)
            {
                return true;
            }

            // Formats the MAC as upper-case hex pairs joined by ':', such as "AA:BB:CC:01:02:03",
            // so it can be compared by prefix with the vendor constants.
            var physicalAddress = string.Join(":", networkInterface.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));

            // An interface is rejected when its MAC starts with any listed virtualization prefix.
            return !(physicalAddress.StartsWith(Constants.VmWarePhysicalAddress1) //VMWare
                    || physicalAddress.StartsWith(Constants.VmWarePhysicalAddress2) //VMWare
                    || physicalAddress.StartsWith(Constants.VmWarePhysicalAddress3) //VMWare
                    || physicalAddress.StartsWith(Constants.ParallelsPhysicalAddress) //Parallels
                    || physicalAddress.StartsWith(Constants.MicrosoftVirtualPCPhysicalAddress) //Microsoft Virtual PC
                    || physicalAddress.StartsWith(Constants.VirtualIronPhysicalAddress) //Virtual Iron
                    || physicalAddress.StartsWith(Constants.RedHatPhysicalAddress) //Red Hat/Xen
                    || physicalAddress.StartsWith(Constants.VirtualBoxPhysicalAddress) //VirtualBox
                    || physicalAddress.StartsWith(Constants.VirtualBoxPhysicalAddress2)); //VirtualBox
        }

        /// <summary>
        /// Lists the states that mean nothing is in progress, namely idle, done, the three
        /// conflict results, and the end states error, aborted and changed from the field. Every
        /// other state, including any new enum value, counts as running.
        /// </summary>
        public static bool IsOperationRunning(this DeviceStatus status)
        {
            switch (status)
            {
                case DeviceStatus.None:
                case DeviceStatus.Completed:
                case DeviceStatus.IPDuplicated:
                case DeviceStatus.IpNetworkNotMatch:
                case DeviceStatus.MacAddressDuplicated:
                case DeviceStatus.Error:
                case DeviceStatus.Aborted:
                case DeviceStatus.ConfigurationChangedFromField:
                case DeviceStatus.FirmwareChangedFromField:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Lazy caches filled on first read and reused for the life of the process; null means not
        /// yet computed.
        /// </summary>
        static OsVersion? _OsVersion;
        static bool? _IsInternetExplorerAvailable;

        /// <summary>
        /// Groups every OS family newer than Windows 10 and Server 2022; Unknown is excluded.
        /// </summary>
        public static bool IsWin11OrAboveDesktopAndServer => OsVersion == OsVersion.Win11 || OsVersion == OsVersion.FutureWinDesktop || OsVersion == OsVersion.FutureWinServer;

        /// <summary>
        /// Returns the OS version family the app is running on
        /// OsVersion.Unknown IS NOT classified as Win10OrEarlier
        /// </summary>
        public static OsVersion OsVersion
        {
            get
            {
                // WMI is queried once; later reads return the cached value.
                if (!_OsVersion.HasValue)
                {
                    try
                    {
                        // Takes the first Win32_OperatingSystem instance; if WMI returns none, the
                        // null object throws and the catch sets Unknown.
                        ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");
                        ManagementObject wmi = searcher.Get().Cast<ManagementObject>().FirstOrDefault();

                        string productType = wmi.Properties["ProductType"].Value.ToString();

                        // Only the major number of the version is used; a non-numeric major gives
                        // Unknown.
                        if (int.TryParse(wmi.Properties["Version"].Value.ToString().Split('.')[0], out int majorVersionNumber))
                        {
                            // ProductType 1 = Desktop OS, 3 = Server OS (all ReadyNAS show up as server OS)

                            if (productType == "1" || productType == "3")
                            {
                                // Any product type other than 1 or 3 falls through to Unknown.
                                if (productType == "1")
                                {
                                    // Windows 10 and 11 both report major version 10, so the
                                    // Caption text tells them apart.
                                    if (majorVersionNumber == 10)
                                    {
                                        string description = wmi.Properties["Caption"].Value.ToString();

                                        if (description.StartsWith("Microsoft Windows 10"))
                                        {
                                            _OsVersion = OsVersion.Win10OrEarlier;
                                        }
                                        else if (description.StartsWith("Microsoft Windows 11"))
                                        {
                                            _OsVersion = OsVersion.Win11;
                                        }
                                        else //starts with "Microsoft Windows 12..."
                                        {
                                            _OsVersion = OsVersion.FutureWinDesktop;
                                        }
                                    }
                                    else if (majorVersionNumber < 10)
                                    {
                                        _OsVersion = OsVersion.Win10OrEarlier;
                                    }
                                    else
                                    {
                                        _OsVersion = OsVersion.FutureWinDesktop;
                                    }
                                }
                                else //server OS
                                {
                                    // Server releases up to 2022 also report major version 10, so
                                    // the caption decides for version 10 servers.
                                    if (majorVersionNumber < 10)
                                    {
                                        _OsVersion = OsVersion.WinServer2022OrEarlier;
                                    }
                                    else if (majorVersionNumber > 10)
                                    {
                                        _OsVersion = OsVersion.FutureWinServer;
                                    }
                                    else
                                    {
                                        // Takes the first 29 characters, exactly the length of
                                        // "Microsoft Windows Server 2022"; a shorter caption makes
                                        // Substring throw and the result becomes Unknown.
                                        string description = wmi.Properties["Caption"].Value.ToString().Substring(0, 29);
                                        if (description.StartsWith("Microsoft Windows Server 2022") || description.StartsWith("Microsoft Windows Server 2019") || description.StartsWith("Microsoft Windows Server 2016"))
                                        {
                                            _OsVersion = OsVersion.WinServer2022OrEarlier;
                                        }
                                        else //starts with Microsoft Windows Server 2025...and beyond
                                        {
                                            _OsVersion = OsVersion.FutureWinServer;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                _OsVersion = OsVersion.Unknown;
                            }
                        }
                        else
                        {
                            _OsVersion = OsVersion.Unknown;
                        }
                    }

                    catch
                    {
                        // Any WMI failure leaves the OS classified as Unknown, which other helpers
                        // treat separately from Windows 10 or earlier.
                        _OsVersion = OsVersion.Unknown;
                    }
                }

                // Always set by this point, because every branch above assigns a value.
                return _OsVersion.Value;
            }
        }

        /// <summary>
        /// Checks if IE is available on Win10/Win Server 2022 and earlier
        /// MUST be false on all other OSes.
        /// </summary>
        public static bool IsInternetExplorerAvailable
        {
            get
            {
                if (!_IsInternetExplorerAvailable.HasValue)
                {
                    // Reads OsVersion, which triggers the WMI query if it has not run yet.
                    switch (OsVersion)
                    {
                        case OsVersion.Win10OrEarlier:
                        case OsVersion.WinServer2022OrEarlier:
                            // First looks for the executable at the two standard Program Files
                            // locations.
                            _IsInternetExplorerAvailable = File.Exists(@"C:\Program Files\Internet Explorer\iexplore.exe") || File.Exists(@"C:\Program Files (x86)\Internet Explorer\iexplore.exe");

                            if (!_IsInternetExplorerAvailable.Value)
                            {
                                try
                                {
                                    // Falls back to the App Paths registry entry; a missing key
                                    // counts as unavailable, and a registry error is treated the
                                    // same way.
                                    _IsInternetExplorerAvailable = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\IEXPLORE.EXE") != null;
                                }
                                catch
                                {
                                    _IsInternetExplorerAvailable = false;
                                }
                            }
                            break;
                        case OsVersion.Unknown:
                        case OsVersion.FutureWinServer:
                        // Unknown and all newer OS families are cached as unavailable without
                        // checking the disk.
                        default: //Win 11 or above
                            _IsInternetExplorerAvailable = false;
                            break;
                    }
                }
                // The result is cached, so installing or removing the browser while the
                // application runs is not detected.
                return _IsInternetExplorerAvailable.Value;
            }
        }

        /// <summary>
        /// Handles warning messages in the PreferencesView for "IE not available" cases
        /// </summary>
        /// <returns>A string that's either blank or contains text for the warning messages</returns>
        public static string GetPreferencesWarningMessage()
        {
            if (!IsInternetExplorerAvailable)
            {
                // No warning when the OS could not be identified, because the right message cannot
                // be chosen.
                if (OsVersion == OsVersion.Unknown)
                {
                    return string.Empty;
                }

                // Newer systems get the message that the browser no longer exists; the remaining
                // known families get the Windows 10 wording.
                if (IsWin11OrAboveDesktopAndServer)
                {
                    return Strings.Warning_Win11OrAbove_No_IE;
                }
                else //Win 10 or earlier SO version
                {
                    return Strings.Warning_Win10OrEarlier_No_IE;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Handles warning messages in the MainWindowViewModel
        /// </summary>
        /// <param name="device">Device selected from either the grid or (in the case of a PreferencesView launch) the settings file</param>
        /// <param name="chosenBrowser">Only set if launching browser from the Preferences view (Enums.BrowserPreference.IE)</param>
        /// <returns>A string that's either blank or contains text for the warning messages</returns>
        public static string GetIEPopupWarningMessage(Device device, BrowserPreference chosenBrowser)
        {
            // When the browser is available, no popup is needed for any OS or choice.
            if (!IsInternetExplorerAvailable)
            {
                // Unknown OS matches neither branch and falls through to an empty message.
                if (OsVersion == OsVersion.Win10OrEarlier || OsVersion == OsVersion.WinServer2022OrEarlier)
                {
                    if (chosenBrowser == BrowserPreference.IE)
                    {
                        return Strings.Warning_Popup_Win10OrEarlier_IE_Launch;
                    }
                    else if (chosenBrowser == BrowserPreference.Automatic)
                    {
                        // Settings are read fresh on each call and compared as plain strings, not
                        // as the enum.
                        UserSettings settings = new UserSettings();
                        // With Automatic as the choice, a warning appears only when the saved
                        // preference is Automatic and the device's default browser is "IE", or
                        // when the saved preference is "IE".
                        if (settings.BrowserPreference == "Automatic" && device.DefaultBrowser == "IE")
                        {
                            return Strings.Warning_Popup_Win10OrEarlier_Auto;
                        }
                        else if (settings.BrowserPreference == "IE")
                        {
                            return Strings.Warning_Popup_Win10OrEarlier_IE_Preference;
                        }
                    }
                }
                else if (IsWin11OrAboveDesktopAndServer)
                {
                    // Same decision tree as above, with the messages for newer systems; an
                    // explicit IE preference reuses the general warning text.
                    if (chosenBrowser == BrowserPreference.IE)
                    {
                        return Strings.Warning_Win11OrAbove_No_IE;
                    }
                    else if (chosenBrowser == BrowserPreference.Automatic)
                    {
                        UserSettings settings = new UserSettings();
                        if (settings.BrowserPreference == "Automatic" && device.DefaultBrowser == "IE")
                        {
                            return Strings.Warning_Popup_Win11OrAbove_Auto;
                        }
                        else if (settings.BrowserPreference == "IE")
                        {
                            return Strings.Warning_Win11OrAbove_No_IE;
                        }
                    }
                }
            }
            // Also returned for browser choices other than IE or Automatic.
            return string.Empty;
        }

        /// <summary>
        /// Describes the contents of a firmware upgrade package
        /// </summary>
        public class UpgradeFileDescriptor
        {
            /// <summary>
            /// Filename is the firmware name as written in upgrade.xml; Version is its version
            /// text.
            /// </summary>
            public string Filename { get; set; }
            public string Version { get; set; }
            public IdcpNode Idcp { get; set; }
            public CcmNode Ccm { get; set; }
            public FamilyListNode FamilyList { get; set; }
            /// <summary>
            /// Full path of the extracted firmware file, set after parsing by
            /// AnalyzeFirmwarePackage.
            /// </summary>
            public string UpgradeFileName { get; internal set; }
            /// <summary>
            /// True for descriptors built from a ZIP package by GetUpgFileAndDetailsFromZip.
            /// </summary>
            public bool IsZipFileFormat { get; internal set; }

            public UpgradeFileDescriptor()
            {
            }

            /// <summary>
            /// Optional sections start out null and are only filled when the package declares them.
            /// </summary>
            public UpgradeFileDescriptor(string filename, string version)
            {
                Filename = filename;
                Version = version;
                Idcp = null;
                Ccm = null;
            }

            /// <summary>
            /// Model and type values read as hexadecimal from the IDCP section.
            /// </summary>
            public class IdcpNode
            {
                public int Model { get; set; }
                public int Type { get; set; }

                public IdcpNode(int model, int type)
                {
                    Model = model;
                    Type = type;
                }
            }

            /// <summary>
            /// Vendor-level compatibility: a device matches when its brand equals VendorName and
            /// its model/submodel pair appears in the list.
            /// </summary>
            public class CcmNode
            {
                /// <summary>
                /// Created empty by the constructor and filled through AddDeviceCompatible.
                /// </summary>
                public List<DeviceIdentification> CompatibilityList;
                public string VendorName { get; set; }
                public string ManufacturerId { get; set; }

                /// <summary>
                /// Brand is compared as an exact, case-sensitive string; ModelName in the entries
                /// is not used for matching.
                /// </summary>
                public bool IsCompatible(Device d)
                {
                    if (d.Brand != VendorName)
                    {
                        return false;
                    }

                    // Example: entries (12,0) and (12,1) accept a device with ModelID 12 and
                    // SubModelID 1, but not one with SubModelID 2.
                    foreach (DeviceIdentification identification in CompatibilityList)
                    {
                        if (d.ModelID == identification.ModelId && d.SubModelID == identification.SubmodelId)
                        {
                            return true;
                        }
                    }
                    return false;
                }

                /// <summary>
                /// Starts with an empty compatibility list, so IsCompatible returns false until
                /// entries are added.
                /// </summary>
                public CcmNode(string vendorName, string manufacturerId)
                {
                    VendorName = vendorName;
                    ManufacturerId = manufacturerId;
                    CompatibilityList = new List<DeviceIdentification>();
                }

                /// <summary>
                /// Duplicate entries are not filtered; they are harmless because the first match
                /// returns.
                /// </summary>
                public void AddDeviceCompatible(string modelName, int modelId, int submodelId)
                {
                    DeviceIdentification identification = new DeviceIdentification(modelName, modelId, submodelId);
                    CompatibilityList.Add(identification);
                }

                /// <summary>
                /// Immutable identity of one compatible device entry.
                /// </summary>
                public class DeviceIdentification
                {
                    public string ModelName { get; }
                    public int ModelId { get; }
                    public int SubmodelId { get; }

                    public DeviceIdentification(string modelName, int modelId, int submodelId)
                    {
                        ModelName = modelName;
                        ModelId = modelId;
                        SubmodelId = submodelId;
                    }
                }
            }

            /// <summary>
            /// Family-level compatibility: matches on manufacturer name and model ID, and for model
            /// ID 1 also on model name.
            /// </summary>
            public class FamilyListNode
            {
                public string ManufacturerName { get; set; }
                public string ManufacturerId { get; set; }
                public string FamilyName { get; set; }
                public string FamilyId { get; set; }

                /// <summary>
                /// Returns false on a brand mismatch before looking at any model.
                /// </summary>
                public bool IsCompatible(Device d)
                {
                    if (d.Brand != ManufacturerName)
                    {
                        return false;
                    }

                    foreach (FamilyListNodeModel model in Models)
                    {
                        int modelId;
                        // Model IDs are stored as text; entries that do not parse as integers are
                        // skipped instead of throwing.
                        if (int.TryParse(model.ModelId, NumberStyles.Integer, CultureInfo.InvariantCulture, out modelId) && d.ModelID == modelId)
                        {
                            // Model ID 1 alone does not identify a model, so the names must also
                            // match exactly; any other ID match is enough by itself.
                            if (modelId != 1 || model.ModelName == d.Model)
                            {
                                return true;
                            }
                        }
                    }
                    return false;
                }

                /// <summary>
                /// Initialised inline so the parser can add models right after the object
                /// initializer sets the family fields.
                /// </summary>
                public List<FamilyListNodeModel> Models { get; } = new List<FamilyListNodeModel>();

                public FamilyListNode()
                {
                }

                /// <summary>
                /// ModelId stays a string as read from the XML and is only converted during
                /// matching.
                /// </summary>
                public class FamilyListNodeModel
                {
                    public string ModelName { get; set; }
                    public string ModelId { get; set; }

                    public FamilyListNodeModel()
                    {
                    }
                }
            }
        }
    }
}
