/*
 * Converts activity rows, paging state, stop state and Remote Portal status into display values
 * for the operations center: time labels, page links, status kinds, Stop button states, toast text
 * and an update notice. OperationsCenterPresentationRules keeps no state; PageLinks builds on
 * PageNumbers, IsActive builds on IsWaiting, and the Stop helpers map values reported by the
 * Service straight to labels and tones. OperationsCenterSummary carries the computed counts and
 * lists and derives one attention total from them.
 */
using System.Globalization;
using System.Windows;
using Peldedex.Core.Activity;
using Peldedex.Core.Packages;
using Peldedex.Core.RemotePortal;

namespace Peldedex.Desktop;

internal sealed record StopButtonPresentation(
    bool Visible,
    bool Enabled,
    string Label,
    string ToolTip);

/// <summary>
/// A null PageIndex marks an ellipsis gap, and the two Visibility properties let one template show
/// either the link or the gap, never both.
/// </summary>
internal sealed record ActivityPageLink(
    string Label,
    int? PageIndex,
    bool IsCurrent,
    string AccessibleName)
{
    public bool IsGap => !PageIndex.HasValue;

    public Visibility LinkVisibility => IsGap ? Visibility.Collapsed : Visibility.Visible;

    public Visibility GapVisibility => IsGap ? Visibility.Visible : Visibility.Collapsed;
}

internal static class OperationsCenterPresentationRules
{
    internal const string StopWaitingForServiceToolTip =
        "Peldedex Desktop is waiting for the Service to list this operation. Stop appears once it does.";

    private static readonly string[] Months =
    [
        "Jan", "Feb", "Mar", "Apr", "May", "Jun",
        "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"
    ];

    /// <summary>
    /// Uses a 12-hour clock where hour 0 shows as 12 and hour 13 as 1. A time such as 13:05 on an
    /// earlier day in March becomes "Mar 4, 1:05 p.m.". On the same calendar date as now, only the
    /// time is shown.
    /// </summary>
    internal static string RowTime(DateTimeOffset local, DateTimeOffset now)
    {
        var hour = local.Hour % 12 == 0 ? 12 : local.Hour % 12;
        var meridiem = local.Hour < 12 ? "a.m." : "p.m.";
        var time = $"{hour}:{local.Minute:00} {meridiem}";
        return local.Date == now.Date
            ? time
            : $"{Months[local.Month - 1]} {local.Day}, {time}";
    }

    /// <summary>
    /// Pages are 1-based. The first page, the last page and the pages next to current are kept, and
    /// each run of skipped pages becomes a single 0. For example, current 5 of 10 gives
    /// 1,0,4,5,6,0,10. Page 1 is always added first, so pages[^1] is never read on an empty list; a
    /// count of 0 returns an empty list.
    /// </summary>
    internal static IReadOnlyList<int> PageNumbers(int current, int count)
    {
        var pages = new List<int>();
        for (var page = 1; page <= count; page++)
        {
            if (page == 1 || page == count || Math.Abs(page - current) <= 1)
            {
                pages.Add(page);
            }
            else if (pages[^1] != 0)
            {
                pages.Add(0);
            }
        }

        return pages;
    }

