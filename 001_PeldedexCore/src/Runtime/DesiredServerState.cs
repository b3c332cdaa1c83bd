/*
 * The target state for a server: stopped or running.
 */
namespace Peldedex.Core.Runtime;

public enum DesiredServerState
{
    Stopped,
    Running
}
