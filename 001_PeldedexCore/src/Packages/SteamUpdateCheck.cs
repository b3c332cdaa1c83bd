/*
 * Holds one profile's build check result; profile, app id and check time must be set in every
 * object initializer, while build ids and failure text may stay null.
 */
using System.Text.Json.Serialization;

namespace Peldedex.Core.Packages;

/// <summary>
/// Best-effort, bounded summary of one profile's published SteamCMD branch and installed
/// manifest.
/// </summary>
public sealed record SteamUpdateCheck
{
    public required Guid ProfileId { get; init; }
    public required uint SteamAppId { get; init; }
    public string? InstalledBuildId { get; init; }
    public string? LatestBuildId { get; init; }
    public required DateTimeOffset CheckedAtUtc { get; init; }
    public string? Failure { get; init; }
    /// <summary>
    /// True only when both ids are non-blank and differ ordinally, so a check lacking either id
    /// reports no update; skipped by JSON and recomputed after reading.
    /// </summary>
    [JsonIgnore] public bool UpdateAvailable =>
        !string.IsNullOrWhiteSpace(LatestBuildId) && !string.IsNullOrWhiteSpace(InstalledBuildId)
        && !string.Equals(LatestBuildId, InstalledBuildId, StringComparison.Ordinal);
}
