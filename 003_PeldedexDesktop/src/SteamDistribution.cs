/*
 * Reports Steam distribution mode when a marker file sits in the root directory, or when
 * SteamAppId or SteamGameId holds a nonzero unsigned integer.
 */
using System.IO;
using Peldedex.Core.Paths;

namespace Peldedex.Desktop;

internal static class SteamDistribution
{
    internal const string MarkerFileName = ".steam-distribution";

    public static bool IsActive(PeldedexPaths paths)
        => File.Exists(Path.Combine(paths.RootDirectory, MarkerFileName)) ||
           HasSteamAppIdentity(
               Environment.GetEnvironmentVariable("SteamAppId"),
               Environment.GetEnvironmentVariable("SteamGameId"));

    internal static bool HasSteamAppIdentity(string? steamAppId, string? steamGameId)
        => IsPositiveIdentifier(steamAppId) || IsPositiveIdentifier(steamGameId);

    /// <summary>
    /// ulong.TryParse fails on null, blank, negative and non-numeric text, and "0" parses but is
    /// rejected.
    /// </summary>
    private static bool IsPositiveIdentifier(string? value)
        => ulong.TryParse(value, out var identifier) && identifier != 0;
}
