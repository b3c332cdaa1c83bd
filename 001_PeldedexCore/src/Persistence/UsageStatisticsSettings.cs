namespace Peldedex.Core.Persistence;

/// <summary>
/// The local usage-statistics answer. Share stays null until the user answers; the install
/// identity exists only while sharing is on, and the last attempt time is saved before a report
/// is sent.
/// </summary>
public sealed record UsageStatisticsSettings
{
    public bool? Share { get; init; }

    public Guid? InstallId { get; init; }

    public DateTimeOffset? LastAttemptUtc { get; init; }
}
