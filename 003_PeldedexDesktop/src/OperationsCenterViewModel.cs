/*
 * Collects activity entries for an operations view by merging locally recorded feedback messages
 * with durable activity and paged history fetched through the shell's client. Record and Insert
 * keep a newest-first list capped at 15 entries and raise Changed. RefreshDurableAsync and
 * RefreshHistoryAsync pull service data and raise Changed only when a comparison key sequence
 * differs from what is already held. Rebuild then refills the bound Active, Waiting, Recent and
 * Attention collections from that shared state. It returns a summary that also folds in package,
 * Steam, portal and prerequisite notices from the servers view model, filtered through the
 * dismissal store.
 */
using System.Collections.ObjectModel;
using Peldedex.Core.Activity;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.RemotePortal;
using System.IO;
using System.Windows;
using WpfBrush = System.Windows.Media.Brush;
using WpfColor = System.Windows.Media.Color;
using WpfSolidBrush = System.Windows.Media.SolidColorBrush;

namespace Peldedex.Desktop;

internal sealed class OperationsCenterViewModel : ViewModelBase
{
    private readonly IDesktopShell Shell;
    private readonly GameServersViewModel _serversViewModel;
    private readonly OperationsAlertDismissalStore _alertDismissals;
    /// <summary>
    /// Holds the last message passed to Record, so the same message arriving twice in a row is
    /// ignored; any different message in between resets this.
    /// </summary>
    private string? _lastActivityMessage;
    /// <summary>
    /// The portal status and busy flag are stored by SetPortalStatus and read only by Rebuild when
    /// it builds the portal update notice.
    /// </summary>
    private RemotePortalStatusResult? _portalStatus;
    private bool _portalBusy;
    /// <summary>
    /// Stays null until the first successful history fetch; HistoryRows treats null as "no server
    /// history yet" and falls back to local entries.
    /// </summary>
    private IReadOnlyList<ActivityEntry>? _historyEntries;
    /// <summary>
    /// Incremented on each RefreshHistoryAsync call, so a response whose request number no longer
    /// matches is dropped and an older, slower request cannot overwrite a newer page.
    /// </summary>
    private int _historyRequest;

    public OperationsCenterViewModel(
        IDesktopShell shell,
        GameServersViewModel servers,
        OperationsAlertDismissalStore alertDismissals)
    {
        Shell = shell;
        _serversViewModel = servers;
        _alertDismissals = alertDismissals;
        Activities = [];
        Active = [];
        Waiting = [];
        Attention = [];
        Recent = [];
        // Keys are matched ordinally, so expansion keys that differ only in case are kept apart.
        ExpandedDetails = new(StringComparer.Ordinal);
        // Before any history fetch, the page state describes a single page at index 0.
        HistoryPageCount = 1;
        HistoryPageLinks = [];
    }

    public GameServersViewModel Servers => _serversViewModel;
    public ObservableCollection<ActivityEntry> Activities { get; }
    public ObservableCollection<ActivityEntry> Active { get; }
    public ObservableCollection<ActivityEntry> Waiting { get; }
    public ObservableCollection<ActivityEntry> Attention { get; }
    public ObservableCollection<ActivityEntry> Recent { get; }
    /// <summary>
    /// Keeps expansion state by key rather than on entry objects, because Record and ToEntry create
    /// new entries; each new entry looks up its key here to restore its expanded state.
    /// </summary>
    public HashSet<string> ExpandedDetails { get; }

    public void SetExpanded(ActivityEntry entry, bool expanded)
    {
        // A request to expand an entry that cannot expand is ignored, while a collapse is always
        // applied.
        if (expanded && !entry.CanExpand)
        {
            return;
        }

        entry.IsDetailsExpanded = expanded;
        if (expanded)
        {
            ExpandedDetails.Add(entry.ExpansionKey);
        }
        else
        {
            ExpandedDetails.Remove(entry.ExpansionKey);
        }
    }

    public void CollapseAll()
    {
        ExpandedDetails.Clear();
        // Walks all five collections because Recent can hold history entries that are not in
        // Activities; an entry present in several collections is simply set to false more than
        // once.
        foreach (var entry in Activities.Concat(Active).Concat(Waiting).Concat(Attention).Concat(Recent))
        {
            entry.IsDetailsExpanded = false;
        }
    }

