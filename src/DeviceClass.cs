namespace DeploymentTool
{
    /// <summary>
    /// The kind of device, as the "DeviceClass" number of the discovery replies gives it.
    /// </summary>
    public enum DeviceClass
    {
        Unknown = 0,
        Encoder,
        Camera,
        Nvr_vms,
        Monitor,
        IoBoard,
        FixedDome,
        PtzDome,
    }
}
