/*
 * Lifecycle states of a server; Failed, Faulted and Crashed are aliases that share Error's value.
 */
namespace Peldedex.Core.Runtime;

public enum ServerState
{
    Stopped,
    Starting,
    Running,
    Updating,
    Stopping,
    Error,
    Restarting, Degraded, Blocked,
    NotInstalled,
    Failed = Error,
    Faulted = Error,
    Crashed = Error
}
