using Peldedex.Core.Activity;
using Peldedex.Core.Packages;
using Peldedex.Service.Activity;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.SteamCmd;

/// <summary>
/// The friendly face of Peldedex's daily game server update check. The check itself logs
/// thoroughly: every server at startup in <c>SteamCmdLog</c> and the Support Log, every
/// pass in the Support Log with per-game trace lines, and each result as its own
/// Recent Operations item. The pass item added here is the single explanation for why its
/// server items exist at all, and where more detail lives - without it nobody connected
/// those items to anything they had done.
/// </summary>
internal sealed class SteamUpdateCheckPassActivity
{
    /// <summary>
    /// Shared by the announced, started and passive items, so all passes list under one title.
    /// </summary>
    internal const string Title = "Game server update check";

    /// <summary>
    /// Appended as the final details line of every pass item.
    /// </summary>
    internal const string ScheduleExplanation =
        "Peldedex asks Steam once a day for each game, and restarting Peldedex does not check again sooner; " +
        "a check downloads nothing. Updates wait for you: use Update Game on a server, or Update all in the Operations Center.";

    private readonly PeldedexActivityRecorder activityRecorder;
    private readonly ILogger logger;
    private readonly bool afterServiceStart;
    private readonly System.Action<PeldedexActivityItem>? visible;
    private readonly List<(string DisplayName, SteamUpdateCheck Check)> completed = new();
    private readonly List<(string DisplayName, string Reason)> skipped = new();
    private PeldedexActivityItem? activity;
    private readonly bool wasAnnounced;
    private int total;

    public SteamUpdateCheckPassActivity(
        PeldedexActivityRecorder activityRecorder,
        ILogger logger,
        bool afterServiceStart,
        PeldedexActivityItem? announced = null,
        System.Action<PeldedexActivityItem>? visible = null)
    {
        this.activityRecorder = activityRecorder;
        this.logger = logger;
        this.afterServiceStart = afterServiceStart;
        this.visible = visible;
        // A pre-announced item is reused as-is. IsVisible is then true from construction.
        activity = announced;
        wasAnnounced = announced is not null;
    }

    /// <summary>
    /// True once the pass is listed - either announced on the Operations page when it was
    /// requested, or when a server turned out to need work. The caller then shows the requester
    /// which pass it watched, so a passive wait explains itself instead of silently relabeling.
    /// </summary>
    internal bool IsVisible => activity is not null;

