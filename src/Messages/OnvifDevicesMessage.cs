/*
 * Carries the recorder's ONVIF camera settings together with the cookies used to reach them.
 * OnvifWindow receives it and builds its device list from it.
 */
using System.Collections.Generic;
using System.Net;
using GalaSoft.MvvmLight.Messaging;

namespace DeploymentTool.Messages
{
    /// <summary>
    /// Carries the recorder's ONVIF cameras and the cookies to reach them through the recorder.
    /// </summary>
    public class OnvifDevicesMessage : MessageBase
    {
        /// <summary>
        /// One camera as the recorder lists it. Id matches the onvif id from the command line, and
        /// Port 0 or less means port 80.
        /// </summary>
        public class OnvifDeviceConfiguration
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string IpAddress { get; set; }
            public string Username { get; set; }
            public string Password { get; set; }
            public int Port { get; set; }
        }

        public CookieContainer Cookie { get; }
        public IEnumerable<OnvifDeviceConfiguration> OnvifDevices { get; } = new List<OnvifDeviceConfiguration>();

        /// <summary>
        /// Leaves Cookie null and OnvifDevices an empty list.
        /// </summary>
        public OnvifDevicesMessage()
        {
        }

        public OnvifDevicesMessage(CookieContainer cookie, List<OnvifDeviceConfiguration> devices)
        {
            Cookie = cookie;
            OnvifDevices = devices;
        }
    }
}
