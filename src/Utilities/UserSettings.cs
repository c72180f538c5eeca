/*
 * Exposes three user-scoped settings through ApplicationSettingsBase. Each property reads and
 * writes the base indexer under its own name, with defaults taken from the DefaultSettingValue
 * attributes; changes persist only after Save is called.
 */
using System;
using System.Configuration;

namespace DeploymentTool.Utilities
{
    /// <summary>
    /// Wrapper for default settings used in the application at a user level
    /// </summary>
    public class UserSettings : ApplicationSettingsBase
    {
        /// <summary>
        /// The indexer key must match the property name, because ApplicationSettingsBase registers
        /// each setting under its property's name.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("Automatic")]
        public String BrowserPreference
        {
            get { return (String)this["BrowserPreference"]; }
            set { this["BrowserPreference"] = value; }
        }
        [UserScopedSetting]
        [DefaultSettingValue("false")]
        public Boolean DontShowIEWarning
        {
            get { return (Boolean)this["DontShowIEWarning"]; }
            set { this["DontShowIEWarning"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("true")]
        public Boolean FirstRun
        {
            get { return (Boolean)this["FirstRun"]; }
            set { this["FirstRun"] = value; }
        }
    }
}
