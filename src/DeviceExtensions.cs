using DeploymentTool.Connection;
using DeploymentTool.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DeploymentTool
{
    public static class DeviceExtensions
    {
        /// <summary>
        /// Gets the subset of devices list where devices have some changes (network or software) which haven't been stored in DMT yet 
        /// </summary>
        /// <param name="devices">Complete devices list</param>
        /// <returns>Subset of devices with changes</returns>
        public static List<Device> GetDevicesWithPendingChanges(this IEnumerable<Device> devices)
        {
            return (from d in devices where d.IsModified select d).ToList();                
        }

        /// <summary>
        /// Check if a list of devices contains at least one encoder
        /// </summary>
        /// <param name="devices">List of devices to check</param>
        /// <returns>True/False depending if there's any encoder</returns>
        public static bool ContainsEncoder(this IEnumerable<Device> devices)
        {
            return devices.Any(d => d.IsEncoder());
        }

        /// <summary>
        /// Retrieves the string containing the list of devices names
        /// </summary>
        /// <param name="devices">List of devices to retrieve names from</param>
        public static string GetDevicesDescription(this IEnumerable<Device> devices, string separator = ",")
        {
            return string.Join(separator + " ", devices.Select(d => d.Name));
        }

        /// <summary>
        /// Authenticates with devices
        /// </summary>
        /// <param name="authenticationWindowOwner">Owner of the authentication dialog that will be opened</param>
        /// <param name="devices">List of devices to authenticate</param>
        /// <param name="credentials">List of credentials if successful</param>
        /// <returns>true/false depending if authenticated</returns>
        public static bool TryGetDevicesCredentials(this List<Device> devices,
                                                    ContentControl authenticationWindowOwner,
                                                    out List<DeviceCredentials> credentials)
        {
            // An empty list is replaced by null and false is returned, so callers can rely on the
            // bool alone.
            credentials = new List<DeviceCredentials>();

            // Ask credentials to all selected. If "Do not show again in this session" checked, don't ask again for the rest
            bool askRestOfCredentials = true;  

            // Decide whether force the checkbox "Use them for all devices"
            bool forceUseCredentialsForAll = devices.Count() > 1;
            bool force = true;

            string defaultUsername = null;
            string defaultPassword = null;

            bool useDefaultCredentials = true;
            
            // Get credentials for all
            foreach (Device device in devices)
            {
                // Ask credentials if "Do not show again" unchecked
                if (askRestOfCredentials)
                {
                    bool result;
                    bool setCredentialsForAll;
                    string username;
                    string password;

                    // The "use for all" box is forced only on the first dialog, and only when
                    // there is more than one device.
                    PopupHelper.ShowAuthenticationDialog(authenticationWindowOwner, forceUseCredentialsForAll && force, device.OriginalName, out result, out setCredentialsForAll, out useDefaultCredentials, out username, out password);

                    // If credential request not confirmed, abort
                    if (!result)
                    {
                        // Cancelling keeps the credentials already collected, so a partial list
                        // still returns true.
                        break;
                    }

                    if (setCredentialsForAll)
                    {
                        askRestOfCredentials = false;  // Next credentials will not be asked
                    }

                    // Save to use in the following devices, if "Do not question" checked
                    defaultUsername = username;
                    defaultPassword = password;
                }

                force = false;
                // useDefaultCredentials is carried over from the last dialog shown, so after "set
                // for all" every later device also uses its own defaults.
                credentials.Add(new DeviceCredentials(device, useDefaultCredentials ? device.DefaultUsername : defaultUsername,
                                                              useDefaultCredentials ? device.DefaultPassword : defaultPassword));
            }

            if (credentials.Count > 0)
            {
                return true;
            }

            credentials = null;
            return false;
        }

        /// <summary>
        /// Launches the credentials (SetPassword - first login) modal dialog to read devices credentials to be used in operations
        /// </summary>
        /// <param name="authenticationWindowOwner">Owner of the authentication dialog that will be opened</param>
        /// <param name="devices">List of devices</param>
        /// <returns>List of credentials</returns>
        public static List<DeviceCredentials> TryReadSetPasswordCredentials(this IEnumerable<Device> devices, 
                                                                            ContentControl authenticationWindowOwner, 
                                                                            bool userInteraction)
        {
            List<DeviceCredentials> credentials = new List<DeviceCredentials>();

            // Ask credentials to all selected. If "Do not show again in this session" checked, don't ask again for the rest
            bool askRestOfCredentials = true; 

            // Decide whether force the checkbox "Use them for all devices". It applies to the first iteration
            bool forceUseCredentialsForAll = devices.Count() > 1;
            bool force = true;

            string defaultUsername = null;
            string defaultPassword = null;
            string defaultNewPassword = null;

            // Get credentials for all
            foreach (Device device in devices)
            {
                // Ask credentials if "Do not show again" unchecked
                if (askRestOfCredentials)
                {
                    bool result;
                    bool setCredentialsForAll;
                    string username;
                    string password;
                    string newPassword;
                    bool setOnlyPasswords = forceUseCredentialsForAll && force;
                    // The password-only mode is forced off when any device, in a batch, or this
                    // device, if single, is not at first login.
                    bool setOnlyPasswordsForced = setOnlyPasswords ? devices.Any(e => !e.IsFirstLogin) : !device.IsFirstLogin;

                    PopupHelper.ShowReadSetPasswordCredentialDialog(authenticationWindowOwner, setOnlyPasswords, device.OriginalName, !setOnlyPasswordsForced, userInteraction, out result, out setCredentialsForAll, out username, out password, out newPassword, device, devices);

                    // If credential request not confirmed, abort
                    if (!result)
                    {
                        break;
                    }

                    if (setCredentialsForAll)
                    {
                        askRestOfCredentials = false;  // Next credentials will not be asked
                    }

                    // Save to use in the following devices, if "Do not question" checked
                    defaultUsername = username;
                    defaultPassword = password;
                    defaultNewPassword = newPassword;
                }

                force = false;
                credentials.Add(new DeviceCredentials(device, defaultUsername, defaultPassword, defaultNewPassword));
            }

            return credentials;
        }

        /// <summary>
        /// Sets the added channels in the passed devices, for multicasted ones.
        /// </summary>
        /// <param name="devices">Multicasted devices.</param>
        /// <param name="cameras">Cameras information as returned by EXT_SDK GetCameraInfo.</param>
        public static void SetChannelsAdded(this IEnumerable<Device> devices, List<ConnectionInformationAddedCameras> cameras)
        {
            // Update devices channels added
            foreach (Device device in devices)
            {
                List<int> detectedChannels = new List<int>();
                // A camera matches by case-insensitive MAC when both are present, or by IP when at
                // least one side has a MAC. When both MACs are empty, nothing matches.
                foreach (ConnectionInformationAddedCameras camera in cameras.Where(e => (e.MACAddress != "" && device.MACAddress != "" && e.MACAddress.ToLower() == device.MACAddress.ToLower()) ||
                                                                                        ((e.MACAddress != "" || device.MACAddress != "") && device.IpAddress == e.IP)))
                {
                    detectedChannels.Add(camera.Channel);
                }

                // Differences detected?
                if (!detectedChannels.OrderBy(x => x).SequenceEqual(device.OriginalChannelsAdded.OrderBy(x => x)))
                {
                    // Don't break pending applies
                    device.SetStatus(DeviceStatus.None);

                    // Channels can be changed in background if no user changes are pending
                    if (!device.IsChannelsAddedChanged)
                    {
                        device.ChannelsAdded = new List<int>(detectedChannels);
                    }
                    else
                    {
                        // Save unselected channels added that might have been detected
                        IEnumerable<int> unselectedDetectedChannels = device.ChannelsAdded.Except(device.OriginalChannelsAdded);
                        device.ChannelsAdded = new List<int>(detectedChannels);

                        // Select previously unselected channels that were added
                        foreach (int unselectedDetectedChannel in unselectedDetectedChannels)
                        {
                            if (!device.ChannelsAdded.Contains(unselectedDetectedChannel))
                            {
                                device.ChannelsAdded.Add(unselectedDetectedChannel);
                            }
                        }
                    }

                    // Update original channels added with detected ones
                    device.OriginalChannelsAdded = new List<int>(detectedChannels);
                }
            }
        }

        public static bool ExistsDeviceWithIp(this IEnumerable<Device> devices, string ip)
        {
            return devices.Any(d => d.IpAddress == ip);
        }

        public static bool ConfigurationIsDifferent(this Device device1, Device device2)
        {
            return (device1.OriginalName != device2.OriginalName ||
                    device1.OriginalIpAddress != device2.OriginalIpAddress ||
                    device1.OriginalNetmask != device2.OriginalNetmask ||
                    device1.OriginalGateway != device2.OriginalGateway ||
                    device1.OriginalDNS1 != device2.OriginalDNS1 ||
                    device1.OriginalDNS2 != device2.OriginalDNS2 ||
                    device1.OriginalDHCP != device2.OriginalDHCP ||
                    device1.OriginalMACAddress != device2.OriginalMACAddress);
        }

        public static bool FirmwareIsDifferent(this Device device1, Device device2)
        {
            return (device1.OriginalVersion != device2.OriginalVersion);
        }

        public static bool IsNameValid(this Device device)
        {
            // A name that has not changed always counts as valid, even if it is long or empty.
            return !(device.IsNameChanged &&
                     (device.IsNameEmpty() || device.IsNameLong() || device.IsNameIllegal()));
        }

        public static bool IsNameEmpty(this Device device)
        {
            return device.Name == "";
        }

        public static bool IsNameLong(this Device device)
        {
            return device.Name.Length > device.MaxNameLength;
        }

        public static bool IsNameIllegal(this Device device)
        {
            return !Utils.IsValidHostname(device.Name);
        }

        public static bool SameDevice(this Device d1, Device d2)
        {
            // Discovery protocol check prevents managing a WS-Discovery case with the following case: a Q25, disconected, 
            // is added using DHCP from a WS-Discovered DX9100 in the same network (because), and after power back and and influence 
            // of the desktop DHCP, a new WS-Discovery appears.
            // *This situation is so special and annoying that handling it properly (the one that was sent to us) is a nightmare
            // because if a draw of the desktop/vms discovery happens before detetion of MAC and Serial ( which can't be discovered
            // till login) both devices appear in the grid (if they're different devices with some different properties)
            if (d1.DiscoveryProtocol != d2.DiscoveryProtocol) { return false; }

            // MAC addresses after toggling IP will be equal anyway. Thus, serial number check is all that's needed
            if (d1.OriginalMACAddress == d2.OriginalMACAddress && d1.SerialNumber == d2.SerialNumber) { return true; }

            if (CommandLineArgumentsHelper.FullControl)
            {
                // On FullControl, source and targetices might have changed the mac address, so it has to be checked, 
                // but just for manipulated ones (might get equal accidentally)
                if (d1.IsMACAddressChanged && d1.MACAddress == d2.OriginalMACAddress && d1.SerialNumber == d2.SerialNumber) { return true; }
                if (d2.IsMACAddressChanged && d2.MACAddress == d1.OriginalMACAddress && d2.SerialNumber == d1.SerialNumber) { return true; }
            }

            // NOTE: in find&replace case, serials aren't always available. They are for encoders (including multicasted Onvif)
            // And yes, in find & replace might happen that there are different MACs for the same device. Say you remove an offline device
            // and takes its IP right after that (even prompting for a set password), its original MAC is still the one detected at the
            // beginning, but the device will return with another MAC. And that new WS-Discovery will come in just some seconds after.
            // Finally you'll get two devices.
            // This check handled duplicated WS-Discovery appearing in FindReplace. See comment above for explanation on WS-Discovery duplicated and
            // pending issues causing another duplicated discovery after a set password is detected.
            if (d1.OriginalMACAddress == d2.OriginalMACAddress)
            {
                if (string.IsNullOrEmpty(d1.SerialNumber) || string.IsNullOrEmpty(d2.SerialNumber))
                {
                    return true;
                }
            }

            // This case happen for NVR 4.0 - SVPAD-473
            if ( d1.DiscoveryProtocol == d2.DiscoveryProtocol &&  d1.DiscoveryProtocol == @"MND-Discovery" && d1.OriginalMACAddress == d2.OriginalMACAddress )
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Pairs a WS-Discovery entry with its counterpart of another protocol found by shared IP or
        /// LLA. It returns that other, extended entry with the WS-Discovery entry's port merged in
        /// as its Onvif port, or null when they do not pair.
        /// </summary>
        public static Device PreferredDevice(this Device d1, Device d2)
        {
            // RQ-251941: Associate Onvif details to WS-Discovery extended information.
            if (d1.DiscoveryProtocol != d2.DiscoveryProtocol && (d1.OriginalIpAddress == d2.OriginalIpAddress || (d1.LLA == d2.LLA && !string.IsNullOrEmpty(d1.LLA)) ||
                (d1.IsIpAddressChanged && d1.IpAddress == d2.OriginalIpAddress) || (d2.IsIpAddressChanged && d2.IpAddress == d1.OriginalIpAddress)))
            {
                if (d1.DiscoveryProtocol == "WS-Discovery" || d2.DiscoveryProtocol == "WS-Discovery")
                {
                    Device extended = (d1.DiscoveryProtocol == "WS-Discovery" ? d2 : d1);
                    Device wsDiscovery = (extended == d1 ? d2 : d1);
                    extended.SupportsOnvif = true;
                    extended.OnvifPort = wsDiscovery.SigPort;
                    // An IP is copied only onto a device with no IP and DHCP not known to be on. A
                    // null DHCP also allows the copy.
                    if (string.IsNullOrEmpty(extended.OriginalIpAddress) && extended.OriginalDHCP != true)
                    {
                        extended.OriginalIpAddress = wsDiscovery.OriginalIpAddress;
                        extended.IpAddress = wsDiscovery.IpAddress;
                    }

                    return extended;
                }
            }

            return null;
        }

        /// <summary>
        /// Devices still at first login, NVR/VMS, monitors and IO boards cannot be added.
        /// </summary>
        public static bool CanAddDeviceType(this Device device)
        {
            if (device.IsFirstLogin)
                return false;

            if (device.DeviceClass != DeviceClass.Nvr_vms && device.DeviceClass != DeviceClass.Monitor && device.DeviceClass != DeviceClass.IoBoard)
                return true;

            return false;
        }
    }
}
