/*
 * Drives the Discord settings form, in-window navigation, the first-run setup guide, a keyboard
 * shortcut overlay, the performance window, and Peldedex update checks and rollback, all on the
 * main window's UI thread. Discord checkboxes enable or disable dependent inputs, and user edits
 * queue a save, while edits made while saved preferences are being rendered do not. Navigation
 * tags are resolved to sections or server tiles and scrolled into view. Shortcuts follow a small
 * state machine held in _shortcutOverlayOpen and _shortcutPortTestSelection, and reuse the tile
 * click handlers. Update checks go through the pipe client, and rollback hands control to the
 * external updater executable before this process shuts down.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Principal;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Persistence;
using Peldedex.Core.Paths;
using Peldedex.Core.Preferences;
using Peldedex.Core.Runtime;
using Peldedex.Core.Firewall;
using Peldedex.Core.Metrics;
using Peldedex.Core.Updates;
namespace Peldedex.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// A placeholder shows only while its box is both empty and not focused, so the hint disappears
    /// as soon as the user clicks into the field, even before typing.
    /// </summary>
    private void UpdateDiscordInputPlaceholders()
    {
        DiscordWebhookPlaceholder.Visibility = string.IsNullOrEmpty(DiscordWebhookBox.Password) && !DiscordWebhookBox.IsKeyboardFocusWithin ? Visibility.Visible : Visibility.Collapsed;
        DiscordBotTokenPlaceholder.Visibility = string.IsNullOrEmpty(DiscordBotTokenBox.Password) && !DiscordBotTokenBox.IsKeyboardFocusWithin ? Visibility.Visible : Visibility.Collapsed;
        DiscordUsersPlaceholder.Visibility = string.IsNullOrEmpty(DiscordUsersTextBox.Text) && !DiscordUsersTextBox.IsKeyboardFocusWithin ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Splits on commas, dropping blank entries and trimming each one, so " 12, ,34 " yields ["12",
    /// "34"]; input with no real IDs, such as "" or " , ", yields null rather than an empty list.
    /// </summary>
    private static IReadOnlyList<string>? ParseDiscordIds(string text) =>
        text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) is { Length: > 0 } ids
            ? ids
            : null;

    /// <summary>
    /// When no IDs are entered, this falls back to a single-entry list containing "everyone", so
    /// the result is never null.
    /// </summary>
    private static IReadOnlyList<string>? ParseDiscordUsers(string text) =>
        ParseDiscordIds(text) ?? ["everyone"];

    private void DiscordModeChanged(object sender, RoutedEventArgs e)
    {
        // Checkbox events can fire while XAML is still loading, before the dependent controls
        // exist, so nothing is touched until initialization finishes.
        if (!IsInitialized)
        {
            return;
        }

        UpdateDiscordModeControls();
        // Programmatic rendering of saved preferences raises these same events; only genuine user
        // edits mark the form as a draft and queue a save.
        if (!_renderingDiscordPreferences)
        {
            _discordFormDraft = true;
            QueueDiscordFormSave();
        }
    }

    /// <summary>
    /// The webhook is needed for either outbound posting or control mode, but the bot token,
    /// clear-token option and user list apply only to control mode.
    /// </summary>
    private void UpdateDiscordModeControls()
    {
        var outboundEnabled = DiscordOutboundCheckBox.IsChecked == true;
        var controlEnabled = DiscordControlCheckBox.IsChecked == true;
        DiscordWebhookBox.IsEnabled = outboundEnabled || controlEnabled;
        DiscordBotTokenBox.IsEnabled = controlEnabled;
        DiscordClearTokenCheckBox.IsEnabled = controlEnabled;
        DiscordUsersTextBox.IsEnabled = controlEnabled;
        UpdateDiscordHeartbeatControls();
        UpdateDiscordInputPlaceholders();
    }

    private void DiscordHeartbeatChanged(object sender, RoutedEventArgs e)
    {
        // Unlike the mode handler, the save is queued even before initialization; only the control
        // refresh waits for initialization.
        if (IsInitialized) UpdateDiscordHeartbeatControls();
        QueueDiscordHeartbeatSave();
    }

    private void UpdateDiscordHeartbeatControls()
    {
        if (!IsInitialized)
        {
            return;
        }

        var outboundEnabled = DiscordOutboundCheckBox.IsChecked == true;
        // The toggle's editability depends on outbound posting being on and a webhook already
        // being saved; the interval additionally requires the toggle itself to be checked.
        DiscordRunningHeartbeatToggle.IsEnabled = DiscordHeartbeatPresentation.CanEdit(outboundEnabled, _discordHasSavedWebhook);
        DiscordRunningHeartbeatIntervalComboBox.IsEnabled = DiscordHeartbeatPresentation.CanEditInterval(
            outboundEnabled,
            _discordHasSavedWebhook,
            DiscordRunningHeartbeatToggle.IsChecked == true);
    }

    private void NavigationButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string target })
        {
            return;
        }

        // Tags of the form "Server:" followed by a parseable GUID target a single server tile. Any
        // other tag, including "Server:" with an unparseable suffix, is passed whole to
        // NavigateToSection.
        if (target.StartsWith("Server:", StringComparison.Ordinal) &&
            Guid.TryParse(target.AsSpan("Server:".Length), out var profileId))
        {
            NavigateToServerTile(profileId);
            return;
        }

        NavigateToSection(target);
    }

    private void NavigateToServerTile(Guid profileId)
    {
        // The tile search is queued at Loaded priority so it runs after the GameServers section
        // has been laid out and its cards exist in the visual tree.
        NavigateToSection("GameServers");
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            StackPanel? panel = null;
            var pending = new Stack<DependencyObject>();
            pending.Push(ServerCards);
            // This is a depth-first walk below ServerCards that does not stop at a match. If
            // several StackPanels carry the same GUID tag, the last one visited is used.
            while (pending.Count > 0)
            {
                var current = pending.Pop();
                if (current is StackPanel { Tag: Guid id } candidate && id == profileId)
                {
                    panel = candidate;
                }

                for (var index = 0; index < VisualTreeHelper.GetChildrenCount(current); index++)
                {
                    pending.Push(VisualTreeHelper.GetChild(current, index));
                }
            }

            if (panel is null)
            {
                return;
            }

            panel.BringIntoView();
            // Moves back up 8 pixels, clamped at zero, so the tile is not flush against the top
            // edge of the viewport.
            MainDashboardScrollViewer.ScrollToVerticalOffset(Math.Max(0, MainDashboardScrollViewer.VerticalOffset - 8));
        }));
    }

    private void NavigateToSection(string target)
    {
        // "Home" needs no section lookup; it activates this window and scrolls to the top.
        if (target == "Home")
        {
            DesktopWindowFocus.RequestActivation(this);
            MainDashboardScrollViewer.ScrollToTop();
            return;
        }

        var section = FindSectionElement(target);
        if (section is null)
        {
            return;
        }

        var containingWindow = DesktopWindowFocus.GetContainingWindow(section, this);
        DesktopWindowFocus.RequestActivation(containingWindow);
        // A section hosted in another window cannot be scrolled through this window's viewer, so
        // it is only brought into view there.
        if (!ReferenceEquals(containingWindow, this))
        {
            section.BringIntoView();
            return;
        }

        // TranslatePoint gives the section's top relative to the visible viewport, so adding the
        // current offset gives its absolute content position. For example, at offset 300 with the
        // section at Y=450, the viewer scrolls to 742, which is 8 pixels of margin above it.
        var point = section.TranslatePoint(new Point(0, 0), MainDashboardScrollViewer);
        var current = MainDashboardScrollViewer.VerticalOffset;
        MainDashboardScrollViewer.ScrollToVerticalOffset(Math.Max(0, current + point.Y - 8));
    }

    private async void SetupGuideButton_Click(object sender, RoutedEventArgs e)
    {
        await ShowFirstRunSetupIfNeededAsync(force: true);
    }

    private async Task ShowFirstRunSetupIfNeededAsync(bool force)
    {
        // A packaged startup smoke run suppresses only automatic display; an explicit request from
        // the guide button still opens it.
        if (_packagedStartupSmoke && !force)
        {
            return;
        }

        // A forced open is refused while another UI operation is running, whereas an automatic
        // check proceeds.
        if (_busy && force)
        {
            return;
        }

        var settings = await _firstRunSetupSettingsStore.GetAsync();
        if (!force && !FirstRunSetupRules.ShouldShowAutomatically(_serverProfiles.Count, settings.Completed, settings.Started))
        {
            return;
        }

        // The first time the guide appears, it is recorded as started, which feeds later
        // ShouldShowAutomatically and returnsToGuide decisions.
        if (!settings.Completed && !settings.Started)
        {
            await _firstRunSetupSettingsStore.BeginAsync();
        }

        // Offers a way back into the guide only when setup was already started earlier and at
        // least one server profile exists.
        var returnsToGuide = settings.Started && _serverProfiles.Count > 0;

        // The dialog is shown again only when the game gallery does not report success; every
        // other outcome returns, and an app shutdown ends the loop.
        while (!_shutdownRequested)
        {
            var backupsDirectory = Path.Combine(_paths.DataDirectory, "Backups");
            var networkHost = _lanIpAddress ?? "127.0.0.1";
            var dashboardUrl = new UriBuilder(Uri.UriSchemeHttp, networkHost, 8080).Uri.AbsoluteUri;
            var dialog = new FirstRunSetupWindow(new FirstRunSetupSnapshot(
                _webReady,
                dashboardUrl,
                GetActiveFirewallProfile().DisplayName,
                backupsDirectory,
                ManagedPortsEnabledCheckBox.IsChecked == true,
                DiscordOutboundCheckBox.IsChecked == true,
                returnsToGuide && _serverProfiles.Count > 0))
            {
                Owner = this
            };
            dialog.ShowDialog();

            if (dialog.SetupCompleted)
            {
                await _firstRunSetupSettingsStore.CompleteAsync();
                return;
            }

            switch (dialog.RequestedDestination)
            {
                case FirstRunSetupDestination.GameGallery:
                    // A true result from the gallery ends the guide. Otherwise the flag is
                    // recomputed from the destination rules and the loop reopens the guide.
                    if (await OpenAddGameServerGalleryAsync())
                    {
                        return;
                    }
                    returnsToGuide = FirstRunSetupRules.ReturnsToGuide(dialog.RequestedDestination);
                    break;
                case FirstRunSetupDestination.GameServers:
                    NavigateToSection("GameServers");
                    return;
                case FirstRunSetupDestination.ManagedPorts:
                    NavigateToSection("ManagedPorts");
                    return;
                case FirstRunSetupDestination.Discord:
                    NavigateToSection("Discord");
                    return;
                default:
                    return;
            }
        }
    }


    private void MainWindow_PreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Shortcuts are ignored while a text-editing control has focus, so typing digits or
        // letters into a field never starts servers or opens ports.
        if (NativeTextEditing.IsTextEditingTarget(Keyboard.FocusedElement))
        {
            return;
        }

        var modifiers = Keyboard.Modifiers;
        // The OemPipe key with Ctrl, or with Ctrl+Shift, opens the overlay and resets any pending
        // port-test selection. Other modifier combinations are ignored.
        if (e.Key == Key.OemPipe && (modifiers == ModifierKeys.Control || modifiers == (ModifierKeys.Control | ModifierKeys.Shift)))
        {
            _shortcutOverlayOpen = true;
            _shortcutPortTestSelection = false;
            ShowShortcutOverlay("1–9: Start or stop the matching visible server tile.\nF1–F9: Open or close that tile's Windows Firewall access.\nV: View Local Peldedex Web Control.\nT, then 1–9: Test the selected server's external ports.\nEsc: Close this shortcut panel.");
            e.Handled = true;
            return;
        }

        if (_shortcutOverlayOpen && e.Key == Key.Escape)
        {
            _shortcutOverlayOpen = false;
            _shortcutPortTestSelection = false;
            CloseShortcutOverlay();
            e.Handled = true;
            return;
        }

        if (_shortcutOverlayOpen && e.Key == Key.V)
        {
            _shortcutOverlayOpen = false;
            OpenWebPageAsync("/");
            SetFeedback("Opened Local Peldedex Web Control.", FeedbackKind.Success);
            e.Handled = true;
            return;
        }

        // T switches the overlay into port-test mode, so the next digit or F-key runs the
        // external-port test instead of starting, stopping or opening ports.
        if (_shortcutOverlayOpen && e.Key == Key.T)
        {
            _shortcutPortTestSelection = true;
            ShowShortcutOverlay("External-port test: press 1–9 for the corresponding visible server tile, or Esc to cancel.");
            e.Handled = true;
            return;
        }

        // Keys beyond the number of visible tiles fall through unhandled. For example, pressing 5
        // with three tiles reaches only the Home/End checks below.
        if (_shortcutOverlayOpen && TryGetShortcutServerIndex(e.Key, out var shortcutIndex) && shortcutIndex < _serverCards.Count)
        {
            var shortcutCard = _serverCards[shortcutIndex];
            _shortcutOverlayOpen = false;
            e.Handled = true;
            // Tile click handlers are reused by passing a throwaway Button whose DataContext is
            // the card, the same shape a tile's own button would supply as sender.
            var buttonSender = new Button { DataContext = shortcutCard };
            if (_shortcutPortTestSelection)
            {
                _shortcutPortTestSelection = false;
                TileExternalPortTestButton_Click(buttonSender, new RoutedEventArgs());
                return;
            }

            // In port-test mode, both digits and F-keys select the test; only outside that mode do
            // F1–F9 open firewall access.
            if (e.Key is >= Key.F1 and <= Key.F9)
            {
                TileOpenPortsButton_Click(buttonSender, new RoutedEventArgs());
                return;
            }


            // Starting, Running and Warning count as active, so the key stops the server; any
            // other state starts it.
            if (shortcutCard.State is ServerState.Starting or ServerState.Running or ServerState.Warning)
            {
                TileStopButton_Click(buttonSender, new RoutedEventArgs());
            }
            else
            {
                TileStartButton_Click(buttonSender, new RoutedEventArgs());
            }

            return;
        }

        // These are reached only when no overlay command matched, and they apply only without
        // modifiers, leaving Ctrl+Home and similar combinations to other handlers.
        if (e.Key == Key.Home && modifiers == ModifierKeys.None)
        {
            MainDashboardScrollViewer.ScrollToTop();
            e.Handled = true;
        }
        else if (e.Key == Key.End && Keyboard.Modifiers == ModifierKeys.None)
        {
            MainDashboardScrollViewer.ScrollToEnd();
            e.Handled = true;
        }
    }

    private static bool TryGetShortcutServerIndex(Key key, out int index)
    {
        // Maps the top-row digits and function keys to zero-based tile indexes; for example, D3
        // gives 2 and F5 gives 4. Numpad keys are not mapped.
        if (key is >= Key.D1 and <= Key.D9)
        {
            index = key - Key.D1;
            return true;
        }

        if (key is >= Key.F1 and <= Key.F9)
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
        // Stopping before starting resets the DispatcherTimer's countdown, so each new overlay
        // text gets a full interval.
        _shortcutOverlayTimer.Stop();
        _shortcutOverlayTimer.Start();
    }

    private void CloseShortcutOverlay()
    {
        // Clearing both flags ensures later key presses are not read as overlay commands after the
        // overlay is hidden.
        _shortcutOverlayOpen = false;
        _shortcutPortTestSelection = false;
        ShortcutOverlay.Visibility = Visibility.Collapsed;
        _shortcutOverlayTimer.Stop();
    }

    private void OpenPerformanceButton_Click(object sender, RoutedEventArgs e)
    {
        // A new window is created on each click; setting Owner ties its minimize and close
        // behavior to the main window.
        var dashboard = new LivePerformanceWindow(_client)
        {
            Owner = this
        };
        dashboard.Show();
        SetFeedback("Opened Peldedex's native five-second Live Performance dashboard.", FeedbackKind.Info);
    }

    private async void CheckForPeldedexUpdateButton_Click(object sender, RoutedEventArgs e)
    {
        await RunUiOperationAsync(async () =>
        {
            // Steam-distributed installs refuse in-app updates; the exception is surfaced through
            // RunUiOperationAsync.
            if (_steamManagedDistribution)
            {
                throw new InvalidOperationException("Steam manages updates for this Peldedex installation.");
            }

            // Captured before _pendingPeldedexUpdate is cleared below. A click made while an
            // applicable update is already pending re-checks the feed and then installs, so the
            // second click on "Update to …" is what applies the update.
            var confirmingAvailableUpdate = _pendingPeldedexUpdate is { Availability: PeldedexUpdateAvailability.Available, CanApply: true, ApplyToken.Length: > 0 } pendingUpdate &&
                !string.IsNullOrEmpty(pendingUpdate.AvailableVersion);
            _pendingPeldedexUpdate = null;
            PeldedexUpdateStatusText.Foreground = (Brush)FindResource("WarningBrush");
            PeldedexUpdateStatusText.Text = "Checking Peldedex's signed HTTPS update feed…";
            CheckForPeldedexUpdateButton.Content = "Checking for Updates…";
            PeldedexUpdateCheckResult? result;
            try
            {
                result = await _client.SendAsync<PeldedexUpdateCheckResult>(PipeOperation.CheckPeldedexUpdate);
            }
            catch
            {
                // Restores the button caption before rethrowing, so a failed pipe call does not
                // leave it reading "Checking for Updates…".
                CheckForPeldedexUpdateButton.Content = "Check for Updates";
                throw;
            }
            // Only an available, applicable result with a non-empty apply token is kept as
            // pending; anything else leaves the button offering a fresh check.
            _pendingPeldedexUpdate = result is { Availability: PeldedexUpdateAvailability.Available, CanApply: true, ApplyToken.Length: > 0 }
                ? result
                : null;
            CheckForPeldedexUpdateButton.Content = _pendingPeldedexUpdate is null
                ? "Check for Updates"
                : $"Update to {result.AvailableVersion}";
            // UpToDate is shown green, Available amber, and every other availability value red.
            PeldedexUpdateStatusText.Foreground = (Brush)FindResource(result.Availability switch
            {
                PeldedexUpdateAvailability.UpToDate => "GoodBrush",
                PeldedexUpdateAvailability.Available => "WarningBrush",
                _ => "BadBrush"
            });
            // The check time is shown in local time, and a missing available version is displayed
            // as "not reported".
            PeldedexUpdateStatusText.Text = $"{result.Summary} Checked {result.CheckedAtUtc.ToLocalTime():yyyy-MM-dd h:mm:ss tt}. " +
                $"Current {result.CurrentVersion}; available {result.AvailableVersion ?? "not reported"}. " +
                (result.CanApply
                    ? "Choose Update to download, verify, and install the signed release."
                    : "The release cannot be applied because its signed publisher identity or package contract was not verified.");
            SetFeedback(result.Availability == PeldedexUpdateAvailability.Available && result.CanApply
                    ? $"Peldedex {result.AvailableVersion} is ready to download and install."
                    : result.Summary,
                result.Availability == PeldedexUpdateAvailability.UpToDate ? FeedbackKind.Success : FeedbackKind.Warning);
            RefreshRollbackPeldedexUpdateAvailability();

            // Installs only if the fresh check still reports an applicable update. If the feed no
            // longer offers one, the second click just refreshes the status.
            if (confirmingAvailableUpdate && _pendingPeldedexUpdate is
                { Availability: PeldedexUpdateAvailability.Available, CanApply: true, AvailableVersion.Length: > 0, ApplyToken.Length: > 0 } availableUpdate)
            {
                await ApplyPeldedexUpdateAsync(availableUpdate.AvailableVersion!, availableUpdate.ApplyToken!);
            }
        });
    }


    private async void RollbackPeldedexUpdateButton_Click(object sender, RoutedEventArgs e)
    {
        await RunUiOperationAsync(async () =>
        {
            // Re-scanning before throwing brings the rollback button in line with what is actually
            // on disk.
            if (string.IsNullOrWhiteSpace(_rollbackPeldedexUpdateDirectory) ||
                string.IsNullOrWhiteSpace(_rollbackPeldedexUpdateVersion))
            {
                RefreshRollbackPeldedexUpdateAvailability();
                throw new InvalidOperationException("No retained Peldedex version is available to roll back to.");
            }

            var servers = await _client.SendAsync<IReadOnlyList<ServerListItem>>(PipeOperation.ListServers);
            // Any server that is starting, stopping or in a warning state blocks rollback until
            // its transition completes.
            var occupied = servers.Where(server => server.State is ServerState.Starting or ServerState.Warning or ServerState.Stopping).ToArray();
            if (occupied.Length != 0)
            {
                throw new InvalidOperationException(
                    "Wait for the current server transition to finish before rolling Peldedex back: " +
                    string.Join(", ", occupied.Select(server => server.DisplayName)) + ".");
            }

            // Running servers are kept and passed to the handoff shutdown. Those whose desired
            // state is Stopped are still winding down, so they block rollback as well.
            var transitioning = servers.Where(server => server.State == ServerState.Running).ToArray();
            var transitioningGames = transitioning
                .Where(server => server.DesiredState == DesiredServerState.Stopped)
                .Select(server => server.DisplayName)
                .ToArray();
            if (transitioningGames.Length != 0)
            {
                throw new InvalidOperationException(
                    "Wait for servers that are scheduled to stop to finish before rolling Peldedex back: " +
                    string.Join(", ", transitioningGames) + ".");
            }

            if (!DsmDialogWindow.Confirm(this, "Rollback Peldedex", $"Restore Peldedex {_rollbackPeldedexUpdateVersion}?", "Peldedex will close its Web, Service, and Desktop companions, restore the retained application version, and reopen automatically. Config, Data, Logs, Runtime, and running game servers are preserved.", "Rollback", DsmDialogKind.Warning, "Cancel", false))
            {
                SetFeedback("Peldedex rollback cancelled; no files were changed.", FeedbackKind.Info);
                return;
            }

            var updaterPath = Path.Combine(_paths.RootDirectory, "App", "Updater", "Peldedex.Updater.exe");
            if (!File.Exists(updaterPath))
            {
                throw new FileNotFoundException("The Peldedex updater executable is unavailable.", updaterPath);
            }

            // Shutdown flags are set and the timers stopped before the updater launches, so no
            // refresh or auto-save runs while companions close.
            _shutdownRequested = true;
            _exitInProgress = true;
            _companionStartGate.RequestShutdown();
            _autoSaveTimer.Stop();
            _refreshTimer.Stop();
            _terminalRequestWasSent = false;
            var startInfo = new ProcessStartInfo
            {
                FileName = updaterPath,
                WorkingDirectory = Path.GetDirectoryName(updaterPath) ?? _paths.RootDirectory,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // ArgumentList quotes each argument individually, so a rollback directory path
            // containing spaces reaches the updater intact.
            startInfo.ArgumentList.Add("--rollback");
            startInfo.ArgumentList.Add(_rollbackPeldedexUpdateDirectory);
            if (Process.Start(startInfo) is null)
            {
                // If no process was started, the shutdown state set above is reverted before the
                // error is reported, leaving the window usable.
                ResumeAfterCancelledShutdown();
                throw new InvalidOperationException("Windows did not start the Peldedex rollback updater.");
            }

            PeldedexUpdateStatusText.Foreground = (Brush)FindResource("WarningBrush");
            PeldedexUpdateStatusText.Text = $"Peldedex {_rollbackPeldedexUpdateVersion} is retained. Closing Peldedex companions before rollback…";
            await CompleteUpdateHandoffShutdownAsync(transitioning);
        });
    }

    private void RefreshRollbackPeldedexUpdateAvailability()
    {
        // Cleared first, so a missing folder, no matching backup, or a caught I/O or access error
        // all leave rollback unavailable.
        _rollbackPeldedexUpdateDirectory = null;
        _rollbackPeldedexUpdateVersion = null;
        try
        {
            var backupsDirectory = Path.Combine(_paths.RootDirectory, "Updates", "Rollback");
            if (Directory.Exists(backupsDirectory))
            {
                // Newest last-write time first. The first folder that holds
                // App\Desktop\Peldedex.Desktop.exe wins, and older folders are not examined.
                foreach (var directory in Directory.EnumerateDirectories(backupsDirectory).OrderByDescending(Directory.GetLastWriteTimeUtc))
                {
                    var desktop = Path.Combine(directory, "App", "Desktop", "Peldedex.Desktop.exe");
                    if (!File.Exists(desktop))
                    {
                        continue;
                    }

                    var version = FileVersionInfo.GetVersionInfo(desktop);
                    if (version.FileMajorPart < 0 || version.FileMinorPart < 0 || version.FileBuildPart < 0)
                    {
                        continue;
                    }

                    _rollbackPeldedexUpdateDirectory = directory;
                    _rollbackPeldedexUpdateVersion = new Version(version.FileMajorPart, version.FileMinorPart, version.FileBuildPart).ToString(3);
                    break;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _rollbackPeldedexUpdateDirectory = null;
            _rollbackPeldedexUpdateVersion = null;
        }

        var available = !string.IsNullOrWhiteSpace(_rollbackPeldedexUpdateDirectory) && !string.IsNullOrWhiteSpace(_rollbackPeldedexUpdateVersion);
        RollbackPeldedexUpdateButton.Content = available
            ? $"Rollback to {_rollbackPeldedexUpdateVersion}"
            : "Rollback";
        RollbackPeldedexUpdateButton.ToolTip = available
            ? $"Restores retained Peldedex {_rollbackPeldedexUpdateVersion} while preserving Config, Data, Logs, and Runtime."
            : "No retained Peldedex rollback version is available yet.";
        // While an operation is busy, IsEnabled is left untouched; otherwise the button needs both
        // a retained version and an online service.
        if (!_busy)
        {
            RollbackPeldedexUpdateButton.IsEnabled = available && _serviceOnline;
        }
    }
}
