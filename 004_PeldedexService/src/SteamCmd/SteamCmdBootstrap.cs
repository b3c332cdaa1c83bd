/*
 * Records for SteamCMD setup: stage progress with optional byte counts, and the resulting
 * executable path.
 */
namespace Peldedex.Service.SteamCmd;

internal sealed record SteamCmdBootstrapProgress(
    SteamCmdBootstrapStage Stage,
    string Message,
    long? BytesDownloaded = null,
    long? TotalBytes = null);

internal sealed record SteamCmdBootstrapResult(string ExecutablePath, bool InstalledNow);
