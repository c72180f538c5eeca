namespace DeploymentTool.Connection
{
    /// <summary>
    /// Represents the type of error encountered during the last connection attempt.
    /// </summary>
    public enum LastConnectionError
    {
        /// <summary>
        /// No error occurred during the connection attempt.
        /// </summary>
        None,
        /// <summary>
        /// An error occurred while loading the CCM driver.
        /// </summary>
        ErrorLoadingCCM,
        /// <summary>
        /// The provided credentials are invalid.
        /// </summary>
        BadCredentials,
        /// <summary>
        /// The device being connected to is not supported by the configurator.
        /// </summary>
        UnsupportedDevice,
        /// <summary>
        /// The device being connected to is not the correct model version for the configurator.
        /// </summary>
        UnsupportedDevice2,
        /// <summary>
        /// The device is not reachable over the network.
        /// </summary>
        UnreachableDevice,
        /// <summary>
        /// The firmware version of the device is not compatible with the software.
        /// </summary>
        IncompatibleVersion,
        /// <summary>
        /// Indicates that the user is not authorized to perform the requested action.
        /// </summary>
        Unauthorized,
        /// <summary>
        /// An unknown error occurred during the connection attempt.
        /// </summary>
        UnknowError,
    }
}
