/*
 * Sorts activity entries into running, waiting, recent and attention lists, and recomputes the
 * operations-center counters and panels from the activities, server cards, portal status and
 * persisted alert dismissals. Any handler that changes this state (update-all, portal update,
 * dismissing alerts, a new portal status) ends by calling RebuildOperationsCenter so the panels
 * match it. The settings feedback helpers mark invalid inputs, show short-lived "saved" badges
 * through reusable DispatcherTimers, and debounce auto-save by restarting a timer.
 * DescribeActivity maps a feedback message to an area label, a status and a progress percentage.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.WindRose.Configuration;
using Peldedex.Core.Diagnostics;
using Peldedex.Core.ForestScape.Configuration;
using Peldedex.Core.Extensions;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.RemotePortal;
using Peldedex.Core.SteamManifest;
using Peldedex.Core.PeldedexSystem.Operation;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using WpfControls = System.Windows.Controls;

namespace Peldedex.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Tracks which activity detail expanders are open by ExpansionKey in _expandedActivityDetails;
    /// senders that are not an Expander bound to an ActivityEntry are ignored.
    /// </summary>
    private void ActivityDetailsExpander_Toggled(object sender, RoutedEventArgs e)
    {
        if (sender is not WpfControls.Expander { DataContext: ActivityEntry activity } expander)
        {
            return;
        }

        if (expander.IsExpanded)
        {
            _expandedActivityDetails.Add(activity.ExpansionKey);
        }
        else
        {
            _expandedActivityDetails.Remove(activity.ExpansionKey);
        }
    }

    private async void UpdateAllSteamUpdatesButton_Click(object sender, RoutedEventArgs e)
    {
        // Uses the same filter as the Steam attention panel in RebuildOperationsCenter. ToArray
        // snapshots the cards so that refreshes triggered by DismissAlertsAsync during the loop do
        // not change the sequence being iterated.
        var cards = _serverCards
            .Where(card => card.SteamUpdateNotice.Length > 0 && !_alertDismissals.IsDismissed(card.SteamUpdateAlertKey))
            .ToArray();
        if (cards.Length == 0)
        {
            return;
        }

        // While this flag is set, RebuildOperationsCenter keeps the Update all button disabled.
        // The finally block clears it even if an update throws.
        _updateAllRunning = true;
        RebuildOperationsCenter();
        try
        {
            var updated = 0;
            var failed = 0;
            foreach (var card in cards)
            {
                var profile = _serverProfiles.GetValueOrDefault(card.ProfileId);
                if (profile is null)
                {
                    failed++;
                    continue;
                }

                // A null result counts as a failure and the alert stays. A false result still
                // dismisses the alert but does not count as updated, so the summary counts can add
                // up to fewer than the number of cards.
                var installed = await CheckAndUpdateServerPackageAsync(profile);
                if (installed is null)
                {
                    failed++;
                    continue;
                }

                await DismissAlertsAsync([card.SteamUpdateAlertKey]);
                if (installed.Value)
                {
                    updated++;
                }
            }

            // Example: three cards, one with no profile, one installed and one returning false
            // give "1 updated · 1 could not be updated" as a Warning. Success is used only when
            // nothing failed.
            SetFeedback(
                $"Steam update check complete · {updated} updated · {failed} could not be updated",
                failed == 0 ? FeedbackKind.Success : FeedbackKind.Warning);
        }
        finally
        {
            _updateAllRunning = false;
            RebuildOperationsCenter();
        }
    }

    /// <summary>
    /// Stores the status and busy flag that PortalUpdateNotice reads during the rebuild below.
    /// </summary>
    private void UpdatePortalOperationsStatus(RemotePortalStatusResult? status, bool busy)
    {
        _portalOperationsStatus = status;
        _portalOperationsBusy = busy;
        RebuildOperationsCenter();
    }

    private async void OperationsPortalUpdateButton_Click(object sender, RoutedEventArgs e)
    {
        await RemotePortalSection.InstallAvailablePortalUpdateAsync();
    }

    private async void OperationsClearPortalUpdateButton_Click(object sender, RoutedEventArgs e)
    {
        // Acts only when a portal notice is currently shown; RebuildOperationsCenter sets this
        // field to null once the notice is dismissed.
        if (_portalOperationsNotice is not null)
        {
            await DismissAlertsAsync([_portalOperationsNotice.AlertKey]);
        }
    }

    /// <summary>
    /// Persists the keys first, then refreshes server cards only when the service is online. A
    /// refresh failure becomes a warning and the rebuild still runs. If saving fails with an I/O,
    /// access or data error, the rebuild is skipped, so the alert stays on screen. Other exception
    /// types propagate to the caller.
    /// </summary>
    private async Task DismissAlertsAsync(IEnumerable<string> keys)
    {
        try
        {
            await _alertDismissals.DismissAsync(keys);
            if (_serviceOnline)
            {
                try
                {
                    await RefreshServerCardsAsync();
                }
                catch (Exception refreshEx)
                {
                    SetFeedback(
                        "Alert cleared; current server state could not be refreshed: " + refreshEx.Message,
                        FeedbackKind.Warning);
                }
            }

            RebuildOperationsCenter();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            SetFeedback("The alert acknowledgement could not be saved. The alert remains visible.", FeedbackKind.Warning);
        }
    }

    /// <summary>
    /// Rebuilds every operations-center list and counter from scratch on each call, so call order
    /// does not matter. Dismissal checks here decide what is hidden.
    /// </summary>
    private void RebuildOperationsCenter()
    {
        ReplaceCollection(
            _activeOperations,
            _activities.Where(activity =>
                OperationsCenterPresentationRules.IsActive(activity.Status, activity.Message)));

        ReplaceCollection(
            _waitingOperations,
            _activities.Where(activity =>
                OperationsCenterPresentationRules.IsWaiting(activity.Status, activity.Message)));

        // Recent holds up to the first eight entries in _activities order that are neither active
        // nor waiting.
        ReplaceCollection(
            _recentOperations,
            _activities
                .Where(activity =>
                    !OperationsCenterPresentationRules.IsActive(activity.Status, activity.Message) &&
                    !OperationsCenterPresentationRules.IsWaiting(activity.Status, activity.Message))
                .Take(8));

        // Keeps one entry per ProfileId and Title pair, the one with the newest UpdatedAt. A null
        // timestamp sorts as MinValue, so any dated entry wins. Attention therefore reflects only
        // the latest state of each operation, and an older failure followed by a newer entry with
        // the same title is not shown.
        var latestActivities = _activities
            .GroupBy(activity => new { activity.ProfileId, activity.Title })
            .Select(group => group.OrderByDescending(activity => activity.UpdatedAt ?? DateTimeOffset.MinValue).First());
        ReplaceCollection(
            _attentionOperations,
            latestActivities.Where(activity =>
                OperationsCenterPresentationRules.NeedsAttention(activity.Status) &&
                !_alertDismissals.IsDismissed(activity.AlertKey)));

        // Compares the date part of UpdatedAt, in its own offset, with the local current date.
        // Entries with no timestamp never count.
        var completedToday = _activities.Count(activity =>
            string.Equals(activity.Status, "Completed", StringComparison.OrdinalIgnoreCase) &&
            activity.UpdatedAt?.Date == DateTimeOffset.Now.Date);

        OperationsRunningCountText.Text = _activeOperations.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
        OperationsWaitingCountText.Text = _waitingOperations.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);

        // A card counts only if its profile exists, NativePresentationRules reports a newer
        // adapter package version for that package id, and the card's package alert has not been
        // dismissed.
        var packageUpdateCards = _serverCards
            .Where(card =>
                _serverProfiles.TryGetValue(card.ProfileId, out var profile) &&
                NativePresentationRules.AdapterPackageUpdateNotice(
                    profile.DisplayName,
                    profile.Package.PackageVersion,
                    _availableAdapterPackageVersions.GetValueOrDefault(profile.Package.PackageId)) is not null &&
                !_alertDismissals.IsDismissed(PackageAlertKey(card)))
            .ToArray();
        PackageUpdateAttentionItemsControl.ItemsSource = packageUpdateCards;
        PackageUpdateAttentionPanel.Visibility = packageUpdateCards.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

        var steamUpdateCards = _serverCards
            .Where(card =>
                card.SteamUpdateNotice.Length > 0 &&
                !_alertDismissals.IsDismissed(card.SteamUpdateAlertKey))
            .ToArray();
        SteamUpdateAttentionItemsControl.ItemsSource = steamUpdateCards;
        SteamUpdateAttentionPanel.Visibility = steamUpdateCards.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        UpdateAllSteamUpdatesButton.Content = $"Update all ({steamUpdateCards.Length})";
        // The button appears only with two or more pending Steam updates, and it is enabled only
        // when no run is in progress and at least one card can update.
        UpdateAllSteamUpdatesButton.Visibility = steamUpdateCards.Length > 1 ? Visibility.Visible : Visibility.Collapsed;
        UpdateAllSteamUpdatesButton.IsEnabled =
            !_updateAllRunning && steamUpdateCards.Any(card => card.CanUpdate);

        var portalNotice = OperationsCenterPresentationRules.PortalUpdateNotice(_portalOperationsStatus, _portalOperationsBusy);
        // A dismissed notice is treated as absent, which hides the panel, disables the button and
        // removes it from the attention count.
        _portalOperationsNotice = portalNotice is not null && !_alertDismissals.IsDismissed(portalNotice.AlertKey)
            ? portalNotice
            : null;
        PortalUpdateAttentionPanel.Visibility = _portalOperationsNotice is null ? Visibility.Collapsed : Visibility.Visible;
        OperationsPortalUpdateText.Text = _portalOperationsNotice?.Label ?? string.Empty;
        OperationsPortalUpdateButton.IsEnabled = _portalOperationsNotice?.CanUpdate == true;
        // Flattens unavailable prerequisites from every card, prefixing each with the card name.
        // The with expression makes a copy, so the card's own requirement keeps its original name.
        OperationsPrerequisitesItemsControl.ItemsSource = _serverCards
            .SelectMany(card => card.Prerequisites
                .Where(requirement => !requirement.IsAvailable)
                .Select(requirement => requirement with { DisplayName = $"{card.DisplayName}: {requirement.DisplayName}" }))
            .ToArray();
        // This cast depends on ItemsSource having just been set to an array of this type above.
        var prerequisiteIssueCount = ((Peldedex.Core.Packages.GameLibraryRequirement[])OperationsPrerequisitesItemsControl.ItemsSource).Length;
        OperationsPrerequisitesPanel.Visibility = prerequisiteIssueCount == 0 ? Visibility.Collapsed : Visibility.Visible;
        var operationAttentionCount = _portalOperationsNotice is null ? 0 : 1;
        // The attention total includes prerequisite issues but the Clear all button ignores them,
        // since they cannot be dismissed. Example: with no attention entries, package updates or
        // portal notice but two missing prerequisites, the count reads 2 and the button is
        // disabled.
        OperationsAttentionCountText.Text = (_attentionOperations.Count + packageUpdateCards.Length + operationAttentionCount + prerequisiteIssueCount)
            .ToString(System.Globalization.CultureInfo.InvariantCulture);
        ClearAllAlertsButton.IsEnabled =
            _attentionOperations.Count + packageUpdateCards.Length + operationAttentionCount > 0;
        AttentionOperationsPanel.Visibility = _attentionOperations.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        OperationsCompletedCountText.Text = completedToday.ToString(System.Globalization.CultureInfo.InvariantCulture);

        ActiveOperationsEmptyText.Visibility = _activeOperations.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        WaitingOperationsEmptyText.Visibility = _waitingOperations.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Clears and then enumerates a lazily evaluated source. The source must therefore not be
    /// computed from destination, or it would yield nothing after Clear.
    /// </summary>
    private static void ReplaceCollection<T>(ObservableCollection<T> destination, IEnumerable<T> source)
    {
        destination.Clear();
        foreach (var item in source)
        {
            destination.Add(item);
        }
    }

    private void OnFeedbackClear(object? sender, EventArgs e)
    {
        // Stopping the timer makes the status bar clear only once per feedback message.
        _feedbackClearTimer.Stop();
        StatusBarText.Clear();
        StatusBarText.Visibility = Visibility.Collapsed;
    }

    private (string Area, string Status, double Progress) DescribeActivity(
        string message,
        FeedbackKind kind,
        string? terminalActivityStatus)
    {
        var lower = message.ToLowerInvariant();

        // Keyword checks run in order and the first match wins. For example, "Server backup
        // completed" falls under backup and restore, not server, and "server setting" text is
        // labelled settings before the broader "server" check is reached.
        string area =
            lower.Contains("schedule override", StringComparison.Ordinal) ||
            lower.Contains("host sleep", StringComparison.Ordinal) ||
            lower.Contains("power & battery", StringComparison.Ordinal) ? "Host Schedule & Power" :
            lower.Contains("steamcmd", StringComparison.Ordinal) || lower.Contains("installation", StringComparison.Ordinal) ? ActiveDisplayName + " package" :
            lower.Contains("firewall", StringComparison.Ordinal) ? "Windows Firewall" :
            lower.Contains("web control", StringComparison.Ordinal) ? "Local Peldedex Web Control" :
            lower.Contains("backup", StringComparison.Ordinal) || lower.Contains("restore", StringComparison.Ordinal) ? ActiveDisplayName + " backup and restore" :
            lower.Contains("peldedex desktop", StringComparison.Ordinal) || lower.Contains("local engine", StringComparison.Ordinal) ? "Peldedex" :
            lower.Contains("server setting", StringComparison.Ordinal) || lower.Contains("setting", StringComparison.Ordinal) ? ActiveDisplayName + " settings" :
            lower.Contains("core keeper", StringComparison.Ordinal) || lower.Contains("windrose", StringComparison.Ordinal) || lower.Contains("server", StringComparison.Ordinal) ? ActiveDisplayName + " server" :
            "Peldedex";

        // A non-blank terminal status overrides the kind. Otherwise, for example, a Warning
        // "Waiting for players to leave" becomes Waiting, and a Warning with no matching keyword
        // becomes In progress.
        var status = !string.IsNullOrWhiteSpace(terminalActivityStatus)
            ? terminalActivityStatus
            : kind switch
            {
                FeedbackKind.Error => "Failed",
                FeedbackKind.Success => "Completed",
                FeedbackKind.Warning when lower.Contains("waiting", StringComparison.Ordinal) => "Waiting",
                FeedbackKind.Warning when lower.Contains("stopping", StringComparison.Ordinal) => "Stopping",
                FeedbackKind.Warning when lower.Contains("saving", StringComparison.Ordinal) => "Saving",
                FeedbackKind.Warning => "In progress",
                _ => "Information"
            };

        // Terminal and informational statuses report 100; any other status, including unrecognised
        // terminal values, falls through to 25.
        double progress = status switch
        {
            "Completed" or "Failed" or "Unavailable" or "Information" => 100,
            "Stopping" => 75,
            "Saving" => 60,
            "Waiting" => 40,
            _ => 25
        };

        return (area, status, progress);
    }

    private void MarkInvalidInput(string settingName)
    {
        // Unknown setting names map to no control and are ignored. When the active game is not
        // Core Keeper, "Maximum players" is redirected to the WindRose field.
        var toReset = settingName switch
        {
            "World name" => WorldNameTextBox,
            "Maximum players" => MaxPlayersTextBox,
            "Direct-connect port" => PortTextBox,
            "Server name" => WindRoseServerNameTextBox,
            _ => null
        };
        if (!IsActiveCoreKeeper && settingName == "Maximum players")
            toReset = WindRoseMaxPlayersTextBox;

        if (toReset is not null)
        {
            toReset.Background = _invalidInputBrush;
            toReset.BorderBrush = (Brush)FindResource("BadBrush");
        }
    }

    private void ScheduleAutoSave()
    {
        // Stop followed by Start restarts the full interval, so rapid edits delay the save until
        // input pauses.
        _autoSaveTimer.Stop();
        _autoSaveTimer.Start();
    }

    private void ResetInputAppearance()
    {
        // Resets the fields of both games regardless of which one is active, so stale error
        // styling cannot remain on a hidden field.
        foreach (var textBox in new[] { WorldNameTextBox, MaxPlayersTextBox, PortTextBox })
        {
            textBox.Background = _normalInputBrush;
            textBox.BorderBrush = (Brush)FindResource("LineBrush");
        }

        foreach (var textBox in new[] { WindRoseServerNameTextBox, WindRoseMaxPlayersTextBox })
        {
            textBox.Background = _normalInputBrush;
            textBox.BorderBrush = (Brush)FindResource("LineBrush");
        }
    }

    private void ShowSavedIndicator(string settingName)
    {
        // Uses the same name mapping and WindRose redirect as MarkInvalidInput.
        var badge = settingName switch
        {
            "World name" => WorldNameSavedBadge,
            "Maximum players" => MaxPlayersSavedBadge,
            "Direct-connect port" => PortSavedBadge,
            "Server name" => WindRoseServerNameSavedBadge,
            _ => null
        };
        if (!IsActiveCoreKeeper && settingName == "Maximum players")
            badge = WindRoseMaxPlayersSavedBadge;
        if (badge is null)
            return;

        badge.Visibility = Visibility.Visible;
        // Creates one timer per badge and reuses it. The callback constructor starts the timer
        // immediately, hence the Stop right after creation. The tick hides the badge and stops the
        // timer, making it one-shot. A repeat save restarts the 2.5 second window.
        if (!_savedBadgeTimers.TryGetValue(badge, out var timer))
        {
            timer = new DispatcherTimer(TimeSpan.FromSeconds(2.5), DispatcherPriority.Background, (_, _) =>
            {
                badge.Visibility = Visibility.Collapsed;
                if (_savedBadgeTimers.TryGetValue(badge, out var savedBadgeTimer))
                {
                    savedBadgeTimer.Stop();
                }
            }, Dispatcher);
            timer.Stop();
            _savedBadgeTimers.Add(badge, timer);
        }

        timer.Stop();
        timer.Start();
    }

    private void ShowTileSavedIndicator(Guid profileId, string settingName, string settingValue)
    {
        // Does nothing if no card has this profile id.
        var card = _serverCards.FirstOrDefault(c => c.ProfileId == profileId);
        if (card is null) return;
        card.MarkSaved($"Saved · {settingName} = {settingValue}", (Brush)FindResource("GoodBrush"));

        if (!_tileSavedTimers.TryGetValue(profileId, out var timer))
        {
            // The tick looks the card up again by profile id rather than capturing it, so it
            // clears whichever card holds that profile at that moment, or nothing if it is gone.
            timer = new DispatcherTimer(TimeSpan.FromSeconds(2.5), DispatcherPriority.Background, (_, _) =>
            {
                _serverCards.FirstOrDefault(c => c.ProfileId == profileId)?.ClearFeedback();
                if (_tileSavedTimers.TryGetValue(profileId, out var tileSavedTimer))
                {
                    tileSavedTimer.Stop();
                }
            }, Dispatcher);
            timer.Stop();
            _tileSavedTimers[profileId] = timer;
        }

        timer.Stop();
        timer.Start();
    }

    private void ShowCoreKeeperState()
    {
        CoreKeeperTile.Visibility = Visibility.Collapsed;
        EmptyGamesTile.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Hides both tiles, empties the log and re-enables action buttons only when no operation is
    /// busy.
    /// </summary>
    private void ShowEmptyGameState()
    {
        CoreKeeperTile.Visibility = Visibility.Collapsed;
        EmptyGamesTile.Visibility = Visibility.Collapsed;
        SetReadOnlyTextPreservingView(LogTextBox, string.Empty);
        SetActionButtonsEnabled(!_busy);
    }

    private Task OpenWebPageAsync(string relativePath)
    {
        // Opens the web control over HTTP on port 8080, using the LAN address or falling back to
        // loopback. The work is synchronous and a completed task is returned.
        var host = GetLanAddress() ?? "127.0.0.1";
        var uri = new UriBuilder(Uri.UriSchemeHttp, host, 8080, relativePath).Uri;
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        SetFeedback("Opened " + uri.AbsoluteUri, FeedbackKind.Info);
        return Task.CompletedTask;
    }

    private string FindServiceExecutable()
    {
        // Checked in order: the published App\Service location, then the Release build output,
        // then the Debug build output. The first file that exists is used, and an exception is
        // thrown if none does.
        var candidates = new[]
        {
            Path.Combine(_paths.RootDirectory, "App", "Service", "Peldedex.Service.exe"),
            Path.Combine(_paths.RootDirectory, "src", "Peldedex.Service", "bin", "Release", "net10.0-windows", "Peldedex.Service.exe"),
            Path.Combine(_paths.RootDirectory, "src", "Peldedex.Service", "bin", "Debug", "net10.0-windows", "Peldedex.Service.exe")
        };
        return candidates.FirstOrDefault(File.Exists)
               ?? throw new FileNotFoundException("Peldedex.Service.exe was not found. Publish or build the Service project first.");
    }
}
