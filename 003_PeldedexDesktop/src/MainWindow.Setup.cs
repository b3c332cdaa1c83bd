/*
 * Drives four things for the main window: the first-run setup guide, the keyboard shortcut panel,
 * the usage statistics choice and the Local Web Control port text. The setup guide runs as a modal
 * loop. Each pass builds a fresh snapshot, shows the dialog, and then either records completion,
 * reopens the guide, or navigates to a section and stops. The key handler, the panel timer and
 * CloseShortcutOverlay share two flags: whether the panel is open, and whether a port-test choice
 * is pending. Each usage statistics refresh goes through the pipe client and caches the preview
 * JSON that the See button shows.
 */
using System.IO;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Peldedex.Core;
using Peldedex.Core.Activity;
using Peldedex.Core.Ipc;
using Peldedex.Core.Networking;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Runtime;
using Peldedex.Core.Updates;

namespace Peldedex.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Returns false only when a check before the loop skips the guide. Every later path returns
    /// true, including leaving because shutdown was requested.
    /// </summary>
    private async Task<bool> ShowFirstRunSetupIfNeededAsync(bool force)
    {
        // Smoke-test startups never open the guide automatically, but an explicit request still
        // can.
        if (_packagedStartupSmoke && !force)
            return false;
        // _busy blocks only a forced open. Automatic display is not checked against it here.
        if (_busy && force)
            return false;
        var settingsStore = _firstRunSetupSettingsStore;
        var setupSettings = await settingsStore.GetAsync();
        // Automatic display is decided from the profile count and the stored flags; force bypasses
        // that decision.
        if (!force && !FirstRunSetupRules.ShouldShowAutomatically(_servers.Profiles.Count, setupSettings.Completed, setupSettings.Started))
            return false;
        // Marks the guide as started only the first time it appears, so later runs find Started
        // set.
        if (!setupSettings.Completed && !setupSettings.Started)
            await settingsStore.BeginAsync();
        // A guide that was already started, with servers now present, is treated as a return from
        // the gallery.
        var returnedFromGallery = setupSettings.Started && _servers.Profiles.Count > 0;
        while (!_shutdownRequested)
        {
            // These values are rebuilt on every pass, so the dialog reflects changes made at a
            // previous destination, such as an update check.
            var backupsDirectory = Path.Combine(_paths.DataDirectory, "Backups");
            var displayedLanAddress = _lanIpAddress ?? "127.0.0.1";
            var webAddress = new UriBuilder(Uri.UriSchemeHttp, displayedLanAddress, LocalWebPort).Uri.AbsoluteUri;
            // A new dialog is built on every pass because a WPF window cannot be shown again after
            // it closes. The gallery flag is also rechecked against the current profile count.
            var dialog = new FirstRunSetupWindow(new FirstRunSetupSnapshot(
                _webReady,
                webAddress,
                GetActiveFirewallProfile().DisplayName,
                backupsDirectory,
                ManagedPortsSection.ManagementEnabled,
                DiscordSection.OutboundEnabled,
                returnedFromGallery && _servers.Profiles.Count > 0,
                _steamManagedDistribution,
                _edition))
            {
                Owner = this
            };
            // ShowDialog blocks, so the loop continues only after the user closes the guide.
            dialog.ShowDialog();
            if (dialog.SetupCompleted)
            {
                // Only this path writes completion; every other exit leaves the guide started but
                // not completed.
                await settingsStore.CompleteAsync();
                return true;
            }
            switch (dialog.RequestedDestination)
            {
                case FirstRunSetupDestination.GameGallery:
                    // A successful gallery run ends the guide without marking it complete.
                    if (await OpenAddGameServerGalleryAsync())
                        return true;
                    // Closing the gallery leaves the guide unfinished, but returns
                    // to this page so no required step is silently skipped.
                    returnedFromGallery = FirstRunSetupRules.ReturnsToGuide(dialog.RequestedDestination);
                    continue;
                case FirstRunSetupDestination.GameServers:
                    NavigateToSection("RunningNow");
                    break;
                case FirstRunSetupDestination.ManagedPorts:
                    NavigateToSection(ManagedPortsNavigationTag);
                    break;
                case FirstRunSetupDestination.Discord:
                    NavigateToSection("Discord");
                    break;
                case FirstRunSetupDestination.PeldedexUpdate:
                    // The quiet check refreshes update state before CheckOrInstallAsync acts on
                    // it. The continue then reopens the guide.
                    await PeldedexUpdatesCard.ViewModel.CheckQuietlyAsync();
                    await PeldedexUpdatesCard.ViewModel.CheckOrInstallAsync();
                    continue;
            }
            // Navigation destinations, and closing without any destination, end the guide here
            // without completing it.
            return true;
        }
        // Reached only when shutdown is requested, either before the first pass or after a
        // continue.
        return true;
    }

    // Ctrl+K opens Quick Jump. Ctrl+\ (with or without Shift) shows the shortcut panel; while it
    // is open, 1–9 start or stop the matching visible server tile, F1–F9 toggle that tile's
    // Windows Firewall access, V opens Web Control, T then a digit tests external ports and Esc closes it.
    private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+K is checked before the text-editing test, so it works while a text box has focus.
        // It does nothing while Quick Jump is already visible.
        if (e.Key == Key.K && Keyboard.Modifiers == ModifierKeys.Control && QuickJumpOverlay.Visibility != Visibility.Visible)
        {
            OpenQuickJump();
            e.Handled = true;
            return;
        }
        // Every later shortcut, including Home and End, gives way to a focused text editor so
        // typing is not swallowed.
        if (NativeTextEditing.IsTextEditingTarget(Keyboard.FocusedElement))
            return;
        var modifiers = Keyboard.Modifiers;
        // Matches Ctrl alone or Ctrl+Shift exactly; adding Alt, for example, fails the test.
        if (e.Key == Key.Oem5 && modifiers is ModifierKeys.Control or (ModifierKeys.Control | ModifierKeys.Shift))
        {
            // Reopening the panel drops any pending port-test choice, so the next digit starts or
            // stops a tile.
            _shortcutOverlayOpen = true;
            _shortcutPortTestSelection = false;
            ShowShortcutOverlay("1–9: Start or stop the matching visible server tile.\nF1–F9: Open or close that tile's Windows Firewall access.\nV: View Local Peldedex Web Control.\nT, then 1–9: Test the selected server's external ports.\nEsc: Close this shortcut panel.");
            e.Handled = true;
        }
        else if (_shortcutOverlayOpen && e.Key == Key.Escape)
        {
            _shortcutOverlayOpen = false;
            _shortcutPortTestSelection = false;
            CloseShortcutOverlay();
            e.Handled = true;
        }
        else if (_shortcutOverlayOpen && e.Key == Key.V)
        {
            // Only the flag is cleared here; the panel stays visible until its timer calls
            // CloseShortcutOverlay.
            _shortcutOverlayOpen = false;
            OpenWebPageAsync("/");
            SetFeedback("Opened Local Peldedex Web Control.", FeedbackKind.Success);
            e.Handled = true;
        }
        else if (_shortcutOverlayOpen && e.Key == Key.T)
        {
            // The panel stays open and port-test mode is armed, so the next digit or F-key picks
            // the tile.
            _shortcutPortTestSelection = true;
            ShowShortcutOverlay("External-port test: press 1–9 for the corresponding visible server tile, or Esc to cancel.");
            e.Handled = true;
        }
        else if (_shortcutOverlayOpen && TryGetShortcutServerIndex(e.Key, out var shortcutIndex)
            && shortcutIndex < _servers.Cards.Count)
        {
            // Indexes are zero-based, so key 3 picks Cards[2]. A key beyond the card count falls
            // through unhandled.
            var card = _servers.Cards[shortcutIndex];
            _shortcutOverlayOpen = false;
            e.Handled = true;
            // Port-test mode takes priority over the key kind, so T then F3 also tests tile 3's
            // ports.
            if (_shortcutPortTestSelection)
            {
                _shortcutPortTestSelection = false;
                _ = _servers.TestExternalPortsAsync(card);
            }
            else if (e.Key is >= Key.F1 and <= Key.F9)
            {
                _ = _servers.ToggleWindowsAccessAsync(card);
            }
            else
            {
                // Running, starting and degraded servers are stopped and any other state is
                // started. The task is not awaited.
                _ = card.State is ServerState.Running or ServerState.Starting or ServerState.Degraded
                    ? _servers.StopAsync(card)
                    : _servers.StartAsync(card);
            }
        }
        else if (e.Key == Key.Home && modifiers == ModifierKeys.None)
        {
            // Home and End with no modifiers scroll the current page to its top or end.
            CurrentPageScrollViewer.ScrollToTop();
            e.Handled = true;
        }
        else if (e.Key == Key.End && Keyboard.Modifiers == ModifierKeys.None)
        {
            CurrentPageScrollViewer.ScrollToEnd();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Maps D1–D9 and F1–F9 to 0–8 by subtracting enum values; for example D4 minus D1 gives 3. Any
    /// other key, numpad digits included, yields false and -1.
    /// </summary>
    private static bool TryGetShortcutServerIndex(Key key, out int index)
    {
        // Top-row digits and F1–F9 both name visible tile 1–9.
        if (key is (>= Key.D1 and <= Key.D9))
        {
            index = key - Key.D1;
            return true;
        }
        if (key is (>= Key.F1 and <= Key.F9))
        {
            index = key - Key.F1;
            return true;
        }
        index = -1;
        return false;
    }

    private void ShowShortcutOverlay(string text)
    {
        ShortcutOverlayText.Text = text;
        ShortcutOverlay.Visibility = Visibility.Visible;
        // The panel is advisory help: an expiring timer closes it.
        _shortcutOverlayTimer.Stop();
        _shortcutOverlayTimer.Start();
    }

    /// <summary>
    /// Clears both flags as well as hiding the panel, so Esc and timer expiry leave the same state.
    /// </summary>
    private void CloseShortcutOverlay()
    {
        _shortcutOverlayOpen = false;
        _shortcutPortTestSelection = false;
        ShortcutOverlay.Visibility = Visibility.Collapsed;
        _shortcutOverlayTimer.Stop();
    }

    private void OpenPerformanceButton_Click(object sender, RoutedEventArgs e)
    {
        // The window is modeless, and each click opens another dashboard.
        new LivePerformanceWindow(_client) { Owner = this }.Show();
        SetFeedback("Opened Peldedex Desktop's five-second Live Performance dashboard.", FeedbackKind.Info);
    }

    /// <summary>
    /// Returns null and disables both controls when the service request fails; other exceptions
    /// propagate.
    /// </summary>
    private async Task<UsageStatisticsResult?> RefreshUsageStatisticsAsync()
    {
        try
        {
            var result = await _client.SendAsync<UsageStatisticsResult>(PipeOperation.GetUsageStatistics, CancellationToken.None);
            ShowUsageStatistics(result);
            return result;
        }
        catch (Exception exception) when (IsServiceRequestFailure(exception))
        {
            UsageStatisticsToggle.IsEnabled = false;
            UsageStatisticsSeeButton.IsEnabled = false;
            return null;
        }
    }

    private void ShowUsageStatistics(UsageStatisticsResult saved)
    {
        // This cached preview is what the See button displays.
        _usageStatisticsPreview = saved.PreviewJson;
        // Share is nullable: null means the question is unanswered, which shows as unchecked.
        UsageStatisticsToggle.IsChecked = saved.Share == true;
        UsageStatisticsToggle.IsEnabled = true;
        UsageStatisticsSeeButton.IsEnabled = true;
    }

    private async Task AskUsageStatisticsIfUnansweredAsync()
    {
        if (_packagedStartupSmoke || _shutdownRequested)
            return;
        var saved = await RefreshUsageStatisticsAsync();
        // Asks only when the read succeeded and no answer is stored yet.
        if (saved is null || saved.Share is not null)
            return;
        new UsageStatisticsAskWindow(_client, saved) { Owner = this }.ShowDialog();
        // Reads again afterwards so the toggle shows whatever the ask window saved.
        await RefreshUsageStatisticsAsync();
    }

    private async void UsageStatisticsToggle_Click(object sender, RoutedEventArgs e)
    {
        // Ignores a click while a save is in flight; the toggle is disabled during that time too.
        if (_usageStatisticsSaving)
            return;
        // A toggle button's IsChecked has already flipped when Click fires, so share is the newly
        // requested choice.
        var share = UsageStatisticsToggle.IsChecked == true;
        _usageStatisticsSaving = true;
        UsageStatisticsToggle.IsEnabled = false;
        try
        {
            ShowUsageStatistics(await _client.SendAsync<SetUsageStatisticsPayload, UsageStatisticsResult>(
                PipeOperation.SetUsageStatistics, new SetUsageStatisticsPayload(share), CancellationToken.None));
            // A successfully saved answer supersedes an older failure banner.
            UsageStatisticsErrorText.Visibility = Visibility.Collapsed;
        }
        catch (Exception exception) when (IsServiceRequestFailure(exception))
        {
            // Put the toggle back where it was, and say here and in words why the choice
            // was not kept.
            UsageStatisticsToggle.IsChecked = !share;
            var reason = UsageStatisticsPresentation.NotSavedReason(exception);
            UsageStatisticsErrorText.Text = reason;
            UsageStatisticsErrorText.Visibility = Visibility.Visible;
            ShowTileFeedback(reason, false);
        }
        finally
        {
            // Runs on both paths, so the toggle is re-enabled after a failed save as well.
            _usageStatisticsSaving = false;
            UsageStatisticsToggle.IsEnabled = true;
        }
    }

    private async void UsageStatisticsSeeButton_Click(object sender, RoutedEventArgs e)
    {
        // Open the report the engine actually holds rather than the one captured when
        // the panel last refreshed, so the preview can never trail the saved state.
        await RefreshUsageStatisticsAsync();
        if (_usageStatisticsPreview is { } preview)
            UsageStatisticsPresentation.ShowWhatIsSent(this, preview);
    }

    /// <summary>
    /// Evaluated on every access rather than cached. LocalWebReadyText reads it once so its
    /// comparison and its message agree.
    /// </summary>
    private int LocalWebPort =>
        LocalWebPortSelection.ReadOrDefault(_paths);

    private Uri LocalWebLoopbackUri(string relativePath)
    {
        // A relative path starting with "/" replaces any path in the loopback base URL.
        return new Uri(new Uri(LocalWebPortSelection.LoopbackUrl(LocalWebPort)), relativePath);
    }

    private string LocalWebReadyText(bool engineConnecting)
    {
        var port = LocalWebPort;
        // Port 8081 gives "Local Peldedex Web Control Ready on port 8081 (another program uses
        // 8080)".
        var baseText = port == 8080
            ? "Local Peldedex Web Control Ready"
            : $"Local Peldedex Web Control Ready on port {port} (another program uses {8080})";
        // The engine status is appended after a middle dot, so one line covers both states.
        return engineConnecting ? $"{baseText} · Peldedex engine connecting…" : baseText;
    }
}
