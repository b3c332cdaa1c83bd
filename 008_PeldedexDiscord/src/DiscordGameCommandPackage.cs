namespace Peldedex.Discord;

/// <summary>
/// Public lifecycle facts a package publishes to the central manager. Backup, update and mods
/// support are declared explicitly, so the manager never has to infer behavior from a package name.
/// </summary>
public sealed record DiscordGameCommandPackage(string PackageId, bool SupportsBackup, bool SupportsUpdate, bool SupportsMods = false);
