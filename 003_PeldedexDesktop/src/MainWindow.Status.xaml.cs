/*
 * Drives the status side of the main window: it keeps read-only text boxes stable when their
 * content is replaced, fetches the player activity report over the service pipe and builds each
 * server's activity panel from it, and runs UI operations one at a time while buttons are
 * disabled. Readiness of the service and the web server is held in `_serviceOnline` and
 * `_webReady`. `SetActionButtonsEnabled` combines those flags with `_busy` to enable controls.
 * Results reach the user through `SetFeedback`, which updates the status line and screen-reader
 * announcement, restarts the clear timer, shows a toast and can record the message in the activity
 * log.
 */
using System;
using System.Windows.Controls.Primitives;
using System.Diagnostics;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using ImageSource = System.Windows.Media.ImageSource;
using CancellationToken = System.Threading.CancellationToken;
using ThreadTask = System.Threading.Tasks.Task;
using ComboBox = System.Windows.Controls.ComboBox;
using Button = System.Windows.Controls.Button;
using WindowsPoint = System.Windows.Point;
using VisualTreeHelper = System.Windows.Media.VisualTreeHelper;
using CheckBox = System.Windows.Controls.CheckBox;
using Thickness = System.Windows.Thickness;
using Visibility = System.Windows.Visibility;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;