    internal async Task StartingAsync(
        string displayName,
        int index,
        int count,
        CancellationToken cancellationToken)
    {
        // Kept on each call so InterruptAsync can report "done of total".
        total = count;
        var message = DescribeProgress(displayName, index, count);
        try
        {
            // The first call creates the item. Later calls update the same item and replace it
            // with the one the recorder returns. The visible callback fires only on creation,
            // never for an announced item.
            if (activity is null)
            {
                activity = await activityRecorder
                    .BeginSystemAsync(
                        PeldedexActivityOperation.PackageUpdateCheck,
                        Title,
                        message,
                        cancellationToken,
                        PeldedexActivityOrigin.BackgroundAutomation)
                    .ConfigureAwait(false);
                visible?.Invoke(activity);
            }
            else
            {
                activity = await activityRecorder.ReportSystemProgressAsync(
                        activity,
                        message,
                        ProgressPercent(index, count),
                        DescribeDetails(completed, skipped))
                    .ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            logger.LogWarning(
                "Could not show the game server update check in Recent Operations: {ExceptionType}",
                exception.GetType().Name);
        }
    }

    internal void Record(string displayName, SteamUpdateCheck check) =>
        completed.Add((displayName, check));

    internal void RecordSkip(string displayName, string reason) =>
        skipped.Add((displayName, reason));

    /// <summary>
    /// Returns the live list, not a copy, so it reflects RecordSkip calls made after it was read.
    /// </summary>
    internal IReadOnlyList<(string DisplayName, string Reason)> Skipped => skipped;

    internal async Task CompleteAsync()
    {
        if (activity is null)
        {
            // Passive and finished with nothing it could check. The pass is still listed -
            // a succeeded "0 of 0" item with no liveness would look finished the instant a
            // slow game's check is still running, which reads as wrong, not as a state.
            if (!afterServiceStart || skipped.Count == 0)
            {
                return;
            }

            try
            {
                // The item is begun and then immediately completed as Interrupted.
                // CancellationToken.None keeps shutdown from dropping this last record.
                var passive = await activityRecorder
                    .BeginSystemAsync(
                        PeldedexActivityOperation.PackageUpdateCheck,
                        Title,
                        "Checking the Steam game servers not checked in the last day, after Service start.",
                        CancellationToken.None,
                        PeldedexActivityOrigin.BackgroundAutomation)
                    .ConfigureAwait(false);
                await activityRecorder
                    .CompleteOperationAsync(
                        passive,
                        $"Nothing could be checked. {DescribeSkips(skipped)} Peldedex retries within an hour.",
                        PeldedexActivityStatus.Interrupted,
                        DescribeDetails(completed, skipped))
                    .ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                logger.LogWarning(
                    "Could not record the skipped game server update check in Recent Operations: {ExceptionType}",
                    exception.GetType().Name);
            }

            return;
        }

        var failedCount = completed.Count(item => item.Check.Failure is not null);
        try
        {
            // An item announced on request but with no checks recorded ends as Succeeded when
            // nothing was skipped, and as Interrupted when skips were the reason nothing ran.
            if (wasAnnounced && completed.Count == 0)
            {
                await activityRecorder
                    .CompleteOperationAsync(
                        activity!,
                        skipped.Count == 0
                            ? "No installed Steam game server was due for a check. Nothing was downloaded or changed."
                            : $"Nothing could be checked. {DescribeSkips(skipped)} Peldedex retries within an hour.",
                        skipped.Count == 0 ? PeldedexActivityStatus.Succeeded : PeldedexActivityStatus.Interrupted,
                        DescribeDetails(completed, skipped))
                    .ConfigureAwait(false);
                return;
            }

            // Failed only when at least one check ran and every check failed. Any mix with a
            // success stays Succeeded.
            await activityRecorder.CompleteOperationAsync(
                    activity!,
                    Summarize(completed) + (skipped.Count == 0 ? string.Empty : " " + DescribeSkips(skipped)),
                    failedCount != 0 && failedCount == completed.Count
                        ? PeldedexActivityStatus.Failed
                        : PeldedexActivityStatus.Succeeded,
                    DescribeDetails(completed, skipped))
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            logger.LogWarning(
                "Could not record the game server update check in Recent Operations: {ExceptionType}",
                exception.GetType().Name);
        }
        finally
        {
            // Cleared even when recording threw, so a later InterruptAsync returns at once and
            // this item gets at most one final status.
            activity = null;
        }
    }

    internal async Task InterruptAsync(string? stoppedBy = null)
    {
        if (activity is null)
        {
            return;
        }

        // Counts only recorded results. Skipped servers are not part of "done".
        var done = completed.Count;
        try
        {
            await activityRecorder.CompleteOperationAsync(
                    activity,
                    stoppedBy is null
                        ? $"The check stopped after {done} of {total} game server(s) because Peldedex.Service stopped or hit an error. " +
                          "Nothing was downloaded or changed; the remaining servers are checked on the next pass. " +
                          Summarize(completed)
                        // A user-requested stop ("…Stop Progress" / Cancel) is its own outcome.
                        // The pass names who asked and what happens now - a bare "StopRequested"
                        // is a broken link, and "stopped because Peldedex.Service stopped or hit
                        // an error" would claim a crash that never happened.
                        : StoppedMessage(stoppedBy, done, total) + " " + Summarize(completed),
                    stoppedBy is null ? PeldedexActivityStatus.Interrupted : PeldedexActivityStatus.StopRequested,
                    DescribeDetails(completed, skipped))
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            logger.LogWarning(
                "Could not record the interrupted game server update check in Recent Operations: {ExceptionType}",
                exception.GetType().Name);
        }
        finally
        {
            activity = null;
        }
    }

    internal static string StoppedMessage(string stoppedBy, int done, int total) =>
        $"Stopped at your request{(stoppedBy.Length == 0 ? string.Empty : " " + stoppedBy)} after {done} of {total} game server(s). " +
        "SteamCMD was ended and nothing was downloaded or changed; the remaining servers are checked on the next pass.";

    /// <summary>
    /// Maps a zero-based index into the 10–95 band, so the item never reads 0% or 100% while still
    /// running. For example, index 2 of 4 gives 10 + 170 / 4 = 52. A count of zero or a negative
    /// index gives 10. The long multiply keeps index * 85 from overflowing int.
    /// </summary>
    internal static int ProgressPercent(int index, int count) =>
        count > 0
            ? Math.Clamp(10 + (int)((long)Math.Max(0, index) * 85L / count), 10, 95)
            : 10;

    internal string DescribeProgress(string displayName, int index, int count)
    {
        var what = afterServiceStart
            ? "Checking the Steam game servers not checked in the last day, after Service start."
            : "Daily check of installed Steam game servers.";
        // The index is zero-based, so the first server shows as "1 of count".
        var asking = $" Asking Steam for the latest public build of {displayName} ({index + 1} of {count}); nothing is downloaded or changed.";
        // The "So far" part appears only once at least one result exists, so DescribeCounts never
        // yields a bare "So far: .".
        var soFar = completed.Count == 0
            ? string.Empty
            : " So far: " + DescribeCounts(completed) + ".";
        return what + asking + soFar;
    }

    internal static string DescribeCounts(
        IReadOnlyList<(string DisplayName, SteamUpdateCheck Check)> completed)
    {
        var failures = completed.Count(item => item.Check.Failure is not null);
        var withUpdate = completed.Count(item => item.Check.UpdateAvailable);
        // Assumes a failed check does not also report UpdateAvailable. For example, 5 results with
        // 1 update and 1 failure give "1 update available, 3 up to date, 1 not checked". An empty
        // list gives an empty string.
        var upToDate = completed.Count - withUpdate - failures;
        var parts = new List<string>(3);
        if (withUpdate != 0)
        {
            parts.Add($"{withUpdate} update{(withUpdate == 1 ? "" : "s")} available");
        }

        if (upToDate != 0)
        {
            parts.Add($"{upToDate} up to date");
        }

        if (failures != 0)
        {
            parts.Add($"{failures} not checked");
        }

        return string.Join(", ", parts);
    }

    internal static string DescribeDetails(
        IReadOnlyList<(string DisplayName, SteamUpdateCheck Check)> completed,
        IReadOnlyList<(string DisplayName, string Reason)> skipped)
    {
        var lines = new List<string>(completed.Count + skipped.Count + 2);
        foreach (var (displayName, check) in completed)
        {
            // A Steam app id of 0 is left out of the line rather than shown as "app 0".
            var app = check.SteamAppId == 0 ? string.Empty : $" (Steam app {check.SteamAppId})";
            // Converted to the local time of the service process, not the viewer's.
            var when = $"checked {check.CheckedAtUtc.ToLocalTime():MMM d, h:mm tt}";
            if (check.Failure is not null)
            {
                // A known game that this Peldedex cannot ask Steam about is not an
                // installation failure, and it is not the server's state either, so keep
                // it separate from the per-result items and say how to make it work.
                lines.Add($"{displayName}{app}: not checked, {check.Failure.TrimEnd('.')}. Retried within an hour; installed build {check.InstalledBuildId}.");
                continue;
            }

            if (check.UpdateAvailable)
            {
                lines.Add($"{displayName}{app}: installed build {check.InstalledBuildId}, latest public build {check.LatestBuildId}, {when}. " +
                          "Update Game backs the server up, stops it if it is running, installs the new build, validates it and restarts it if it was running.");
            }
            else
            {
                lines.Add($"{displayName}{app}: build {check.InstalledBuildId} is the latest public build, {when}.");
            }
        }

        // Named and reasoned on their own lines, so nobody has to infer that a game
        // is missing from the list because its reason was buried in a summary.
        foreach (var (displayName, reason) in skipped)
        {
            lines.Add($"{displayName}: skipped, {reason.TrimEnd('.')}.");
        }

        // Always the last line, so even a pass with no results or skips explains the schedule.
        lines.Add(ScheduleExplanation);
        return string.Join('\n', lines);
    }

    internal static string DescribeSkips(
        IReadOnlyList<(string DisplayName, string Reason)> skipped) =>
        skipped.Count == 0
            ? string.Empty
            : $"Skipped: {string.Join("; ", skipped.Select(item => $"{item.DisplayName} ({item.Reason})"))}.";

    internal static string Summarize(
        IReadOnlyList<(string DisplayName, SteamUpdateCheck Check)> completed)
    {
        // A fixed sentence is used when nothing was checked, so callers never get an empty
        // summary.
        if (completed.Count == 0)
        {
            return "No installed Steam game server could be checked. Peldedex retries within an hour.";
        }

        var withUpdate = completed.Where(item => item.Check.UpdateAvailable).ToArray();
        var upToDate = completed
            .Where(item => !item.Check.UpdateAvailable && item.Check.Failure is null)
            .Select(item => item.DisplayName)
            .ToArray();
        var failures = completed.Where(item => item.Check.Failure is not null).ToArray();

        var sentences = new List<string>();
        if (withUpdate.Length != 0)
        {
            sentences.Add(
                "Update available: " +
                string.Join("; ", withUpdate.Select(item =>
                    $"{item.DisplayName} (build {item.Check.InstalledBuildId} → {item.Check.LatestBuildId})")) +
                ".");
        }

        if (upToDate.Length != 0)
        {
            sentences.Add($"Up to date: {string.Join(", ", upToDate)}.");
        }

        if (failures.Length != 0)
        {
            // Failure text is inserted as given, inside parentheses after the server name.
            sentences.Add(
                "Not checked: " +
                string.Join("; ", failures.Select(item => $"{item.DisplayName} ({item.Check.Failure})")) +
                " Peldedex retries within an hour.");
        }

        if (withUpdate.Length != 0)
        {
            sentences.Add("Use Update on each server to back it up and install the new build.");
        }

        return string.Join(" ", sentences);
    }
}
