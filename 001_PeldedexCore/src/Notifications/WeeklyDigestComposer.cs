namespace Peldedex.Core.Notifications;

using System.Globalization;

/// <summary>Builds the weekly report from already measured facts. It is pure, so the same facts
/// always give the same report. Sections come in order: Host, each game alphabetically, then
/// Backups.</summary>
public static partial class WeeklyDigestComposer
{
    /// <summary>The mark a line that needs attention carries.</summary>
    public const string Warning = "⚠\uFE0F";

    /// <summary>The mark a line carries when its fact is fine.</summary>
    public const string Ok = "✅";

    /// <summary>The oldest local world backup that still counts as current: a game that has not
    /// backed up in this long is flagged on the report.</summary>
    internal static readonly TimeSpan StaleBackup = TimeSpan.FromDays(7);

    /// <summary>Composes the report. Throws only for a null argument.</summary>
    /// <param name="input">The measured week.</param>
    /// <returns>The report, ready to mail.</returns>
    public static WeeklyDigest Compose(WeeklyDigestInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        TimeZoneInfo zone = input.Zone;
        // Every shown time uses input.Zone, not this process's local zone.
        DateTimeOffset zoned(DateTimeOffset instant) => TimeZoneInfo.ConvertTime(instant, zone);

        DateTimeOffset start = zoned(input.StartUtc);
        DateTimeOffset end = zoned(input.EndUtc);
        // Invariant culture keeps month and day names in English whatever the host's culture.
        string subject = string.Create(CultureInfo.InvariantCulture, $"Peldedex weekly digest: {start:d MMM} to {end:d MMM yyyy}");
        string span = string.Create(CultureInfo.InvariantCulture, $"{start:ddd d MMM HH:mm} – {end:ddd d MMM HH:mm} (this PC's time)");

        // Only a tracking start inside the week marks it partial. Tracking that began at or before
        // StartUtc, or no tracking start at all, leaves this null.
        DateTimeOffset? partialSince = input.TrackingSinceUtc is { } since && since > input.StartUtc
            ? since
            : null;

        List<WeeklyDigestSection> sections = [HostSection(input.Host)];

        // Sorting follows the current culture, ignoring case, so the order can differ between
        // hosts with different cultures.
        DigestGame[] games = [.. input.Games.OrderBy(game => game.Name, StringComparer.CurrentCultureIgnoreCase)];
        if (games.Length == 0)
        {
            // The backup section below is still added when there are no games.
            sections.Add(new WeeklyDigestSection("🎮 Games", ["No game servers are managed by Peldedex."]));
        }

        sections.AddRange(games.Select(game => GameSection(game, input, partialSince)));

        // Backups spans every game, so it is one section of its own.
        sections.Add(BackupSection(games, input));

        return new WeeklyDigest(subject, span, sections);
    }

    /// <summary>The host section: either an always-on line, or the nights slept out of the nights
    /// scheduled followed by each missed night with its reason.</summary>
    internal static WeeklyDigestSection HostSection(DigestHost host)
    {
        List<string> lines = [];

        // Any slept night shows the slept line even with the schedule off. The always-on line
        // needs both conditions.
        if (!host.ScheduleOn && host.NightsSlept.Count == 0)
        {
            lines.Add("Always on: no scheduled sleep this week.");
        }
        else
        {
            // NightsScheduled can be lower than the nights actually slept, so the larger one is
            // used. Slept 3 with 2 scheduled reads "Slept 3 of 3 nights", never "3 of 2".
            int scheduledNights = Math.Max(host.NightsScheduled, host.NightsSlept.Count);
            string bedtime = host.SleepLocalTime is { } sleepAt && host.WakeLocalTime is { } wakeAt
                ? string.Create(CultureInfo.InvariantCulture, $", about {sleepAt:HH:mm} → {wakeAt:HH:mm}")
                : string.Empty;
            lines.Add(host.NightsSlept.Count == 0
                ? $"Did not sleep this week ({Plural(scheduledNights, "night", "nights")} scheduled). {Warning}"
                : $"Slept {Count(host.NightsSlept.Count)} of {Plural(scheduledNights, "night", "nights")} "
                    + $"({Dates(host.NightsSlept)}{bedtime}).");

            foreach (DigestSkippedNight skipped in host.Skipped.OrderBy(night => night.Night))
            {
                lines.Add($"Did not sleep {Day(skipped.Night)}: {SkipReason(skipped.Reason)}.");
            }
        }

        return new WeeklyDigestSection("🖥\uFE0F Host", lines);
    }

    /// <summary>Whether a game had nothing to say this week while tracking was on: no players, no
    /// running or played time, no crashes and no stalls.</summary>
    internal static bool IsIdle(DigestGame game, WeeklyDigestInput input)
    {
        return input.TrackingSinceUtc is not null
            && game.PlayerNames.Count == 0
            && game.RunningSeconds <= 0
            && game.PlayedSeconds <= 0
            && game.Crashes.Count == 0
            && game.Stalls.Count == 0;
    }