    public PortalOperationsUpdateNotice? PortalNotice { get; private set; }
    public bool UpdateAllRunning { get; set; }
    /// <summary>
    /// Only stores the values and raises no Changed event, so the new status shows up at the next
    /// Rebuild.
    /// </summary>
    public void SetPortalStatus(RemotePortalStatusResult? status, bool busy)
    {
        _portalStatus = status;
        _portalBusy = busy;
    }

    public void Record(
        string message,
        FeedbackKind kind,
        WpfBrush brush,
        string? titleOverride,
        string? terminalStatus,
        string? activeDisplayName)
    {
        // Ordinal comparison, so a message differing only in case counts as new.
        if (string.Equals(_lastActivityMessage, message, StringComparison.Ordinal))
        {
            return;
        }

        var (title, status, progress) = Describe(
            message,
            kind,
            terminalStatus,
            activeDisplayName);
        // Stored only after Describe runs, so a message that makes Describe throw is not
        // remembered as the last one.
        _lastActivityMessage = message;
        var presentation = NativePresentationRules.PresentActivityMessage(message);
        // No ActivityId is passed, which marks this as a local entry; RefreshDurableAsync keeps
        // such entries when it merges in service data.
        var entry = new ActivityEntry(
            titleOverride ?? title,
            status,
            message,
            presentation.Summary,
            presentation.HasDetails ? Visibility.Visible : Visibility.Collapsed,
            progress,
            brush,
            DateTimeOffset.Now.ToString("h:mm:ss tt"),
            UpdatedAt: DateTimeOffset.Now);
        entry.IsDetailsExpanded = ExpandedDetails.Contains(entry.ExpansionKey);
        // Passes true so an earlier pending entry that the replacement rule matches gives way to
        // this newer one.
        Insert(entry, true);
    }

    /// <summary>
    /// Removes at most one existing entry, the first that ShouldReplaceActiveActivity accepts for
    /// the old and new title and status, then puts the new entry at the front. For example, with 15
    /// entries and no match the list grows to 16 and the last one is trimmed away.
    /// </summary>
    public void Insert(ActivityEntry entry, bool replacePendingActivity)
    {
        var existing = -1;
        if (replacePendingActivity)
        {
            for (var index = 0; index < Activities.Count; index++)
            {
                if (!NativePresentationRules.ShouldReplaceActiveActivity(
                    Activities[index].Title,
                    Activities[index].Status,
                    entry.Title,
                    entry.Status))
                {
                    continue;
                }

                existing = index;
                break;
            }
        }

        // Only the first matching entry is removed; later matches stay in the list.
        if (existing >= 0)
        {
            Activities.RemoveAt(existing);
        }

        Activities.Insert(0, entry);
        // The cap of 15 matches the limit RefreshDurableAsync applies to its merged list.
        while (Activities.Count > 15)
        {
            Activities.RemoveAt(Activities.Count - 1);
        }

        Changed?.Invoke();
    }

    public event Action? Changed;

