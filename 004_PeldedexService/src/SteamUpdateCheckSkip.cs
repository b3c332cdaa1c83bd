/*
 * Lists the reasons an update check is skipped, with None as the zero value.
 */
namespace Peldedex.Service;

internal enum SteamUpdateCheckSkip
{
    None,
    NotInstalled,
    NotSteamGame,
    NoBuildId,
    SteamCmdMissing,
    SteamCmdBusy,
    ServiceStopping,
}
