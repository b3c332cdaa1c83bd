/*
 * Kind of SteamCMD console run: game install, update check, or command.
 */
namespace Peldedex.Service.SteamCmd;

internal enum SteamConsoleKind { GameInstall, UpdateCheck, SteamCommand }
