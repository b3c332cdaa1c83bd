/*
 * Desired and observed server states; only ServerState has transitional members.
 */
namespace Peldedex.Core.Runtime;

public enum DesiredServerState
{
    Stopped,
    Running
}

public enum ServerState
{
    Stopped,
    Starting,
    Running,
    Updating,
    Stopping,
    Error
}