    /// <summary>
    /// pageIndex is 0-based while PageNumbers is 1-based, so current is shifted by one and each
    /// link maps back with page - 1. A single page or none gives no links at all.
    /// </summary>
    internal static IReadOnlyList<ActivityPageLink> PageLinks(int pageIndex, int pageCount)
    {
        if (pageCount <= 1)
        {
            return Array.Empty<ActivityPageLink>();
        }

        var current = pageIndex + 1;
        var links = new List<ActivityPageLink>();
        if (current > 1)
        {
            links.Add(new("‹ Newer", pageIndex - 1, false, "Newer page"));
        }

        // A 0 from PageNumbers becomes a gap with no target and an empty accessible name; the
        // current page is flagged so it can render as the shown page.
        links.AddRange(PageNumbers(current, pageCount).Select(page => page is 0
            ? new ActivityPageLink("…", null, false, string.Empty)
            : new(
                page.ToString(CultureInfo.InvariantCulture),
                page - 1,
                page == current,
                page == current ? $"Page {page}, shown" : $"Go to page {page}")));

        if (current < pageCount)
        {
            links.Add(new("Older ›", pageIndex + 1, false, "Older page"));
        }

        return links;
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so any unlisted status such as "Unavailable" falls
    /// through to "warn".
    /// </summary>
    internal static string StatusKind(string status) => status switch
    {
        "Completed" => "good",
        "Failed" => "bad",
        "In progress" or "Waiting" or "Stopping" or "Saving" => "running",
        _ => "warn"
    };

    /// <summary>
    /// With zero pages this still reads "Page 1 of 1" instead of "of 0".
    /// </summary>
    internal static string PageStatus(int pageIndex, int pageCount) =>
        $"Page {pageIndex + 1} of {Math.Max(1, pageCount)}";

    /// <summary>
    /// Hidden for any status other than "In progress", compared case-insensitively. The button
    /// stays visible but disabled until both the activity id and the stop state are known.
    /// </summary>
    internal static StopButtonPresentation StopButton(
        string status,
        Guid? activityId,
        PeldedexActivityStop? stop)
    {
        if (!string.Equals(status, "In progress", StringComparison.OrdinalIgnoreCase))
        {
            return new(false, false, "Stop", string.Empty);
        }

        if (activityId is null || stop is null)
        {
            return new(
                true,
                false,
                "Stop",
                StopWaitingForServiceToolTip);
        }

        // Stopping is an API state. Never infer it from phrases in the
        // activity message; the row merely renders the Service's contract.
        return stop.Stopping
            ? new StopButtonPresentation(true, false, "Stopping…", stop.Detail)
            : new StopButtonPresentation(
                true,
                stop.CanStop,
                "Stop",
                stop.Detail);
    }

    /// <summary>
    /// Outcomes the switch does not name fall to the Bad tone and include the result's own message.
    /// </summary>
    internal static (string Message, StopToastTone Tone) StopRequestToast(
        string title,
        StopActivityResult result) => result.Outcome switch
        {
            StopActivityOutcome.StopRequested =>
                ($"Stopping {title}…", StopToastTone.Warning),
            StopActivityOutcome.AlreadyStopping =>
                ($"{title} is already stopping.", StopToastTone.Warning),
            StopActivityOutcome.NotActive =>
                ($"{title} has already finished.", StopToastTone.Warning),
            _ => ($"{title} can't be stopped now: {result.Message}", StopToastTone.Bad)
        };

    /// <summary>
    /// Completed is reported as a warning because the operation ended before the stop took effect;
    /// any status besides Completed and Stopped is treated as a failed stop.
    /// </summary>
    internal static (string Message, StopToastTone Tone) StopFinishedToast(
        string title,
        PeldedexActivityStatus status,
        string message) => status switch
        {
            PeldedexActivityStatus.Completed =>
                (
                    $"{title} finished before it could be stopped. {message}",
                    StopToastTone.Warning),
            PeldedexActivityStatus.Stopped =>
                ($"Stopped {title}. {message}", StopToastTone.Good),
            _ => ($"{title} did not stop cleanly: {message}", StopToastTone.Bad)
        };

    /// <summary>
    /// A row counts as waiting either by its status or, while in progress, by its message
    /// containing one of WaitingTerms, ignoring case.
    /// </summary>
    public static bool IsWaiting(string status, string message) =>
        string.Equals(status, "Waiting", StringComparison.OrdinalIgnoreCase) ||
        (string.Equals(status, "In progress", StringComparison.OrdinalIgnoreCase) &&
         WaitingTerms.Any(term => message.Contains(term, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// So an in-progress row whose message signals waiting counts as waiting, not active.
    /// </summary>
    public static bool IsActive(string status, string message) =>
        string.Equals(status, "In progress", StringComparison.OrdinalIgnoreCase)
        && !IsWaiting(status, message);

    public static bool NeedsAttention(string status) =>
        status is "Failed" or "Unavailable";

    /// <summary>
    /// Matched as case-insensitive substrings of the activity message by IsWaiting.
    /// </summary>
    private static readonly string[] WaitingTerms =
        ["players to leave", "server to empty", "when empty", "pending player", "queued behind", "download has not started yet"];

    internal static PortalOperationsUpdateNotice? PortalUpdateNotice(
        RemotePortalStatusResult? status,
        bool busy)
    {
        // The cached status is intentionally offline-tolerant, so stale
        // update metadata can be viewed but never advertised as runnable.
        if (status?.Configuration.Enabled != true
            || status.ConnectionState != RemotePortalConnectionState.Connected
            || status.PortalUpdate is not { } update
            || update.Phase is RemotePortalUpdatePhase.Installing)
        {
            return null;
        }

        // Shared core exposes a string version. Accept only a real upgrade.
        if (!System.Version.TryParse(update.CurrentVersion, out var installed)
            || !System.Version.TryParse(update.AvailableVersion, out var latest)
            || latest <= installed)
        {
            return null;
        }

        // Busy/in-flight snapshots keep the advisory visible without
        // exposing an action that would be immediately discarded.
        return new(
            OperationsAlertDismissalStore.PortalPackageKey(
                status.Configuration.PortalUrl,
                status.Configuration.SiteId,
                update.CurrentVersion,
                update.AvailableVersion),
            "Remote Portal " + update.CurrentVersion + " → " + update.AvailableVersion,
            !busy
                && !update.OperationInProgress
                && (update.CanUpdate
                    || (update.Phase is RemotePortalUpdatePhase.Installing
                        && update.CanCheck)));
    }
}

/// <summary>
/// SteamUpdates is carried for display but is not added into AttentionTotal.
/// </summary>
internal sealed record OperationsCenterSummary(
    int Running,
    int Waiting,
    int CompletedToday,
    IReadOnlyList<ServerCardViewModel> PackageUpdates,
    bool ShowPackageUpdates,
    IReadOnlyList<ServerCardViewModel> SteamUpdates,
    string UpdateAllText,
    bool ShowUpdateAll,
    bool CanUpdateAll,
    PortalOperationsUpdateNotice? PortalNotice,
    IReadOnlyList<GameLibraryRequirement> LibraryWarnings,
    int AttentionOperations,
    bool CanClearAll,
    IReadOnlyList<ServerCardViewModel> ServerErrors)
{
    /// <summary>
    /// A portal notice counts as a single attention item.
    /// </summary>
    public int PortalCount => PortalNotice is null ? 0 : 1;

    public int AttentionTotal =>
        AttentionOperations +
        PackageUpdates.Count +
        PortalCount +
        LibraryWarnings.Count +
        ServerErrors.Count;
}
