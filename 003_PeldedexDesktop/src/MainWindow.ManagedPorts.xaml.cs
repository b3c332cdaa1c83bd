/*
 * Shows the Managed Ports area of the main window from ManagedPortsStatus snapshots that the
 * service returns over the pipe client: status text, conflict notices, one card per rule with
 * optional take-over buttons, a strip of router candidates and a read-only grid of the router's
 * forwarding rows. RefreshManagedPortsBestEffortAsync fetches a snapshot. It refuses to overlap
 * itself, records the editor revision before the request and drops any response the editor no
 * longer treats as current. While a request is pending, a detection watch polls the service and
 * repaints the router strip as long as detection reports progress. Starting a new watch cancels
 * the one before it. RenderManagedPorts stores the snapshot in _managedPortsStatus, rebuilds the
 * panels and then hands off to RenderAdditionalManagedPortRules and
 * UpdateManagedPortsEditorControls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Peldedex.Core.Ipc;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Desktop;

public partial class MainWindow
{
    private void RenderManagedPortsRouterTable(ManagedPortsStatus status)
    {
        var grid = ManagedPortsRouterTableGrid;
        // Children, rows and columns are all cleared, so each render rebuilds the grid from
        // nothing and repeated renders never stack.
        grid.Children.Clear();
        grid.RowDefinitions.Clear();
        grid.ColumnDefinitions.Clear();

        var rows = status.RouterRows;
        // A null RouterRows means the table has not been read. Only the meta line is shown, worded
        // by whether the feature is enabled, and the verdict and table are hidden.
        if (rows is null)
        {
            ManagedPortsRouterTableMeta.Text = status.Configuration.Enabled
                ? "Not read yet. Save and inspect, or Refresh rules, to read the router's table."
                : "Managed Ports is off; the router's table is not read.";
            ManagedPortsRouterTableVerdict.Visibility = Visibility.Collapsed;
            ManagedPortsRouterTableBorder.Visibility = Visibility.Collapsed;
            return;
        }

        // CheckedAtUtc is optional; without it the time is left out. The count picks the word
        // form: 1 gives "1 row", while 0 or 2 give "rows".
        var stamp = status.CheckedAtUtc is { } checkedAt ? $" · {checkedAt.ToLocalTime():MMM d, h:mm:ss tt}" : string.Empty;
        // When RouterRowsSource is null, the source falls back to the router's display name.
        ManagedPortsRouterTableMeta.Text = $"Read from {status.RouterIdentity.DisplayName} at {status.Configuration.RouterAddress}{stamp} · {rows.Count} row{(rows.Count == 1 ? "" : "s")}. "
                                          + $"Source: {status.RouterRowsSource ?? status.RouterIdentity.DisplayName}; reading changes nothing on the router.";
        // The verdict appears only when a verification result exists. AllPresent selects the check
        // mark with GoodBrush; otherwise the line shows "!" with WarningBrush.
        if (status.Verification is { } verification)
        {
            ManagedPortsRouterTableVerdict.Text = (verification.AllPresent ? "✓ " : "! ") + verification.Summary;
            ManagedPortsRouterTableVerdict.Foreground = (Brush)FindResource(verification.AllPresent ? "GoodBrush" : "WarningBrush");
            ManagedPortsRouterTableVerdict.Visibility = Visibility.Visible;
        }
        else
        {
            ManagedPortsRouterTableVerdict.Visibility = Visibility.Collapsed;
        }

        ManagedPortsRouterTableBorder.Visibility = Visibility.Visible;
        // There are seven columns. Name and Target get star width and share the leftover space;
        // the rest size to their content. This order must match the per-row values array and the
        // index checks below (1, 3 and 4 are monospaced, and 6 is the Origin colour).
        string[] headers = ["#", "Name", "Proto", "External", "Target", "On", "Origin"];
        foreach (var header in headers)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = header is "Name" or "Target" ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });

        // Row 0 holds the headers, so data rows start at grid row 1.
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var index = 0; index < headers.Length; index++)
        {
            var headerText = new TextBlock
            {
                Text = headers[index],
                Foreground = (Brush)FindResource("MutedBrush"),
                FontSize = 12,
                Margin = new Thickness(8, 4, 8, 6)
            };
            Grid.SetRow(headerText, 0);
            Grid.SetColumn(headerText, index);
            grid.Children.Add(headerText);
        }

        // A table that was read but is empty gets one message row spanning every column, in place
        // of data rows.
        if (rows.Count == 0)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var empty = new TextBlock
            {
                Text = "The router's forwarding table is empty.",
                Foreground = (Brush)FindResource("MutedBrush"),
                Margin = new Thickness(8, 4, 8, 4)
            };
            Grid.SetRow(empty, 1);
            Grid.SetColumnSpan(empty, headers.Length);
            grid.Children.Add(empty);
            return;
        }

        // Every highlighted row shares this one brush.
        var highlight = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#123522"));
        // Each router row advances visibleRow by one, so item n of the list (counting from 0)
        // lands in grid row n+1, just below the headers.
        var visibleRow = 1;
        foreach (var row in rows)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var rule = row.Rule;
            // Equal start and end show one port; for example, 3000 to 3005 shows "3000-3005".
            var portText = rule.StartPort == rule.EndPort ? rule.StartPort.ToString(CultureInfo.InvariantCulture) : $"{rule.StartPort}-{rule.EndPort}";
            var values = new[]
            {
                row.Ordinal.ToString(CultureInfo.InvariantCulture), rule.Application, rule.Protocol.ToString().ToUpperInvariant(),
                portText, rule.TargetIpv4, rule.Enabled ? "yes" : "no", row.IsPeldedexMarked ? "Peldedex" : "not Peldedex's"
            };
            // A rounded Border is added behind a Peldedex-marked row before its cells. It spans
            // all columns in the same grid row, so the cells draw on top of it.
            if (row.IsPeldedexMarked)
            {
                var highlighted = new Border { Background = highlight, CornerRadius = new CornerRadius(5) };
                Grid.SetRow(highlighted, visibleRow);
                Grid.SetColumnSpan(highlighted, headers.Length);
                grid.Children.Add(highlighted);
            }

            for (var index = 0; index < values.Length; index++)
            {
                // Cells are TextBoxes using the SelectableTextStyle resource. A disabled rule's
                // cells are drawn at half opacity. Column 6 (Origin) uses GoodBrush for Peldedex
                // rows and MutedBrush otherwise; every other column uses TextBrush.
                var cell = new TextBox
                {
                    Text = values[index],
                    Style = (Style)FindResource("SelectableTextStyle"),
                    FontSize = 13,
                    Margin = new Thickness(8, 3, 8, 3),
                    Opacity = rule.Enabled ? 1 : .5,
                    Foreground = (Brush)FindResource(index == 6 ? row.IsPeldedexMarked ? "GoodBrush" : "MutedBrush" : "TextBrush")
                };
                // The Name, External and Target columns use Consolas.
                if (index is 1 or 3 or 4)
                    cell.FontFamily = new FontFamily("Consolas");
                Grid.SetRow(cell, visibleRow);
                Grid.SetColumn(cell, index);
                grid.Children.Add(cell);
            }

            visibleRow += 1;
        }
    }

    /// <summary>
    /// NativePresentationRules.RouterStrip supplies the label and chips. Each chip's Look is then
    /// mapped to a RouterChipEntry with brushes, an opacity and a visibility. Only AlsoAnswered
    /// passes Visibility.Visible, only Dimmed uses 0.4 opacity, and any look not listed takes the
    /// default arm. ToArray builds the entries once, so enumerating ItemsSource does not run the
    /// selector again and create new brushes.
    /// </summary>
    private void RenderManagedPortsRouterStrip(ManagedPortsRouterDetectionProgress progress)
    {
        var presentation = NativePresentationRules.RouterStrip(progress);
        ManagedPortsRouterStripLabel.Text = presentation.Label;
        var muted = (Brush)FindResource("MutedBrush");
        var warning = (Brush)FindResource("WarningBrush");
        var good = (Brush)FindResource("GoodBrush");
        ManagedPortsRouterStrip.ItemsSource = presentation.Chips.Select(chip => chip.Look switch
        {
            RouterChipLook.Testing => new RouterChipEntry(chip, warning, (Brush)new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2A2410")), warning, 1, Visibility.Collapsed),
            RouterChipLook.Matched => new RouterChipEntry(chip, good, (Brush)new SolidColorBrush((Color)ColorConverter.ConvertFromString("#153D2C")), good, 1, Visibility.Collapsed),
            RouterChipLook.AlsoAnswered => new RouterChipEntry(chip, good, (Brush)new SolidColorBrush((Color)ColorConverter.ConvertFromString("#172842")), good, 1, Visibility.Visible),
            RouterChipLook.Dimmed => new RouterChipEntry(chip, muted, (Brush)new SolidColorBrush((Color)ColorConverter.ConvertFromString("#172842")), (Brush)new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4A6085")), 0.4, Visibility.Collapsed),
            _ => new RouterChipEntry(chip, muted, (Brush)new SolidColorBrush((Color)ColorConverter.ConvertFromString("#172842")), (Brush)new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4A6085")), 1, Visibility.Collapsed)
        }).ToArray();
    }

    /// <summary>
    /// Any earlier watch is cancelled first, so later progress comes only from the newest poll. The
    /// scope's callback cancels this watch, but it clears the field only if the field still holds
    /// this watch. That way, ending an older scope after a newer watch has started does not erase
    /// the newer one. The poll task is discarded because it handles its own exceptions.
    /// </summary>
    private IDisposable WatchManagedPortsDetection()
    {
        _managedPortsDetectionWatch?.Cancel();
        var watch = new CancellationTokenSource();
        _managedPortsDetectionWatch = watch;
        _ = PollManagedPortsDetectionAsync(watch.Token);
        return new WatchScope(() =>
        {
            watch.Cancel();
            if (ReferenceEquals(_managedPortsDetectionWatch, watch))
                _managedPortsDetectionWatch = null;
        });
    }

    /// <summary>
    /// The poll waits 200 ms before its first read, then asks for progress every 300 ms. It
    /// repaints the strip only while InProgress is true, so an idle report leaves the strip as
    /// RenderManagedPorts last drew it. Cancellation during a delay or a request surfaces as
    /// OperationCanceledException, which the outer catch swallows.
    /// </summary>
    private async Task PollManagedPortsDetectionAsync(CancellationToken token)
    {
        try
        {
            await Task.Delay(200, token);
            while (!token.IsCancellationRequested)
            {
                ManagedPortsRouterDetectionProgress progress;
                try
                {
                    progress = await _client.SendAsync<ManagedPortsRouterDetectionProgress>(PipeOperation.GetManagedPortsDetectionProgress, token);
                }
                catch (Exception) when (!token.IsCancellationRequested)
                {
                    // The service may be between requests; the next read (or the loaded strip) recovers.
                    return;
                }

                // This second check is needed because the scope may be disposed while the request
                // is in flight. Without it, a late response would repaint the strip after the
                // refresh that owned the watch has ended.
                if (token.IsCancellationRequested)
                    return;
                if (progress.InProgress)
                    RenderManagedPortsRouterStrip(progress);
                await Task.Delay(300, token);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// The editor decides from the checkbox state whether saved rules are usable. When they are
    /// not, an info message explains what is needed and false tells the caller to stop.
    /// </summary>
    private bool CanUseSavedManagedPortsRules()
    {
        if (_managedPortsEditor.CanUseSavedRules(ManagedPortsEnabledCheckBox.IsChecked == true))
            return true;

        SetFeedback("Enable Managed Ports and save its settings before refreshing or changing router rules.", FeedbackKind.Info);
        return false;
    }

    /// <summary>
    /// With force, the refresh first requires usable saved rules and sends a payload carrying true.
    /// Transient failures then show a reconnect message. Without force, those failures leave the
    /// screen unchanged. Nothing happens while the service is offline or another refresh is
    /// running.
    /// </summary>
    private async Task RefreshManagedPortsBestEffortAsync(bool force = false)
    {
        if (force && !CanUseSavedManagedPortsRules())
            return;

        if (!_serviceOnline || _managedPortsRefreshInProgress)
            return;

        _managedPortsRefreshInProgress = true;
        // The revision is captured before any await. IsCurrentResponse can then reject a reply
        // that arrives after the editor's revision has moved on.
        var requestedRevision = _managedPortsEditor.Revision;
        // Because of using, the detection poll stops when this method exits, by any path: return,
        // exception or completion.
        using var detectionWatch = WatchManagedPortsDetection();
        try
        {
            var status = force
                ? await _client.SendAsync<GetManagedPortsStatusPayload, ManagedPortsStatus>(
                    PipeOperation.GetManagedPortsStatus,
                    new GetManagedPortsStatusPayload(true))
                : await _client.SendAsync<ManagedPortsStatus>(PipeOperation.GetManagedPortsStatus);
            if (!_managedPortsEditor.IsCurrentResponse(requestedRevision))
                return;

            RenderManagedPorts(status);
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or TimeoutException)
        {
            // Manual inspection is useful, but an automatic lifecycle/policy refresh must never demand
            // a password during startup or an unrelated tiered-service recovery. A package-verification
            // denial is not such a recovery condition: keep it visible instead of displaying a stale
            // reachable/compatible inspection as though the current request succeeded.
            if (exception.Message.Contains(
                    "Managed Ports could not verify an installed game package. Repair or update the package before inspecting or changing router rules.",
                    StringComparison.Ordinal))
            {
                if (!_managedPortsEditor.IsCurrentResponse(requestedRevision))
                    return;
                // On this message, the revision is checked again. The last known status is then
                // re-rendered as unreachable, with no rules, no timestamp and the message as its
                // Detail. Without an earlier status, only the status text is set. The match is an
                // exact ordinal substring test on the exception message.
                if (_managedPortsStatus is { } previous)
                {
                    RenderManagedPorts(previous with
                    {
                        IsReachable = false,
                        Rules = [],
                        CheckedAtUtc = null,
                        Detail = "Managed Ports could not verify an installed game package. Repair or update the package before inspecting or changing router rules."
                    });
                }
                else
                {
                    ManagedPortsStatusText.Text = "Managed Ports could not verify an installed game package. Repair or update the package before inspecting or changing router rules.";
                }

                return;
            }

            // Other IO, invalid-operation or timeout failures keep whatever is already shown; only
            // a forced refresh reports them.
            if (force)
                ManagedPortsStatusText.Text = "Managed Ports is temporarily unavailable while Peldedex Service reconnects.";
        }
        finally
        {
            // The flag is cleared here on every exit path, including the early returns, so later
            // refreshes are never blocked.
            _managedPortsRefreshInProgress = false;
        }
    }

    private void RenderManagedPorts(ManagedPortsStatus status)
    {
        _managedPortsStatus = status;
        // The editable fields are overwritten only when the editor has no unsaved changes.
        // _populatingManagedPorts stays true while they are assigned and is reset in finally, even
        // if an assignment throws.
        if (!_managedPortsEditor.IsDirty)
        {
            _populatingManagedPorts = true;
            try
            {
                ManagedPortsEnabledCheckBox.IsChecked = status.Configuration.Enabled;
                // An empty configured address falls back to the detected gateway, or to empty text
                // when no gateway was detected.
                ManagedPortsRouterAddressText.Text = status.Configuration.RouterAddress.Length == 0
                    ? status.DetectedGatewayAddress ?? string.Empty
                    : status.Configuration.RouterAddress;
                ManagedPortsUserNameText.Text = status.Configuration.RouterUserName;
            }
            finally
            {
                _populatingManagedPorts = false;
            }
        }

        ManagedPortsStatusText.Text = status.Detail + (status.HasRouterPassword ? " Router password is stored." : " Router password is not stored.");
        // Warning styling applies only when the feature is enabled, a password is stored and an
        // address is set, yet the router is unreachable. An unreachable router without that full
        // setup is shown muted.
        var isUnexpectedOffline = status.Configuration.Enabled && status.HasRouterPassword
                                  && status.Configuration.RouterAddress.Length != 0 && !status.IsReachable;
        ManagedPortsStatusText.Foreground = (Brush)FindResource(isUnexpectedOffline ? "WarningBrush" : "MutedBrush");
        ManagedPortsStatusText.FontWeight = isUnexpectedOffline ? FontWeights.Bold : FontWeights.Normal;
        // The strip is redrawn from the status's candidates with InProgress set to false.
        RenderManagedPortsRouterStrip(new ManagedPortsRouterDetectionProgress(false, DateTimeOffset.UtcNow, status.RouterCandidates));
        // Conflicts from an unreachable router are ignored, which hides the notice.
        IReadOnlyList<ManagedPortConflict> conflicts = status.IsReachable ? status.PortConflicts : [];
        ManagedPortsConflictNotice.Visibility = conflicts.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // Only the first 32 conflict details are joined; the trailing note appears whenever there
        // are 32 or more. The text is built even when the notice is collapsed, and the Operations
        // notice copies both its visibility and its text.
        ManagedPortsConflictText.Text = "Inspected router: " + status.Configuration.RouterAddress + ". Disabled rules are excluded; TCP and UDP are checked separately.\n" +
            string.Join("\n\n", conflicts.Take(32).Select(conflict => conflict.Detail)) +
            (conflicts.Count >= 32 ? "\nShowing the first 32 conflicts; additional conflicts may exist." : string.Empty);
        OperationsPortConflictNotice.Visibility = ManagedPortsConflictNotice.Visibility;
        OperationsPortConflictText.Text = ManagedPortsConflictText.Text;
        // The take-over button list is cleared along with the cards, so it only ever holds buttons
        // from the current render.
        ManagedPortsRulesPanel.Children.Clear();
        _managedPortsTakeOverButtons.Clear();

        foreach (var rule in status.Rules)
        {
            // A single port shows one number; a range shows start-end, such as "7777-7778".
            var portText = rule.Requirement.StartPort + (rule.Requirement.EndPort == rule.Requirement.StartPort ? string.Empty :
                "-" + rule.Requirement.EndPort);
            var stateLabel = rule.State switch
            {
                ManagedPortRuleState.Matching => "Managed by Peldedex",
                ManagedPortRuleState.TakenBy => "Managed by another Peldedex Host",
                ManagedPortRuleState.Missing => "Forward missing",
                ManagedPortRuleState.Duplicate => "Duplicate forwarding conflict",
                _ => "Needs attention"
            };
            // Missing uses BadBrush, Matching uses GoodBrush, and every other state, including
            // TakenBy and Duplicate, uses WarningBrush. The same brush colours the state label.
            var border = rule.State == ManagedPortRuleState.Missing ? (Brush)FindResource("BadBrush") : rule.State == ManagedPortRuleState.Matching ? (Brush)FindResource("GoodBrush") : (Brush)FindResource("WarningBrush");
            var background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(rule.State == ManagedPortRuleState.Missing ? "#361923" : rule.State == ManagedPortRuleState.Matching ? "#123522" : "#312711"));
            var card = new Border
            {
                Background = background,
                BorderBrush = border,
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(11),
                Padding = new Thickness(13, 11, 13, 11),
                Margin = new Thickness(0, 0, 0, 8)
            };
            var layout = new Grid();
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var copy = new StackPanel { MinWidth = 0 };
            copy.Children.Add(new TextBlock
            {
                Text = rule.Requirement.ServerName + " · " + portText + " " + rule.Requirement.Protocol.ToString().ToUpperInvariant(),
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                TextWrapping = TextWrapping.Wrap
            });
            copy.Children.Add(new TextBlock { Text = stateLabel, Foreground = border, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap });
            copy.Children.Add(new TextBlock { Text = rule.Detail, Foreground = (Brush)FindResource("MutedBrush"), Margin = new Thickness(0, 3, 0, 0), TextWrapping = TextWrapping.Wrap });
            layout.Children.Add(copy);
            // Only TakenBy rules get a Take over button. Its click handler captures that rule's
            // ProfileId, and each button is also recorded in _managedPortsTakeOverButtons.
            if (rule.State == ManagedPortRuleState.TakenBy)
            {
                var takeOverButton = new Button
                {
                    Content = "Take over",
                    Style = (Style)FindResource("SmallButtonStyle"),
                    Margin = new Thickness(12, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = $"Retarget this Peldedex-managed {rule.Requirement.ServerName} DD-WRT forward to this Host."
                };
                takeOverButton.Click += async (_, _) => await TakeOverManagedPortsProfileAsync(rule.Requirement.ProfileId);
                _managedPortsTakeOverButtons.Add(takeOverButton);
                Grid.SetColumn(takeOverButton, 1);
                layout.Children.Add(takeOverButton);
            }
            card.Child = layout;
            ManagedPortsRulesPanel.Children.Add(card);
        }

        RenderAdditionalManagedPortRules(status);

        UpdateManagedPortsEditorControls();
    }

    /// <summary>
    /// The result is true only when the row can be deleted, is flagged as a possible old managed
    /// rule and its Application name begins with '*'.
    /// </summary>
    internal static bool CanOfferOldManagedPortRuleDeletion(ManagedPortAdditionalRule row)
        => row.CanDelete && row.IsPotentialOldManagedRule && row.Rule.Application.StartsWith('*');

    /// <summary>
    /// The result is a five-line text of name, protocol, ports, target and state. For example,
    /// ports 27015 to 27016 give "Ports: 27015-27016", and equal ports give one number.
    /// </summary>
    internal static string DescribeManagedPortRule(ManagedPortRule rule)
        => $"Name: {rule.Application}\nProtocol: {rule.Protocol.ToString().ToUpperInvariant()}\n"
           + $"Ports: {rule.StartPort}{(rule.EndPort == rule.StartPort ? string.Empty : $"-{rule.EndPort}")}\n"
           + $"Target: {rule.TargetIpv4}\nState: {(rule.Enabled ? "Enabled" : "Disabled")}";
}
