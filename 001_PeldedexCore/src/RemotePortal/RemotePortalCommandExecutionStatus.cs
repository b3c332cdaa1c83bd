/*
 * Status of a command the remote portal asked to run: executing, completed or failed.
 */
namespace Peldedex.Core.RemotePortal;

public enum RemotePortalCommandExecutionStatus
{
    Executing,
    Completed,
    Failed
}
