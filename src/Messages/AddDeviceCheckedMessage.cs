/*
 * Message carrying a nullable check state for the add-device option, passed through the MVVM Light
 * messenger.
 */
using GalaSoft.MvvmLight.Messaging;

namespace DeploymentTool.Messages

{
    public class AddDeviceCheckedMessage : MessageBase
    {
        public bool? IsChecked { get; }

        public AddDeviceCheckedMessage(bool? isChecked)
        {
            IsChecked = isChecked;
        }
    }
}
