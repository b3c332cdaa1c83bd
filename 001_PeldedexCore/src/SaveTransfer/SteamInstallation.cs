namespace Peldedex.Core.SaveTransfer;

/// <summary>A Steam install on this PC: its root, its libraries, the apps they hold and the accounts that signed in.</summary>
public sealed record SteamInstallation(
    string SteamRoot,
    IReadOnlyList<SteamLibrary> Libraries,
    IReadOnlyList<SteamInstalledApp> Apps,
    IReadOnlyList<SteamAccount> Accounts)
{
    /// <summary>The app with this id, in the first library that lists it; null when none does.</summary>
    public SteamInstalledApp? FindApp(long appId) => Apps.FirstOrDefault(app => app.AppId == appId);
}

/// <summary>One Steam library folder (the folder that holds <c>steamapps</c>).</summary>
public sealed record SteamLibrary(string Path);

/// <summary>One app from a library's <c>appmanifest_*.acf</c>.</summary>
public sealed record SteamInstalledApp(
    long AppId,
    string Name,
    string LibraryPath,
    string InstallDirectory,
    string? BuildId,
    bool FullyInstalled,
    ulong? LastOwnerSteamId64);

/// <summary>A Steam account known on this PC.</summary>
public sealed record SteamAccount(ulong SteamId64, uint AccountId, string? PersonaName, bool MostRecent);
