using System;
using DeploymentTool.Connection;
using DeploymentTool.Localization;
using DeploymentTool.Utilities;

namespace DeploymentTool.Operations
{
    /// Base operation
    public abstract class OperationBase
    {
        /// Type of operation
        public OperationType Type { get; private set; }

        /// Timeout for this operation
        public abstract TimeSpan Timeout { get; }

        /// Priority of the operation
        public abstract int Priority { get; }

        /// The time when the operation was started
        private DateTime _timestamp;

        /// <summary>
        /// Quick look to operation status
        /// </summary>
        /// <returns>true if IsStopped is true</returns>
        public bool IsStopped()
        {
            return _isStopped;
        }

        /// <summary>
        /// Immediately stop the operation
        /// </summary>
        public void Stop()
        {
            // This only raises the flag and leaves Status and ErrorType as they are. Code running
            // the operation has to poll IsStopped to react.
            _isStopped = true;
        }

        /// <summary>
        /// Immediately stop the operation even with an error
        /// </summary>
        public void Stop(OperationErrorType error)
        {
            // StopError is kept apart from ErrorType, so stopping never changes what
            // GetErrorDescription reports.
            _isStopped = true;
            StopError = error;
        }

        /// Connection to the device
        public IConnection Connection { get; }

        /// Device Id
        public string DeviceId => Device?.ToString();

        public Device Device { get; }

        /// Current status
        private OperationBaseStatus _status;

        public OperationBaseStatus Status
        {
            get => _status;
            set
            {
                _status = value;
                // Every change is logged, including those made by Start, SetCompleted, SetFailed
                // and CheckTimeout.
                Logger.Debug($"Set status {_status}", "Status");
            }
        }

        /// Error in the execution of the operation
        public OperationErrorType ErrorType { get; set; }

        /// Error type set when the operation is stopped
        public OperationErrorType StopError { get; set; }


        /// Error description in the case of OperationErrorType.GenericError
        public string ErrorDesc { get; set; }

        /// Set when the operation has been stopped
        private bool _isStopped;

        /// <summary>
        /// This overload leaves Device null, so DeviceId is null too.
        /// </summary>
        public OperationBase(IConnection connection, OperationType type)
        {
            ErrorType = OperationErrorType.None;
            StopError = OperationErrorType.None;
            Connection = connection;
            Type = type;
        }

        public OperationBase(IConnection connection, OperationType type, Device device)
        {
            Device = device;

            ErrorType = OperationErrorType.None;
            StopError = OperationErrorType.None;
            Connection = connection;
            Type = type;
        }

        /// Start the time counter and sets status to Started
        public void Start()
        {
            // The start time is taken before Status becomes Started, so CheckTimeout always
            // measures from this start. Start clears ErrorType but leaves the stop flag and
            // StopError set.
            _timestamp = DateTime.Now;
            Logger.Debug($"Operation started for device {DeviceId}", "Start");
            Status = OperationBaseStatus.Started;
            ErrorType = OperationErrorType.None;
        }

        /// <summary>
        /// Check if timeout is elapsed. If so, sets Status = OperationBaseStatus.Timeout and
        /// ErrorType = OperationErrorType.Timeout
        /// </summary>
        public void CheckTimeout()
        {
            // Only a running operation can time out. A Queued, Completed, Failed or already
            // Timeout status is left untouched, so a late check never overwrites a final status.
            if (Status == OperationBaseStatus.Started)
            {

                // The comparison is strictly greater, so an elapsed time exactly equal to Timeout
                // does not count. With ten minutes, 10:00 passes and 10:01 times out.
                if ((DateTime.Now - _timestamp) > Timeout)
                {
                    Logger.Debug($"Timeout elapsed for device {DeviceId}", "CheckTimeout");
                    Status = OperationBaseStatus.Timeout;
                    ErrorType = OperationErrorType.Timeout;
                }
            }
            else
            {
                Logger.Debug($"Checking Timeout skipped because Status is {Status}", "CheckTimeout");
            }
        }

        public bool IsFinishedWithErrors()
        {
            // A timeout counts as finishing with errors, alongside Failed.
            return (Status == OperationBaseStatus.Failed || Status == OperationBaseStatus.Timeout);
        }

        public bool IsRunning()
        {
            return Status == OperationBaseStatus.Started;
        }

        public bool IsQueued()
        {
            return Status == OperationBaseStatus.Queued;
        }

        public bool IsCompleted()
        {
            return (Status == OperationBaseStatus.Completed);
        }