    /// <summary>
    /// Picks a title from ordered substring checks in which the first match wins, a status from the
    /// caller's override or the feedback kind, and a progress value from that status. For example,
    /// "Installation of server files" matches "installation" before "server" and gives
    /// "{activeDisplayName} package". A null display name interpolates as empty, giving " package".
    /// </summary>
    internal static (string Title, string Status, double Progress) Describe(
        string message,
        FeedbackKind kind,
        string? terminalActivityStatus,
        string? activeDisplayName)
    {
        // Lower-casing with the invariant culture makes every check below case-insensitive against
        // the lower-case literals.
        var normalized = message.ToLowerInvariant();
        var title = normalized.Contains("schedule override", StringComparison.Ordinal)
            || normalized.Contains("host sleep", StringComparison.Ordinal)
            || normalized.Contains("power & battery", StringComparison.Ordinal)
            ? "Host Schedule & Power"
            : normalized.Contains("steamcmd", StringComparison.Ordinal)
              || normalized.Contains("installation", StringComparison.Ordinal)
                ? $"{activeDisplayName} package"
                : normalized.Contains("firewall", StringComparison.Ordinal)
                    ? "Windows Firewall"
                    : normalized.Contains("web control", StringComparison.Ordinal)
                        ? "Local Peldedex Web Control"
                        : normalized.Contains("backup", StringComparison.Ordinal)
                          || normalized.Contains("restore", StringComparison.Ordinal)
                            ? $"{activeDisplayName} backup and restore"
                            : normalized.Contains("peldedex desktop", StringComparison.Ordinal)
                              || normalized.Contains("local engine", StringComparison.Ordinal)
                                ? "Peldedex"
                                : normalized.Contains("server setting", StringComparison.Ordinal)
                                  || normalized.Contains("setting", StringComparison.Ordinal)
                                    ? $"{activeDisplayName} settings"
                                    : normalized.Contains("core keeper", StringComparison.Ordinal)
                                      || normalized.Contains("windrose", StringComparison.Ordinal)
                                      || normalized.Contains("server", StringComparison.Ordinal)
                                        ? $"{activeDisplayName} server"
                                        : "Peldedex";
        // A non-blank terminal status wins over the kind. For Warning, "waiting", "stopping" and
        // "saving" are tested in that order; a Warning matching none of them becomes "In
        // progress".
        var status = !string.IsNullOrWhiteSpace(terminalActivityStatus)
            ? terminalActivityStatus
            : kind switch
            {
                FeedbackKind.Error => "Failed",
                FeedbackKind.Success => "Completed",
                FeedbackKind.Warning => normalized.Contains("waiting", StringComparison.Ordinal)
                    ? "Waiting"
                    : normalized.Contains("stopping", StringComparison.Ordinal)
                        ? "Stopping"
                        : normalized.Contains("saving", StringComparison.Ordinal)
                            ? "Saving"
                            : "In progress",
                _ => "Information"
            };
        // The 100.0 literal makes the switch produce doubles. Any status not listed, such as "In
        // progress" or a custom terminal status like "Stopped", maps to 25. For example, a Warning
        // message "Saving world" gives "Saving" and 60.
        var progress = status switch
        {
            "Completed" or "Failed" or "Unavailable" or "Information" => 100.0,
            "Stopping" => 75,
            "Saving" => 60,
            "Waiting" => 40,
            _ => 25
        };
        return (title, status, progress);
    }

