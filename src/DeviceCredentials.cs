/*
 * An immutable holder that pairs a device with the username, password and optional new password
 * entered for it.
 */
namespace DeploymentTool
{
    public class DeviceCredentials
    {
        public DeviceCredentials(Device d, string username, string password, string newPassword = null)
        {
            Device = d;
            Username = username;
            Password = password;
            NewPassword = newPassword;
        }

        public Device Device { get; }
        public string Username { get; }
        public string Password { get; }
        public string NewPassword { get; }

        /// <summary>
        /// Formats only the device name, username and password; NewPassword is left out.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Name={0};Username={1};Password={2}", Device.Name, Username, Password);
        }
    }
}
