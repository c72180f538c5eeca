using DeploymentTool.Localization;

namespace DeploymentTool.Converters
{
    /// <summary>
    /// The text shown for a device's DHCP setting.
    /// </summary>
    public class DeviceToDHCPStringConverter
    {
        public static string ConvertNullableBool(bool? value)
        {
            if (value == null)
            {
                return Strings.N_a;
            }

            return value.Value ? Strings.Yes : Strings.No;
        }
    }
}
