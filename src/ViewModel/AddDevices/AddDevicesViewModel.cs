/*
 * Builds the rows of a tree used to pick devices and their channels to add. Each DeviceViewModel
 * wraps a Device, and an encoder device also owns one ChannelViewModel per video source, numbered
 * from 1. Checking a row writes straight to the Device, either adding or removing a channel or the
 * default camera channel. A channel change is broadcast as SelectedChannelsChangedMessage on the
 * MVVM Light default messenger, and the parent device turns it into a recomputed true/false/null
 * state. Two skip flags keep the device-to-channel and channel-to-device updates from re-entering
 * each other, and license counts summed over the rows tell how many selections are new.
 */
using System.Collections.ObjectModel;
using System.Linq;
using DeploymentTool.Messages;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using DeploymentTool.Localization;
using DeploymentTool.Utilities;

namespace DeploymentTool.ViewModel.AddDevices
{
    /// <summary>
    /// Common shape for device and channel rows, so one tree can bind both. CanAdd is the only
    /// state held here.
    /// </summary>
    public abstract class AddDevicesViewModelBase: ViewModelBase
    {
        public abstract DeviceClass? DeviceType { get; }
        public abstract bool IsCamera { get; }
        public abstract string Description { get; }
        public abstract string Model { get; }
        public abstract string MacAddress { get; }
        public abstract bool? IsSelected { get; set; }
        public abstract bool IsCheckboxThreeState { get; }
        public abstract int NumberOfSelectedLicenses { get; }

        public bool CanAdd { get; set; }
    }

    public class ChannelViewModel : AddDevicesViewModelBase
    {
        private int _num;
        private bool? _isSelected;
        public Device Device => ParentDeviceVM.Device;
        public DeviceViewModel ParentDeviceVM { get; set; }
        public bool IsAdded { get; set; }

        public override string Description => string.Format(Strings.AddDevices_ChannelDesc, _num);

        public int Number
        {
            get { return _num; }
        }

        /// <summary>
        /// The field is set before the message is sent, so the parent's recount already sees the
        /// new value. A null value changes nothing on the Device but still notifies.
        /// </summary>
        public override bool? IsSelected
        {
            get { return _isSelected; }
            set
            {
                _isSelected = value;
                if (value != null)
                {
                    if (value.Value)
                    {
                        Device.AddChannel(Number);
                    }
                    else
                    {
                        Device.RemoveChannel(Number);
                    }
                }
                RaisePropertyChanged(nameof(IsSelected));
                // Sent on every set, even when the value is unchanged. Every DeviceViewModel
                // receives it, and each one acts only when it is this channel's parent.
                Messenger.Default.Send(new SelectedChannelsChangedMessage(this));
            }
        }

        /// <summary>
        /// Assigns the field rather than the property, so building a channel neither changes the
        /// Device nor sends a message.
        /// </summary>
        public ChannelViewModel(DeviceViewModel parent, int num, bool isAdded, bool isSelected)
        {
            _num = num;
            ParentDeviceVM = parent;
            IsAdded = isAdded;
            CanAdd = true;
            _isSelected = isSelected;
        }

        /// <summary>
        /// True when the current checkbox state differs from whether the channel was originally
        /// added. A null selection always counts as different.
        /// </summary>
        public bool IsAddedChanged => IsAdded != IsSelected;

        public override DeviceClass? DeviceType => null;

        public override bool IsCamera => true;

        public override string MacAddress => string.Empty;

        public override string Model => string.Empty;

        public override bool IsCheckboxThreeState => false;

        /// <summary>
        /// One license per checked channel, whether or not it was originally added.
        /// </summary>
        public override int NumberOfSelectedLicenses
        {
            get
            {
                if (IsSelected == null || IsSelected == false)
                {
                    return 0;
                }

                return 1;
            }
        }
    }

    /// <summary>
    /// Row for one device. For an encoder its checkbox is three-state and reflects its channels;
    /// for other devices it maps to the default camera channel.
    /// </summary>
    public class DeviceViewModel : AddDevicesViewModelBase, IDevice
    {
        private Device _dev;
        private bool _IsExpanded;
        private bool? _isSelected;
        private bool _skipChannelSelection;
        private bool _skipDeviceSelection;

        /// <summary>
        /// Taken from OriginalAdded. The license counts treat null the same as true.
        /// </summary>
        public bool? IsAdded { get; set; }

        public ObservableCollection<ChannelViewModel> Channels { get; set; } = new ObservableCollection<ChannelViewModel>();

