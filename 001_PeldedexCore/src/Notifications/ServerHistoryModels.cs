/*
 * Plain records for one server's remembered history: hourly running and player totals, closed
 * player sessions and lifecycle events, gathered in a document keyed by profile id and stamped
 * with a schema version.
 */
namespace Peldedex.Core.Notifications;

/// <summary>A single lifecycle event.</summary>
public sealed record ServerHistoryEvent(
    DateTimeOffset AtUtc,
    ServerHistoryEventKind Kind,
    int? DurationSeconds = null,
    string? Detail = null);

/// <summary>Running and player time, aggregated into one hour.</summary>
public sealed record ServerHistoryHour(
    DateTimeOffset HourUtc,
    int RunningSeconds,
    int PlayerSeconds,
    int PeakPlayers);

/// <summary>One closed player session.</summary>
public sealed record PlayerSessionRecord(
    string PlayerKey,
    DateTimeOffset JoinedUtc,
    DateTimeOffset LeftUtc);

/// <summary>Everything remembered about one server's history.</summary>
public sealed record ServerHistoryDocument
{
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// New documents start at CurrentSchemaVersion, and a value set through an initializer replaces
    /// it.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public Guid ProfileId { get; init; }
    public string DisplayName { get; init; } = string.Empty;
    public string PackageId { get; init; } = string.Empty;
    public DateTimeOffset UpdatedAtUtc { get; init; }
    public DateTimeOffset? TrackingStartedUtc { get; init; }

    /// <summary>
    /// The lists default to empty arrays rather than null, so IsEmpty and callers can read Count
    /// without null checks.
    /// </summary>
    public IReadOnlyList<ServerHistoryHour> Hours { get; init; } = Array.Empty<ServerHistoryHour>();
    public IReadOnlyList<PlayerSessionRecord> Sessions { get; init; } = Array.Empty<PlayerSessionRecord>();
    public IReadOnlyList<ServerHistoryEvent> Events { get; init; } = Array.Empty<ServerHistoryEvent>();

    /// <summary>
    /// Only the three lists decide emptiness, so a document with a name, package id or tracking
    /// start but no hours, sessions or events still counts as empty.
    /// </summary>
    public bool IsEmpty => Hours.Count == 0 && Sessions.Count == 0 && Events.Count == 0;
}
