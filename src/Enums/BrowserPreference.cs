namespace DeploymentTool.Enums
{
    /// <summary>
    /// Represents the browser used to open device web pages.
    /// </summary>
    public enum BrowserPreference
    {
        /// <summary>
        /// The browser is chosen automatically.
        /// </summary>
        Automatic,

        /// <summary>
        /// Internet Explorer is used.
        /// </summary>
        IE,

        /// <summary>
        /// The system's default browser is used.
        /// </summary>
        Default
    }
}