    /// <summary>A game's updates line, oldest install first, with the failed updates when there
    /// were any.</summary>
    private static string UpdateLine(DigestGame game, TimeZoneInfo zone)
    {
        DigestUpdate[] updates = [.. game.Updates.OrderBy(update => update.AtUtc)];
        string text = updates.Length == 0
            ? "Updates: no new version"
            : "Updates: " + string.Join(", ", updates.Select(update => $"{(string.IsNullOrEmpty(update.Change) ? "new version" : update.Change)} on {When(update.AtUtc, zone)}"));
        if (game.FailedUpdates > 0)
            text += $" · {Plural(game.FailedUpdates, "failed update", "failed updates")} {Warning}";
        return text;
    }

    /// <summary>One game's local-backup line: this week's count (flagged "or more" when it hit the
    /// cap), the most recent local world backup and when ("none yet" at most), and the week's
    /// failed local backups when there were any. "Days ago" is measured from
    /// <see cref="WeeklyDigestInput.EndUtc"/>, not this host's own "now". When the backup list
    /// could not be read at all, that is the whole line.</summary>
    internal static string BackupLine(DigestGame game, WeeklyDigestInput input)
    {
        if (!game.BackupListAvailable)
        {
            return $"Backups: the backup list could not be read {Warning}";
        }

        string count = game.BackupCountCapped ? $"{Count(game.BackupsThisWeek)} or more" : Count(game.BackupsThisWeek);
        string text;
        // The Ok line needs both a count and a last time. A count with no last time falls through
        // to "none yet".
        if (game.BackupsThisWeek > 0 && game.LastBackupUtc is { } last)
        {
            text = $"Backups: {count} this week · last {When(last, input.Zone)} {Ok}";
        }
        else if (game.LastBackupUtc is { } condition)
        {
            // Measured from EndUtc rather than the clock, so the same input always gives the same
            // line. Floor rounds down, so 6.9 days reads "6 days".
            int daysAgo = (int)Math.Floor((input.EndUtc - condition).TotalDays);
            // The date is taken after converting to the report zone. A backup late in the UTC day
            // can therefore read as the next local day in a zone ahead of UTC.
            DateOnly day = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(condition, input.Zone).DateTime);
            text = $"Backups: none this week · last {Day(day)} ({Plural(daysAgo, "day", "days")} ago) {Warning}";
        }
        else
        {
            text = $"Backups: none yet {Warning}";
        }