        /// <summary>
        /// For example, with VideoSources=4, OriginalChannelsAdded {2} and ChannelsAdded {2,3},
        /// channel 2 is added and selected, channel 3 is selected, and channels 1 and 4 are clear.
        /// </summary>
        public DeviceViewModel(Device dev, bool isExpanded = true)
        {
            this.CanAdd = dev.CanAddDeviceType();
            this.IsAdded = dev.OriginalAdded;
            // Set through the field so construction does not run the setter's changes on the
            // Device.
            this._isSelected = dev.Added;
            this._dev = dev;
            if (dev.IsEncoder())
            {
                for (int i = 1; i <= dev.VideoSources; i++)
                {
                    this.Channels.Add(new ChannelViewModel(this, i, dev.OriginalChannelsAdded.Contains(i),
                        dev.ChannelsAdded.Contains(i)));
                }
            }
            RaisePropertyChanged(nameof(Channels));

            IsExpanded = isExpanded;

            // Every device instance subscribes, and ManageSelectedChannelsChangedMessage filters
            // by parent.
            Messenger.Default.Register<SelectedChannelsChangedMessage>(this, ManageSelectedChannelsChangedMessage);
        }

        private void ManageSelectedChannelsChangedMessage(SelectedChannelsChangedMessage obj)
        {
            if (obj.Sender is ChannelViewModel channelVm && channelVm.ParentDeviceVM == this)
            {
                UpdateDeviceSelection();
            }
        }

        public void SetCheckStateOnDeviceAndChannels(bool state)
        {
            IsSelected = state;
            // Touches only channels not originally added, whatever their CanAdd. The IsSelected
            // setter above may already have changed some of them.
            Channels.Where(c => c.IsAdded == false).ToList().ForEach(c => c.IsSelected = state);
        }

        public Device Device
        {
            get { return _dev; }
        }

        public override string Description
        {
            get
            {
                return Device.Name;
            }
        }

        public override DeviceClass? DeviceType
        {
            get { return _dev.DeviceClass; }
        }

        public override bool IsCamera
        {
            get { return false; }
        }

        public override bool IsCheckboxThreeState
        {
            get { return Device != null && Device.IsEncoder(); }
        }

        public override string MacAddress
        {
            get { return Device.MACAddress; }
        }

        public string Username
        {
            get { return Device.Username; }
            set { Device.Username = value; }
        }

        public string Password
        {
            get { return Device.Password; }
            set { Device.Password = value; }
        }

        public override string Model
        {
            get { return Device.Model; }
        }

        public DeviceClass DeviceClass
        {
            get { return Device.DeviceClass; }
        }

        public bool IsExpanded
        {
            get { return _IsExpanded; }
            set
            {
                if (value != _IsExpanded)
                {
                    _IsExpanded = value;
                    RaisePropertyChanged(nameof(IsExpanded));
                }
            }
        }

        public override bool? IsSelected
        {
            get { return _isSelected; }
            set
            {
                // For a non-encoder, true or false adds or removes the default camera channel on
                // the Device. Null leaves the Device alone.
                if (!Device.IsEncoder() && value != null)
                {
                    if (value.Value)
                    {
                        Device.AddDefaultCameraChannel();
                    }
                    else
                    {
                        Device.RemoveDefaultCameraChannel();
                    }
                }
                
                // Null comes from a three-state click or from UpdateDeviceSelection. For example,
                // if channel 2 was originally added and selected and channel 3 is newly selected,
                // the new selections are cleared and the state becomes null, since channel 2 still
                // counts. If nothing new was selected, all addable channels get selected and the
                // state becomes true. During a channel-driven update, null is kept as is.
                if (value == null)
                {
                    if (NumberOfJustSelectedLicenses != 0)
                    {
                        if (_skipChannelSelection == false)
                        {
                            ForceUpdateChannelSelection(false);
                        }
                        if (NumberOfSelectedLicenses == 0)
                        {
                            _isSelected = false;
                        }
                        else
                        {
                            _isSelected = null;
                        }
                    }
                    else if (_skipChannelSelection == false)
                    {
                        ForceUpdateChannelSelection(true);
                        _isSelected = true;
                    }
                    else
                    {
                        _isSelected = null;
                    }
                }
                else if (value == false)
                {
                    // An encoder with no new selections becomes fully selected on a user click.
                    // When the call comes from UpdateDeviceSelection, it simply stores false.
                    if (Device.IsEncoder())
                    {
                        if (NumberOfJustSelectedLicenses != 0)
                        {
                            if (_skipChannelSelection == false)
                            {
                                ForceUpdateChannelSelection(false);
                            }
                            if (NumberOfSelectedLicenses == 0)
                            {
                                _isSelected = false;
                            }
                            else
                            {
                                _isSelected = null;
                            }
                        }
                        else if (_skipChannelSelection == false)
                        {
                            ForceUpdateChannelSelection(true);
                            _isSelected = true;
                        }
                        else
                        {
                            _isSelected = false;
                        }
                    }
                    else if (_skipChannelSelection == false)
                    {
                        ForceUpdateChannelSelection(false);
                        _isSelected = false;
                    }
                }
                else
                {
                    // True selects every addable channel that was not originally added, unless the
                    // call is channel-driven.
                    if (_skipChannelSelection == false)
                    {
                        ForceUpdateChannelSelection(true);
                    }
                    _isSelected = value;
                }

                RaisePropertyChanged(nameof(IsSelected));
            }
        }

