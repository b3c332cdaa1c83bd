/*
 * Error codes for the pipe protocol, with explicit numbers from 0 to 8.
 */
namespace Peldedex.Core.Ipc;

public enum PipeErrorCode
{
    InvalidRequest = 0,
    NotFound = 1,
    Conflict = 2,
    AccessDenied = 3,
    OperationFailed = 4,
    IncompatibleClient = 5,
    VersionMismatch = 6,
    ServiceConflict = 7,
    UnknownOperation = 8
}
