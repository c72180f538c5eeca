namespace DeploymentTool.Operations
{
    /// <summary>
    /// Represents the various states of an operation's lifecycle.
    /// </summary>
    public enum OperationBaseStatus
    {
        /// <summary>
        /// The operation has not yet started.
        /// </summary>
        NotStarted,

        /// <summary>
        /// The operation is currently in progress.
        /// </summary>
        Started,

        /// <summary>
        /// The operation has finished successfully.
        /// </summary>
        Completed,

        /// <summary>
        /// The operation did not finish successfully due to a timeout error.
        /// </summary>
        Timeout,

        /// <summary>
        /// The operation did not finish successfully due to an exception being thrown or an error being reported.
        /// </summary>
        Failed,

        /// <summary>
        /// The operation is queued for execution.
        /// </summary>
        Queued,
    }

    /// <summary>
    /// Specifies the types of errors that can occur during an operation.
    /// </summary>
    public enum OperationErrorType
    {
        /// <summary>
        /// Indicates that a timeout occurred during the operation.
        /// </summary>
        Timeout,

        /// <summary>
        /// Indicates that the firmware file is invalid or incompatible.
        /// </summary>
        FirmwareFileNotValid,

        /// <summary>
        /// Indicates a generic error that does not fall into other specific categories.
        /// </summary>
        GenericError,

        /// <summary>
        /// Indicates that no error occurred during the operation.
        /// </summary>
        None,

        /// <summary>
        /// Indicates that the firmware upload process was stopped in a graceful (non-timeout) fashion.
        /// </summary>
        FirmwareUploadStopped,

        /// <summary>
        /// Indicates that the firmware upload process did not finish successfully due to a timeout error.
        /// </summary>
        FirmwareUploadTimeout,

        /// <summary>
        /// Indicates that the firmware upload process did not finish successfully due to a network communication error.
        /// </summary>
        FirmwareUploadCommErr,

        /// <summary>
        /// Indicates that the firmware upload process did not finish successfully due to an authentication error.
        /// </summary>
        FirmwareUploadAuthErr
    }

    /// <summary>
    /// Represents the types of operations that can be performed.
    /// </summary>
    public enum OperationType
    {
        /// <summary>
        /// Represents no operation or an uninitialized state.
        /// </summary>
        None,

        /// <summary>
        /// Represents an operation to send network configuration settings to a device.
        /// </summary>
        SendNetworkConfiguration,

        /// <summary>
        /// Represents an operation to upgrades the firmware of a device.
        /// </summary>
        FirmwareUpgrade,

        /// <summary>
        /// Represents an operation to add a device to a Video Management System (VMS).
        /// </summary>
        AddToDvr,
    }
}
