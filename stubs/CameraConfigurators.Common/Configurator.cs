// Stand-in for the maker's ONVIF configurator plug-in (CameraConfigurators.Common): a page with one tab per device it is given.
using System;
using System.Collections.Generic;
using System.Net;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace CameraConfigurators.Common
{
    /// <summary>
    /// Connection settings of one ONVIF device.
    /// </summary>
    public class DeviceConfiguration
    {
        public string DeviceName { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Address { get; set; }
        public string ProxyURL { get; set; }
        public bool ResolveProxyURL { get; set; }
        public int ConnectionTimeoutSecs { get; set; }
    }

    /// <summary>
    /// The configurator page: a tab per device, showing its name and its address or proxy URL.
    /// </summary>
    public class ConfiguratorPage : UserControl
    {
        private readonly RadTabControl _tabs = new RadTabControl();
        private List<DeviceConfiguration> _devices = new List<DeviceConfiguration>();

        public ConfiguratorPage()
        {
            Content = new Grid { Children = { _tabs } };
        }

        /// <summary>
        /// Raised when the configurator asks its host to close it.
        /// </summary>
        public event EventHandler CloseEvent;

        public CookieContainer Cookie { get; private set; }

        public void SetCookie(CookieContainer cookie)
        {
            Cookie = cookie;
        }

        public void SetDevices(List<DeviceConfiguration> devices)
        {
            _devices = devices ?? new List<DeviceConfiguration>();
        }

        public void Load()
        {
            _tabs.Items.Clear();
            foreach (var device in _devices)
            {
                _tabs.Items.Add(new RadTabItem { Header = device.DeviceName, Content = new TextBlock { Text = device.Address ?? device.ProxyURL } });
            }
        }

        public void Close()
        {
            _tabs.Items.Clear();
        }
    }

    public static class Utils
    {
        public static ConfiguratorPage LoadConfiguratorInterface(string libraryName)
        {
            return new ConfiguratorPage();
        }
    }
}
