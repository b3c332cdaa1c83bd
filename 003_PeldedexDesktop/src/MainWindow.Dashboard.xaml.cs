/*
 * Drives the dashboard side of the main window: it rebuilds the sidebar's server buttons from the
 * server cards, keeps the "running now" summary current, draws per-server player activity into
 * registered panels, fills the top-bar host meters, runs the quick-jump search overlay and handles
 * the periodic refresh tick. The sidebar rebuild runs only when a signature of the cards and
 * filter changes, but it always finishes by syncing the server page and the running-now list.
 * Player-activity panels register on Loaded and drop out on Unloaded, and each render reads the
 * shared _lastPlayerActivityReport. The refresh tick is serialized by _refreshTickInProgress and
 * checks _shutdownRequested after each awaited step.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.Runtime;
using Peldedex.Core;
using SelectionRadioButton = System.Windows.Controls.RadioButton;

namespace Peldedex.Desktop;

public partial class MainWindow : IDesktopShell, IPeldedexUpdateHandoff, IGameServersHost, IServerPageHost, IOperationsCenterHost, IServerTemplateHost
{
    /// <summary>
    /// Rebuilds the sidebar server list, but only when the signature of cards, filter text and
    /// running-only flag differs from the last one built. Both the rebuild path and the skip path
    /// end by syncing the server page and the running-now panel.
    /// </summary>
    private void UpdateNavigationServersMenu()
    {
        // A filter box that is not there yet counts as an empty filter.
        string navigationServerFilter = NavigationServerFilterBox?.Text.Trim() ?? string.Empty;
        bool navigationRunningServersOnly = NavigationRunningOnlyButton?.IsChecked == true;
        // Card state is part of the key only when the running-only filter is on, so a start or
        // stop alone causes no rebuild otherwise. Two cards and no filter give one id|name| line
        // per card plus a final "|False" line.
        string navigationSignature = string.Join('\n', _servers.Cards.Select(card => $"{card.ProfileId:N}|{card.DisplayName}|{(navigationRunningServersOnly ? card.State.ToString() : string.Empty)}"))
            + $"\n{navigationServerFilter}|{navigationRunningServersOnly}";
        // While a sidebar drag is in progress, the existing buttons are kept, because clearing the
        // children would remove the element being dragged. The key is not stored in that case, so
        // the first call after the drag rebuilds if anything changed.
        if (_sidebarDragging || string.Equals(navigationSignature, _navigationServersMenuKey, StringComparison.Ordinal))
        {
            SyncServerPageAfterCardsChanged();
            UpdateRunningNow();
            return;
        }
        _navigationServersMenuKey = navigationSignature;

        NavigationServersList.Children.Clear();
        Style navigationStyle = (Style)FindResource("SidebarNavItemStyle");
        // The filter panel appears only above the threshold, and the filter below is applied under
        // the same test, so hidden leftover filter text never hides servers.
        NavigationServerFilterPanel.Visibility = _servers.Cards.Count > NavigationServerFilterThreshold
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Holds the game whose heading was emitted last; reset by any top-level entry so a later
        // run of the same game gets a new heading.
        string? currentNavigationGame = null;
        foreach ((ServerCardViewModel card, bool isSubServer)
                 in NavigationServerOrder.Arrange(_servers.Cards, card => card.GameName))
        {
            if (_servers.Cards.Count > NavigationServerFilterThreshold &&
                !NavigationServerOrder.Matches(
                    card.DisplayName, card.PackageName, card.State,
                    navigationServerFilter, navigationRunningServersOnly))
                continue;

            // Consecutive sub-servers of one game share one group heading; a run
            // of anything else starts the next group.
            if (!isSubServer)
                currentNavigationGame = null;
            else if (!string.Equals(currentNavigationGame, card.GameName, StringComparison.OrdinalIgnoreCase))
            {
                // The heading is created by the first sub-server of its run, so clicking it opens
                // that server.
                currentNavigationGame = card.GameName;
                TextBlock gameHeadingText = new TextBlock
                {
                    Text = card.GameName,
                    Tag = "peldedex-no-translate",
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(15, 4, 0, 0),
                    DataContext = card,
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                // Bound rather than set once, so accent changes recolor the heading without a
                // rebuild.
                gameHeadingText.SetBinding(TextBlock.ForegroundProperty, new Binding(nameof(ServerCardViewModel.PackageAccentBrush)) { Converter = SidebarReadableBrush.Instance });
                string firstServer = ServerNavigationTag(card.ProfileId);
                gameHeadingText.MouseLeftButtonUp += (_, _) => NavigateTo(firstServer);
                AutomationProperties.SetName(gameHeadingText, card.GameName);
                NavigationServersList.Children.Add(gameHeadingText);
            }

            // A colored dot instead of a def-name letter avatar: the health color
            // is the sidebar's one color signal, and an avatar duplicated it with
            // a glyph the player sees next to the name nowhere else.
            Border healthDot = new Border
            {
                Width = 9,
                Height = 9,
                CornerRadius = new CornerRadius(5),
                Margin = new Thickness(0, 0, 9, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            healthDot.SetBinding(Border.BackgroundProperty, new Binding(nameof(ServerCardViewModel.HealthBrush)));
            // Sub-servers show a label derived from the display name within their game; a
            // top-level entry shows the game name, and the full display name goes to the
            // automation name below.
            TextBlock nameText = new TextBlock
            {
                Text = isSubServer ? ServerLabels.LabelOf(card.DisplayName, card.GameName) : card.GameName,
                Tag = "peldedex-no-translate",
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            nameText.SetBinding(TextBlock.ForegroundProperty, new Binding(nameof(ServerCardViewModel.PackageAccentBrush)) { Converter = SidebarReadableBrush.Instance });

            // The dot is docked left and the name, as the last child, fills the remaining width,
            // so ellipsis trimming applies to the name only.
            DockPanel content = new DockPanel();
            DockPanel.SetDock(healthDot, Dock.Left);
            content.Children.Add(healthDot);
            content.Children.Add(nameText);

            // All entries share one radio group, so checking one unchecks the rest; the Tag is the
            // navigation target that clicks and SelectSidebarItem match against.
            SelectionRadioButton item = new SelectionRadioButton
            {
                Style = navigationStyle,
                GroupName = NavigationGroupName,
                Content = content,
                Tag = ServerNavigationTag(card.ProfileId),
                DataContext = card,
                Margin = isSubServer ? new Thickness(16, 0, 0, 0) : new Thickness(0),
                Padding = new Thickness(11, 3, 11, 3)
            };
            // Bound to the card, so the tooltip follows health changes between rebuilds.
            item.SetBinding(ToolTipProperty, new Binding(nameof(ServerCardViewModel.HealthLabel)));
            AutomationProperties.SetName(item, card.DisplayName);
            item.Click += NavigationButton_Click;

            // Sidebar drag affordance:
            // - Reorder: any server is a drop target; grab, drag over, release.
            // - Rename: grab, drag onto a sub-server (highlights in its own color),
            //   release, type the new name.
            item.AllowDrop = true;
            // Press and move start a drag from this entry; enter, over and drop let every entry
            // act as a target; GiveFeedback controls the cursor during the drag.
            item.PreviewMouseLeftButtonDown += SidebarServer_PreviewMouseLeftButtonDown;
            item.PreviewMouseMove += SidebarServer_PreviewMouseMove;
            item.DragEnter += SidebarServer_DragOver;
            item.DragOver += SidebarServer_DragOver;
            item.Drop += SidebarServer_Drop;
            item.Cursor = SidebarDragVisuals.Grab;
            item.GiveFeedback += SidebarServer_GiveFeedback;
            NavigationServersList.Children.Add(item);
        }
        // Tested against the total card count, so a filter that matches nothing leaves an empty
        // list without this message.
        NavigationNoServersText.Visibility = _servers.Cards.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The rebuilt buttons all start unchecked, so the current page's entry is selected again
        // here.
        SelectSidebarItem(CurrentSidebarTag);
        RenderFocusPlayerActivity();
        SyncServerPageAfterCardsChanged();
        UpdateRunningNow();
    }

    /// <summary>
    /// Clears and refills the same collection instance, so any control bound to it keeps its
    /// binding and receives a reset followed by one add per item.
    /// </summary>
    private static void ReplaceCollection<T>(ObservableCollection<T> destination, IEnumerable<T> source)
    {
        destination.Clear();
        foreach (T item in source)
            destination.Add(item);
    }

    private void UpdateRunningNow()
    {
        // Starting, updating and stopping servers count as running alongside running ones, so a
        // server stays listed through its transitions.
        ServerCardViewModel[] running = _servers.Cards.Where(static card => card.State is ServerState.Running or ServerState.Starting or ServerState.Updating or ServerState.Stopping).ToArray();
        // Refilling only when the sequence differs avoids a clear-and-refill of the bound list on
        // every call.
        if (!running.SequenceEqual(_runningNow))
            ReplaceCollection(_runningNow, running);
        RunningNowSummaryText.Text = running.Length == 0
            ? "No game server is running."
            : string.Empty;
        RunningNowSummaryText.Visibility = running.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        RunningNowItemsControl.Visibility = running.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        NoServerProfilesText.Visibility = _servers.HasNoServers ? Visibility.Visible : Visibility.Collapsed;
        // Active and waiting operations are summed only to decide visibility; the text reports the
        // two counts separately.
        int activeOperations = _operations.Active.Count + _operations.Waiting.Count;
        RunningNowOperationsText.Text = activeOperations == 0
            ? string.Empty
            : $"Peldedex operations: {_operations.Active.Count} running, {_operations.Waiting.Count} waiting.";
        RunningNowOperationsText.Visibility = activeOperations == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Registers a player-activity panel and draws it at once; when no report has arrived yet a
    /// forced fetch is started without awaiting it.
    /// </summary>
    private void FocusPlayerActivityPanel_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Panel panel)
            return;

        // Loaded can fire more than once for one element, so the panel is added only if absent.
        if (!_focusPlayerActivityPanels.Contains(panel))
            _focusPlayerActivityPanels.Add(panel);

        RenderServerPlayerActivity(panel);
        if (_lastPlayerActivityReport is null)
            _ = RefreshEmbeddedPlayerActivityAsync(force: true);
    }

    /// <summary>
    /// Only registered panels are redrawn; a new card context also starts an unforced activity
    /// refresh.
    /// </summary>
    private void FocusPlayerActivityPanel_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is not Panel panel || !_focusPlayerActivityPanels.Contains(panel))
            return;

        RenderServerPlayerActivity(panel);
        _ = RefreshEmbeddedPlayerActivityAsync();
    }

    /// <summary>
    /// Unregistering on Unloaded keeps RenderFocusPlayerActivity from drawing into panels that left
    /// the tree.
    /// </summary>
    private void FocusPlayerActivityPanel_Unloaded(object sender, RoutedEventArgs e)
    {
        if (sender is Panel panel)
            _focusPlayerActivityPanels.Remove(panel);
    }

    private void RenderFocusPlayerActivity()
    {
        // Iterates a copy so the panel list can change while rendering without breaking
        // enumeration.
        foreach (Panel panel in _focusPlayerActivityPanels.ToArray())
            RenderServerPlayerActivity(panel);
    }

    /// <summary>
    /// Replaces the panel's children with either the card's activity panel or a status line; a
    /// panel whose DataContext is not a server card is left empty.
    /// </summary>
    private void RenderServerPlayerActivity(Panel panel)
    {
        panel.Children.Clear();
        if (panel.DataContext is not ServerCardViewModel card)
            return;

        ServerPlayerActivityReport? activity = FocusPlayerActivity.For(
            _lastPlayerActivityReport,
            card.ProfileId,
            card.DisplayName);
        if (activity is null)
        {
            // A known problem message wins and is shown in the bad color; otherwise "loading"
            // means no report has arrived and "no data" means the report lacks this server.
            panel.Children.Add(CreateEmbeddedSelectable(
                _playerActivityProblem ?? (_lastPlayerActivityReport is null
                    ? "Loading player activity…"
                    : "This server has no player-activity data yet."),
                fontSize: 14,
                weight: FontWeights.Normal,
                foreground: (Brush)FindResource(_playerActivityProblem is null ? "MutedBrush" : "BadBrush")));
            return;
        }

        panel.Children.Add(CreateEmbeddedPlayerPanel(activity));
    }

    /// <summary>
    /// When offline the meters are blanked; while a refresh is running, during shutdown or when
    /// minimized the call returns and leaves the meters as they are.
    /// </summary>
    private async Task RefreshHostStatsAsync()
    {
        if (_hostStatsRefreshing || !_serviceOnline || _shutdownRequested || WindowState == WindowState.Minimized)
        {
            if (!_serviceOnline)
                ShowHostStatsUnavailable();
            return;
        }

        _hostStatsRefreshing = true;
        try
        {
            PerformanceDashboardResult dashboard = await _client.SendAsync<PerformanceDashboardResult>(PipeOperation.GetPerformanceDashboard);
            HostPerformanceSample? sample = dashboard.Host.Current;
            // The current sample is appended to the history and duplicates by timestamp are
            // dropped, keeping the first, so a current sample already in the history is not
            // plotted twice.
            List<HostPerformanceSample> history = [.. (sample is null
                ? dashboard.Host.History
                : dashboard.Host.History.Append(sample).DistinctBy(sample => sample.SampledAtUtc))];
            ShowUsageHistory(TopBarCpuText, TopBarCpuHistory, TopBarCpuHistoryBox, TopBarUsageMeter.CpuPercent(sample), history, TopBarUsageMeter.CpuPercent);
            ShowUsageHistory(TopBarMemoryText, TopBarMemoryHistory, TopBarMemoryHistoryBox, TopBarUsageMeter.MemoryPercent(sample), history, TopBarUsageMeter.MemoryPercent);
            TopBarUptimeText.Text = sample is null ? "—" : FormatHostUptime(sample.Uptime);
            TopBarNetworkReceivedText.Text = TopBarNetworkMeter.DownloadValue(sample);
            TopBarNetworkSentText.Text = TopBarNetworkMeter.UploadValue(sample);
            TopBarNetworkStat.ToolTip = TopBarNetworkMeter.ToolTip(sample);
            (IReadOnlyList<Point> Received, IReadOnlyList<Point> Sent) traffic = TopBarNetworkMeter.SparklinePoints(
                history, TopBarNetworkSparkline.Width, TopBarNetworkSparkline.Height);
            TopBarNetworkReceivedLine.Points = new PointCollection(traffic.Received);
            TopBarNetworkSentLine.Points = new PointCollection(traffic.Sent);

            // Finds the volume holding the data root by name, ignoring case and trailing
            // backslashes, so "C:\" matches "C:".
            string root = Path.GetPathRoot(_paths.RootDirectory) ?? string.Empty;
            StorageVolumeSnapshot? drive = dashboard.StorageVolumes.FirstOrDefault(item =>
                item.IsReady && string.Equals(item.Name.TrimEnd('\\'), root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));
            // Requires a positive total, which rules out division by zero, and a known free size.
            // With 500 GB total and 125 GB free, used is 375 GB and the text reads "75%".
            if (drive?.TotalBytes is > 0 and long total && drive.AvailableBytes is long available)
            {
                long used = total - available;
                TopBarDiskText.Text = $"{used * 100d / total:0}%";
                TopBarDiskStat.ToolTip = $"{PerformanceUnitFormatter.FormatDataBytes(available)} free of {PerformanceUnitFormatter.FormatDataBytes(total)} on {drive.Name}, the drive that holds Peldedex.";
            }
            else
            {
                TopBarDiskText.Text = "—";
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            ShowHostStatsUnavailable();
        }
        finally
        {
            // Cleared in finally so a failed refresh does not block every later one.
            _hostStatsRefreshing = false;
        }
    }

    /// <summary>
    /// Blanks every top-bar meter and empties the sparklines, used when the service is offline or a
    /// stats request fails.
    /// </summary>
    private void ShowHostStatsUnavailable()
    {
        ShowUsageHistory(TopBarCpuText, TopBarCpuHistory, TopBarCpuHistoryBox, null, [], TopBarUsageMeter.CpuPercent);
        ShowUsageHistory(TopBarMemoryText, TopBarMemoryHistory, TopBarMemoryHistoryBox, null, [], TopBarUsageMeter.MemoryPercent);
        TopBarDiskText.Text = "—";
        TopBarUptimeText.Text = "—";
        TopBarNetworkReceivedText.Text = "—";
        TopBarNetworkSentText.Text = "—";
        TopBarNetworkStat.ToolTip = "Network traffic on this PC is not available yet.";
        TopBarNetworkReceivedLine.Points = [];
        TopBarNetworkSentLine.Points = [];
    }

    /// <summary>
    /// Sets the meter text and picks one color from the level: warning and bad use their brushes,
    /// anything else clears the local foreground so the style's color applies. The area fill uses
    /// the same color, or the accent brush.
    /// </summary>
    private void ShowUsageHistory(TextBlock value, System.Windows.Shapes.Polygon shading, FrameworkElement box, double? percent, IReadOnlyList<HostPerformanceSample> history, Func<HostPerformanceSample, double?> select)
    {
        value.Text = TopBarUsageMeter.Value(percent);
        string? colorKey = TopBarUsageMeter.LevelOf(percent) switch
        {
            TopBarUsageMeter.Level.Warning => "WarningBrush",
            TopBarUsageMeter.Level.Bad => "BadBrush",
            _ => null
        };
        if (colorKey is null)
            value.ClearValue(TextBlock.ForegroundProperty);
        else
            value.Foreground = (Brush)FindResource(colorKey);
        shading.Fill = (Brush)FindResource(colorKey ?? "AccentBrush");
        shading.Points = new PointCollection(TopBarUsageMeter.AreaPoints(history, select, box.Width, box.Height));
    }

    /// <summary>
    /// 1 day 2 h 30 m gives "1d 2h"; 3 h 5 m gives "3h 5m"; 45 m 59 s gives "45m", seconds being
    /// dropped. Math.Max keeps the minutes from going below zero.
    /// </summary>
    internal static string FormatHostUptime(TimeSpan uptime)
        => uptime.TotalDays >= 1
            ? $"{(int)uptime.TotalDays}d {uptime.Hours}h"
            : uptime.TotalHours >= 1
                ? $"{(int)uptime.TotalHours}h {uptime.Minutes}m"
                : $"{Math.Max(0, uptime.Minutes)}m";

    private void QuickJumpButton_Click(object sender, RoutedEventArgs e)
    {
        OpenQuickJump();
    }

    /// <summary>
    /// Rebuilds the whole entry list on each opening from servers, pages and sections, so new
    /// servers and health labels are current. A section's group is its page's label.
    /// </summary>
    private void OpenQuickJump()
    {
        _quickJumpEntries.Clear();
        foreach (ServerCardViewModel card in _servers.Cards)
            _quickJumpEntries.Add(new QuickJumpEntry(card.DisplayName, "Server", ServerNavigationTag(card.ProfileId), card.HealthLabel));
        foreach (DashboardPageEntry page in DashboardSectionCatalog.Pages)
            _quickJumpEntries.Add(new QuickJumpEntry(page.NavigationLabel, "Page", page.NavigationTag, page.NavigationToolTip));
        foreach (DashboardSection section in DashboardSectionCatalog.Sections)
            _quickJumpEntries.Add(new QuickJumpEntry(section.ViewTitle, DashboardSectionCatalog.GetPage(section.Page).NavigationLabel, section.NavigationTag, section.NavigationToolTip));

        QuickJumpSearchBox.Text = string.Empty;
        FilterQuickJump();
        QuickJumpOverlay.Visibility = Visibility.Visible;
        // A collapsed element cannot take keyboard focus, so focusing is posted to run after the
        // visibility change is processed.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () => Keyboard.Focus(QuickJumpSearchBox));
    }

    private void CloseQuickJump()
    {
        QuickJumpOverlay.Visibility = Visibility.Collapsed;
        // Dropping the results releases the list until the next opening rebuilds it.
        QuickJumpResultsList.ItemsSource = null;
    }

    /// <summary>
    /// An empty query matches everything; otherwise the label, group or detail must contain the
    /// text, ignoring case. The first match is preselected so Enter opens it.
    /// </summary>
    private void FilterQuickJump()
    {
        string query = QuickJumpSearchBox.Text.Trim();
        QuickJumpEntry[] matches = _quickJumpEntries
            .Where(entry => query.Length == 0
                || entry.Label.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                || entry.Group.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                || entry.Detail.Contains(query, StringComparison.CurrentCultureIgnoreCase))
            .ToArray();
        QuickJumpResultsList.ItemsSource = matches;
        QuickJumpResultsList.SelectedIndex = matches.Length == 0 ? -1 : 0;
    }

    private void QuickJumpSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        FilterQuickJump();
    }

    private void QuickJumpSearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        int count = QuickJumpResultsList.Items.Count;
        switch (e.Key)
        {
            case Key.Escape:
                CloseQuickJump();
                e.Handled = true;
                break;
            case Key.Down when count > 0:
                // Selection wraps: with three results, Down from index 2 goes to 0 and Up from 0
                // goes to (0 - 1 + 3) % 3 = 2.
                QuickJumpResultsList.SelectedIndex = (QuickJumpResultsList.SelectedIndex + 1) % count;
                QuickJumpResultsList.ScrollIntoView(QuickJumpResultsList.SelectedItem);
                e.Handled = true;
                break;
            case Key.Up when count > 0:
                QuickJumpResultsList.SelectedIndex = (QuickJumpResultsList.SelectedIndex - 1 + count) % count;
                QuickJumpResultsList.ScrollIntoView(QuickJumpResultsList.SelectedItem);
                e.Handled = true;
                break;
            // Marked handled even when nothing is selected, in which case OpenSelectedQuickJump
            // does nothing.
            case Key.Enter:
                OpenSelectedQuickJump();
                e.Handled = true;
                break;
        }
    }

    private void QuickJumpResultsList_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
            OpenSelectedQuickJump();
    }

    private void OpenSelectedQuickJump()
    {
        if (QuickJumpResultsList.SelectedItem is not QuickJumpEntry entry)
            return;

        // The overlay closes before navigation so the target page is not left covered.
        CloseQuickJump();
        NavigateTo(entry.Target);
    }

    /// <summary>
    /// A press on the backdrop dismisses the overlay.
    /// </summary>
    private void QuickJumpOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        CloseQuickJump();
    }

    /// <summary>
    /// Stops the press from bubbling further, so when the panel sits inside the overlay, a click in
    /// it does not reach the overlay's close handler.
    /// </summary>
    private void QuickJumpPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
    }

    /// <summary>
    /// Accepts only three fixed download addresses compared exactly; any other value, null
    /// included, yields null, so the click handler opens nothing.
    /// </summary>
    internal static Uri? GetOfficialPrerequisiteUri(string? value)
        => value is "https://learn.microsoft.com/en-us/cpp/windows/latest-supported-vc-redist/"
            or "https://www.microsoft.com/en-us/download/details.aspx?id=27598"
            or "https://www.microsoft.com/en-us/download/details.aspx?id=35"
            ? new Uri(value)
            : null;

    /// <summary>
    /// The requirement comes from the clicked element's DataContext and the address must pass the
    /// allow-list; shell execution hands it to the default browser.
    /// </summary>
    private async void PrerequisiteDownload_Click(object sender, RoutedEventArgs e)
        => await RunUiOperationAsync(() =>
        {
            if (sender is FrameworkElement { DataContext: GameLibraryRequirement requirement } &&
                GetOfficialPrerequisiteUri(requirement.OfficialDownloadUrl) is { } uri)
            {
                Process.Start(new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true });
            }
            return Task.CompletedTask;
        });

    /// <summary>
    /// When busy, the tick only refreshes durable activity. Otherwise it refreshes in a fixed order
    /// and rechecks shutdown between steps, so a closing window stops early.
    /// </summary>
    private async void OnRefreshTick(object? sender, EventArgs e)
    {
        if (_shutdownRequested || _refreshTickInProgress)
            return;
        if (_busy)
        {
            _refreshTickInProgress = true;
            try { await RefreshDurablePeldedexActivityBestEffortAsync(); }
            finally { _refreshTickInProgress = false; }
            return;
        }
        _refreshTickInProgress = true;
        try
        {
            await RefreshWebReadinessAsync();
            if (_shutdownRequested) return;
            await HostPowerCard.ViewModel.RefreshBestEffortAsync();
            if (_shutdownRequested) return;

            // With a server page open, the full refresh runs; otherwise only the server cards are
            // reloaded.
            if (_page.ProfileId is not null)
                await RefreshAsync();
            else
                await RefreshServerCardsAsync();

            if (_shutdownRequested) return;
            await RefreshEditionBestEffortAsync();
            // On a Pro install the dashboard refresh is also what polls a running
            // demo for trial-stack backups - the demo server has no page of its
            // own to do it - and what notices a backup the demo just published.
            await RefreshDemoBackupCountIfDueAsync();
            if (_shutdownRequested) return;
            await RefreshEmbeddedPlayerActivityAsync();
            if (_shutdownRequested) return;
            await RemotePortalSection.RefreshStatusBestEffortAsync();
        }
        catch (Exception) when (_shutdownRequested)
        {
        }
        catch (Exception exception) when (IsServiceConnectionFailure(exception))
        {
            await RecoverServiceBestEffortAsync(exception);
        }
        catch (Exception exception)
        {
            // Errors that are neither shutdown noise nor connection failures reach the user as a
            // warning, and the next tick tries again.
            SetFeedback("Peldedex could not refresh the dashboard: " + exception.Message, FeedbackKind.Warning);
        }
        finally
        {
            _refreshTickInProgress = false;
        }
    }

    /// <summary>
    /// These exception types are treated as a lost or unusable service connection, and the refresh
    /// tick answers them with service recovery instead of a warning.
    /// </summary>
    internal static bool IsServiceConnectionFailure(Exception exception)
        => exception is IOException or
           TimeoutException or
           UnauthorizedAccessException or
           InvalidDataException or
           System.Text.Json.JsonException or
           PeldedexServiceCompatibilityException or
           PeldedexServiceTerminalAdmissionClosedException;
}
