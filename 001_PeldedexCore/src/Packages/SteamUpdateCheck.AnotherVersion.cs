/*
 * Captures one profile's Steam build check: the installed and latest build ids, when the check ran
 * and any failure text.
 */
using System;
using System.Text.Json.Serialization;
namespace Peldedex.Core.Packages;

public sealed record SteamUpdateCheck
{
    public Guid ProfileId { get; init; }

    public uint SteamAppId { get; init; }

    public string? InstalledBuildId { get; init; }

    public string? LatestBuildId { get; init; }

    public DateTimeOffset CheckedAtUtc { get; init; }

    public string? Failure { get; init; }

    /// <summary>
    /// Derived on each read and kept out of JSON; a blank or missing id on either side yields
    /// false, and the ids are compared case-sensitively.
    /// </summary>
    [JsonIgnore]
    public bool UpdateAvailable =>
        !string.IsNullOrWhiteSpace(LatestBuildId)
        && !string.IsNullOrWhiteSpace(InstalledBuildId)
        && !string.Equals(LatestBuildId, InstalledBuildId, StringComparison.Ordinal);
}
