/*
 * Reports whether the process is running, not running, or could not be inspected.
 */
namespace Peldedex.Service;

internal enum PortableSteamCmdProcessState
{
    NotRunning,
    Running,
    InspectionFailed,
}
