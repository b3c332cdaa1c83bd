/*
 * Fills the server detail view from a selected profile and builds the embedded player-activity
 * dashboard from a report fetched over the pipe client. PopulateProfile chooses between a Core
 * Keeper layout (settings grid, fixed UDP port, direct-IP endpoint) and a WindRose layout
 * (invite/NAT text, management settings), then replays any cached installation status.
 * RefreshEmbeddedPlayerActivityAsync allows at most one request at a time and, unless forced, one
 * per 30 seconds. RenderEmbeddedPlayerActivity rebuilds every panel from scratch in server-card
 * order, using small builders for cards, metrics, charts and styled text boxes.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.Diagnostics;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.Security;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Peldedex.Core.Logging;
using WpfClipboard = System.Windows.Clipboard;
using WpfMessageBox = System.Windows.MessageBox;

namespace Peldedex.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Writes every profile-dependent control. _populatingProfile stays true for the whole body, so
    /// code that reads the flag can treat these writes as programmatic; the finally resets it even
    /// when a lookup throws partway through.
    /// </summary>
    private void PopulateProfile(ServerProfile profile)
    {
        _populatingProfile = true;
        try
        {
            _activeProfile = profile;
            // Capabilities combine the profile with its entry in _serverManagementDetails;
            // GetValueOrDefault passes the default value when that profile has no entry yet.
            _activeCapabilities = NativePresentationRules.ResolveCapabilities(
                profile,
                _serverManagementDetails.GetValueOrDefault(profile.Id));
            ApplySelectedPackageAccent(profile);
            var executablePath = ProfileResolution.ResolveExecutable(profile, _paths);
            ExecutablePathTextBox.Text = executablePath;
            ServerTitleText.Text = profile.DisplayName;
            // The Steam segment appears only when the package declares a SteamAppId, e.g. app id
            // 1007 appends " · Steam app 1007". RenderInstallationStatus at the end replaces this
            // text when a cached status exists.
            ServerSubtitleText.Text =
                $"{profile.Package.DisplayName} · {profile.Package.Distribution.Provider}" +
                (profile.Package.Distribution.SteamAppId is { } appId ? $" · Steam app {appId}" : string.Empty);
            _allowPublicFirewallProfile = profile.AllowPublicFirewallProfile;
            // All later layout choices branch on this one value: Core Keeper shows the settings
            // grid, and any other package shows the WindRose setup panel.
            var isCoreKeeper = IsActiveCoreKeeper;
            CoreKeeperSettingsGrid.Visibility = isCoreKeeper
                ? Visibility.Visible
                : Visibility.Collapsed;
            WindRoseSetupPanel.Visibility = isCoreKeeper ? Visibility.Collapsed : Visibility.Visible;
            if (isCoreKeeper)
            {
                // Core Keeper data lives in a per-profile folder whose name is the profile id
                // formatted with the D specifier.
                DataPathTextBox.Text = _paths.ResolveRootRelative($"Data/Servers/{profile.Id:D}/GameData");
                // World name and max players come from the literal that follows each launch switch
                // in the profile.
                WorldNameTextBox.Text = GetLiteralFollowing(profile, "-worldname");
                MaxPlayersTextBox.Text = GetLiteralFollowing(profile, "-maxplayers");
                PortTextBox.Text = profile.Network.GetRequiredPort("game").ToString();
                EndpointPortCopyButton.Visibility = Visibility.Visible;
                EndpointText.Text = $"{GetLanAddress() ?? "VM IPv4"}:{PortTextBox.Text} UDP";
                EndpointText.ToolTip =
                    "Direct-IP uses the selected UDP game port; Core Keeper also listens on the adjacent Steam query port.";
                // The live count is unknown at this point, so only the configured maximum is shown
                // after the dash.
                PlayersText.Text = $"— / {MaxPlayersTextBox.Text}";
                PlayersLabel.Text = "Players";
                ConnectLabel.Text = "Connect";
                GameIdLabel.Text = "Game ID";
                GameIdLabel.ToolTip =
                    "Core Keeper's Game ID is the generated join code. It is not a Steam account ID or Steam App ID.";
                GameIdText.ToolTip = "This is Core Keeper's generated game join ID, not a Steam ID. Peldedex reads it after Core Keeper publishes it.";
                ConnectionTestDescriptionText.Text =
                    "Checks the managed process, both local UDP listeners, and exact Windows Firewall rules. Router forwarding cannot be proven from inside this computer.";
            }
            else
            {
                // WindRose data uses one fixed SteamCMD install path under the root, not a
                // per-profile folder.
                DataPathTextBox.Text = _paths.ResolveRootRelative(
                    "Runtime/SteamCMD/steamapps/common/Windrose Dedicated Server/R5/Saved");
                // Core Keeper-only fields are cleared so values from a previously selected profile
                // do not linger.
                WorldNameTextBox.Clear();
                MaxPlayersTextBox.Clear();
                PortTextBox.Clear();
                EndpointPortCopyButton.Visibility = Visibility.Collapsed;
                EndpointText.Text = "Invite code / NAT traversal";
                EndpointText.ToolTip =
                    "The supported WindRose package uses generated invite/server metadata and NAT traversal, with no fixed direct-IP port declaration.";
                PlayersText.Text = "—";
                PlayersLabel.Text = "Players";
                ConnectLabel.Text = "Connect";
                GameIdLabel.Text = "Invite / server ID";
                GameIdLabel.ToolTip =
                    "WindRose generates invite/server metadata after launch. Peldedex reads the InviteCode from R5/ServerDescription.json and displays it here. It is not a Steam account ID.";
                GameIdText.ToolTip =
                    "This is WindRose's generated invite code from R5/ServerDescription.json. It may remain unavailable briefly while WindRose starts and publishes the file.";
                ConnectionTestDescriptionText.Text =
                    "WindRose uses invite-code/NAT traversal by default, so this revision does not declare a fixed local game port or connection-readiness test.";
                // Cached management details are reused only when they belong to this profile.
                // Otherwise the WindRose fields are emptied and a loading message is shown until
                // details arrive.
                if (_managementDetails?.ProfileId == profile.Id)
                {
                    RenderManagementDetails(_managementDetails);
                }
                else
                {
                    WindRoseServerNameTextBox.Clear();
                    WindRoseMaxPlayersTextBox.Clear();
                    WindRoseSettingsSourceText.Text =
                        "Loading WindRose's non-secret server settings from R5/ServerDescription.json…";
                }
            }
            RecentLogTitleText.Text = $"Recent {profile.DisplayName} log";
            StartServerButton.ToolTip =
                isCoreKeeper
                    ? "Saves pending valid stopped-server settings, verifies the exact Windows Firewall rules, asks for authorization only when required, and starts Core Keeper. The saved clear-text game password remains visible in Settings."
                    : "Starts WindRose through Peldedex's authoritative local engine after its SteamCMD package is installed. Invite/NAT mode uses exact executable application access instead of a fixed router-forwarded game port.";
            StopServerButton.ToolTip =
                $"Stops the {profile.DisplayName} process supervised by Peldedex. The current package requires a forced process-tree stop, so allow it time to finish writing local data before using this repeatedly.";
            RestartServerButton.ToolTip =
                isCoreKeeper
                    ? "Stops and starts Core Keeper as one authoritative operation. The saved clear-text game password remains visible in Settings and is not cleared by lifecycle actions."
                    : "Stops and starts WindRose as one authoritative operation. Its invite/NAT mode uses the package's exact executable application-access policy.";
            OpenPortsButton.ToolTip =
                isCoreKeeper
                    ? "Applies Core Keeper's exact Peldedex-managed Windows Firewall access, including its fixed game/query ports. Router forwarding remains separate."
                    : "Applies WindRose's exact executable application-access policy for invite/NAT mode. It does not claim that a fixed router-forwarded port is required.";
            OpenRuntimeButton.ToolTip =
                $"Opens the exact existing {profile.Package.DisplayName} installation directory in Windows File Explorer.";
            // PermanentRemoval returns a pair, and only its second item, the explanatory text, is
            // used here.
            RemoveGameButton.ToolTip =
                NativePresentationRules.PermanentRemoval(profile, _managementDetails).Item2;
            TestConnectionButton.ToolTip =
                isCoreKeeper
                    ? "Runs a read-only local Core Keeper process/listener/firewall readiness test. It cannot prove router or Internet forwarding."
                    : "WindRose uses invite-code/NAT traversal and has no fixed local connection test in this revision.";
            ResetInputAppearance();
            // A previously received installation status is replayed so the install button and
            // subtitle match this profile at once; this overwrites the subtitle set earlier.
            if (_installationStatuses.TryGetValue(profile.Id, out var status))
            {
                RenderInstallationStatus(status);
            }
        }
        finally
        {
            _populatingProfile = false;
        }
    }

    /// <summary>
    /// Returns at once while a request is running, and also within 30 seconds of the last success
    /// unless force is true. Force skips only the time check, never the overlap check. With a last
    /// success at 12:00:00, an unforced call at 12:00:20 returns and one at 12:00:31 proceeds. The
    /// flag is set before the await, so calls made during the await see it.
    /// </summary>
    private async Task RefreshEmbeddedPlayerActivityAsync(bool force = false)
    {
        if (_playerActivityRefreshInProgress ||
            (!force && DateTimeOffset.UtcNow - _lastPlayerActivityRefreshUtc < TimeSpan.FromSeconds(30)))
        {
            return;
        }

        _playerActivityRefreshInProgress = true;
        try
        {
            // CancellationToken.None means this request cannot be cancelled from here; the
            // in-progress flag stays set until it completes or fails.
            var report = await _client.SendAsync<PlayerActivityReportResult>(
                PipeOperation.GetPlayerActivityReport,
                CancellationToken.None);
            RenderEmbeddedPlayerActivity(report);
            // The timestamp advances only on success, so after a failure the next call is not
            // throttled and can retry immediately.
            _lastPlayerActivityRefreshUtc = DateTimeOffset.UtcNow;
            PlayerActivityRefreshStatusText.Foreground =
                (Brush)FindResource("MutedBrush");
            PlayerActivityRefreshStatusText.Text =
                $"Updated {report.GeneratedAtUtc.ToLocalTime():yyyy-MM-dd h:mm:ss tt} · " +
                $"seven-day graphs · {report.RetentionDays}-day retained history · automatic refresh every 30 seconds";
        }
        catch (Exception exception)
        {
            // Any exception is shown in the status line in the warning brush; earlier panels stay
            // as they were because rendering happens only on success.
            PlayerActivityRefreshStatusText.Foreground =
                (Brush)FindResource("BadBrush");
            PlayerActivityRefreshStatusText.Text =
                "Player activity is temporarily unavailable. Peldedex will retry without overlapping requests. " +
                exception.Message;
        }
        finally
        {
            _playerActivityRefreshInProgress = false;
        }
    }

    /// <summary>
    /// Replaces all existing panels. An empty server list produces a single muted card instead of
    /// per-server panels.
    /// </summary>
    private void RenderEmbeddedPlayerActivity(PlayerActivityReportResult report)
    {
        PlayerActivityPanels.Children.Clear();
        if (report.Servers.Count == 0)
        {
            var emptyCard = new Border();
            emptyCard.SetResourceReference(FrameworkElement.StyleProperty, "InnerCardStyle");
            emptyCard.Child = CreateEmbeddedSelectable(
                "No managed server has player-activity data yet.",
                16,
                FontWeights.Normal,
                (Brush)FindResource("MutedBrush"));
            PlayerActivityPanels.Children.Add(emptyCard);
            return;
        }
        // Maps each card's profile id to its position so panels follow the card order.
        // ToDictionary rejects duplicate keys, so _serverCards must hold each profile id at most
        // once.
        var serverOrder = _serverCards
            .Select((entry, index) => (entry.ProfileId, index))
            .ToDictionary(item => item.ProfileId, item => item.index);
        // Servers with no card sort after all carded ones, since int.MaxValue is their key, and
        // ties sort by name case-insensitively. Cards A(0) and B(1) with report servers B, Z, A, y
        // give A, B, y, Z.
        foreach (var server in report.Servers
            .OrderBy(server => serverOrder.GetValueOrDefault(server.ProfileId, int.MaxValue))
            .ThenBy(server => server.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            PlayerActivityPanels.Children.Add(CreateEmbeddedPlayerPanel(server));
        }
    }

    private Border CreateEmbeddedPlayerPanel(ServerPlayerActivityReport server)
    {
        // The frozen brush cannot change afterwards and is shared by the border and both charts'
        // first series.
        var accentBrush = new SolidColorBrush(ResolvePlayerActivityAccent(server));
        accentBrush.Freeze();
        var border = new Border
        {
            Style = (Style)FindResource("InnerCardStyle"),
            Margin = new Thickness(0, 0, 0, 14),
            BorderBrush = accentBrush,
            BorderThickness = new Thickness(2)
        };
        var stack = new StackPanel();
        border.Child = stack;

        var header = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(CreateEmbeddedSelectable(server.DisplayName, 21, FontWeights.Bold));
        var statePanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // The status dot is good-coloured only when the current reading is reliable; otherwise it
        // uses the warning brush.
        statePanel.Children.Add(new Border
        {
            Width = 11,
            Height = 11,
            CornerRadius = new CornerRadius(6),
            Background = server.Current.IsReliable
                ? (Brush)FindResource("GoodBrush")
                : (Brush)FindResource("WarningBrush"),
            Margin = new Thickness(0, 0, 7, 0),
            VerticalAlignment = VerticalAlignment.Center
        });
        statePanel.Children.Add(CreateEmbeddedSelectable(
            server.Current.OnlineCount is { } online ? $"{online} online" : "Player count unavailable",
            14,
            FontWeights.Bold));
        // The state panel sits in the auto-width right column, and the name fills the left column.
        Grid.SetColumn(statePanel, 1);
        header.Children.Add(statePanel);
        stack.Children.Add(header);
        stack.Children.Add(CreateEmbeddedSelectable(
            server.Current.Detail,
            12,
            FontWeights.Normal,
            (Brush)FindResource("MutedBrush"),
            new Thickness(0, 0, 0, 10)));

        // Peak is the highest daily peak among days that have one, or 0 when none do. Peaks [null,
        // 3, 5] give 5, and all-null gives 0.
        var peak = server.Daily.Where(day => day.PeakOnlinePlayers is not null)
            .Select(day => day.PeakOnlinePlayers!.Value).DefaultIfEmpty(0).Max();
        var metricPanel = new UniformGrid { Columns = 3, Margin = new Thickness(0, 0, 0, 11) };
        metricPanel.Children.Add(CreateEmbeddedMetric("Online now",
            server.Current.OnlineCount?.ToString() ?? "—"));
        metricPanel.Children.Add(CreateEmbeddedMetric("Players today", server.TodayUniquePlayers.ToString()));
        metricPanel.Children.Add(CreateEmbeddedMetric("Players · last 7 days", server.WeekUniquePlayers.ToString()));
        stack.Children.Add(metricPanel);

        var chartGrid = new Grid();
        chartGrid.ColumnDefinitions.Add(new ColumnDefinition());
        chartGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        chartGrid.ColumnDefinitions.Add(new ColumnDefinition());

        var todayCard = CreateEmbeddedChartCard("Today compared with 7 days");
        var barChart = new DsmBarChart { Height = 235 };
        // Two series over the categories "Players" and "Peak players". Today's peak is taken from
        // the last Daily entry and becomes 0 when Daily is empty or that peak is missing.
        barChart.SetData(new[]
        {
            new DsmChartSeries("Today", accentBrush, new double?[]
            {
                server.TodayUniquePlayers,
                server.Daily.LastOrDefault()?.PeakOnlinePlayers ?? 0
            }),
            new DsmChartSeries("Last 7 days", (Brush)FindResource("GoodBrush"), new double?[]
            {
                server.WeekUniquePlayers,
                peak
            })
        }, new[] { "Players", "Peak players" });
        ((StackPanel)((Border)todayCard).Child).Children.Add(barChart);
        chartGrid.Children.Add(todayCard);

        var dailyCard = CreateEmbeddedChartCard("Daily activity · last 7 days");
        var lineChart = new DsmLineChart { Height = 235, IntegerScale = true };
        // Unique players always give a value, while a missing daily peak stays null rather than
        // becoming 0. Day labels use the "MMM d" format.
        lineChart.SetData(new[]
        {
            new DsmChartSeries("Players", accentBrush,
                server.Daily.Select(day => (double?)day.UniquePlayers).ToArray()),
            new DsmChartSeries("Peak players", (Brush)FindResource("GoodBrush"),
                server.Daily.Select(day => day.PeakOnlinePlayers is null ? null : (double?)day.PeakOnlinePlayers).ToArray())
        }, server.Daily.Select(day => day.LocalDate.ToString("MMM d")).ToArray());
        ((StackPanel)((Border)dailyCard).Child).Children.Add(lineChart);
        // Column 1 is the fixed 12-unit gap between the two chart cards.
        Grid.SetColumn(dailyCard, 2);
        chartGrid.Children.Add(dailyCard);
        stack.Children.Add(chartGrid);

        // The events card is added only when there are events. Its list takes the final eight
        // entries and reverses them, so ten events e1..e10 display as e10 down to e3.
        if (server.Current.RecentEvents.Count > 0)
        {
            var eventsCard = CreateEmbeddedChartCard("Recent observed activity");
            var eventsPanel = (StackPanel)((Border)eventsCard).Child;
            foreach (var item in server.Current.RecentEvents.TakeLast(8).Reverse())
            {
                // An event without a timestamp still appears, with "Time unavailable" in place of
                // the time.
                var time = item.OccurredAtUtc?.ToLocalTime().ToString("yyyy-MM-dd h:mm:ss tt") ?? "Time unavailable";
                eventsPanel.Children.Add(CreateEmbeddedSelectable(
                    $"{time} · {item.Activity} · {NativePresentationRules.FormatPlayerDisplayName(item.PlayerName)}",
                    12,
                    FontWeights.Normal,
                    (Brush)FindResource("MutedBrush"),
                    new Thickness(0, 3, 0, 0)));
            }
            eventsCard.Margin = new Thickness(0, 10, 0, 0);
            stack.Children.Add(eventsCard);
        }
        return border;
    }

    /// <summary>
    /// Builds one metric tile: a small muted label above a large bold value. The right margin
    /// separates tiles in the three-column grid.
    /// </summary>
    private Border CreateEmbeddedMetric(string label, string value)
    {
        var metric = new Border
        {
            Margin = new Thickness(0, 0, 8, 0)
        };
        metric.SetResourceReference(FrameworkElement.StyleProperty, "StateDisplayStyle");
        var metricStack = new StackPanel();
        metricStack.Children.Add(CreateEmbeddedSelectable(
            label,
            12,
            FontWeights.Normal,
            (Brush)FindResource("MutedBrush")));
        metricStack.Children.Add(CreateEmbeddedSelectable(
            value,
            21,
            FontWeights.Bold,
            (Brush)FindResource("TextBrush"),
            new Thickness(0, 3, 0, 0)));
        metric.Child = metricStack;
        return metric;
    }

    /// <summary>
    /// Builds a titled card whose Child is a StackPanel; callers cast to that panel to append
    /// content. The null foreground leaves the title colour to the text style.
    /// </summary>
    private Border CreateEmbeddedChartCard(string title)
    {
        var card = new Border();
        card.SetResourceReference(FrameworkElement.StyleProperty, "StateDisplayStyle");
        var stack = new StackPanel();
        stack.Children.Add(CreateEmbeddedSelectable(
            title,
            15,
            FontWeights.Bold,
            null,
            new Thickness(0, 0, 0, 7)));
        card.Child = stack;
        return card;
    }

    /// <summary>
    /// Creates wrapped TextBoxes styled with SelectableTextStyle. The style is set by resource
    /// reference, so it follows later resource changes. Foreground is set only when a brush is
    /// given, and the margin defaults to zero.
    /// </summary>
    private TextBox CreateEmbeddedSelectable(
        string text,
        double fontSize,
        FontWeight weight,
        Brush? foreground = null,
        Thickness? margin = null)
    {
        var textBox = new TextBox
        {
            Text = text,
            FontSize = fontSize,
            FontWeight = weight,
            TextWrapping = TextWrapping.Wrap,
            Margin = margin ?? new Thickness(0)
        };
        textBox.SetResourceReference(FrameworkElement.StyleProperty, "SelectableTextStyle");
        if (foreground is not null) textBox.Foreground = foreground;
        return textBox;
    }

    /// <summary>
    /// Player panels use the same projected accent colour as other accent uses, derived from the
    /// report's AccentColor.
    /// </summary>
    private static Color ResolvePlayerActivityAccent(ServerPlayerActivityReport server)
    {
        return GetProjectedAccentColor(server.AccentColor);
    }
    /// <summary>
    /// Statuses for any profile other than the window's current _profileId are ignored. This keeps
    /// background updates for other servers from changing this view.
    /// </summary>
    private void RenderInstallationStatus(GamePackageInstallationStatus status)
    {
        if (_profileId != status.ProfileId)
        {
            return;
        }
        var stateName = FormatInstallationState(status.State);
        // Falls back to ActiveDisplayName when no active profile is set.
        ServerSubtitleText.Text = $"{_activeProfile?.Package.DisplayName ?? ActiveDisplayName} · {stateName}";
        // Installing and Failed get their own labels, and every other state shows "Install
        // Package".
        InstallPackageButton.Content = status.State switch
        {
            GamePackageInstallationState.Installing => "Installing…",
            GamePackageInstallationState.Failed => "Retry Install",
            _ => "Install Package"
        };
        InstallPackageButton.ToolTip = status.State == GamePackageInstallationState.Installing
            ? $"Peldedex is using the verified package provider to install and validate {ActiveDisplayName} in the background. Status is polled automatically; Start Server remains disabled until installation completes. {status.Message}"
            : $"Starts or retries installation for {ActiveDisplayName} through its exact signed package's reviewed provider. {status.Message}";
        // Button enablement is recomputed after each status change, with _busy still taking
        // precedence.
        SetActionButtonsEnabled(!_busy);
    }
}
