using System.Configuration;

namespace DeploymentTool.Properties
{
    /// <summary>
    /// The settings of earlier versions, kept so that they are upgraded on the first run.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool FirstRun
        {
            get { return (bool)this["FirstRun"]; }
            set { this["FirstRun"] = value; }
        }
    }
}
