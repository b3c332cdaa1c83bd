namespace Peldedex.Core.Notifications;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// One game, as the digest understands it. Everything here arrives already filtered and
/// already aggregated. <see cref="WeeklyDigestComposer"/> works from the snapshots, and
/// the Service's <c>IWeeklyDigestSources</c> is the place that reads the logs and the backup folder.
/// </summary>
public sealed record DigestGame
{
    public required string Name { get; init; }

    /// <summary>
    /// Defaults to an empty list, so readers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<string> PlayerNames { get; init; } = [];

    /// <summary>How many <em>different</em> names signed in.</summary>
    public int PlayersToday { get; init; }

    /// <summary>Sign-ins counted, counting repeat joins.</summary>
    public int Joins { get; init; }

    /// <summary>The day with the most of them.</summary>
    public DateOnly? BusiestDay { get; init; }

    public int? BusiestPeak { get; init; }

    public long RunningSeconds { get; init; }

    public long PlayedSeconds { get; init; }

    /// <summary>
    /// Like the stall and update lists, this defaults to empty rather than null, so a game with no
    /// crashes needs no setter.
    /// </summary>
    public IReadOnlyList<DigestCrash> Crashes { get; init; } = [];

    public IReadOnlyList<DigestStall> Stalls { get; init; } = [];

    public IReadOnlyList<DigestUpdate> Updates { get; init; } = [];

    public int FailedUpdates { get; init; }

    /// <summary>
    /// False when the backups could not be counted at all. "No backups" and "could not
    /// tell" are different statements.
    /// </summary>
    public bool BackupListAvailable { get; init; } = true;

    /// <summary>
    /// Read with BackupListAvailable: zero here means no backups only when that flag is true; when
    /// it is false, the backups could not be counted at all.
    /// </summary>
    public int BackupsThisWeek { get; init; }

    /// <summary>The folder has more in it than was counted.</summary>
    public bool BackupCountCapped { get; init; }

    public DateTimeOffset? LastBackupUtc { get; init; }

    public int FailedBackups { get; init; }
}

/// <summary>One crash, as the logs recorded it.</summary>
public sealed record DigestCrash(DateTimeOffset AtUtc, bool RestartedAutomatically);

public sealed record DigestStall(DateTimeOffset StartUtc, TimeSpan? Duration, string Reason);

public sealed record DigestUpdate(DateTimeOffset AtUtc, string Change);

/// <summary>A night the digest ran and said nothing, and why.</summary>
public sealed record DigestSkippedNight(DateOnly Night, DigestSkipReason Reason);
