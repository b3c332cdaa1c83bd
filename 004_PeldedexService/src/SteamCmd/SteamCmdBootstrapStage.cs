/*
 * Stages of bootstrapping SteamCMD, declared from downloading to ready.
 */
namespace Peldedex.Service.SteamCmd;

internal enum SteamCmdBootstrapStage { Downloading, Validating, Extracting, Publishing, Ready }
