namespace DeploymentTool.Enums
{
    /// <summary>
    /// The browser a device asks for its setup page, as its "DefaultBrowser" value names it.
    /// </summary>
    public enum DefaultBrowserState
    {
        OSDefault,
    }
}