namespace Peldedex.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Replaces the text while keeping the user's selection and scroll position, clamped to the new
    /// length. For example, with a selection starting at 50 and 20 long, new text of length 60
    /// gives start 50 and length min(20, 10) = 10; new text of length 30 gives start 30 and length
    /// 0.
    /// </summary>
    internal static void SetReadOnlyTextPreservingView(TextBox textBox, string text)
    {
        // Identical text returns early, because assigning `Text` would reset the selection and
        // scroll even when nothing changed.
        if (string.Equals(textBox.Text, text, StringComparison.Ordinal)) return;
        int selectionStart = textBox.SelectionStart;
        int selectionLength = textBox.SelectionLength;
        double horizontalOffset = textBox.HorizontalOffset;
        double verticalOffset = textBox.VerticalOffset;

        textBox.Text = text;

        int restoredStart = Math.Min(selectionStart, text.Length);
        int restoredLength = Math.Min(selectionLength, text.Length - restoredStart);
        textBox.Select(restoredStart, restoredLength);
        // Scroll offsets are restored after the text and selection are set, so the saved offsets
        // are the final view.
        textBox.ScrollToHorizontalOffset(horizontalOffset);
        textBox.ScrollToVerticalOffset(verticalOffset);
    }

    /// <summary>
    /// Reports the current scroll position and the largest reachable offset to the card's log
    /// viewport. Senders that are not a TextBox bound to a `ServerCardViewModel` are ignored.
    /// </summary>
    private void TileRecentLogTextBox_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (sender is not TextBox textBox || textBox.DataContext is not ServerCardViewModel card) return;

        // The maximum is clamped at 0 when content is shorter than the viewport. For example,
        // extent 400 and viewport 150 give 250, while extent 100 and viewport 150 give 0.
        double maximumOffset = Math.Max(0, textBox.ExtentHeight - textBox.ViewportHeight);
        card.LogViewport.ObserveViewport(textBox.VerticalOffset, maximumOffset);
    }


    /// <summary>
    /// Skips the refresh while another one is in flight. Unless forced, it also skips when no focus
    /// panels are open or when the last successful refresh was under 30 seconds ago. The timestamp
    /// is only updated on success, so after a failure the next call is not held back by the
    /// 30-second wait.
    /// </summary>
    private async ThreadTask RefreshEmbeddedPlayerActivityAsync(bool force = false)
    {
        if (_playerActivityRefreshInProgress || (!force && _focusPlayerActivityPanels.Count == 0)
            || (!force && DateTimeOffset.UtcNow - _lastPlayerActivityRefreshUtc < TimeSpan.FromSeconds(30)))
        {
            return;
        }

        // The flag is set before the await and cleared in `finally`, so an exception still
        // releases it and calls never overlap.
        _playerActivityRefreshInProgress = true;
        try
        {
            PlayerActivityReportResult report = await _client.SendAsync<PlayerActivityReportResult>(PipeOperation.GetPlayerActivityReport);
            _lastPlayerActivityRefreshUtc = DateTimeOffset.UtcNow;
            RenderEmbeddedPlayerActivity(report);
        }
        catch (Exception ex)
        {
            // The previous `_lastPlayerActivityReport` is left in place; only the problem text is
            // set and rendered alongside it.
            _playerActivityProblem = $"""
                Player activity is temporarily unavailable. Peldedex will retry without overlapping requests. {ex.Message}
                """;
            RenderFocusPlayerActivity();
        }
        finally
        {
            _playerActivityRefreshInProgress = false;
        }
    }

    /// <summary>
    /// The report is stored and any earlier problem text is cleared before rendering, so the new
    /// data is not shown with a stale error.
    /// </summary>
    private void RenderEmbeddedPlayerActivity(PlayerActivityReportResult report)
    {
        _lastPlayerActivityReport = report;
        _playerActivityProblem = null;
        RenderFocusPlayerActivity();
    }

    /// <summary>
    /// Builds one server's panel in this order: a header with name, reliability dot and online
    /// count; a detail line; three metric tiles; a comparison chart and a trend chart side by side;
    /// and, when there are any, recent events.
    /// </summary>
    private Border CreateEmbeddedPlayerPanel(ServerPlayerActivityReport server)
    {
        // The brush is frozen before being shared by the panel border and both chart series.
        System.Windows.Media.SolidColorBrush accentBrush = new(ResolvePlayerActivityAccent(server));
        accentBrush.Freeze();
        Border panel = new()
        {
            Style = (Style)FindResource("InnerCardStyle"),
            Margin = new(0, 0, 0, 14),
            BorderBrush = accentBrush,
            BorderThickness = new(2)
        };
        StackPanel stack = new();
        panel.Child = stack;
        Grid header = new() { Margin = new(0, 0, 0, 10) };
        header.ColumnDefinitions.Add(new());
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        header.Children.Add(CreateEmbeddedSelectable(server.DisplayName, 21, FontWeights.Bold));
        StackPanel badge = new()
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        badge.Children.Add(new Border
        {
            Width = 11,
            Height = 11,
            CornerRadius = new(6),
            Background = server.Current.IsReliable ? (System.Windows.Media.Brush)FindResource("GoodBrush") : (System.Windows.Media.Brush)FindResource("WarningBrush"),
            Margin = new(0, 0, 7, 0),
            VerticalAlignment = VerticalAlignment.Center
        });
        badge.Children.Add(CreateEmbeddedSelectable(server.Current.OnlineCount is int onlineCount ? $"{onlineCount} online" : "Player count unavailable", 14, FontWeights.Bold));
        Grid.SetColumn(badge, 1);
        header.Children.Add(badge);
        stack.Children.Add(header);
        stack.Children.Add(CreateEmbeddedSelectable(server.Current.Detail, 12, FontWeights.Normal, (System.Windows.Media.Brush)FindResource("MutedBrush"), new(0, 0, 0, 10)));
        // Counts days whose date is on or after today (UTC) minus 6, which is seven calendar days
        // including today. A missing peak counts as 0, and `DefaultIfEmpty` makes the result 0
        // rather than letting `Max` throw when no day matches.
        int sevenDayPeak = server.Daily
            .Where(day => day.Date >= DateOnly.FromDateTime(DateTime.UtcNow.Date.AddDays(-6)))
            .Select(day => day.PeakOnlinePlayers ?? 0)
            .DefaultIfEmpty(0)
            .Max();
        UniformGrid metrics = new() { Columns = 3, Margin = new(0, 0, 0, 11) };
        metrics.Children.Add(CreateEmbeddedMetric("Online now", server.Current.OnlineCount?.ToString() ?? "—"));
        metrics.Children.Add(CreateEmbeddedMetric("Players today", server.TodayUniquePlayers.ToString()));
        metrics.Children.Add(CreateEmbeddedMetric("Players · last 7 days", server.WeekUniquePlayers.ToString()));
        stack.Children.Add(metrics);
        Grid visuals = new();
        visuals.ColumnDefinitions.Add(new());
        visuals.ColumnDefinitions.Add(new() { Width = new(12) });
        visuals.ColumnDefinitions.Add(new());
        Border comparisonCard = CreateEmbeddedChartCard("Today compared with 7 days");
        DsmBarChart comparison = new() { Height = 235 };
        // Both series share the categories Players and Peak players. The Today peak comes from the
        // last entry in `Daily`, or 0 when `Daily` is empty.
        comparison.SetData([
            new DsmChartSeries("Today", accentBrush, [server.TodayUniquePlayers, server.Daily.LastOrDefault()?.PeakOnlinePlayers ?? 0]),
            new DsmChartSeries("Last 7 days", (System.Windows.Media.Brush)FindResource("GoodBrush"), [server.WeekUniquePlayers, sevenDayPeak])
        ], ["Players", "Peak players"]);
        ((StackPanel)((Decorator)comparisonCard).Child).Children.Add(comparison);
        visuals.Children.Add(comparisonCard);
        Border trendCard = CreateEmbeddedChartCard("Daily activity · last 7 days");
        // Values stay nullable, so a day without data is passed as null rather than 0. There is
        // one point and one "MMM d" label per entry in `Daily`.
        DsmLineChart trend = new() { Height = 235, IntegerScale = true };
        trend.SetData([
            new DsmChartSeries("Players", accentBrush, [.. server.Daily.Select(day => (double?)day.UniquePlayers)]),
            new DsmChartSeries("Peak players", (System.Windows.Media.Brush)FindResource("GoodBrush"), [.. server.Daily.Select(day => (double?)day.PeakOnlinePlayers)])
        ], [.. server.Daily.Select(day => day.Date.ToString("MMM d"))]);
        ((StackPanel)((Decorator)trendCard).Child).Children.Add(trend);
        // Column 2 is used because column 1 is the fixed 12-unit gap between the two charts.
        Grid.SetColumn(trendCard, 2);
        visuals.Children.Add(trendCard);
        stack.Children.Add(visuals);
        if (server.Current.RecentEvents.Count > 0)
        {
            Border eventCard = CreateEmbeddedChartCard("Recent observed activity");
            var events = (StackPanel)((Decorator)eventCard).Child;
            // Takes the last eight events in reverse list order, so the final entry appears first.
            // With 12 events, entries 12 down to 5 are shown.
            foreach (PlayerActivityEvent activity in server.Current.RecentEvents.TakeLast(8).Reverse())
            {
                // A missing timestamp shows as "Time unavailable"; otherwise it is converted to
                // local time.
                string when = activity.OccurredAtUtc?.ToLocalTime().ToString("yyyy-MM-dd h:mm:ss tt") ?? "Time unavailable";
                events.Children.Add(CreateEmbeddedSelectable($"{when} · {activity.Activity} · {NativePresentationRules.FormatPlayerDisplayName(activity.PlayerName)}", 12, FontWeights.Normal, (System.Windows.Media.Brush)FindResource("MutedBrush"), new(0, 3, 0, 0)));
            }
            eventCard.Margin = new(0, 10, 0, 0);
            stack.Children.Add(eventCard);
        }

        return panel;
    }

    /// <summary>
    /// Builds a metric tile with a small muted label over a large bold value. The style is set by
    /// resource reference and so follows resource changes, while the brushes from `FindResource`
    /// are resolved once at creation.
    /// </summary>
    private Border CreateEmbeddedMetric(string label, string value)
    {
        Border card = new()
        {
            Margin = new(0, 0, 8, 0)
        };
        card.SetResourceReference(StyleProperty, "StateDisplayStyle");
        card.Child = new StackPanel
        {
            Children =
            {
                CreateEmbeddedSelectable(label, 12, FontWeights.Normal, (System.Windows.Media.Brush)FindResource("MutedBrush")),
                CreateEmbeddedSelectable(value, 21, FontWeights.Bold, (System.Windows.Media.Brush)FindResource("TextBrush"), new(0, 3, 0, 0))
            }
        };
        return card;
    }

    /// <summary>
    /// Returns a Border whose StackPanel child holds only the title. Callers cast that child to
    /// append their content, so this shape must stay as it is.
    /// </summary>
    private Border CreateEmbeddedChartCard(string title)
    {
        Border card = new();
        card.SetResourceReference(StyleProperty, "StateDisplayStyle");
        card.Child = new StackPanel
        {
            Children =
            {
                CreateEmbeddedSelectable(title, 15, FontWeights.Bold, null, new(0, 0, 0, 7))
            }
        };

        return card;
    }

    /// <summary>
    /// Creates compact selectable text for read-only panel contents.
    /// </summary>
    private TextBox CreateEmbeddedSelectable(string text, double fontSize, FontWeight weight,
        System.Windows.Media.Brush? foreground = null, Thickness? margin = null)
    {
        TextBox textBox = new()
        {
            Text = text,
            FontSize = fontSize,
            FontWeight = weight,
            TextWrapping = TextWrapping.Wrap,
            Margin = margin ?? new Thickness()
        };
        // Foreground is set locally only when one is passed, because a local value would override
        // the foreground from `SelectableTextStyle`.
        textBox.SetResourceReference(StyleProperty, "SelectableTextStyle");
        if (foreground is not null)
        {
            textBox.Foreground = foreground;
        }

        return textBox;
    }

    private static System.Windows.Media.Color ResolvePlayerActivityAccent(ServerPlayerActivityReport server)
    {
        return GameServersViewModel.GetProjectedAccentColor(server.AccentColor);
    }

    private void UpdateRefreshCadenceForPackageInstallation()
    {
        // Refresh runs at the SteamCmd cadence while any installation is installing, and at the
        // normal cadence otherwise.
        _refreshTimer.Interval = _servers.InstallationStatuses.Values
            .Any(status => status.State == GamePackageInstallationState.Installing)
            ? SteamCmdInstallRefreshInterval
            : NormalRefreshInterval;
    }


    /// <summary>
    /// Runs one UI operation at a time. A call made during shutdown or while another operation is
    /// busy is dropped, not queued. Failures appear both in the status feedback and in a warning
    /// dialog, unless shutdown began meanwhile.
    /// </summary>
    private async ThreadTask RunUiOperationAsync(Func<ThreadTask> action)
    {
        if (_shutdownRequested)
        {
            return;
        }

        // `_busy` is checked and set before the first await, so a second call on the UI thread
        // cannot get past this point.
        if (_busy) return;
        _busy = true;
        SetActionButtonsEnabled(false);
        try { await action(); }
        catch (Exception ex)
        {
            if (_shutdownRequested)
            {
                return;
            }

            SetFeedback(ex.Message, FeedbackKind.Error);
            DsmDialogWindow.ShowMessage(this, "Peldedex", "The requested operation could not complete", ex.Message,
                DsmDialogKind.Warning);
        }
        finally
        {
            // During shutdown `_busy` is left true and buttons stay disabled, which keeps further
            // operations blocked.
            if (!_shutdownRequested)
            {
                _busy = false;
                SetActionButtonsEnabled(true);
                if (_page.ShouldResumeAutoSave) _page.ScheduleAutoSave();
            }
        }
    }

    /// <summary>
    /// Re-applies button state from the current busy flag, so changes in service or web readiness
    /// take effect without an operation completing.
    /// </summary>
    internal void RefreshActionButtons()
    {
        SetActionButtonsEnabled(!_busy);
    }

    /// <summary>
    /// There are two levels of enablement: `enabled` means not busy, and `remoteEnabled` also needs
    /// the service online. The web button depends on web readiness instead. The update button is
    /// also off for Steam-managed distribution. For example, when not busy with the service
    /// offline, only the web button (if the web server is ready) and the cards' non-remote actions
    /// stay enabled.
    /// </summary>
    private void SetActionButtonsEnabled(bool enabled)
    {
        bool remoteEnabled = enabled && _serviceOnline;
        OpenWebButton.IsEnabled = enabled && _webReady;
        NavigationPerformanceButton.IsEnabled = remoteEnabled;
        AddGameServerButton.IsEnabled = remoteEnabled;
        ServerPage.IsEnabled = remoteEnabled;
        TopBarPeldedexUpdateButton.IsEnabled = remoteEnabled && !_steamManagedDistribution;
        HostPowerCard.SetActionsEnabled(enabled, remoteEnabled);
        PeldedexUpdatesCard.ViewModel.SetActionsEnabled(remoteEnabled);
        ServerEditor.SetActionsEnabled(enabled, remoteEnabled);
    }

    private void SetServiceState(ReadinessState state, string text)
    {
        _serviceOnline = state == ReadinessState.Ready;
        ServiceStatusText.Text = text;
        // On the first transition to Ready, admin approval and game update switches are loaded
        // once, without awaiting. The `_adminApprovalLoaded` latch is not reset here.
        if (_serviceOnline && !_adminApprovalLoaded)
        {
            _adminApprovalLoaded = true;
            _ = RefreshAdminApprovalAsync();
            _ = _servers.LoadGameUpdateSwitchesAsync();
        }

        SetReadinessBullet(ServiceStatusBullet, state);
        RemotePortalSection.SetServiceAvailable(_serviceOnline);
    }

    private void SetWebState(ReadinessState state, string text)
    {
        _webReady = state == ReadinessState.Ready;
        WebStatusText.Text = text;
        // The web status text is shown only while the web server is not ready.
        WebStatusText.Visibility = _webReady ? Visibility.Collapsed : Visibility.Visible;
        SetReadinessBullet(WebStatusBullet, state);
        OpenWebButton.ClearValue(EffectProperty);
    }

    /// <summary>
    /// Picks the bullet colour for each state; any state other than Starting, Ready or Error gets
    /// no glow. A new brush is created on each call.
    /// </summary>
    private static void SetReadinessBullet(Border bullet, ReadinessState state)
    {
        var color = state switch
        {
            ReadinessState.Ready => System.Windows.Media.Color.FromRgb(93, 224, 146),
            ReadinessState.Starting => System.Windows.Media.Color.FromRgb(240, 200, 108),
            ReadinessState.Error => System.Windows.Media.Color.FromRgb(236, 102, 113),
            _ => System.Windows.Media.Color.FromRgb(170, 183, 201)
        };
        bullet.Background = new System.Windows.Media.SolidColorBrush(color);
        bullet.Effect = state is ReadinessState.Starting or ReadinessState.Ready or ReadinessState.Error
            ? new System.Windows.Media.Effects.DropShadowEffect { Color = color, BlurRadius = 14, ShadowDepth = 0, Opacity = 0.95 }
            : null;
    }

    /// <summary>
    /// A drop shadow with zero depth draws evenly around the element and so acts as a glow.
    /// </summary>
    internal static System.Windows.Media.Effects.DropShadowEffect CreateGlow(System.Windows.Media.Color color, double blurRadius, double opacity = 0.8)
    {
        return new System.Windows.Media.Effects.DropShadowEffect
        {
            Color = color,
            BlurRadius = blurRadius,
            ShadowDepth = 0,
            Opacity = opacity
        };
    }

    /// <summary>
    /// Shows a message on the status line and announces it to assistive technology, assertively or
    /// politely. It also tints the accent by kind, shows a toast unless `showToast` is false, and
    /// with `addToActivity` records the message under the active server name, or "selected server"
    /// when there is none.
    /// </summary>
    private void SetFeedback(string message, FeedbackKind kind, string? activityTitleOverride = null,
        string? terminalActivityStatus = null, bool addToActivity = false, bool showToast = true,
        bool announceAssertive = true)
    {
        FeedbackBorder.SetStatusLine(message);
        AutomationProperties.SetLiveSetting(FeedbackBorder,
            announceAssertive ? AutomationLiveSetting.Assertive : AutomationLiveSetting.Polite);
        UIElementAutomationPeer.FromElement(FeedbackBorder)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        // Stopping before starting restarts the countdown, so the latest message gets the full
        // interval before it is cleared.
        _feedbackClearTimer.Stop();
        _feedbackClearTimer.Start();
        System.Windows.Media.SolidColorBrush brush = new(kind switch
        {
            FeedbackKind.Success => System.Windows.Media.Color.FromRgb(93, 224, 146),
            FeedbackKind.Warning => System.Windows.Media.Color.FromRgb(240, 200, 108),
            FeedbackKind.Error => System.Windows.Media.Color.FromRgb(236, 102, 113),
            _ => System.Windows.Media.Color.FromRgb(101, 168, 255)
        });
        FeedbackBorder.ShowToastAccent(brush);
        if (showToast) ShowTransientFeedback(message, brush, kind == FeedbackKind.Error ? "\uE783" : kind == FeedbackKind.Warning ? "\uE7BA" : kind == FeedbackKind.Success ? "\uE73E" : "\uE946");
        if (addToActivity)
        {
            _operations.Record(message, kind, brush, activityTitleOverride, terminalActivityStatus, _page?.ActiveDisplayName ?? "selected server");
        }
    }

    internal void ReportCardResult(string message, bool succeeded)
    {
        SetFeedback(message, succeeded ? FeedbackKind.Success : FeedbackKind.Error);
    }

    // Small tile operations report their result immediately and can optionally
    // record it in the activity log.
    internal void ShowTileFeedback(string message, bool? succeeded, bool addToActivity = false)
    {
        // A null result is reported as Info, true as Success and false as Error.
        SetFeedback(message,
            succeeded is null ? FeedbackKind.Info : succeeded.Value ? FeedbackKind.Success : FeedbackKind.Error,
            addToActivity: addToActivity);
    }

    /// <summary>
    /// Copy confirmations only show the toast; they leave the status line, announcement and
    /// activity log unchanged.
    /// </summary>
    internal void ShowCopyConfirmation(string message)
    {
        ShowTransientFeedback(message, (System.Windows.Media.Brush)FindResource("GoodBrush"), "\uE73E");
    }

    private void ShowTransientFeedback(string message, System.Windows.Media.Brush brush, string glyph)
    {
        CopyConfirmationToastText.Text = message;
        CopyConfirmationToast.BorderBrush = brush;
        TransientFeedbackIcon.Foreground = brush;
        TransientFeedbackIcon.Text = glyph;
        CopyConfirmationToast.Visibility = Visibility.Visible;
        // The toast timer is restarted so each new toast gets its full display time.
        _copyConfirmationTimer.Stop();
        _copyConfirmationTimer.Start();
    }
    private void RebuildOperationsCenter()
    {
        // The error key is stored before rebuilding, so `ServerCard_ErrorChanged` can tell whether
        // card errors changed since the last render.
        _renderedServerErrorKey = ServerErrorAttention.Key(_servers.Cards);
        OperationsCenterSummary summary = _operations.Rebuild();
        FeedbackBorder.Render(summary);
        UpdateRunningNow();
    }

    private void ServerCard_ErrorChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only changes to the error message or the display name can alter the attention key, so
        // other properties are ignored.
        if (e.PropertyName != nameof(ServerCardViewModel.ServerErrorMessage)
            && e.PropertyName != "DisplayName")
        {
            return;
        }

        // Defer server-card attention reconciliation to the UI dispatcher and
        // rebuild the overview only when the server error attention key changes.
        Dispatcher.BeginInvoke(DispatcherPriority.Background,
            () =>
            {
                // Several queued callbacks may run in a row. After the first one rebuilds, the
                // stored key matches, so the rest do nothing.
                if (!string.Equals(
                        ServerErrorAttention.Key(_servers.Cards),
                        _renderedServerErrorKey,
                        StringComparison.Ordinal))
                {
                    RebuildOperationsCenter();
                }
            });
    }

    private void OnFeedbackClear(object? sender, EventArgs e)
    {
        _feedbackClearTimer.Stop();
        // Only the status line is cleared; the toast is handled by its own timer.
        FeedbackBorder.SetStatusLine(null);
    }

    /// <summary>
    /// Opens the page in the default browser through the shell, on the LAN address when one is
    /// found and on loopback otherwise. The work is synchronous, so a failure from `Process.Start`
    /// is thrown directly instead of through the returned task.
    /// </summary>
    private ThreadTask OpenWebPageAsync(string relativePath)
    {
        string host = GetLanAddress() ?? "127.0.0.1";
        Uri uri = new UriBuilder(Uri.UriSchemeHttp, host, LocalWebPort, relativePath).Uri;
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        SetFeedback($"Opened {uri.AbsoluteUri}", FeedbackKind.Info);
        return ThreadTask.CompletedTask;
    }
}
