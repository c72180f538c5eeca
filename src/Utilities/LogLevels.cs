namespace DeploymentTool.Utilities
{
    /// <summary>
    /// Specifies the severity levels that can be used for logging messages.
    /// </summary>
    public enum LogLevels
    {
        /// <summary>
        /// Indicates a debug-level message, typically used for detailed diagnostic information.
        /// </summary>
        Debug,

        /// <summary>
        /// Indicates an informational message, used to track the general flow of the application.
        /// </summary>
        Info,

        /// <summary>
        /// Indicates a warning, typically used for potentially harmful situations or unexpected events.
        /// </summary>
        Warning,

        /// <summary>
        /// Indicates an error message, used to log issues that require immediate attention.
        /// </summary>
        Error
    }
}
