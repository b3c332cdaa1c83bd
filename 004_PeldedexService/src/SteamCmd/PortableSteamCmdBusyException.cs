/*
 * Exception raised when a game is removed while Peldedex's portable SteamCMD process still runs.
 */
namespace Peldedex.Service.SteamCmd;

internal sealed class PortableSteamCmdBusyException : InvalidOperationException
{
    public PortableSteamCmdBusyException()
        : base("Wait for Peldedex's portable SteamCMD process to finish before removing a game.")
    {
    }
}
