namespace DeploymentTool
{
    /// <summary>
    /// Where a device stands in the operations run on it.
    /// </summary>
    public enum DeviceStatus
    {
        None = 0,
        OpeningFirmware,
        SendingNetworkParameters,
        NetworkParametersSent,
        SendingFirmware,
        FirmwareSent,
        FirmwareInstalled,
        FirmwareQueued,
        AddingToDvr,
        AddedToDvr,
        AddToDvrQueued,
        Completed,
        Error,
        Aborted,
        ConfigurationChangedFromField,
        FirmwareChangedFromField,
        IPDuplicated,
        IpNetworkNotMatch,
        MacAddressDuplicated,
    }
}
