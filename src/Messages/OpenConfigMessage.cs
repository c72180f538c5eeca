/*
 * Message asking subscribers to open the configuration of a device, carrying that device and the
 * browser preference to open it with.
 */
using GalaSoft.MvvmLight.Messaging;
using DeploymentTool.Enums;
using DeploymentTool.Utilities;

namespace DeploymentTool.Messages
{
    public class OpenConfigMessage : MessageBase
    {
        public Device Device { get; }
        public BrowserPreference BrowserPreference { get; }

        public OpenConfigMessage(Device d, BrowserPreference browserPreference)
        {
            Device = d;
            BrowserPreference = browserPreference;
        }
    }
}
