namespace DeploymentTool.Enums
{
    /// <summary>
    /// Represents the different basic Microsoft Windows versions used for app compatibility shimming.
    /// </summary>
    public enum OsVersion
    {
        /// <summary>
        /// The operating system version could not be determined.
        /// </summary>
        Unknown,

        /// <summary>
        /// Represents Microsoft Windows NT 4.0, earlier than Windows Server 2022, or earlier than Windows 10.
        /// </summary>
        Win10OrEarlier,

        /// <summary>
        /// Represents Microsoft Windows 11 (based on Windows NT 10.0), and all future versions of Windows Server
        /// through Windows Server 2022.
        /// </summary>
        Win11,

        /// <summary>
        /// Represents all future versions of Windows (after Windows 11).
        /// </summary>
        FutureWinDesktop,

        /// <summary>
        /// Represents Windows Server 2022 and earlier Microsoft Server operating systems.
        /// </summary>
        WinServer2022OrEarlier,

        /// <summary>
        /// Represents all future decendants of Windows Server.
        /// </summary>
        FutureWinServer
    }
}