        /// <summary>
        /// _skipDeviceSelection stays set while each channel's setter sends its message, so
        /// UpdateDeviceSelection does not rewrite IsSelected mid-loop. The finally block clears it
        /// even if a setter throws.
        /// </summary>
        private void ForceUpdateChannelSelection(bool force)
        {
            _skipDeviceSelection = true;
            try
            {
                if (_skipChannelSelection)
                {
                    return;
                }
                Channels.Where(c => c.CanAdd && !c.IsAdded).ToList().ForEach(c => c.IsSelected = force);
            }
            finally
            {
                _skipDeviceSelection = false;
            }
        }

        private void UpdateChannelSelection()
        {
            _skipDeviceSelection = true;
            try
            {
                if (_skipChannelSelection)
                {
                    return;
                }
                if (IsSelected != null && this.Device.IsEncoder())
                {
                    Channels.Where(c => c.CanAdd && !c.IsAdded).ToList().ForEach(c => c.IsSelected = IsSelected);
                }
            }
            finally
            {
                _skipDeviceSelection = false;
            }
        }

        /// <summary>
        /// Sets _skipChannelSelection before the check, so the IsSelected setter does not push the
        /// state back to the channels. With 4 channels: 0 counted gives false, 4 gives true, and 2
        /// gives null. The count includes originally added channels.
        /// </summary>
        private void UpdateDeviceSelection()
        {
            _skipChannelSelection = true;
            try
            {
                if (_skipDeviceSelection)
                {
                    return;
                }

                if (NumberOfSelectedLicenses == 0)
                {
                    IsSelected = false;
                }
                else if (NumberOfSelectedLicenses == Channels.Count)
                {
                    IsSelected = true;
                }
                else
                {
                    IsSelected = null;
                }
            }
            finally
            {
                _skipChannelSelection = false;
            }
        }

        /// <summary>
        /// For an encoder this is the sum over all checked channels. Otherwise it is 1 only when
        /// the device is checked and IsAdded is false.
        /// </summary>
        public override int NumberOfSelectedLicenses
        {
            get 
            {
                if (Device.IsEncoder())
                {
                    return Channels.Sum(c => c.NumberOfSelectedLicenses);
                }

                if (IsSelected == null || IsSelected == false)
                { 
                    return 0;
                }
                if (IsAdded == null || IsAdded == true)
                {
                    return 0;
                }
                return 1;
            }
        }

        /// <summary>
        /// Like NumberOfSelectedLicenses, but leaves out originally added channels. For example,
        /// with channel 2 added and selected and channel 3 selected, that count is 2 and this one
        /// is 1.
        /// </summary>
        public int NumberOfJustSelectedLicenses
        {
            get
            {
                if (Device.IsEncoder())
                {
                    return Channels.Sum(c => c.IsAdded ? 0 : c.NumberOfSelectedLicenses);
                }

                if (IsSelected == null || IsSelected == false)
                {
                    return 0;
                }
                if (IsAdded == null || IsAdded == true)
                {
                    return 0;
                }
                return 1;
            }
        }

        /// <summary>
        /// The IDevice members below read straight through to the wrapped Device.
        /// </summary>
        public string Name => Device.Name;

        public string OriginalName => Device.OriginalName;

        public string DefaultUsername => Device.DefaultUsername;

        public string DefaultPassword => Device.DefaultPassword;

        public int ModelID => Device.ModelID;

        public string Brand => Device.Brand;

        public int SubModelID => Device.SubModelID;

        public int SigPort => Device.SigPort;

        public string IpAddress => Device.IpAddress;

        public string OriginalIpAddress => Device.OriginalIpAddress;

        public string DiscoveryProtocol => Device.DiscoveryProtocol;
    }
}
