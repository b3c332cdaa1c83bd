/*
 * Records describe a game package's backup and update support and its chat command prefix.
 */
namespace Peldedex.Discord;

public sealed record DiscordGameCommandPackage(string PackageId, bool SupportsBackup, bool SupportsUpdate);
public sealed record DiscordGameCommandRegistration(string Prefix, string PackageId, bool SupportsBackup, bool SupportsUpdate);
