/*
 * Reason a Steam update check is skipped; None is the zero value.
 */
namespace Peldedex.Service.SteamCmd;

internal enum SteamUpdateCheckSkip { None, NotInstalled, NotSteamGame, NoBuildId, SteamCmdMissing, SteamCmdBusy, ServiceStopping }
