/*
 * Values are implicit and run from 0 in order, so Success is 0 and ErrCDCRunning is 25; inserting
 * a member renumbers all after it. ErrSuccess is an alias for Success, so both names mean 0.
 */
namespace ScoutUtil.Utils
{
    /// <summary>
    /// Error code used to record errors in telemetry
    /// </summary>
    public enum ErrorCode
    {
        Success,
        SystemError,
        GeneralError,
        CommandFailure,
        InvalidParameter,
        FileNotFound,
        AccessDenied,
        MemoryAllocationFailure,
        Timeout,
        NetworkError,
        DatabaseError,
        ConfigurationError,
        SystemCallError,
        IOError,
        ProcessCreationFailure,
        InsufficientResources,
        HighSystemLoad,
        FileSizeError,
        TaskAlreadyExisted,
        ErrScript,
        ErrPathNotFound,
        ErrTraceFileInvalid,
        ErrInvalidParameters,
        ErrInvalidConfig,
        ErrRemoveSession,
        ErrCDCRunning,
        ErrSuccess = Success,
    }
}
