/*
 * Records that carry a server's player activity and a backup catalog, with each property bound to
 * a fixed JSON name so that renaming a C# member does not change the wire format. A server
 * snapshot nests one current-activity record and an optional list of daily records.
 */
using System.Text.Json.Serialization;

namespace Peldedex.Core.RemotePortal;

/// <summary>
/// OnlineCount is nullable, so a missing count can be told apart from zero. OnlinePlayerNames is
/// declared non-nullable.
/// </summary>
public sealed record RemotePortalCurrentPlayerActivitySnapshot(
    [property: JsonPropertyName("OnlineCount")] int?   OnlineCount,
    [property: JsonPropertyName("OnlinePlayerNames")] IReadOnlyList<string> OnlinePlayerNames,
    [property: JsonPropertyName("IsReliable")] bool IsReliable,
    [property: JsonPropertyName("Detail")] string? Detail)
{
    /// <summary>
    /// Declared outside the positional parameters, so it is set by an initializer rather than the
    /// constructor. It is left out of the JSON when null.
    /// </summary>
    [JsonPropertyName("RosterIsReliable")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? RosterIsReliable { get; init; }
}

/// <summary>
/// Each entry holds one day's totals. PeakOnlinePlayers and PlayerNames may be null, while the two
/// counts may not.
/// </summary>
public sealed record RemotePortalPlayerActivityDailySnapshot(
    [property: JsonPropertyName("Date")] DateOnly Date,
    [property: JsonPropertyName("Label")] string Label,
    [property: JsonPropertyName("UniquePlayers")] int UniquePlayers,
    [property: JsonPropertyName("Connections")] int Connections,
    [property: JsonPropertyName("PeakOnlinePlayers")] int?  PeakOnlinePlayers,
    [property: JsonPropertyName("PlayerNames")] IReadOnlyList<string>? PlayerNames);

/// <summary>
/// Today and week counts are required ints. Their name lists and the Daily breakdown are nullable
/// and may be absent.
/// </summary>
public sealed record RemotePortalServerPlayerActivitySnapshot(
    [property: JsonPropertyName("ProfileId")] string ProfileId,
    [property: JsonPropertyName("DisplayName")] string? DisplayName,
    [property: JsonPropertyName("PackageId")] string? PackageId,
    [property: JsonPropertyName("AccentColor")] string? AccentColor,
    [property: JsonPropertyName("Current")] RemotePortalCurrentPlayerActivitySnapshot Current,
    [property: JsonPropertyName("TodayUniquePlayers")] int TodayUniquePlayers,
    [property: JsonPropertyName("TodayConnections")] int TodayConnections,
    [property: JsonPropertyName("TodayPlayerNames")] IReadOnlyList<string>? TodayPlayerNames,
    [property: JsonPropertyName("WeekUniquePlayers")] int WeekUniquePlayers,
    [property: JsonPropertyName("WeekConnections")] int WeekConnections,
    [property: JsonPropertyName("WeekPlayerNames")] IReadOnlyList<string>? WeekPlayerNames,
    [property: JsonPropertyName("Daily")] IReadOnlyList<RemotePortalPlayerActivityDailySnapshot>? Daily);

public sealed record RemotePortalBackupCatalogSnapshot
{
    [JsonPropertyName("SupportsRestore")]
    public bool SupportsRestore { get; init; }

    /// <summary>
    /// What must happen before a restore can run (the server stopped first); null when nothing
    /// blocks it. Left out of the JSON when null.
    /// </summary>
    [JsonPropertyName("RestoreBlockedReason"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RestoreBlockedReason { get; init; }

    /// <summary>
    /// Defaults to an empty array, so deserializing JSON that omits Backups yields an empty list
    /// rather than null.
    /// </summary>
    [JsonPropertyName("Backups")]
    public IReadOnlyList<RemotePortalBackupSnapshot> Backups { get; init; } =
        Array.Empty<RemotePortalBackupSnapshot>();
}
