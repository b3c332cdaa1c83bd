namespace Peldedex.Core.Ipc;

/// <summary>
/// Seven-day activity report for all persisted game-server profiles.
/// </summary>
/// <param name="GeneratedAtUtc">The UTC time the report was generated.</param>
/// <param name="RetentionDays">The configured raw-history retention window.</param>
/// <param name="Dates">Chronological report-day labels shared by all profile summaries.</param>
/// <param name="Servers">One activity report for each persisted profile.</param>
public sealed record PlayerActivityReportResult(
    DateTimeOffset GeneratedAtUtc,
    int RetentionDays,
    IReadOnlyList<PlayerActivityDate> Dates,
    IReadOnlyList<ServerPlayerActivityReport> Servers);