    /// <summary>
    /// Returns the raw report items on success. Any exception returns null and leaves Activities
    /// untouched.
    /// </summary>
    public async Task<IReadOnlyList<PeldedexActivityItem>?> RefreshDurableAsync()
    {
        try
        {
            var report = await Shell.Client.SendAsync<PeldedexActivityReportResult>(
                PipeOperation.GetPeldedexActivity);
            var durable = new List<ActivityEntry>();
            // Sorting descending before Take keeps the 15 newest items; the later descending merge
            // sort is stable, so items with equal times keep this ascending order.
            foreach (var activity in report.Activities
                .OrderByDescending(activity => activity.UpdatedAtUtc)
                .Take(15)
                .OrderBy(activity => activity.UpdatedAtUtc))
            {
                durable.Add(ToEntry(activity));
            }

            // Durable entries already in Activities (those with an ActivityId) are discarded and
            // replaced by fresh ones from the report, while local entries are kept; the combined
            // list is again cut to the 15 newest.
            var mergedEntries = Activities
                .Where(entry => entry.ActivityId is null)
                .Concat(durable)
                .OrderByDescending(entry => entry.UpdatedAt ?? DateTimeOffset.MinValue)
                .Take(15)
                .ToList();
            // Comparing change keys rather than references matters because ToEntry builds new
            // objects every time; without it each poll would clear the list and raise Changed even
            // when nothing visible changed.
            var materiallyChanged = !mergedEntries.Select(ActivityChangeKey)
                .SequenceEqual(Activities.Select(ActivityChangeKey));
            if (materiallyChanged)
            {
                Activities.Clear();
                foreach (var activity in mergedEntries)
                {
                    Activities.Add(activity);
                }

                Changed?.Invoke();
            }
            return report.Activities;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Maps a service item to an entry. Running items are clamped to 0–99 so they never look
    /// complete, for example 120 becomes 99 and -5 becomes 0, while every other status shows 100.
    /// The entry's brush is the profile's accent colour and its time label pairs the local time
    /// with the origin name.
    /// </summary>
    private ActivityEntry ToEntry(PeldedexActivityItem activity)
    {
        var status = activity.Status switch
        {
            PeldedexActivityStatus.Running => "In progress",
            PeldedexActivityStatus.Succeeded => "Completed",
            PeldedexActivityStatus.Failed => "Failed",
            PeldedexActivityStatus.Stopped => "Stopped",
            _ => "Unavailable"
        };
        var presentation = NativePresentationRules.PresentActivityMessage(activity.Message);
        var details = NativePresentationRules.ComposeActivityDetails(
            activity.Message,
            activity.Details,
            activity.Operation,
            activity.Origin,
            activity.StartedAtUtc,
            activity.UpdatedAtUtc,
            activity.CompletedAtUtc,
            activity.WorldCount,
            activity.FileCount,
            activity.ByteCount,
            activity.SafetyBackupCreated);
        var entry = new ActivityEntry(
            activity.Title,
            status,
            activity.Message,
            presentation.Summary,
            Visibility.Visible,
            activity.Status == PeldedexActivityStatus.Running
                ? Math.Clamp(activity.ProgressPercent, 0, 99)
                : 100,
            new WpfSolidBrush(_serversViewModel.GetProfileAccentColor(activity.ProfileId)),
            $"{activity.UpdatedAtUtc.ToLocalTime():h:mm:ss tt} · {FormatActivityOrigin(activity.Origin)}",
            activity.ActivityId,
            activity.UpdatedAtUtc.ToLocalTime(),
            activity.ProfileId,
            activity.Operation,
            activity.Origin)
        {
            DetailsText = details,
            Stop = activity.Stop,
            HasSteamConsole = activity.HasSteamConsole
        };
        entry.IsDetailsExpanded = ExpandedDetails.Contains(entry.ExpansionKey);
        return entry;
    }

    public int HistoryPageIndex { get; private set; }
    public int HistoryPageCount { get; private set; }
    public ObservableCollection<ActivityPageLink> HistoryPageLinks { get; }

    public string HistoryPageStatus => OperationsCenterPresentationRules.PageStatus(
        HistoryPageIndex,
        HistoryPageCount);

    /// <summary>
    /// A null page index reloads the current page, and negative indexes clamp to 0. Returns true
    /// for both applied and superseded responses, and false on any exception.
    /// </summary>
    public async Task<bool> RefreshHistoryAsync(int? pageIndex = null)
    {
        var request = ++_historyRequest;
        try
        {
            var page = await Shell.Client.SendAsync<
                PeldedexActivityHistoryPagePayload,
                PeldedexActivityHistoryPageResult>(
                PipeOperation.GetPeldedexActivityHistoryPage,
                // A live refresh always identifies the loaded page, so later
                // activity does not silently change current history.
                new PeldedexActivityHistoryPagePayload(
                    Math.Max(0, pageIndex ?? HistoryPageIndex),
                    false));
            // A newer call has started since this request, so this result is dropped without
            // touching state.
            if (request != _historyRequest)
            {
                return true;
            }

            var entries = page.Activities.Select(ToEntry).ToArray();
            // The page counts as changed on the first load, when the index or count moved, or when
            // any row's change key differs.
            var materiallyChanged = _historyEntries is null ||
                page.PageIndex != HistoryPageIndex ||
                page.PageCount != HistoryPageCount ||
                !entries.Select(ActivityChangeKey)
                    .SequenceEqual(_historyEntries.Select(ActivityChangeKey));
            // State is updated even when nothing changed materially, so the stored entries are
            // always the latest objects.
            HistoryPageIndex = page.PageIndex;
            HistoryPageCount = page.PageCount;
            _historyEntries = entries;
            if (materiallyChanged)
            {
                Changed?.Invoke();
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A tuple of the fields that affect what the user sees; tuple equality compares element by
    /// element, so SequenceEqual notices a change in any of them. TimeLabel is included while
    /// UpdatedAt is not, and IsDetailsExpanded counts as a change too.
    /// </summary>
    private static (
        Guid? ActivityId,
        string Title,
        string Status,
        string Message,
        double Progress,
        string TimeLabel,
        bool IsDetailsExpanded,
        (PeldedexActivityStop Stop, bool HasSteamConsole) Stop) ActivityChangeKey(
        ActivityEntry entry) =>
        (
            entry.ActivityId,
            entry.Title,
            entry.Status,
            entry.Message,
            entry.Progress,
            entry.TimeLabel,
            entry.IsDetailsExpanded,
            (entry.Stop, entry.HasSteamConsole));

    /// <summary>
    /// Any origin not listed is labelled "Peldedex Service".
    /// </summary>
    internal static string FormatActivityOrigin(PeldedexActivityOrigin origin)
    {
        return origin switch
        {
            PeldedexActivityOrigin.Desktop => "Desktop",
            PeldedexActivityOrigin.LocalWeb => "Local Web",
            PeldedexActivityOrigin.RemotePortal => "Remote Portal",
            PeldedexActivityOrigin.Discord => "Discord",
            PeldedexActivityOrigin.Scheduler => "Scheduler",
            PeldedexActivityOrigin.Recovery => "Recovery",
            _ => "Peldedex Service"
        };
    }

    /// <summary>
    /// PackageAlertKey indexes Profiles directly, so callers check this first.
    /// </summary>
    public bool CanClearPackageAlert(ServerCardViewModel card)
    {
        return _serversViewModel.Profiles.ContainsKey(card.ProfileId);
    }

    /// <summary>
    /// The key combines the profile, the installed package version and the available version (empty
    /// when none is known), so a dismissal is tied to that version pair.
    /// </summary>
    public string PackageAlertKey(ServerCardViewModel card)
    {
        var profile = _serversViewModel.Profiles[card.ProfileId];
        var current = _serversViewModel.AvailableAdapterPackageVersions
            .GetValueOrDefault(profile.Package.PackageId) ?? string.Empty;
        return OperationsAlertDismissalStore.PackageKey(
            card.ProfileId,
            profile.Package.PackageVersion,
            current);
    }

    /// <summary>
    /// Gathers the keys for attention entries, package cards with a known profile, the current
    /// portal notice and non-empty Steam keys. Duplicates are not removed.
    /// </summary>
    public IReadOnlyList<string> AllAlertKeys(
        IEnumerable<ServerCardViewModel> packageUpdates,
        IEnumerable<ServerCardViewModel> steamUpdates)
    {
        var package = packageUpdates
            .Where(card => _serversViewModel.Profiles.ContainsKey(card.ProfileId))
            .Select(PackageAlertKey);
        var portal = PortalNotice is { } notice ? new[] { notice.AlertKey } : [];
        var steam = steamUpdates
            .Select(card => card.SteamUpdateAlertKey)
            .Where(key => key.Length > 0);

        return Attention.Select(entry => entry.AlertKey)
            .Concat(package)
            .Concat(portal)
            .Concat(steam)
            .ToArray();
    }

    /// <summary>
    /// Returns false only for I/O, access and invalid-data failures; any other exception reaches
    /// the caller.
    /// </summary>
    public async Task<bool> DismissAsync(IEnumerable<string> keys)
    {
        try
        {
            await _alertDismissals.DismissAsync(keys);
            return true;
        }
        catch (Exception exception) when (exception is
            IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>
    /// Active and Waiting are filtered from Activities. Recent comes from HistoryRows, and the page
    /// links and status are refreshed to match the history page state.
    /// </summary>
    public OperationsCenterSummary Rebuild()
    {
        ReplaceCollection(
            Active,
            Activities.Where(activity => OperationsCenterPresentationRules.IsActive(
                activity.Status,
                activity.Message)));

        ReplaceCollection(
            Waiting,
            Activities.Where(activity => OperationsCenterPresentationRules.IsWaiting(
                activity.Status,
                activity.Message)));

        ReplaceCollection(Recent, HistoryRows());
        ReplaceCollection(HistoryPageLinks, OperationsCenterPresentationRules.PageLinks(
            HistoryPageIndex,
            HistoryPageCount));
        // HistoryPageStatus is computed, so its change has to be announced by hand after the page
        // state is read.
        OnPropertyChanged(nameof(HistoryPageStatus));
        // Only the newest entry for each profile and title pair is considered. For example, a
        // failed run followed by a later success for the same server and title shows no alert,
        // because only the success is checked.
        var currentAttention = Activities
            .GroupBy(activity => (activity.ProfileId, activity.Title))
            .Select(group => group.OrderByDescending(activity =>
                activity.UpdatedAt ?? DateTimeOffset.MinValue).First())
            .Where(activity => OperationsCenterPresentationRules.NeedsAttention(activity.Status) &&
                !_alertDismissals.IsDismissed(activity.AlertKey));
        ReplaceCollection(Attention, currentAttention);

        var failedToday = Activities.Count(activity =>
            string.Equals(activity.Status, "Completed", StringComparison.OrdinalIgnoreCase) &&
            (activity.UpdatedAt?.Date) == DateTimeOffset.Now.Date);
        // A card counts when its profile is known, an update notice exists for its installed and
        // available versions, and that version pair's key is not dismissed.
        var packageUpdates = _serversViewModel.Cards.Where(card =>
            _serversViewModel.Profiles.TryGetValue(card.ProfileId, out var profile) &&
            NativePresentationRules.AdapterPackageUpdateNotice(
                profile.DisplayName,
                profile.Package.PackageVersion,
                _serversViewModel.AvailableAdapterPackageVersions.GetValueOrDefault(
                    profile.Package.PackageId)) is not null &&
            !_alertDismissals.IsDismissed(PackageAlertKey(card))).ToArray();

        var steamUpdates = _serversViewModel.Cards.Where(card =>
            card.SteamUpdateNotice.Length > 0 &&
            !_alertDismissals.IsDismissed(card.SteamUpdateAlertKey)).ToArray();
        var portalNotice = OperationsCenterPresentationRules.PortalUpdateNotice(
            _portalStatus, _portalBusy);
        // A dismissed portal notice is hidden until its alert key changes.
        PortalNotice = portalNotice is not null && !_alertDismissals.IsDismissed(portalNotice.AlertKey)
            ? portalNotice
            : null;
        // The with expression copies each missing requirement, prefixing its name with the card's
        // display name so entries from different servers can be told apart.
        var prerequisiteRequirements = _serversViewModel.Cards.SelectMany(card =>
            card.Prerequisites.Where(requirement => !requirement.IsAvailable)
                .Select(requirement => requirement with
                {
                    DisplayName = $"{card.DisplayName}: {requirement.DisplayName}"
                })).ToArray();
        var hasPortalNotice = PortalNotice is not null;
        // The plan sets the button text and visibility. While UpdateAllRunning is set the button
        // stays shown but is disabled.
        var updatePlan = UpdateAllRules.Plan(
            PortalNotice,
            packageUpdates,
            steamUpdates);
        var attentionCount = Attention.Count;
        return new OperationsCenterSummary(
            Active.Count,
            Waiting.Count,
            failedToday,
            packageUpdates,
            packageUpdates.Length > 0 || UpdateAllRunning,
            steamUpdates,
            UpdateAllRules.ButtonText(updatePlan.Count),
            UpdateAllRules.ShowButton(updatePlan.Count) || UpdateAllRunning,
            !UpdateAllRunning && updatePlan.Any(item => item.CanUpdate),
            PortalNotice,
            prerequisiteRequirements,
            AttentionOperations: attentionCount,
            CanClearAll: attentionCount + packageUpdates.Length +
                (hasPortalNotice ? 1 : 0) > 0,
            ServerErrors: ServerErrorAttention.Find(_serversViewModel.Cards));
    }

    /// <summary>
    /// Has three cases: with no server history, up to 25 local finished entries; on a later page,
    /// the server page alone; on the first page, server rows merged with local entries that have no
    /// ActivityId.
    /// </summary>
    private IEnumerable<ActivityEntry> HistoryRows()
    {
        var nonActiveLoaded = Activities.Where(activity =>
            !OperationsCenterPresentationRules.IsActive(activity.Status, activity.Message) &&
            !OperationsCenterPresentationRules.IsWaiting(
                activity.Status, activity.Message));
        if (_historyEntries is null)
        {
            return nonActiveLoaded.Take(25);
        }
        if (HistoryPageIndex != 0)
        {
            return _historyEntries;
        }

        // When the first page is full (25 or more rows), local entries older than its oldest row
        // are left out because that time range belongs to later pages. For example, if the oldest
        // row is 10:00, a local 9:55 entry is dropped and a 10:05 entry is kept.
        var oldest = _historyEntries.Count >= 25
            ? _historyEntries.Min(entry => entry.UpdatedAt ?? DateTimeOffset.MinValue)
            : DateTimeOffset.MinValue;
        return nonActiveLoaded
            .Where(entry => entry.ActivityId is null &&
                (entry.UpdatedAt ?? DateTimeOffset.MinValue) >= oldest)
            .Concat(_historyEntries)
            .OrderByDescending(entry => entry.UpdatedAt ?? DateTimeOffset.MinValue)
            .ToArray();
    }

    /// <summary>
    /// Clears and re-adds each item, so bound views receive a reset notification followed by one
    /// add per item.
    /// </summary>
    private static void ReplaceCollection<T>(
        ObservableCollection<T> destination,
        IEnumerable<T> source)
    {
        destination.Clear();
        foreach (var item in source)
        {
            destination.Add(item);
        }
    }
}