        internal void SetCompleted()
        {
            Status = OperationBaseStatus.Completed;
            ErrorType = OperationErrorType.None;
        }

        internal void SetFailed()
        {
            // This always records GenericError, so the description falls back to ErrorDesc or the
            // generic text for this operation's type.
            SetFailed(OperationErrorType.GenericError);
        }

        internal void SetFailed(OperationErrorType errorType)
        {
            Status = OperationBaseStatus.Failed;
            ErrorType = errorType;
        }

        /// <summary>
        /// Get error description accordingly with the given error type.
        /// Generic errors are described based on the given operation type.
        /// </summary>
        public static string GetErrorDescription(OperationErrorType ErrorType, string ErrorDesc = null, OperationType operationType = OperationType.None)
        {
            // This static form lists fewer error types than the instance form.
            // FirmwareUploadTimeout, FirmwareUploadCommErr and FirmwareUploadAuthErr fall to
            // default and give an empty string here.
            switch (ErrorType)
            {
                case OperationErrorType.Timeout:
                    return Strings.Operation_Error_Timeout;
                case OperationErrorType.FirmwareFileNotValid:
                    return Strings.Operation_Error_FirmwareUpgrade_IncompatibleFirmware;
                case OperationErrorType.FirmwareUploadStopped:
                    return Strings.Operation_Error_FirmwareUpgrade_UploadStopped;
                case OperationErrorType.GenericError:
                    // A custom ErrorDesc wins over the generic text. A null or empty one falls
                    // back to the text for operationType, which is empty for OperationType.None.
                    if (!string.IsNullOrEmpty(ErrorDesc))
                        return ErrorDesc;
                    else
                        return GetGenericErrorDescriptionByType(operationType);
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Get error description accordingly with the error type with <see cref="ErrorType"/>
        /// Returned based on the current operation.
        /// </summary>
        internal string GetErrorDescription()
        {
            switch (ErrorType)
            {
                case OperationErrorType.Timeout:
                    return Strings.Operation_Error_Timeout;
                case OperationErrorType.FirmwareFileNotValid:
                    return Strings.Operation_Error_FirmwareUpgrade_IncompatibleFirmware;
                case OperationErrorType.FirmwareUploadStopped:
                    return Strings.Operation_Error_FirmwareUpgrade_UploadStopped;
                case OperationErrorType.FirmwareUploadTimeout:
                    return Strings.Operation_Error_FirmwareUpgrade_UploadTimeout;
                case OperationErrorType.FirmwareUploadCommErr:
                    return Strings.Operation_Error_FirmwareUpgrade_CommErr;
                case OperationErrorType.FirmwareUploadAuthErr:
                    return Strings.Operation_Error_FirmwareUpgrade_AuthenticationError;
                case OperationErrorType.GenericError:
                    if(!string.IsNullOrEmpty(ErrorDesc))
                        return ErrorDesc;
                    else
                        return GetGenericErrorDescriptionByType();
                default:
                    // None and any unlisted error type produce an empty description.
                    return string.Empty;
            }
        }

        /// <summary>
        /// Returned based on the current operation.
        /// </summary>
        private string GetGenericErrorDescriptionByType()
        {
            // Reached only from the GenericError branch with an empty ErrorDesc, so the static
            // call takes its own GenericError branch and ends at the generic text for Type.
            return GetErrorDescription(ErrorType, ErrorDesc, Type);
        }

        /// <summary>
        /// Get description accordingly with the operation type
        /// </summary>
        internal string GetDescription()
        {
            switch (Type)
            {
                case OperationType.SendNetworkConfiguration:
                    return Strings.Operation_CfgUpdate;
                case OperationType.FirmwareUpgrade:
                    return Strings.Operation_FirmwareUpgrade;
                case OperationType.AddToDvr:
                    return Strings.Operation_DVRAdd;
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Returns the text associated to a generic error type operation
        /// </summary>
        public static string GetGenericErrorDescriptionByType(OperationType Type)
        {
            switch (Type)
            {
                case OperationType.SendNetworkConfiguration:
                    return Strings.Operation_Error_NetworkConfiguration_Generic;
                case OperationType.FirmwareUpgrade:
                    return Strings.Operation_Error_FirmwareUpgrade_Generic;
                case OperationType.AddToDvr:
                    return Strings.Operation_Error_AddToDvr_Generic;
                default:
                    return string.Empty;
            }
        }
    }
}
