namespace DeploymentTool
{
    /// <summary>
    /// What a device to add to the recorder is known by.
    /// </summary>
    public interface IDevice
    {
        string Name { get; }
        DeviceClass DeviceClass { get; }
    }
}