        if (game.FailedBackups > 0)
            text += $" · {Plural(game.FailedBackups, "failed backup", "failed backups")} {Warning}";
        return text;
    }

    /// <summary>The report's backup section: what this week's local backups covered overall, then
    /// what each configured offsite target is doing now, then a flag for each active game that has
    /// no local backup at all (or one older than <see cref="StaleBackup"/>). A host with no
    /// offsite target says so plainly.</summary>
    internal static WeeklyDigestSection BackupSection(IReadOnlyList<DigestGame> games, WeeklyDigestInput input)
    {
        List<string> lines = [];
        // Games whose backup list could not be read are left out of the totals and the stale flags
        // but still count in games.Count. With 3 games, one unreadable and two backed up, the line
        // reads "2 of 3 games".
        DigestGame[] readable = [.. games.Where(game => game.BackupListAvailable)];
        int totalBackups = readable.Sum(game => game.BackupsThisWeek);
        int backedUp = readable.Count(game => game.BackupsThisWeek > 0);
        // One capped game makes the total a lower bound, so the whole total gets "or more".
        bool anyCapped = readable.Any(game => game.BackupCountCapped);
        lines.Add(
            $"Local world backups this week: {Count(totalBackups)}{(anyCapped ? " or more" : string.Empty)} across {Count(backedUp)} of {Plural(games.Count, "game", "games")} (each game keeps its 10 newest).");

        DigestOffsiteTarget[] offsite = [.. input.Offsite.OrderBy(target => target.Kind)];
        if (offsite.Length == 0)
        {
            lines.Add("Offsite copies: off.");
        }
        else
        {
            foreach (DigestOffsiteTarget target in offsite)
            {
                string label = target.Kind switch
                {
                    DigestOffsiteKind.SecondDrive => "Offsite, second drive",
                    DigestOffsiteKind.BackblazeB2 => "Offsite, Backblaze B2",
                    _ => "Offsite, S3-compatible storage",
                };

                // A reported problem outranks any copy time, so a target with both shows only the
                // problem.
                if (!string.IsNullOrWhiteSpace(target.Problem))
                {
                    lines.Add($"{label}: {target.Problem.Trim()} {Warning}");
                    continue;
                }

                if (target.LastCopyUtc is not { } copyAt)
                {
                    lines.Add($"{label}: no copy yet {Warning}");
                    continue;
                }

                string coverage = target.GamesCovered is { } covered
                    ? $"{Count(covered)} of {Plural(games.Count, "game", "games")} copied, last {When(copyAt, input.Zone)}"
                    : $"last copy {When(copyAt, input.Zone)}";
                // A target that reports no coverage count is never flagged short, so it gets the
                // Ok mark once it has a copy.
                bool shortOfGames = target.GamesCovered is { } count && count < games.Count;
                lines.Add($"{label}: {coverage} {(shortOfGames ? Warning : Ok)}");
            }
        }

        foreach (DigestGame game in readable
            .Where(game => !IsIdle(game, input))
            .Where(game => game.LastBackupUtc is null || input.EndUtc - game.LastBackupUtc.Value > StaleBackup)
            .OrderBy(game => game.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            lines.Add(game.LastBackupUtc is { } last
                ? $"{Warning} {game.Name}: no local backup for {Plural((int)Math.Floor((input.EndUtc - last).TotalDays), "day", "days")}."
                : $"{Warning} {game.Name}: no local backup yet.");
        }

        return new WeeklyDigestSection("💾 Backups", lines);
    }

    /// <summary>The reason words a missed night carries ("Did not sleep Sat 16 May: schedule
    /// override was on."). Any other reason reads as none recorded.</summary>
    internal static string SkipReason(DigestSkipReason reason) => reason switch
    {
        DigestSkipReason.Override => "schedule override was on",
        DigestSkipReason.ScheduleOff => "scheduled sleep was off",
        DigestSkipReason.PeldedexUnavailable => "Peldedex was not running at the sleep time",
        DigestSkipReason.SleepRequestFailed => "Windows did not accept the sleep request",
        _ => "no reason was recorded",
    };

    internal static string When(DateTimeOffset utc, TimeZoneInfo zone)
    {
        return TimeZoneInfo.ConvertTime(utc, zone).ToString("ddd d MMM HH:mm", CultureInfo.InvariantCulture);
    }

    internal static string Day(DateOnly date)
    {
        return date.ToString("ddd d MMM", CultureInfo.InvariantCulture);
    }

    /// <summary>Dates as they read in plain English: one day, a consecutive run of days, or
    /// days that are split apart. Distinct dates are written in order, even when the audit rows
    /// arrived differently; a consecutive run reads naturally across one month boundary.</summary>
    internal static string Dates(IReadOnlyList<DateOnly> dates)
    {
        // Duplicates are dropped and the dates sorted, so repeated or out-of-order audit rows give
        // the same text. HostSection only calls this with at least one date, which days[0] below
        // needs.
        DateOnly[] days = [.. dates.Distinct().Order()];

        if (days.Length == 1)
        {
            return Day(days[0]);
        }

        if (!(days.Zip(days.Skip(1))).All(pair => pair.Second.DayNumber - pair.First.DayNumber == 1))
        {
            return string.Join(", ", days.Select(Day));
        }

        DateOnly first = days[0];
        DateOnly last = days[^1];
        // A run from the 11th to the 13th of one month prints the month once, at the end. A run
        // crossing into the next month prints both months in full.
        return first.Month == last.Month
            ? string.Create(CultureInfo.InvariantCulture, $"{first:ddd d} – {last:ddd d MMM}")
            : $"{Day(first)} – {Day(last)}";
    }

    /// <summary>Seconds as an hours-and-minutes duration: "2 h 5 min", "2 h", "35 min", sub-minute
    /// spans as "<1 min", zero as "0 min".</summary>
    internal static string FormatDuration(long seconds)
    {
        if (seconds <= 0)
        {
            return "0 min";
        }

        if (seconds < 60)
        {
            return "<1 min";
        }

        if (seconds < 3600)
        {
            // Whole minutes only, so 3599 s reads "59 min".
            return string.Create(CultureInfo.InvariantCulture, $"{seconds / 60} min");
        }

        long hours = seconds / 3600;
        // 7500 s is 2 h with 300 s left, so it reads "2 h 5 min". Leftover seconds are dropped.
        long minutes = seconds % 3600 / 60;
        return minutes == 0
            ? string.Create(CultureInfo.InvariantCulture, $"{hours} h")
            : string.Create(CultureInfo.InvariantCulture, $"{hours} h {minutes} min");
    }

    private static string Count(int value)
    {
        return value.ToString(CultureInfo.InvariantCulture);
    }

    private static string Plural(int count, string singular, string plural)
    {
        return $"{count.ToString(CultureInfo.InvariantCulture)} {(count == 1 ? singular : plural)}";
    }
}
