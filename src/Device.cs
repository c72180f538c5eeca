/*
 * Models one discovered network device for a data-bound UI, holding its fixed discovery data, its
 * editable network settings and the snapshot each was discovered with. Each setter raises
 * PropertyChanged for itself and for every derived flag that reads it, such as the Is*Changed
 * comparisons, IsModified and the validity flags, so bound views stay current without polling. The
 * constructor fills the snapshot fields directly and then runs the editable values through their
 * setters, so no change is reported and the validity flags get computed. Update merges a
 * rediscovered copy and keeps the user's edits, while RestoreOriginalValues throws the edits away.
 * Operation progress goes through SetStatus, AddCompletedOperation and ErrorMessage, which
 * together make up StatusDescription.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using DeploymentTool.Converters;
using DeploymentTool.Localization;
using DeploymentTool.Operations;
using DeploymentTool.Utilities;

namespace DeploymentTool
{
    public class Device : INotifyPropertyChanged, IDevice
    {
        /// <summary>
        /// Channel number used by AddDefaultCameraChannel and RemoveDefaultCameraChannel for
        /// devices treated as a single camera.
        /// </summary>
        private const int _defaultCameraChannel = 1;

        /// <summary>
        /// Percentage shown inside StatusDescription while the status is SendingFirmware.
        /// </summary>
        private int _UpgradeProgress;
        private DeviceStatus _status;
        private string _errorMessage;

        private string _firmwareFilePath;
        private string _version;
        private string _Name;
        private string _IpAddress;
        private string _LLA;
        private string _Netmask;
        private string _Gateway;
        private string _DNS1;
        private string _DNS2;
        private string _MACAddress;
        private bool? _DHCP;

        /// <summary>
        /// Snapshot of the values the device reported. Each Is*Changed property compares the live
        /// value against one of these, and Update replaces them whenever the device is
        /// rediscovered.
        /// </summary>
        private string _originalName;
        private string _originalIpAddress;
        private string _originalNetmask;
        private string _originalGateway;
        private string _originalDNS1;
        private string _originalDNS2;
        private string _originalMACAddress;
        private bool? _originalDHCP;
        private string _originalVersion;

        /// <summary>
        /// Validity flags written by the matching setters. IsValid combines them by reading these
        /// fields directly, not the properties.
        /// </summary>
        private bool _isIpAddressValid;
        private bool _isIpAddressDuplicated;
        private bool _isNetmaskValid;
        private bool _isGatewayValid;
        private bool _isDNS1Valid;
        private bool _isDNS2Valid;
        private bool _SupportsOnvif;
        private bool _isMACAddressValid;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsNotLLAAddress
        {
            get => Utils.IsNotLLAAddress(this);
        }


        // INFORMATION (set on discovery and unchangeable)
        // ##############################################

        public string Brand { get; }

        public string DisplayBrand { get; }

        public string Model { get; }

        public string Username { get; set; }

        /// <summary>
        /// Joins the texts of the completed operations in the order they were recorded, separated
        /// by ", ", and skips types that have no text. For example, SendNetworkConfiguration
        /// followed by AddToDvr gives the two localized texts joined by a comma. An empty list
        /// gives an empty string.
        /// </summary>
        internal string GetCompletedOperationsDescription()
        {
            var list = new List<string>();
            foreach (var operation in CompletedOperations)
            {
                string description = GetOperationCompletedDescription(operation);
                if (!string.IsNullOrEmpty(description)) 
                {
                    list.Add(description);
                }
            }

            return string.Join(", ", list);
        }

        /// <summary>
        /// Only network configuration, firmware upgrade and add-to-DVR have a completion text.
        /// Every other type returns an empty string, which the caller leaves out of the joined
        /// result.
        /// </summary>
        private static string GetOperationCompletedDescription(OperationType type)
        {
            switch (type)
            {
                case OperationType.SendNetworkConfiguration:
                    return Strings.Operation_NetworkConfiguration_Completed;
                case OperationType.FirmwareUpgrade:
                    return Strings.Operation_FirmwareUpgrade_Completed;
                case OperationType.AddToDvr:
                    return Strings.Operation_AddToDvr_Completed;
            }

            return string.Empty;
        }

        /// <summary>
        /// Filled by AddCompletedOperation and emptied by ResetOperations. Duplicates are not
        /// filtered, so an operation recorded twice is listed twice in the description.
        /// </summary>
        public List<OperationType> CompletedOperations { get; private set; } = new List<OperationType>();

        public string Password { get; set; }

        // OPERATION
        // #########

        public int UpgradeProgress
        {
            get => _UpgradeProgress;
            // Only StatusDescription is raised here, because the percentage reaches the UI through
            // the SendingFirmware text.
            internal set
            {
                _UpgradeProgress = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusDescription)));
            }
        }

        public DeviceStatus Status
        {
            get => _status;
            // Private, so callers go through SetStatus or ResetOperations. When the value is
            // unchanged it returns early and raises nothing. Otherwise it raises Status,
            // StatusDescription and IsOperationRunning, because all three read _status.
            private set
            {
                if (_status == value)
                {
                    return;
                }

                _status = value;
                Logger.Debug($"Set status of Device {Name} to {value}");
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusDescription)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsOperationRunning)));
            }
        }

        /// <summary>
        /// Reaching Completed or FirmwareChangedFromField clears the firmware path, which makes
        /// IsFirmwareFileSelected false, so the same file is not offered again. Both states must
        /// also count as not running for the clear to happen. The status is logged here and again
        /// by the Status setter when it really changes.
        /// </summary>
        public void SetStatus(DeviceStatus status)
        {
            Logger.Debug($"Set status of Device {Name} to {status}");
            if (!status.IsOperationRunning())
            {
                if (status == DeviceStatus.Completed || status == DeviceStatus.FirmwareChangedFromField)
                {
                    FirmwareFilePath = string.Empty;
                }
            }

            Status = status;
        }

        private string _statusDescription = string.Empty;

        /// <summary>
        /// Reads the field through the IsOperationRunning extension on DeviceStatus. The Status
        /// setter raises this property whenever the status changes.
        /// </summary>
        public bool IsOperationRunning => _status.IsOperationRunning();

        /// <summary>
        /// Maps the current status to user-facing text. NetworkParametersSent, AddedToDvr,
        /// FirmwareInstalled and Completed all show the joined completed operations.
        /// SendingFirmware adds the progress, for example the running text followed by " (42%)".
        /// Error puts ErrorMessage into the generic error template, while Aborted shows
        /// ErrorMessage alone. None and any unlisted status give an empty string.
        /// </summary>
        public string StatusDescription
        {
            get
            {
                switch (Status)
                {
                    case DeviceStatus.None:
                        return string.Empty;
                    case DeviceStatus.OpeningFirmware:
                        return Strings.OpeningFirmwareFile;
                    case DeviceStatus.SendingNetworkParameters:
                        return Strings.Operation_NetworkConfiguration_Running;
                    case DeviceStatus.FirmwareSent:
                        return Strings.Operation_FirmwareUpgrade_WaitingFirmwareInstallation;
                    case DeviceStatus.NetworkParametersSent:
                    case DeviceStatus.AddedToDvr:
                    case DeviceStatus.FirmwareInstalled:
                    case DeviceStatus.Completed:
                        return GetCompletedOperationsDescription();
                    case DeviceStatus.SendingFirmware:
                        return $@"{Strings.Operation_FirmwareUpgrade_Running} ({UpgradeProgress}%)";
                    case DeviceStatus.AddingToDvr:
                        return Strings.Operation_AddToDvr_Running;
                    case DeviceStatus.FirmwareQueued:
                        return Strings.Operation_FirmwareUpgrade_Queued;
                    case DeviceStatus.AddToDvrQueued:
                        return Strings.Operation_AddToDvr_Queued;
                    case DeviceStatus.ConfigurationChangedFromField:
                        return Strings.ConfigurationChangedFromField;
                    case DeviceStatus.FirmwareChangedFromField:
                        return Strings.FirmwareChangedFromField;
                    case DeviceStatus.Error:
                        return string.Format(Strings.Error_Generic, ErrorMessage);
                    case DeviceStatus.Aborted:
                        return $@"{ErrorMessage}";
                    default:
                        return string.Empty;
                }
            }
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            // No equality check, so every assignment raises. StatusDescription is raised too,
            // because the Error and Aborted texts include this message.
            set
            {
                _errorMessage = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ErrorMessage)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusDescription)));
            }
        }

        /// <summary>
        /// Clearing the list raises nothing by itself. StatusDescription is still refreshed by the
        /// ErrorMessage assignment even when Status is already None and its setter returns early.
        /// Because this writes Status directly rather than calling SetStatus, FirmwareFilePath is
        /// left as it is.
        /// </summary>
        public void ResetOperations()
        {
            CompletedOperations?.Clear();
            ErrorMessage = string.Empty;
            Status = DeviceStatus.None;
        }

        public void AddCompletedOperation(OperationType operation)
        {
            // The list itself sends no notification, so StatusDescription is raised by hand to
            // show the new entry.
            CompletedOperations?.Add(operation);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusDescription)));
        }

        public DateTime TimestampOfOperation { get; set; }

        public string FirmwareFilePath
        {
            get => _firmwareFilePath;
            // No equality check, so every assignment raises. IsFirmwareFileSelected is raised
            // because it depends only on this path.
            set
            {
                _firmwareFilePath = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FirmwareFilePath)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsFirmwareFileSelected)));
            }
        }

        public string DefaultUsername { get; }
        public string DefaultPassword { get; }
        public int ModelID { get; }
        public int SubModelID { get; }

        public string SerialNumber { get; }
        /// <summary>
        /// This and the other *Sortable properties expose their value passed through
        /// Utils.ToAlphaNumericString instead of the raw string.
        /// </summary>
        public string SerialNumberSortable
        {
            get => Utils.ToAlphaNumericString(SerialNumber);
        }

        public string Version
        {
            get => _version;
            // Raises IsVersionChanged and IsModified along with Version. Update,
            // RestoreOriginalValues and the constructor all write through this setter.
            set
            {
                _version = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Version)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVersionChanged)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsModified)));
            }
        }

        public string VersionSortable
        {
            get => Utils.ToAlphaNumericString(Version);
        }

        public DeviceClass DeviceClass { get; }
        public string DiscoveryProtocol { get; }

        public bool CanSetNetwork { get; }
        public bool CanSetDHCP { get; }

        public int SigPort { get; }
        public int StationID { get; }
        public string StationIDSortable
        {
            get => Utils.ToAlphaNumericString(StationIDStr);
        }
        public string StationIDStr
        {
            // A negative station ID gives an empty string. For example, -1 becomes "" and 7
            // becomes "7".
            get => (StationID >= 0 ? StationID.ToString() : "");
        }

        public int VideoSources { get; }

        public bool CanSendBlink { get; }

        public bool HasSetup { get; }
        public string SetupPage { get; }
        public bool SetupIsHttps { get; }
        /// <summary>
        /// Stays -1 until code in this assembly assigns a port.
        /// </summary>
        public int OnvifPort { get; internal set; } = -1;

        public bool ProxyHas2Port { get; }

        public bool CanSendFw { get; }
        public bool CanSetDns1 { get; }
        public bool CanSetDns2 { get; }

        public bool CanSetMACAddress { get; }

        public int MaxNameLength { get; }

        /// <summary>
        /// Live list of the channels currently marked as added. AddChannel and RemoveChannel change
        /// this instance in place.
        /// </summary>
        protected List<int> _ChannelsAdded = new List<int>();
        /// <summary>
        /// Replacing the list raises Added, AddedStr, IsChannelsAddedChanged and IsModified.
        /// AddChannel and RemoveChannel change the existing instance instead.
        /// </summary>
        public List<int> ChannelsAdded
        {
            get => _ChannelsAdded;
            set
            {
                _ChannelsAdded = value;
                RaisePropertyChanged_Added();
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AddedStr)));
            }
        }

        public void AddDefaultCameraChannel()
        {
            AddChannel(_defaultCameraChannel);
        }

        public void RemoveDefaultCameraChannel()
        {
            RemoveChannel(_defaultCameraChannel);
        }

        /// <summary>
        /// Does nothing when the channel is already present, so the list holds no duplicates
        /// through this path. It raises AddedStr and the Added chain only after a real insertion.
        /// </summary>
        public void AddChannel(int channel)
        {
            if (!ChannelsAdded.Contains(channel))
            {
                ChannelsAdded.Add(channel);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AddedStr)));
                RaisePropertyChanged_Added();
            }
        }

        /// <summary>
        /// Does nothing when the channel is absent. List.Remove takes out only the first match.
        /// </summary>
        public void RemoveChannel(int channel)
        {
            if (ChannelsAdded.Contains(channel))
            {
                ChannelsAdded.Remove(channel);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AddedStr)));
                RaisePropertyChanged_Added();
            }
        }

        public string AddedStr
        {
            // Returns N/a when CanAddDeviceType rejects the device. A single-source device shows
            // Yes only when exactly one channel is added. Devices with more sources show a count,
            // for example "2/4" for two channels out of four.
            get
            {
                if (this.CanAddDeviceType())
                {
                    if (VideoSources == 1)
                    {
                        return ChannelsAdded.Count == 1 ? Strings.Yes : Strings.No;
                    }
                    else
                    {
                        return ChannelsAdded.Count.ToString() + "/" + VideoSources.ToString();
                    }
                }

                return Strings.N_a;
            }
        }

        public bool? Added
        {
            // Three-state result: every source added gives true, some added gives null, none gives
            // false. With VideoSources 4, counts of 4, 2 and 0 give true, null and false. The test
            // is an exact equality, so a count above VideoSources also gives null.
            get
            {
                if (ChannelsAdded.Count == VideoSources)
                {
                    return true;
                }
                if (ChannelsAdded.Count > 0)
                {
                    return null;
                }

                return false;
            }
            // Assignments are ignored, because the value is always derived from ChannelsAdded.
            set
            {
            }
        }

        public bool IsAddedChanged
        {
            // Compares the two three-state values, treating null as a value of its own. Both null
            // gives false, only one null gives true, and otherwise the booleans are compared.
            get
            {
                if (!Added.HasValue && !OriginalAdded.HasValue)
                {
                    return false;
                }

                if (!Added.HasValue || !OriginalAdded.HasValue)
                {
                    return true;
                }

                return Added.Value != OriginalAdded.Value;
            }
        }

        /// <summary>
        /// Raised after any change to ChannelsAdded. Added, IsChannelsAddedChanged, IsModified and
        /// IsAddedChanged all read that list.
        /// </summary>
        private void RaisePropertyChanged_Added()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Added)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChannelsAddedChanged)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsModified)));
            RaisePropertyChanged_IsAddedChanged();
        }

        private void RaisePropertyChanged_OriginalAdded()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OriginalAdded)));
            RaisePropertyChanged_IsAddedChanged();
        }

        private void RaisePropertyChanged_IsAddedChanged()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsAddedChanged)));
        }

        /// <summary>
        /// Same three-state rule as Added, applied to the snapshot list.
        /// </summary>
        public bool? OriginalAdded
        {
            get
            {
                if (OriginalChannelsAdded.Count == VideoSources)
                {
                    return true;
                }

                if (OriginalChannelsAdded.Count > 0)
                {
                    return null;
                }

                return false;
            }
        }

        protected List<int> _originalChannelsAdded = new List<int>();
        public List<int> OriginalChannelsAdded
        {
            get => _originalChannelsAdded;
            // Replacing the snapshot raises every flag that compares against it. OriginalAdded is
            // raised twice: once through RaisePropertyChanged_OriginalAdded and once directly.
            set
            {
                _originalChannelsAdded = value;
                RaisePropertyChanged_OriginalAdded();
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChannelsAddedChanged)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsModified)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsNetworkConfigurationChanged)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OriginalAdded)));
            }
        }

        public bool CanAdd
        {
            // True only when not every source is added yet and CanAddDeviceType allows the device.
            // A partly added device, where Added is null, can still be added.
            get => (Added != true) && this.CanAddDeviceType();
        }

        public string Name
        {
            get => _Name;
            // Returns early when the name is unchanged. Otherwise it raises the Name-dependent
            // flags IsNameChanged, IsModified and IsNetworkConfigurationChanged.
            set
            {
                if (_Name == value)
                {
                    return;
                }

                _Name = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsNameChanged)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsModified)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsNetworkConfigurationChanged)));
            }
        }

        public string IpAddress
        {
            get => _IpAddress;
            // The validity flag is recomputed before the notifications, so listeners reading
            // IsIpAddressValid in response already see the new result.
            set
            {
                if (value != _IpAddress)
                {
                    _IpAddress = value;
                    UpdateIsIpAddressValid();
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IpAddress)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsIpAddressChanged)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsModified)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsNetworkConfigurationChanged)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsNotLLAAddress)));
                }
            }
        }

        public string IpAddressSortable
        {
            get => Utils.ToAlphaNumericString(IpAddress);
        }

        public string LLA
        {
            get => _LLA;
            // IP validity is recomputed because an empty IpAddress is accepted while an LLA is
            // present.
            set
            {
                if (value != _LLA)
                {
                    _LLA = value;
                    UpdateIsIpAddressValid();
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LLA)));
                }
            }
        }

        public string LLASortable
        {
            get => Utils.ToAlphaNumericString(LLA);
        }

        public string Netmask
        {
            get => _Netmask;
            set
            {
                if (_Netmask == value)
                {
                    return;
                }

                _Netmask = value;
                // An empty netmask counts as valid. IP validity is recomputed because
                // UpdateIsIpAddressValid checks the IP against this netmask.
                IsNetmaskValid = value == "" || value.IsValidSubnet();
                UpdateIsIpAddressValid();
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Netmask)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsNetmaskValid)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsNetmaskChanged)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsModified)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsNetworkConfigurationChanged)));
            }
        }

        public string NetmaskSortable
        {
            get => Utils.ToAlphaNumericString(Netmask);
        }

        public string Gateway
        {
            get => _Gateway;
            set
            {
                if (_Gateway == value)
                {
                    return;
                }

                _Gateway = value;
                // An empty gateway counts as valid, and otherwise it must pass IsValidIP. The DNS1
                // and DNS2 setters follow the same rule.
                IsGatewayValid = value == "" || value.IsValidIP();
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Gateway)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsGatewayChanged)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsModified)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsNetworkConfigurationChanged)));
            }
        }

        public string GatewaySortable
        {
            get => Utils.ToAlphaNumericString(Gateway);
        }

        public string DNS1
        {
            get => _DNS1;
            set
            {
                if (_DNS1 == value)
                {
                    return;
                }

                _DNS1 = value;
                IsDNS1Valid = value == "" || value.IsValidIP();
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DNS1)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDNS1Changed)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsModified)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsNetworkConfigurationChanged)));
            }
        }

        public string DNS1Sortable
        {
            get => Utils.ToAlphaNumericString(DNS1);
        }

        public string DNS2
        {
            get => _DNS2;
            set
            {
                if (_DNS2 == value)
                {
                    return;
                }

                _DNS2 = value;
                IsDNS2Valid = value == "" || value.IsValidIP();
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DNS2)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDNS2Changed)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsModified)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsNetworkConfigurationChanged)));
            }
        }

        public string MACAddress
        {
            get => _MACAddress;
            set
            {
                if (_MACAddress == value)
                {
                    return;
                }

                _MACAddress = value;
                // Accepted when empty, when it starts with Constants.FakeMacAddressPrefixOnvif, or
                // when Utils.IsValidMACAddress accepts it. Each test only runs if the ones before
                // it fail.
                IsMACAddressValid = _MACAddress == "" || _MACAddress.StartsWith(Constants.FakeMacAddressPrefixOnvif) || Utils.IsValidMACAddress(_MACAddress);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MACAddress)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsMACAddressChanged)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsModified)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsNetworkConfigurationChanged)));
            }
        }

        public string DNS2Sortable
        {
            get => Utils.ToAlphaNumericString(DNS2);
        }

        public bool? DHCP
        {
            get => _DHCP;
            // Three-state value: null means the DHCP state is unknown. DHCPStr is raised because
            // its text is built from this field.
            set
            {
                if (_DHCP == value)
                {
                    return;
                }

                _DHCP = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DHCPStr)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DHCP)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDHCPChanged)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsModified)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsNetworkConfigurationChanged)));
            }
        }

        public string DHCPStr
        {
            get => DeviceToDHCPStringConverter.ConvertNullableBool(_DHCP);
        }

        public string OriginalName
        {
            get => _originalName;
            // Setters for the Original* properties raise the Is*Changed flags and the aggregate
            // flags that compare against them, not the Original property itself.
            set
            {
                if (_originalName == value)
                {
                    return;
                }

                _originalName = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsNameChanged)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsModified)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsNetworkConfigurationChanged)));
            }
        }

        public string OriginalIpAddress
        {
            get => _originalIpAddress;
            set
            {
                if (_originalIpAddress == value)
                {
                    return;
                }

                _originalIpAddress = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsIpAddressChanged)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsModified)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsNetworkConfigurationChanged)));
            }
        }

        public string OriginalNetmask
        {
            get => _originalNetmask;
            set
            {
                if (_originalNetmask == value)
                {
                    return;
                }

                _originalNetmask = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsNetmaskChanged)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsModified)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsNetworkConfigurationChanged)));
            }
        }

        public string OriginalGateway
        {
            get => _originalGateway;
            set
            {
                if (_originalGateway == value)
                {
                    return;
                }

                _originalGateway = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsGatewayChanged)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsModified)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsNetworkConfigurationChanged)));
            }
        }

        public string OriginalDNS1
        {
            get => _originalDNS1;
            set
            {
                if (_originalDNS1 == value)
                {
                    return;
                }

                _originalDNS1 = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDNS1Changed)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsModified)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsNetworkConfigurationChanged)));
            }
        }

        public string OriginalDNS2
        {
            get => _originalDNS2;
            set
            {
                if (_originalDNS2 == value)
                {
                    return;
                }

                _originalDNS2 = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDNS2Changed)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsModified)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsNetworkConfigurationChanged)));
            }
        }

        public string OriginalMACAddress
        {
            get => _originalMACAddress;
            set
            {
                if (_originalMACAddress == value)
                {
                    return;
                }

                _originalMACAddress = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsMACAddressChanged)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsModified)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsNetworkConfigurationChanged)));
            }
        }

        public bool? OriginalDHCP
        {
            get => _originalDHCP;
            set
            {
                if (_originalDHCP == value)
                {
                    return;
                }

                _originalDHCP = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDHCPChanged)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsModified)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsNetworkConfigurationChanged)));
            }
        }

        public string OriginalVersion
        {
            get => _originalVersion;
            set
            {
                if (_originalVersion == value)
                {
                    return;
                }

                _originalVersion = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVersionChanged)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsModified)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsNetworkConfigurationChanged)));
            }
        }

        public string ReachableAddress
        {
            // Uses the reported IP rather than the edited one, so unsaved edits do not change
            // where the device is contacted. When no IP was reported, it falls back to LLA.
            get => string.IsNullOrEmpty(OriginalIpAddress) ? LLA : OriginalIpAddress;
        }

        /// <summary>
        /// The MAC address exactly as passed to the constructor, before Utils.FormatMacAddress is
        /// applied.
        /// </summary>
        public string CcmMacAddress { get; }

        public bool IsNameChanged
        {
            // Plain string inequality, so null and "" count as different and the field shows as
            // changed.
            get => Name != _originalName;
        }

        public bool IsIpAddressChanged
        {
            get => IpAddress != _originalIpAddress;
        }

        public bool IsNetmaskChanged
        {
            get => Netmask != _originalNetmask;
        }

        public bool IsGatewayChanged
        {
            get => Gateway != _originalGateway;
        }

        public bool IsDNS1Changed
        {
            get => DNS1 != _originalDNS1;
        }

        public bool IsDNS2Changed
        {
            get => DNS2 != _originalDNS2;
        }

        public bool IsMACAddressChanged
        {
            get => MACAddress != _originalMACAddress;
        }

        public bool IsDHCPChanged
        {
            get => DHCP != _originalDHCP;
        }

        public bool IsVersionChanged
        {
            get => Version != OriginalVersion;
        }

        /// <summary>
        /// Covers the name, the MAC and the IP settings. Version and channel assignments are not
        /// part of it.
        /// </summary>
        public bool IsNetworkConfigurationChanged
        {
            get => IsNameChanged || IsDHCPChanged || IsIpAddressChanged || IsNetmaskChanged || IsGatewayChanged || IsDNS1Changed || IsDNS2Changed || IsMACAddressChanged;
        }

        public bool IsFirmwareFileSelected
        {
            get => !string.IsNullOrEmpty(FirmwareFilePath);
        }

        public bool IsChannelsAddedChanged
        {
            // Order-insensitive comparison of the two lists. [3,1] against [1,3] counts as
            // unchanged, while [1] against [1,1] counts as changed, because SequenceEqual also
            // compares lengths.
            get => !ChannelsAdded.OrderBy(x => x).SequenceEqual(OriginalChannelsAdded.OrderBy(x => x));
        }

        public bool IsModified
        {
            // True when a firmware file is picked, when any network field was edited, or when the
            // channel assignment differs from the snapshot.
            get => IsFirmwareFileSelected || IsNetworkConfigurationChanged || IsChannelsAddedChanged;
        }

        public bool IsNameValid
        {
            // Delegates to the IsNameValid extension method on the device.
            get => this.IsNameValid();
        }



        public bool IsIpAddressValid
        {
            get => _isIpAddressValid;
            // Raises only when the value actually flips.
            set
            {
                if (value != _isIpAddressValid)
                {
                    _isIpAddressValid = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsIpAddressValid)));
                }
            }
        }

        public bool IsIpAddressDuplicated
        {
            get => _isIpAddressDuplicated;
            set
            {
                if (value != _isIpAddressDuplicated)
                {
                    _isIpAddressDuplicated = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsIpAddressDuplicated)));
                }
            }
        }

        public bool IsSavable
        {
            // && binds tighter than ||. The device is savable when it is valid and either both the
            // IP and DHCP are unchanged, or IsIpAddressDuplicated is false. For example, a changed
            // IP marked as duplicated is not savable, while an unchanged IP and DHCP stay savable
            // even when marked duplicated.
            get => IsValid && (!IsIpAddressChanged && !IsDHCPChanged || IsIpAddressDuplicated == false);
        }

        public bool IsNetmaskValid
        {
            get => _isNetmaskValid;
            // These validity setters have no equality check and raise on every assignment.
            set
            {
                _isNetmaskValid = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsNetmaskValid)));
            }
        }

        public bool IsGatewayValid
        {
            get => _isGatewayValid;
            set
            {
                _isGatewayValid = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsGatewayValid)));
            }
        }

        public bool IsDNS1Valid
        {
            get => _isDNS1Valid;
            set
            {
                _isDNS1Valid = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDNS1Valid)));
            }
        }

        public bool IsDNS2Valid
        {
            get => _isDNS2Valid;
            set
            {
                _isDNS2Valid = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDNS2Valid)));
            }
        }

        public bool SupportsOnvif
        {
            get => _SupportsOnvif;
            set
            {
                _SupportsOnvif = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SupportsOnvif)));
            }
        }

        public bool IsMACAddressValid
        {
            get => _isMACAddressValid;
            set
            {
                _isMACAddressValid = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsMACAddressValid)));
            }
        }

        public bool IsValid
        {
            // Reads the backing fields, so it reflects the last value each setter computed.
            // IsNameValid is the only input worked out on each call.
            get => IsNameValid && _isIpAddressValid && _isNetmaskValid && _isGatewayValid && _isDNS1Valid && _isDNS2Valid && _isMACAddressValid;
        }

        /// <summary>
        /// A public field, so writing it directly skips UpdateIconState and the notification.
        /// </summary>
        public bool _IsFirstLogin;
        public bool IsFirstLogin
        {
            get => _IsFirstLogin;
            // When the new value equals the current one nothing happens. A device constructed with
            // isFirstLogin false therefore keeps IconState null until the flag changes.
            set
            {
                if (value == _IsFirstLogin)
                {
                    return;
                }
                _IsFirstLogin = value;
                UpdateIconState();
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsFirstLogin)));
            }
        }

        public bool IsFirstLoginNotified { get; set; }

        /// <summary>
        /// Public backing field. Writing it directly bypasses the notification raised by the
        /// protected setter.
        /// </summary>
        public bool? _CanSetPassword;
        public bool? CanSetPassword
        {
            get => _CanSetPassword;
            protected set
            {
                if (value == _CanSetPassword)
                {
                    return;
                }
                _CanSetPassword = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanSetPassword)));
            }
        }

        private string _IconState;
        public string IconState
        {
            get => _IconState;
            set
            {
                if (_IconState == value)
                {
                    return;
                }
                _IconState = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IconState)));
            }
        }

        private string _DefaultBrowser;
        public string DefaultBrowser
        {
            get => _DefaultBrowser;
            set
            {
                _DefaultBrowser = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DefaultBrowser)));
            }
        }

        /// <summary>
        /// Snapshot fields are written directly before the live setters run, so every Is*Changed
        /// flag starts false. The setters also compute the validity flags. A setter whose value is
        /// null leaves its flag false, because of its early equality return.
        /// </summary>
        public Device(string vendorName, string displayVendorName, string modelName, string defaultUsername, string defaultPassword, int modelID, int subModelID,
            string serialNumber, string macAddress, string version, int deviceClass, string deviceName, string discoveryProtocol, int canSetNetwork, int sigPort,
            int stationID, int dhcp, string ip, string netmask, string gateway, string dns1, string dns2, int videoSources, bool canSendBlink, string setupPage, bool setupIsHttps, bool proxyHas2Port, bool canSendFw, bool hasSetup, bool canSetDns1,
            bool canSetDns2, int maxNameLength, bool canSetMACAddress, bool isFirstLogin, bool? canSetPassword, string defaultBrowser, string lla)
        {

            CcmMacAddress = macAddress;

            // The comparison uses the raw strings before formatting, so a serial that equals the
            // MAC is replaced with the formatted MAC below.
            bool serialAndMacAreSame = (macAddress == serialNumber);

            macAddress = Utils.FormatMacAddress(macAddress);

            if (serialAndMacAreSame)
            {
                serialNumber = macAddress;
            }

            _originalName = deviceName;
            _originalIpAddress = ip;
            _originalNetmask = netmask;
            _originalGateway = gateway;
            _originalDNS1 = dns1;
            _originalDNS2 = dns2;
            // The integer becomes a three-state value: -1 gives null, 0 gives false, and any
            // positive value gives true.
            _originalDHCP = dhcp != -1 ? dhcp > 0 : (bool?)null;
            _originalVersion = version;
            _originalMACAddress = macAddress;

            Brand = vendorName;
            DisplayBrand = displayVendorName;
            Model = modelName;
            DefaultUsername = defaultUsername;
            DefaultPassword = defaultPassword;
            ModelID = modelID;
            SubModelID = subModelID;
            SerialNumber = serialNumber;
            MACAddress = macAddress;
            Version = version;
            DeviceClass = (DeviceClass)deviceClass;
            Name = deviceName;
            DiscoveryProtocol = discoveryProtocol;
            // One integer carries two abilities: 0 gives neither, 1 allows network settings, and 2
            // or more also allows DHCP.
            CanSetNetwork = canSetNetwork > 0;
            CanSetDHCP = canSetNetwork > 1;
            SigPort = sigPort;
            StationID = stationID;
            DHCP = dhcp != -1 ? dhcp > 0 : (bool?)null;
            IpAddress = ip;
            Netmask = netmask;
            Gateway = gateway;
            DNS1 = dns1;
            DNS2 = dns2;
            // Values below 2 become 1. For example, 0 becomes 1, so Added and AddedStr always
            // compare against at least one source.
            VideoSources = videoSources > 1 ? videoSources : 1;
            CanSendBlink = canSendBlink;
            SetupPage = setupPage;
            SetupIsHttps = setupIsHttps;
            ProxyHas2Port = proxyHas2Port;
            CanSendFw = canSendFw;
            HasSetup = hasSetup;
            CanSetDns1 = canSetDns1;
            CanSetDns2 = canSetDns2;
            CanSetMACAddress = canSetMACAddress;
            MaxNameLength = maxNameLength;
            DefaultBrowser = defaultBrowser;

            IsFirstLogin = isFirstLogin;
            CanSetPassword = canSetPassword;

            // Exact, case-sensitive match on the protocol name. Any other protocol leaves
            // SupportsOnvif at its default of false.
            if (DiscoveryProtocol == "WS-Discovery")
            {
                SupportsOnvif = true;
            }

            // Set last, so IP validity is recomputed once IpAddress, Netmask and LLA are all
            // known.
            LLA = lla;

        }

        /// <summary>
        /// Merges a freshly discovered copy. Each live field takes the new value only if the user
        /// has not edited it, and these checks must run before the snapshot is replaced because
        /// Is*Changed compares against the old snapshot. Example: original name "A", edited to "B",
        /// rediscovered as "C" keeps Name "B" and sets OriginalName to "C", so it still shows as
        /// changed. Channel lists are not touched.
        /// </summary>
        public void Update(Device d)
        {
            if (!IsNameChanged)
            {
                Name = d.Name;
            }

            if (!IsIpAddressChanged)
            {
                IpAddress = d.IpAddress;
            }

            if (!IsNetmaskChanged)
            {
                Netmask = d.Netmask;
            }

            if (!IsGatewayChanged)
            {
                Gateway = d.Gateway;
            }

            if (!IsDNS1Changed)
            {
                DNS1 = d.DNS1;
            }

            if (!IsDNS2Changed)
            {
                DNS2 = d.DNS2;
            }

            if (!IsDHCPChanged)
            {
                DHCP = d.DHCP;
            }

            if (!IsVersionChanged)
            {
                Version = d.Version;
            }

            if (!IsMACAddressChanged)
            {
                MACAddress = d.MACAddress;
            }

            // Update Version if previous version info was unknown (obtained later)
            if (OriginalVersion != d.Version && Version == "Unknown")
            {
                Version = d.Version;
            }

            // The snapshot always takes the rediscovered values, even for fields the user edited.
            OriginalName = d.Name;
            OriginalIpAddress = d.IpAddress;
            OriginalNetmask = d.Netmask;
            OriginalGateway = d.Gateway;
            OriginalDNS1 = d.DNS1;
            OriginalDNS2 = d.DNS2;
            OriginalDHCP = d.DHCP;
            OriginalVersion = d.Version;
            OriginalMACAddress = d.MACAddress;

            IsFirstLogin = d.IsFirstLogin;
            CanSetPassword = d.CanSetPassword;

            // LLA is only filled when missing, and a known LLA is never overwritten.
            if (string.IsNullOrEmpty(LLA) && !string.IsNullOrEmpty(d.LLA))
            {
                LLA = d.LLA;
            }
        }

        public bool IsDifferent(Device newDevice)
        {
            // Compares only the snapshot fields and the login-related flags, not the user's edits.
            // An empty IP on the new device counts as a match, so a rediscovery without an IP does
            // not mark the device as different.
            return !(OriginalName == newDevice.OriginalName
                && (OriginalIpAddress == newDevice.OriginalIpAddress
                    || string.IsNullOrEmpty(newDevice.OriginalIpAddress))
                && OriginalNetmask == newDevice.OriginalNetmask
                && OriginalGateway == newDevice.OriginalGateway
                && OriginalDNS1 == newDevice.OriginalDNS1
                && OriginalDNS2 == newDevice.OriginalDNS2
                && OriginalDHCP == newDevice.OriginalDHCP
                && OriginalVersion == newDevice.OriginalVersion
                && OriginalMACAddress == newDevice.OriginalMACAddress
                && IsFirstLogin == newDevice.IsFirstLogin
                && CanSetPassword == newDevice.CanSetPassword
                );
        }

        /// <summary>
        /// Passing false leaves Name and MACAddress as edited and reverts everything else. Version
        /// is restored and the chosen firmware file is cleared.
        /// </summary>
        public void RestoreOriginalValues(bool restoreHostNameAndMac = true)
        {
            if (restoreHostNameAndMac)
            {
                Name = _originalName;
            }

            IpAddress = _originalIpAddress;
            Netmask = _originalNetmask;
            Gateway = _originalGateway;
            DNS1 = _originalDNS1;
            DNS2 = _originalDNS2;
            DHCP = _originalDHCP;
            Version = _originalVersion;
            FirmwareFilePath = string.Empty;
            if (restoreHostNameAndMac)
            {
                MACAddress = _originalMACAddress;
            }
            // Copies the snapshot into a new list, so later AddChannel and RemoveChannel calls do
            // not change OriginalChannelsAdded.
            ChannelsAdded = new List<int>(_originalChannelsAdded);
        }

        private void UpdateIconState()
        {
            // Called only from the IsFirstLogin setter, after it has confirmed the value changed.
            IconState = IsFirstLogin ? "NeedsPasswordChange" : "Normal";
        }

        public bool IsEncoder()
        {
            return DeviceClass == DeviceClass.Encoder;
        }

        public bool CanExecuteOperation()
        {
            // Returns false while the device is busy or queued for an operation. Every other
            // status, including FirmwareSent, Error and the Completed states, allows a new
            // operation.
            switch (Status)
            {
                case DeviceStatus.OpeningFirmware:
                case DeviceStatus.SendingNetworkParameters:
                case DeviceStatus.SendingFirmware:
                case DeviceStatus.AddingToDvr:
                case DeviceStatus.FirmwareQueued:
                case DeviceStatus.AddToDvrQueued:
                    return false;
                default:
                    return true;
            }
        }

        private void UpdateIsIpAddressValid()
        {
            // no check if netmask is invalid or if proper
            // or if ipaddress is empty and LLA provided
            IsIpAddressValid =
                !Netmask.IsValidSubnet() ||
                IpAddress.IsValidIP(Netmask) ||
                IpAddress == "" && LLA != "";
        }

        public override string ToString()
        {
            return $"IP={IpAddress}; Name={Name}";
        }
    }
}
