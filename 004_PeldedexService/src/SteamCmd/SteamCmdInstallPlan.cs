namespace Peldedex.Service.SteamCmd;

/// <summary>
/// One SteamCMD run: the portable executable, the folder it runs in, and its arguments, each
/// passed as one argv entry.
/// </summary>
internal sealed record SteamCmdInstallPlan(
    string ExecutablePath,
    string WorkingDirectory,
    IReadOnlyList<string> Arguments);
