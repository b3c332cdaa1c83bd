/*
 * Gathers a week of data for each server and for the host into one WeeklyDigestInput. ReadAsync
 * flushes and reads server history, loads the activity ledger and walks every profile, building a
 * DigestGame through WithPlayers, WithHistory, UpdatesFrom, FailedUpdatesFrom and WithBackups. It
 * then adds host sleep data and offsite status. The ledger, player activity, backup, host power
 * and offsite reads catch a fixed set of I/O and format exceptions, log only the exception type
 * and fall back to empty or null, so one unreadable source does not stop the digest. Ledger items
 * and history events often describe the same incident, so the static helpers merge the two and
 * treat records close enough in time as one.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Peldedex.Core.Activity;
using Peldedex.Core.Backup.Offsite;
using Peldedex.Core.Configuration;
using Peldedex.Core.Notifications;
using Peldedex.Core.Power;
using Peldedex.Core.Persistence;
using Peldedex.Service.Backups;
using Peldedex.Service.Diagnostics;
using Peldedex.Service.Games;
using Peldedex.Service.HostPower;
using Peldedex.Service.Supervisor;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Notifications;

internal sealed class WeeklyDigestSources : IWeeklyDigestSources
{
    /// <summary>
    /// Tolerance for pairing a ledger item with a history event as the same incident, compared as
    /// an absolute difference. A crash at 02:00 and a recovery at 02:08 pair up; one at 02:11 does
    /// not. HostFrom uses one hour instead.
    /// </summary>
    internal static readonly TimeSpan MatchWindow = TimeSpan.FromMinutes(10);

    /// <summary>
    /// WithBackups flags the week's backup count as capped once it reaches this value.
    /// </summary>
    internal const int BackupListSize = 10;

    /// <summary>
    /// Ledger title that marks an automatic UpdateAll item as a requested host sleep in HostFrom;
    /// it is compared ordinally, so case and spacing must match exactly.
    /// </summary>
    internal const string ScheduledSleepTitle = "Scheduled host maintenance";

    /// <summary>
    /// Captures "Steam build A → B" or "game version A → B", where A and B contain no whitespace or
    /// semicolons. The lazy "to" group stops before an optional period followed by a semicolon,
    /// whitespace or the end, so "game version 1.0 → 1.1." gives "1.1". "Steam build 100 → 105;
    /// game version 1.0 → 1.1" yields two matches. The one-second timeout bounds matching time.
    /// </summary>
    private static readonly Regex VersionChange = new Regex("(?<label>Steam build|game version) (?<from>[^\\s;]+) → (?<to>[^\\s;]+?)(?=\\.?(?:;|\\s|$))", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    private readonly ServerHistoryRecorder history;

    private readonly ServerProfileStore profileStore;

    private readonly PlayerActivityHistoryStore playerActivity;

    private readonly PeldedexActivityStore activity;

    private readonly CoreKeeperBackupCoordinator backups;

    private readonly OffsiteBackupCoordinator offsite;

    private readonly HostPowerCoordinator hostPower;

    private readonly ILogger<WeeklyDigestSources> logger;

    public WeeklyDigestSources(ServerHistoryRecorder history, ServerProfileStore profileStore, PlayerActivityHistoryStore playerActivity, PeldedexActivityStore activity, CoreKeeperBackupCoordinator backups, OffsiteBackupCoordinator offsite, HostPowerCoordinator hostPower, ILogger<WeeklyDigestSources> logger)
    {
        this.history = history;
        this.profileStore = profileStore;
        this.playerActivity = playerActivity;
        this.activity = activity;
        this.backups = backups;
        this.offsite = offsite;
        this.hostPower = hostPower;
        this.logger = logger;
    }

    /// <summary>
    /// The window is half-open, [startUtc, endUtc), for every UTC comparison below; zone only
    /// decides local calendar days and times.
    /// </summary>
    public async Task<WeeklyDigestInput> ReadAsync(DateTimeOffset startUtc, DateTimeOffset endUtc, TimeZoneInfo zone, CancellationToken cancellationToken)
    {
        // Forced flush first, so that the read that follows sees what the recorder holds so far.
        await history.FlushAsync(cancellationToken, force: true).ConfigureAwait(false);
        var (documents, hostHistory) = await history.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // Expects at most one document per profile; ToDictionary throws on a duplicate ProfileId.
        var byProfile = documents.ToDictionary(document => document.ProfileId);
        // Earliest tracking start across all server documents plus the host document, when there
        // is one.
        var tracking = documents.Concat(hostHistory is null ? Array.Empty<ServerHistoryDocument>() : new[] { hostHistory })
            .Select(ServerHistoryRetention.TrackingSince).Min();
        // Starts empty so the digest can still be built when the ledger read fails; exceptions
        // outside the four listed types propagate to the caller.
        IReadOnlyList<PeldedexActivityItem> ledger = Array.Empty<PeldedexActivityItem>();
        try
        {
            ledger = (await activity.GetRecentAsync(cancellationToken).ConfigureAwait(false)).Activities;
        }
        catch (Exception exception) when (
            exception is IOException or InvalidDataException or UnauthorizedAccessException or JsonException)
        {
            logger.LogWarning("The weekly digest could not read the Operations Center ledger ({FailureType})", exception.GetType().Name);
        }
        // Player activity is bucketed by local date, so the span is the seven local days ending on
        // endUtc's local date: if that date is day D, days D-6 through D are included.
        var localEnd = TimeZoneInfo.ConvertTime(endUtc, zone);
        var endDay = DateOnly.FromDateTime(localEnd.DateTime);
        var startDay = endDay.AddDays(-6);
        var games = new List<DigestGame>();
        var profiles = await profileStore.ListAsync(cancellationToken).ConfigureAwait(false);
        foreach (var profile in profiles)
        {
            // A blank profile name falls back to the package's display name, and that name is also
            // used to find this server inside UpdateAll results.
            var displayName = string.IsNullOrWhiteSpace(profile.DisplayName)
                ? profile.Package.DisplayName
                : profile.DisplayName;
            var game = new DigestGame { Name = displayName };
            var players = await ReadPlayerDaysAsync(profile.Id, cancellationToken).ConfigureAwait(false);
            game = WithPlayers(game, players, startDay, endDay);
            // document stays null when the server has no history; every helper treats null as
            // having no hours or events.
            byProfile.TryGetValue(profile.Id, out var document);
            game = WithHistory(game, document, ledger, profile.Id, startUtc, endUtc);
            game = game with
            {
                Updates = UpdatesFrom(ledger, document, profile.Id, displayName, startUtc, endUtc),
                FailedUpdates = FailedUpdatesFrom(ledger, document, profile.Id, startUtc, endUtc)
            };
            // A failed read gives null rather than an empty list, so WithBackups can tell "list
            // unavailable" apart from "no backups".
            var backupList = await ReadBackupsAsync(profile.Id, cancellationToken).ConfigureAwait(false);
            games.Add(WithBackups(game, backupList, document, ledger, profile.Id, startUtc, endUtc));
        }
        // Stays null if the status read fails; HostFrom then sees no schedule, so ScheduleOn is
        // false and no nights count as scheduled.
        HostPowerStatus? powerStatus = null;
        try
        {
            powerStatus = await hostPower.GetStatusAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (
            exception is IOException or InvalidDataException or InvalidOperationException or UnauthorizedAccessException)
        {
            logger.LogWarning("The weekly digest could not read the host schedule ({FailureType})", exception.GetType().Name);
        }
        var digestInput = new WeeklyDigestInput
        {
            StartUtc = startUtc,
            EndUtc = endUtc,
            Zone = zone,
            Games = games,
            Host = HostFrom(ledger, hostHistory, powerStatus?.Schedule, startUtc, endUtc, zone),
            Offsite = await ReadOffsiteAsync(cancellationToken).ConfigureAwait(false),
            TrackingSinceUtc = tracking
        };
        return digestInput;
    }

    /// <summary>
    /// A failed read gives an empty day list, so the server reports no players instead of failing
    /// the whole digest.
    /// </summary>
    private async Task<IReadOnlyList<PlayerActivityDayRecord>> ReadPlayerDaysAsync(Guid profileId, CancellationToken cancellationToken)
    {
        try
        {
            PlayerActivityHistoryDocument document = await playerActivity.GetAsync(profileId, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            return document.Days;
        }
        catch (Exception exception) when (
            exception is IOException or InvalidDataException or UnauthorizedAccessException or JsonException)
        {
            logger.LogWarning("The weekly digest could not read Player Activity for one server ({FailureType})", exception.GetType().Name);
            return Array.Empty<PlayerActivityDayRecord>();
        }
    }

    private async Task<IReadOnlyList<Peldedex.Core.Ipc.ServerBackupItem>?> ReadBackupsAsync(Guid profileId, CancellationToken cancellationToken)
    {
        try
        {
            Peldedex.Core.Ipc.ServerBackupCatalogResult catalog = await backups.GetCatalogAsync(profileId, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            return catalog.Backups;
        }
        catch (Exception exception) when (
            exception is IOException or InvalidDataException or InvalidOperationException or UnauthorizedAccessException or JsonException)
        {
            logger.LogWarning("The weekly digest could not read the backup list for one server ({FailureType})", exception.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// A failed read gives an empty list, which looks the same as having no enabled targets.
    /// </summary>
    private async Task<IReadOnlyList<DigestOffsiteTarget>> ReadOffsiteAsync(CancellationToken cancellationToken)
    {
        try
        {
            OffsiteBackupStatus status = await offsite.GetStatusAsync(cancellationToken).ConfigureAwait(false);
            return OffsiteFrom(status);
        }
        catch (Exception exception) when (
            exception is IOException or InvalidDataException or InvalidOperationException or UnauthorizedAccessException or JsonException)
        {
            logger.LogWarning("The weekly digest could not read the offsite status ({FailureType})", exception.GetType().Name);
            return Array.Empty<DigestOffsiteTarget>();
        }
    }

    /// <summary>
    /// Keeps days within firstDate..lastDate inclusive. PlayersToday counts distinct non-blank
    /// names on lastDate, ignoring case: "Ann", "ann" and " " count as 1. The busiest day is the
    /// one with the highest positive peak, with ties going to the earlier date; it is null when no
    /// day has a peak above zero. Joins sums Connections over the span.
    /// </summary>
    internal static DigestGame WithPlayers(DigestGame game, IReadOnlyList<PlayerActivityDayRecord> days, DateOnly firstDate, DateOnly lastDate)
    {
        var inSpan = days.Where(day => day.Date >= firstDate && day.Date <= lastDate).ToArray();
        WeeklyPlayerSummary summary = PerformanceHistoryCoordinator.BuildWeeklyPlayerSummary(inSpan, firstDate, lastDate);
        var playersToday = (inSpan.FirstOrDefault(day => day.Date == lastDate)?.Players ?? Array.Empty<PlayerActivityIdentityRecord>())
            .Select(player => player.PlayerName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
        var busiest = inSpan.Where(day => day.PeakOnlinePlayers is > 0)
            .OrderByDescending(day => day.PeakOnlinePlayers)
            .ThenBy(day => day.Date)
            .FirstOrDefault();
        return game with
        {
            PlayerNames = summary.PlayerNames,
            PlayersToday = playersToday,
            Joins = inSpan.Sum(day => day.Connections),
            BusiestDay = busiest?.Date,
            BusiestPeak = busiest?.PeakOnlinePlayers
        };
    }

    /// <summary>
    /// Running and played seconds are summed over hour buckets whose start lies in the window, so a
    /// bucket that begins before startUtc is left out entirely.
    /// </summary>
    internal static DigestGame WithHistory(DigestGame game, ServerHistoryDocument? document, IReadOnlyList<PeldedexActivityItem> ledger, Guid profileId, DateTimeOffset startUtc, DateTimeOffset endUtc)
    {
        var hours = (document?.Hours ?? Array.Empty<ServerHistoryHour>())
            .Where(hour => hour.HourUtc >= startUtc && hour.HourUtc < endUtc)
            .ToArray();
        var events = (document?.Events ?? Array.Empty<ServerHistoryEvent>())
            .Where(item => item.AtUtc >= startUtc && item.AtUtc < endUtc)
            .ToArray();
        // A crash counts as recovered when an AutomaticRestart event follows it within MatchWindow.
        var crashes = events.Where(item => item.Kind == ServerHistoryEventKind.Crash)
            .Select(crash => new DigestCrash(crash.AtUtc, events.Any(item =>
                item.Kind == ServerHistoryEventKind.AutomaticRestart &&
                item.AtUtc >= crash.AtUtc &&
                item.AtUtc - crash.AtUtc <= MatchWindow)))
            .ToList();
        // Adds ledger crash recoveries that no history crash explains, matching in either
        // direction. With a history crash at 03:00, a recovery at 03:05 is skipped and one at
        // 03:20 becomes a separate crash. A recovery counts as recovered only if its status is
        // Succeeded.
        foreach (var recovery in ledger.Where(item =>
                     item.ProfileId == profileId &&
                     item.Operation == PeldedexActivityOperation.CrashRecovery &&
                     item.Title.EndsWith(" crash recovery", StringComparison.Ordinal) &&
                     item.StartedAtUtc >= startUtc && item.StartedAtUtc < endUtc))
        {
            if (!crashes.Any(crash => (crash.AtUtc - recovery.StartedAtUtc).Duration() <= MatchWindow))
            {
                crashes.Add(new DigestCrash(recovery.StartedAtUtc, recovery.Status == PeldedexActivityStatus.Succeeded));
            }
        }
        // Stall duration is null when the event recorded none.
        var stalls = events.Where(item => item.Kind == ServerHistoryEventKind.StallWarning)
            .Select(stall => new DigestStall(stall.AtUtc, stall.DurationSeconds is { } seconds ? TimeSpan.FromSeconds(seconds) : null, stall.Detail))
            .ToArray();
        return game with
        {
            RunningSeconds = hours.Sum(hour => hour.RunningSeconds),
            PlayedSeconds = hours.Sum(hour => hour.PlayerSeconds),
            Crashes = crashes,
            Stalls = stalls
        };
    }

    /// <summary>
    /// Uses succeeded ledger items whose completion time falls in the window, or their update time
    /// when no completion time is set. A per-server Update item reads the text after "Version
    /// result: ". A system UpdateAll item reads the text after "Version results: " and then after
    /// "&lt;displayName&gt;: ".
    /// </summary>
    internal static IReadOnlyList<DigestUpdate> UpdatesFrom(IReadOnlyList<PeldedexActivityItem> ledger, ServerHistoryDocument? document, Guid profileId, string displayName, DateTimeOffset startUtc, DateTimeOffset endUtc)
    {
        var result = new List<DigestUpdate>();
        foreach (var item in ledger.Where(item =>
                     item.Status == PeldedexActivityStatus.Succeeded &&
                     (item.CompletedAtUtc ?? item.UpdatedAtUtc) >= startUtc &&
                     (item.CompletedAtUtc ?? item.UpdatedAtUtc) < endUtc))
        {
            string? outcome = null;
            if (item.ProfileId == profileId && item.Operation == PeldedexActivityOperation.Update)
            {
                outcome = After(item.Message, "Version result: ");
            }
            else if (item.ProfileId == PeldedexActivityItem.SystemProfileId &&
                     item.Operation == PeldedexActivityOperation.UpdateAll)
            {
                var results = After(item.Message, "Version results: ");
                if (results is not null)
                {
                    var name = displayName + ": ";
                    var index = results.IndexOf(name, StringComparison.Ordinal);
                    if (index >= 0)
                    {
                        // The slice runs to the end of the message. With "Version results: Alpha:
                        // Steam build 100 → 105. Beta: …", Alpha's outcome still contains Beta's
                        // text until FirstSegment cuts it at the first ". ".
                        outcome = results[(index + name.Length)..];
                    }
                }
            }
            if (outcome is null)
            {
                continue;
            }
            var changes = VersionChange.Matches(FirstSegment(outcome))
                .Select(match => $"{match.Groups["label"].Value} {match.Groups["from"].Value} → {match.Groups["to"].Value}")
                .ToArray();
            // An outcome with no recognizable version change adds nothing, so the history pass
            // below may still record that time without detail.
            if (changes.Length > 0)
            {
                result.Add(new DigestUpdate(item.CompletedAtUtc ?? item.UpdatedAtUtc, string.Join(", ", changes)));
            }
        }
        foreach (var change in (document?.Events ?? Array.Empty<ServerHistoryEvent>()).Where(item =>
                     item.Kind == ServerHistoryEventKind.Update &&
                     item.AtUtc >= startUtc && item.AtUtc < endUtc))
        {
            // A history Update event within MatchWindow of a ledger update already kept is a
            // duplicate; otherwise it is added with null detail.
            if (!result.Any(known => (known.AtUtc - change.AtUtc).Duration() <= MatchWindow))
            {
                result.Add(new DigestUpdate(change.AtUtc, null));
            }
        }
        return result.OrderBy(update => update.AtUtc).ToArray();
    }

    /// <summary>
    /// Counts failed Update ledger items that started in the window, then adds UpdateFailed history
    /// events not within MatchWindow of a ledger failure. Matching compares against each ledger
    /// item's UpdatedAtUtc, not its start time. A failure logged at 10:00 plus history events at
    /// 10:04 and 11:00 counts as 2.
    /// </summary>
    internal static int FailedUpdatesFrom(IReadOnlyList<PeldedexActivityItem> ledger, ServerHistoryDocument? document, Guid profileId, DateTimeOffset startUtc, DateTimeOffset endUtc)
    {
        var failed = ledger.Where(item =>
                item.ProfileId == profileId &&
                item.Operation == PeldedexActivityOperation.Update &&
                item.Status == PeldedexActivityStatus.Failed &&
                item.StartedAtUtc >= startUtc && item.StartedAtUtc < endUtc)
            .Select(item => item.UpdatedAtUtc)
            .ToList();
        foreach (var change in (document?.Events ?? Array.Empty<ServerHistoryEvent>()).Where(item =>
                     item.Kind == ServerHistoryEventKind.UpdateFailed &&
                     item.AtUtc >= startUtc && item.AtUtc < endUtc))
        {
            if (!failed.Any(at => (at - change.AtUtc).Duration() <= MatchWindow))
            {
                failed.Add(change.AtUtc);
            }
        }
        return failed.Count;
    }

    internal static DigestGame WithBackups(DigestGame game, IReadOnlyList<Peldedex.Core.Ipc.ServerBackupItem>? list, ServerHistoryDocument? document, IReadOnlyList<PeldedexActivityItem> ledger, Guid profileId, DateTimeOffset startUtc, DateTimeOffset endUtc)
    {
        // History failures are collected first, and ledger failures are added only when no history
        // failure lies within MatchWindow, so each incident is counted once.
        var failed = (document?.Events ?? Array.Empty<ServerHistoryEvent>())
            .Where(item => item.Kind == ServerHistoryEventKind.BackupFailed && item.AtUtc >= startUtc && item.AtUtc < endUtc)
            .Select(item => item.AtUtc)
            .ToList();
        foreach (var item in ledger.Where(item =>
                     item.ProfileId == profileId &&
                     item.Operation == PeldedexActivityOperation.ServerBackup &&
                     item.Status == PeldedexActivityStatus.Failed &&
                     item.StartedAtUtc >= startUtc && item.StartedAtUtc < endUtc))
        {
            if (!failed.Any(at => (at - item.StartedAtUtc).Duration() <= MatchWindow))
            {
                failed.Add(item.StartedAtUtc);
            }
        }
        // Without a backup list, only the failure count can be reported.
        if (list is null)
        {
            return game with { BackupListAvailable = false, FailedBackups = failed.Count };
        }
        // Backups created at or after endUtc are ignored. LastBackupUtc is the newest of the rest,
        // even if it is older than startUtc, while BackupsThisWeek counts only those at or after
        // startUtc. One backup before the window and two inside it give 2, with LastBackupUtc set
        // to the later of the two inside.
        var created = list.Select(backup => backup.CreatedAtUtc).Where(at => at < endUtc).ToArray();
        var any = created.Count(at => at >= startUtc);
        return game with
        {
            BackupListAvailable = true,
            BackupsThisWeek = any,
            BackupCountCapped = any >= BackupListSize,
            LastBackupUtc = created.Length > 0 ? created.Max() : null,
            FailedBackups = failed.Count
        };
    }

    internal static DigestHost HostFrom(IReadOnlyList<PeldedexActivityItem> ledger, ServerHistoryDocument? hostHistory, HostSleepScheduleStatus? schedule, DateTimeOffset startUtc, DateTimeOffset endUtc, TimeZoneInfo zone)
    {
        // Requested sleeps are automatic system UpdateAll items carrying the scheduled-maintenance
        // title that started in the window.
        var requested = ledger.Where(item =>
                item.ProfileId == PeldedexActivityItem.SystemProfileId &&
                item.Operation == PeldedexActivityOperation.UpdateAll &&
                item.Origin == PeldedexActivityOrigin.Automatic &&
                string.Equals(item.Title, ScheduledSleepTitle, StringComparison.Ordinal) &&
                item.StartedAtUtc >= startUtc && item.StartedAtUtc < endUtc)
            .Select(item => item.StartedAtUtc)
            .ToList();
        // Local calendar date of an instant, so a sleep after local midnight counts for the new
        // date.
        DateOnly NightOf(DateTimeOffset utc) => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(utc, zone).DateTime);
        var sleeps = (hostHistory?.Events ?? Array.Empty<ServerHistoryEvent>())
            .Where(item => item.Kind == ServerHistoryEventKind.HostSleep && item.AtUtc >= startUtc && item.AtUtc < endUtc)
            .ToArray();
        foreach (var sleep in sleeps)
        {
            // Observed HostSleep events count as separate sleeps only when no requested sleep lies
            // within one hour of them.
            if (!requested.Any(at => (at - sleep.AtUtc).Duration() <= TimeSpan.FromHours(1)))
            {
                requested.Add(sleep.AtUtc);
            }
        }
        // Several sleeps on one local date count as one night slept.
        var nights = requested.Select(NightOf).Distinct().Order().ToArray();
        // The schedule counts as on only when it is enabled and not all-day; a null schedule
        // counts as off.
        var scheduleOn = schedule is { Enabled: true, AllDay: false };
        var sleepTime = schedule?.SleepLocalTime;
        var scheduled = new List<DateOnly>();
        if (scheduleOn && sleepTime is { } sleepAt)
        {
            // Tries each local date from the day before the window's first local date through its
            // last one, and keeps a night only when that night's sleep moment falls inside the
            // window.
            for (var night = NightOf(startUtc).AddDays(-1); night <= NightOf(endUtc); night = night.AddDays(1))
            {
                // Builds the sleep instant from the local date and time, using the zone's UTC
                // offset for that local time, so daylight-saving changes shift it correctly.
                var moment = new DateTimeOffset(night.ToDateTime(sleepAt), zone.GetUtcOffset(night.ToDateTime(sleepAt)));
                if (moment >= startUtc && moment < endUtc)
                {
                    scheduled.Add(night);
                }
            }
        }
        var reasons = new Dictionary<DateOnly, DigestSkipReason>();
        // Skip reasons come from every HostSleepSkipped event, not only those in the window; a
        // later event for the same night replaces an earlier one, and details that fail to parse
        // are ignored.
        foreach (var decision in (hostHistory?.Events ?? Array.Empty<ServerHistoryEvent>())
                     .Where(item => item.Kind == ServerHistoryEventKind.HostSleepSkipped))
        {
            if (HostSleepSkipDetail.TryParse(decision.Detail, out var reason, out var night))
            {
                reasons[night] = HostSleepSkipDetail.Reason(reason);
            }
        }
        // The schedule's last decision fills in a reason for its last evaluated night when no
        // event gave one and that decision was not a sleep request.
        if (schedule?.LastEvaluatedSleepLocalDate is { } last &&
            !reasons.ContainsKey(last) &&
            schedule.LastDecision is not HostSleepDecision.SleepRequested)
        {
            reasons[last] = HostSleepSkipDetail.Reason(schedule.LastDecision);
        }
        // A skipped night is a scheduled night with no observed sleep. Its reason is Unknown when
        // nothing explains it.
        var skipped = scheduled.Where(night => !nights.Contains(night))
            .Select(night => new DigestSkippedNight(night, reasons.GetValueOrDefault(night, DigestSkipReason.Unknown)))
            .ToArray();
        // Average local wake time over sleeps with a positive duration: a sleep at 23:00 lasting
        // seven hours wakes at 06:00, and wakes at 06:00 and 07:00 average to 06:30.
        TimeOnly? wake = null;
        if (sleeps.Length > 0)
        {
            TimeOnly[] observed = sleeps.Where(sleep => sleep.DurationSeconds is > 0)
                .Select(sleep =>
                {
                    var at = sleep.AtUtc;
                    at = TimeZoneInfo.ConvertTime(at.AddSeconds(sleep.DurationSeconds!.Value), zone);
                    return TimeOnly.FromDateTime(at.DateTime);
                })
                .ToArray();
            if (observed.Length > 0)
            {
                wake = new TimeOnly((long)observed.Average(at => at.Ticks)).Truncate();
            }
        }
        // With no observed wake, the external wake target stands in, but only while the schedule
        // is on.
        wake ??= scheduleOn ? schedule!.ExternalWakeTargetLocalTime : null;
        // NightsScheduled is never below the nights actually slept. Sleep time appears when the
        // host slept or the schedule is on, and wake time only when it slept.
        return new DigestHost
        {
            ScheduleOn = scheduleOn,
            NightsSlept = nights,
            NightsScheduled = Math.Max(scheduled.Count, nights.Length),
            SleepLocalTime = nights.Length > 0 || scheduleOn ? sleepTime : null,
            WakeLocalTime = nights.Length > 0 ? wake : null,
            Skipped = skipped
        };
    }

    internal static IReadOnlyList<DigestOffsiteTarget> OffsiteFrom(OffsiteBackupStatus status)
    {
        // Only enabled targets are reported. Folder targets map to SecondDrive, other unlisted kinds to S3.
        return status.Targets
            .Where(target => target.Enabled)
            .Select(target =>
            {
                var kind = target.Target switch
                {
                    OffsiteTargetKind.LocalDrive or OffsiteTargetKind.OneDriveSync => DigestOffsiteKind.SecondDrive,
                    OffsiteTargetKind.BackblazeB2 => DigestOffsiteKind.BackblazeB2,
                    _ => DigestOffsiteKind.S3
                };
                var covered = target.ServersCovered;
                // The last copy time is preferred, with the last success used when no copy time is
                // set.
                DateTimeOffset? last = target.LastCopyUtc ?? target.LastSuccessUtc;
                var problem = target.LastProblem;
                // A problem is kept only when it is non-empty, is not a wait-for-folder message,
                // and either the target has never succeeded or its last attempt came after its
                // last success. A failure at 01:00 followed by a success at 02:00 therefore shows
                // no problem.
                if (!(problem is { Length: > 0 }
                    && !OffsiteBackupRules.IsWaitingForFolder(problem)
                    && (target.LastSuccessUtc is null
                        || (target.LastAttemptUtc is { } attempt && target.LastSuccessUtc is { } success && attempt > success))))
                {
                    problem = null;
                }
                return new DigestOffsiteTarget(kind, covered, last, problem);
            })
            .ToArray();
    }

    /// <summary>
    /// Returns everything after the first ordinal occurrence of marker, or null when the text is
    /// null, empty or lacks the marker.
    /// </summary>
    private static string? After(string? text, string marker)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }
        var index = text.IndexOf(marker, StringComparison.Ordinal);
        return index >= 0 ? text[(index + marker.Length)..] : null;
    }

    /// <summary>
    /// Cuts at the first period followed by a space. A trailing period with no space after it stays
    /// in, and the regex tolerates it.
    /// </summary>
    private static string FirstSegment(string outcome)
    {
        var end = outcome.IndexOf(". ", StringComparison.Ordinal);
        return end >= 0 ? outcome[..end] : outcome;
    }
}
