/*
 * Drives the WPF editor for one selected game server profile. Attach builds a ServerPageViewModel
 * and passes this control to it as its IServerPageView, so the view model calls back into it to
 * fill inputs, render status and details, and enable actions. The layout switches on
 * IsActiveCoreKeeper between a Core Keeper grid (world name, max players, port) and a WindRose
 * panel (server name, max players). User edits flow from SettingTextBox_TextChanged into
 * EditorInputChanged. ScheduleAutoSave then restarts a 750 ms debounce timer that ends in
 * AutoSaveTickAsync. Attach must run before anything that reads Servers or ViewModel.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Peldedex.Core.Runtime;

namespace Peldedex.Desktop;

public partial class ServerPageEditor : UserControl, IServerPageView
{
    /// <summary>
    /// Holds one timer per saved badge. Each is created on first use in ShowSavedIndicator and then
    /// reused, so repeated saves restart the same countdown instead of adding timers. StopTimers
    /// stops them all but does not remove them.
    /// </summary>
    private readonly Dictionary<Border, System.Windows.Threading.DispatcherTimer> _savedBadgeTimers = [];
    /// <summary>
    /// Background for an input whose edit EditorInputChanged accepted but which is not saved yet.
    /// The next field is the background for an input that MarkInvalidInput flags.
    /// </summary>
    private readonly Brush _dirtyInputBrush = new SolidColorBrush(Color.FromRgb(58, 45, 18));
    private readonly Brush _invalidInputBrush = new SolidColorBrush(Color.FromRgb(54, 25, 35));
    /// <summary>
    /// Stays transparent until Attach replaces it with the PanelTwoBrush resource.
    /// ResetInputAppearance paints inputs with whatever value this holds at that moment.
    /// </summary>
    private Brush _normalInputBrush = System.Windows.Media.Brushes.Transparent;
    /// <summary>
    /// Stays null until Attach, so the ?. calls in ScheduleAutoSave, StopAutoSave and StopTimers do
    /// nothing before then.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _autoSaveTimer;
    /// <summary>
    /// Set while code writes into the text boxes, so SettingTextBox_TextChanged does not report
    /// those writes as user edits. Every writer clears it in a finally block; if it stayed true,
    /// all later typing would be ignored.
    /// </summary>
    private bool _populatingProfile;
    private IDesktopShell? _shell;
    private GameServersViewModel? _servers;

    public ServerPageEditor()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Assigned only in Attach. The TextChanged handler tests it for null and the port branch reads
    /// it with ?., so that handler tolerates running before Attach.
    /// </summary>
    internal ServerPageViewModel ViewModel { get; private set; } = default!;
    /// <summary>
    /// Throws InvalidOperationException when used before Attach has stored the servers view model.
    /// </summary>
    private GameServersViewModel Servers => _servers ?? throw new InvalidOperationException("The server page is not attached.");

    /// <summary>
    /// Wires the control to its shell and servers first, then resolves the normal input brush, then
    /// builds the view model with this control as its view, and finally creates the debounce timer.
    /// </summary>
    internal void Attach(IDesktopShell shell, GameServersViewModel servers, IServerPageHost host)
    {
        _shell = shell;
        _servers = servers;
        _normalInputBrush = (Brush)FindResource("PanelTwoBrush");
        ViewModel = new ServerPageViewModel(shell, servers, host, this);
        // This DispatcherTimer constructor starts the timer at once, which is why the next line
        // stops it; saving begins only after ScheduleAutoSave. The callback reads ViewModel when
        // it fires, and Background priority lets input and rendering work run first.
        _autoSaveTimer = new System.Windows.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(750), System.Windows.Threading.DispatcherPriority.Background, async (_, _) => await ViewModel.AutoSaveTickAsync(), Dispatcher);
        _autoSaveTimer.Stop();
    }

    /// <summary>
    /// Only stops the timers. A saved badge that is showing at that moment keeps its visibility
    /// because its hiding tick will not fire.
    /// </summary>
    internal void StopTimers()
    {
        _autoSaveTimer?.Stop();
        foreach (var timer in _savedBadgeTimers.Values) timer.Stop();
    }

    /// <summary>
    /// Holds the executable path that PopulateProfile resolved for the profile. SetActionsEnabled
    /// also reads this text box to decide whether the runtime folder can be opened.
    /// </summary>
    public string ExecutablePath => ExecutablePathTextBox.Text;

    /// <summary>
    /// Stop followed by Start resets the 750 ms interval, so only the last call in a burst leads to
    /// a tick. For example, calls at 0, 300 and 600 ms produce one save at about 1350 ms.
    /// </summary>
    public void ScheduleAutoSave()
    {
        _autoSaveTimer?.Stop();
        _autoSaveTimer?.Start();
    }

    public void StopAutoSave() => _autoSaveTimer?.Stop();

    /// <summary>
    /// Each button handler in this group only awaits the matching view model operation. All checks
    /// and state changes live in the view model.
    /// </summary>
    private async void InstallPackageButton_Click(object sender, RoutedEventArgs e) => await ViewModel.InstallPackageAsync();

    private async void OpenRuntimeButton_Click(object sender, RoutedEventArgs e) => await ViewModel.OpenRuntimeFolderAsync();

    private async void ImportWorldsButton_Click(object sender, RoutedEventArgs e) => await ViewModel.ImportWorldsAsync();

    private async void OpenPortsButton_Click(object sender, RoutedEventArgs e) => await ViewModel.OpenPortsAsync();

    private async void StartServerButton_Click(object sender, RoutedEventArgs e) => await ViewModel.StartServerAsync();

    private async void RestartServerButton_Click(object sender, RoutedEventArgs e) => await ViewModel.RestartServerAsync();

    private async void StopServerButton_Click(object sender, RoutedEventArgs e) => await ViewModel.StopServerAsync();

    private async void BackupRestoreButton_Click(object sender, RoutedEventArgs e) => await ViewModel.BackupRestoreAsync();

    private async void RemoveGameButton_Click(object sender, RoutedEventArgs e) => await ViewModel.RemoveGameAsync();

    private async void AddGameButton_Click(object sender, RoutedEventArgs e) => await ViewModel.OpenAddGameServerGalleryAsync();

    private async void CopySelectedPortAddressButton_Click(object sender, RoutedEventArgs e)
    {
        // The copy buttons carry "LAN" or "WEB" as Tag. Port text that TryGetPortCopyValue
        // rejects makes the click do nothing.
        if (sender is not FrameworkElement { Tag: string displayName } || !NativePresentationRules.TryGetPortCopyValue(PortTextBox.Text, out var port)) return;
        // Looks up the card of the active profile. With no profile, or no card whose ProfileId
        // matches, null is passed on to the copy call.
        var profileId = ViewModel.ProfileId;
        var card = profileId is { } id ? Servers.Cards.FirstOrDefault(card => card.ProfileId == id) : null;
        await Servers.CopyPortAddressToClipboardAsync(port, "Direct-connect port", card, displayName);
    }

    /// <summary>
    /// Shared handler for every setting text box; it uses the box's Name to tell which setting
    /// changed.
    /// </summary>
    private void SettingTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is not TextBox box) return;
        // The port branch runs before the population guard, so the copy buttons and the endpoint
        // text also follow text written by PopulateProfile or SyncBackingInputsFromTile. The null
        // checks cover calls made before these named elements are assigned.
        if (box.Name == nameof(PortTextBox))
        {
            // Both copy buttons are enabled only when TryGetPortCopyValue accepts the port text,
            // which is the same test the copy handler applies.
            var available = NativePresentationRules.TryGetPortCopyValue(box.Text, out _);
            if (PortCopyButton is not null) PortCopyButton.IsEnabled = available;
            if (EndpointPortCopyButton is not null) EndpointPortCopyButton.IsEnabled = available;
            // Rebuilds the endpoint as LAN address, colon, port and " UDP". It falls back to the
            // literal "VM IPv4" when GetLanAddress returns null.
            if (ViewModel?.IsActiveCoreKeeper == true && EndpointText is not null) EndpointText.Text = (MainWindow.GetLanAddress() ?? "VM IPv4") + ":" + box.Text + " UDP";
        }
        if (_populatingProfile || ViewModel is null) return;
        // Only a change that EditorInputChanged accepts is marked. The dirty background and
        // WarningBrush border stay until ResetInputAppearance or MarkInvalidInput repaints the
        // box.
        if (!ViewModel.EditorInputChanged(box.Name, box.Text)) return;
        box.Background = _dirtyInputBrush;
        box.BorderBrush = (Brush)FindResource("WarningBrush");
    }

    /// <summary>
    /// Copies a tile's values into the inputs under the population guard, so none of these writes
    /// counts as a user edit.
    /// </summary>
    void IServerPageView.SyncBackingInputsFromTile(ServerCardViewModel entry)
    {
        _populatingProfile = true;
        try
        {
            foreach (var setting in entry.Settings)
            {
                switch (setting.Id)
                {
                    // Case order matters here. The guarded "max-players" case goes to the Core
                    // Keeper box only when that grid is visible; otherwise the unguarded case
                    // below sends the value to the WindRose box. The port case takes only a port
                    // setting whose id equals SinglePortSettingId for this entry.
                    case "world-name":
                        WorldNameTextBox.Text = setting.Value;
                        break;
                    case "max-players" when entry.CoreKeeperVisibility == Visibility.Visible:
                        MaxPlayersTextBox.Text = setting.Value;
                        break;
                    case "max-players":
                        WindRoseMaxPlayersTextBox.Text = setting.Value;
                        break;
                    case { } id when setting.IsPort && entry.CoreKeeperVisibility == Visibility.Visible && id == GameServersViewModel.SinglePortSettingId(entry):
                        PortTextBox.Text = setting.Value;
                        break;
                    case "server-name":
                        WindRoseServerNameTextBox.Text = setting.Value;
                        break;
                }
            }

            // The entry's summary properties are written after the loop, so they override any
            // value the loop put into the same boxes. Only the boxes of the visible layout are
            // touched.
            if (entry.CoreKeeperVisibility == Visibility.Visible)
            {
                WorldNameTextBox.Text = entry.WorldName;
                MaxPlayersTextBox.Text = entry.MaximumPlayers;
                PortTextBox.Text = entry.DirectConnectPort;
            }
            else
            {
                WindRoseServerNameTextBox.Text = entry.WindRoseServerName;
                WindRoseMaxPlayersTextBox.Text = entry.MaximumPlayers;
            }
        }
        finally
        {
            _populatingProfile = false;
        }
    }

    /// <summary>
    /// Applies the accent only when the details belong to the active profile. The package and
    /// status fields below are written whatever profile the details name.
    /// </summary>
    public void RenderManagementDetails(Peldedex.Core.Ipc.ServerManagementDetailsResult details)
    {
        var selectedProfile = ViewModel.ActiveProfile;
        if (selectedProfile?.Id == details.ProfileId) ApplySelectedPackageAccent(selectedProfile);
        PackageVersionText.Text = GameServersViewModel.EmptyAsDash(details.Package.PackageVersion);
        DetailsDesiredStateText.Text = details.Status.DesiredState.ToString();
        DetailsPidText.Text = details.Status.ProcessId?.ToString() ?? "—";
        UpdateProviderText.Text = GameServersViewModel.EmptyAsDash(details.Package.UpdateProvider);
        SteamAppText.Text = details.Package.SteamAppId?.ToString() ?? "Not applicable";
        GameVersionText.Text = GameServersViewModel.EmptyAsDash(details.Package.GameVersion);
        // Shows the check time in local time with a 12-hour clock and AM/PM marker; a null
        // timestamp shows "Not checked yet".
        LastUpdateCheckText.Text = details.Package.LastUpdateCheckUtc?.ToLocalTime().ToString("yyyy-MM-dd h:mm:ss tt") ?? "Not checked yet";
        // Without a maintenance detail this shows only the state, or a dash when the state is
        // empty. With one it shows "state · detail".
        MaintenanceText.Text = string.IsNullOrWhiteSpace(details.Package.MaintenanceDetail)
            ? GameServersViewModel.EmptyAsDash(details.Package.MaintenanceState)
            : GameServersViewModel.EmptyAsDash(details.Package.MaintenanceState) + " · " + details.Package.MaintenanceDetail;
        // WindRose inputs are filled from the details' settings only when Core Keeper is not the
        // active game.
        if (!ViewModel.IsActiveCoreKeeper) PopulateWindRoseSettings(details.Settings);
    }

    /// <summary>
    /// Returns without changes while edits are pending, so values reported by the service cannot
    /// overwrite unsaved typing. SingleOrDefault throws if two settings share an id; a missing
    /// setting leaves the box empty and uses the fallback tooltip.
    /// </summary>
    private void PopulateWindRoseSettings(IReadOnlyList<Peldedex.Core.Ipc.EditableServerSetting> settings)
    {
        if (ViewModel.HasPendingEdits) return;
        _populatingProfile = true;
        try
        {
            var serverName = settings.SingleOrDefault(setting => string.Equals(setting.Id, "server-name", StringComparison.Ordinal));
            var maxPlayers = settings.SingleOrDefault(setting => string.Equals(setting.Id, "max-players", StringComparison.Ordinal));
            WindRoseServerNameTextBox.Text = serverName?.Value ?? string.Empty;
            WindRoseMaxPlayersTextBox.Text = maxPlayers?.Value ?? string.Empty;
            WindRoseServerNameTextBox.ToolTip = serverName?.HelpText ?? "The non-secret ServerName property from WindRose's R5/ServerDescription.json.";
            WindRoseMaxPlayersTextBox.ToolTip = maxPlayers?.HelpText ?? "The non-secret MaxPlayerCount property from WindRose's R5/ServerDescription.json.";
            // An empty settings list means the file has not been produced yet, and the text
            // explains how to create it; otherwise it names the file as the source.
            WindRoseSettingsSourceText.Text = settings.Count == 0
                ? "This WindRose build has not produced R5/ServerDescription.json yet. Start then stop it once; Peldedex will read its non-secret settings without replacing unknown JSON fields."
                : "Loaded from R5/ServerDescription.json. Peldedex preserves unrelated and unknown JSON properties when these stopped-only values are saved.";
            WindRoseSettingsSourceText.Foreground = (Brush)FindResource("MutedBrush");
            // Clears dirty and invalid marks on all five inputs, because their contents now match
            // the loaded values.
            ResetInputAppearance();
        }
        finally
        {
            _populatingProfile = false;
        }
    }

    /// <summary>
    /// Shows the message in the warning color and leaves the WindRose inputs as they are.
    /// </summary>
    public void ShowSettingsUnavailable(string message)
    {
        WindRoseSettingsSourceText.Text = message;
        WindRoseSettingsSourceText.Foreground = (Brush)FindResource("WarningBrush");
    }

    /// <summary>
    /// Fills the whole page for a profile under the population guard. The _shell! dereference
    /// relies on Attach having run.
    /// </summary>
    public void PopulateProfile(Peldedex.Core.Configuration.ServerProfile profile)
    {
        _populatingProfile = true;
        try
        {
            ApplySelectedPackageAccent(profile);
            var paths = _shell!.Paths;
            var executablePath = Peldedex.Core.Configuration.ProfileResolution.ResolveExecutable(profile, paths);
            ExecutablePathTextBox.Text = executablePath;
            ServerTitleText.Text = profile.DisplayName;
            ServerSubtitleText.Text = $"{profile.Package.DisplayName} · {profile.Package.Distribution.Provider}" + (profile.Package.Distribution.SteamAppId is { } appId ? $" · Steam app {appId}" : string.Empty);
            var showCoreKeeper = ViewModel.IsActiveCoreKeeper;
            CoreKeeperSettingsGrid.Visibility = showCoreKeeper ? Visibility.Visible : Visibility.Collapsed;
            WindRoseSetupPanel.Visibility = showCoreKeeper ? Visibility.Collapsed : Visibility.Visible;
            if (showCoreKeeper)
            {
                // The data folder is Data/Servers/ with the profile id in "D" format (hyphenated
                // GUID) and then GameData, resolved against the app root.
                DataPathTextBox.Text = paths.ResolveRootRelative($"Data/Servers/{profile.Id:D}/GameData");
                WorldNameTextBox.Text = GameServersViewModel.GetLiteralFollowing(profile, "-worldname");
                MaxPlayersTextBox.Text = GameServersViewModel.GetLiteralFollowing(profile, "-maxplayers");
                // The port is filled only when the profile declares exactly one port. Invariant
                // culture writes it without group separators, for example 27015 rather than
                // "27,015". With zero or several ports the box stays empty, which disables both
                // copy buttons.
                PortTextBox.Text = profile.Network.Ports.Count == 1 ? profile.Network.Ports.Values.Single().ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
                EndpointPortCopyButton.Visibility = Visibility.Visible;
                // This reads PortTextBox after it was set above, so the endpoint shows the same
                // port as the input.
                EndpointText.Text = (MainWindow.GetLanAddress() ?? "VM IPv4") + ":" + PortTextBox.Text + " UDP";
                EndpointText.ToolTip = "Direct-IP uses the selected UDP game port; Core Keeper also listens on the adjacent Steam query port.";
                // Shows a dash for the online count until ShowPlayers receives telemetry.
                PlayersText.Text = "— / " + MaxPlayersTextBox.Text;
                PlayersLabel.Text = "Players";
                ConnectLabel.Text = "Connect";
                GameIdLabel.Text = "Game ID";
                GameIdLabel.ToolTip = "Core Keeper's Game ID is the generated join code. It is not a Steam account ID or Steam App ID.";
                GameIdText.ToolTip = "This is Core Keeper's generated game join ID, not a Steam ID. Peldedex reads it after Core Keeper publishes it.";
            }
            else
            {
                DataPathTextBox.Text = paths.ResolveRootRelative(profile.Package.Distribution.InstallDirectoryRelativePath);
                WorldNameTextBox.Clear();
                MaxPlayersTextBox.Clear();
                PortTextBox.Clear();
                EndpointPortCopyButton.Visibility = Visibility.Collapsed;
                EndpointText.Text = "Invite code / NAT traversal";
                EndpointText.ToolTip = "The supported WindRose package uses generated invite/server metadata and NAT traversal, with no fixed direct-IP port declaration.";
                PlayersText.Text = "—";
                PlayersLabel.Text = "Players";
                ConnectLabel.Text = "Connect";
                GameIdLabel.Text = "Invite / server ID";
                GameIdLabel.ToolTip = "WindRose generates invite/server metadata after launch. Peldedex reads the InviteCode from R5/ServerDescription.json and displays it here. It is not a Steam account ID.";
                GameIdText.ToolTip = "This is WindRose's generated invite code from R5/ServerDescription.json. It may remain unavailable briefly while WindRose starts and publishes the file.";
                // Cached management details for this same profile are rendered again through the
                // view model. Otherwise the WindRose inputs are cleared and a loading message
                // stays until details arrive.
                if (ViewModel.ManagementDetails?.ProfileId == profile.Id) ViewModel.RenderManagementDetails(ViewModel.ManagementDetails);
                else
                {
                    WindRoseServerNameTextBox.Clear();
                    WindRoseMaxPlayersTextBox.Clear();
                    WindRoseSettingsSourceText.Text = "Loading WindRose's non-secret server settings from R5/ServerDescription.json…";
                }
            }
            RecentLogTitleText.Text = "Recent " + profile.DisplayName + " log";
            StartServerButton.ToolTip = showCoreKeeper
                ? "Saves pending valid stopped-server settings, verifies the exact Windows Firewall rules, asks for authorization only when required, and starts Core Keeper. The saved clear-text game password remains visible in Settings."
                : "Starts WindRose through Peldedex's authoritative local engine after its SteamCMD package is installed. Invite/NAT mode uses exact executable application access instead of a fixed router-forwarded game port.";
            StopServerButton.ToolTip = $"Stops the {profile.DisplayName} process supervised by Peldedex. The current package requires a forced process-tree stop, so allow it time to finish writing local data before using this repeatedly.";
            RestartServerButton.ToolTip = showCoreKeeper
                ? "Stops and starts Core Keeper as one authoritative operation. The saved clear-text game password remains visible in Settings and is not cleared by lifecycle actions."
                : "Stops and starts WindRose as one authoritative operation. Its invite/NAT mode uses the package's exact executable application-access policy.";
            OpenPortsButton.ToolTip = showCoreKeeper
                ? "Applies Core Keeper's exact Peldedex-managed Windows Firewall access, including its fixed game/query ports. Router forwarding remains separate."
                : "Applies WindRose's exact executable application-access policy for invite/NAT mode. It does not claim that a fixed router-forwarded port is required.";
            OpenRuntimeButton.ToolTip = $"Opens the exact existing {profile.Package.DisplayName} installation directory in Windows File Explorer.";
            // The removal tooltip uses the reason from PermanentRemoval. SetActionsEnabled later
            // rewrites it together with the button's enabled state.
            RemoveGameButton.ToolTip = NativePresentationRules.PermanentRemoval(profile, ViewModel.ManagementDetails).Reason;
            ResetInputAppearance();
            // Applies a known installation status at once. Profiles without an entry keep the
            // "package · provider" subtitle set above.
            if (Servers.InstallationStatuses.TryGetValue(profile.Id, out var installation)) ViewModel.RenderInstallationStatus(installation);
        }
        finally
        {
            _populatingProfile = false;
        }
    }

    /// <summary>
    /// Replaces the subtitle with "package · state", falling back to ActiveDisplayName when there
    /// is no active profile. The button reads "Installing…" or "Retry Install" for those states and
    /// "Install Package" for every other state.
    /// </summary>
    public void RenderInstallationStatus(Peldedex.Core.Packages.GamePackageInstallationStatus status)
    {
        var stateText = GameServersViewModel.FormatInstallationState(status.State);
        ServerSubtitleText.Text = (ViewModel.ActiveProfile?.Package.DisplayName ?? ViewModel.ActiveDisplayName) + " · " + stateText;
        InstallPackageButton.Content = status.State switch
        {
            Peldedex.Core.Packages.GamePackageInstallationState.Installing => "Installing…",
            Peldedex.Core.Packages.GamePackageInstallationState.Failed => "Retry Install",
            _ => "Install Package",
        };
        // Both tooltip variants end with the status message, so any detail the installer reports
        // is visible on hover.
        InstallPackageButton.ToolTip = status.State == Peldedex.Core.Packages.GamePackageInstallationState.Installing
            ? "Peldedex is using the verified package provider to install and validate " + ViewModel.ActiveDisplayName + " in the background. Status is polled automatically; Start Server remains disabled until installation completes. " + status.Message
            : "Starts or retries installation for " + ViewModel.ActiveDisplayName + " through its exact signed package's reviewed provider. " + status.Message;
    }

    /// <summary>
    /// Uses one brush built from the profile's accent color for both the tile border and the
    /// swatch. The automation name gives the swatch the same label for screen readers.
    /// </summary>
    private void ApplySelectedPackageAccent(Peldedex.Core.Configuration.ServerProfile profile)
    {
        var brush = new SolidColorBrush(this.Servers.GetProfileAccentColor(profile.Id));
        var label = profile.Package.DisplayName + " package color";
        CoreKeeperTile.BorderBrush = brush;
        SelectedPackageColorSwatch.Background = brush;
        SelectedPackageColorSwatch.ToolTip = label;
        System.Windows.Automation.AutomationProperties.SetName(SelectedPackageColorSwatch, label);
    }

    /// <summary>
    /// Uptime uses total hours, so runs past a day keep counting. For example, 26 h 5 min 9 s shows
    /// "26:05:09".
    /// </summary>
    public void RenderStatus(ServerStatus status)
    {
        ServerStateText.Text = status.State.ToString();
        PidText.Text = status.ProcessId?.ToString() ?? "—";
        UptimeText.Text = status.GetUptime(DateTimeOffset.UtcNow) is { } uptime ? $"{(int)uptime.TotalHours:00}:{uptime.Minutes:00}:{uptime.Seconds:00}" : "—";
        // A reported game id always wins. While Starting or Running without one, it shows a
        // waiting text; in any other state it shows a dash.
        GameIdText.Text = !string.IsNullOrWhiteSpace(status.GameId)
            ? status.GameId
            : status.State is ServerState.Starting or ServerState.Running
            ? (ViewModel.IsActiveCoreKeeper ? "Waiting for " + ViewModel.ActiveDisplayName + "…" : "Waiting for invite code…")
            : "—";
        LastErrorText.Text = status.LastError ?? string.Empty;
        SetServerStateVisual(status.State);
    }

    /// <summary>
    /// Running is green, the transitional and degraded states are amber, and Error is red; all of
    /// these glow. Stopped and any other state are grey with no effects.
    /// </summary>
    private void SetServerStateVisual(ServerState state)
    {
        var (color, isActive) = state switch
        {
            ServerState.Running => (Color.FromRgb(93, 224, 146), true),
            ServerState.Starting or ServerState.Stopping or ServerState.Degraded => (Color.FromRgb(240, 200, 108), true),
            ServerState.Error => (Color.FromRgb(236, 102, 113), true),
            _ => (Color.FromRgb(170, 183, 201), false)
        };

        ServerStatusBullet.Background = new SolidColorBrush(color);
        ServerStatusBullet.Effect = isActive ? new System.Windows.Media.Effects.DropShadowEffect { Color = color, BlurRadius = 14, ShadowDepth = 0, Opacity = 0.95 } : null;
        ServerStatusPill.BorderBrush = new SolidColorBrush(color);
        ServerStatusPill.BorderThickness = new Thickness(1);
        ServerStatusPill.Effect = isActive ? MainWindow.CreateGlow(color, 18, 0.48) : null;
        // The tile keeps the active profile's accent color, not the state color; the state only
        // decides whether the tile glows.
        var tileColor = Servers.GetProfileAccentColor(ViewModel.ActiveProfile?.Id);
        CoreKeeperTile.BorderBrush = new SolidColorBrush(tileColor);
        CoreKeeperTile.BorderThickness = new Thickness(4);
        CoreKeeperTile.Effect = isActive ? MainWindow.CreateGlow(tileColor, 13, 0.32) : null;
    }

    /// <summary>
    /// Maps a setting's display name to its input. "Maximum players" is redirected to the WindRose
    /// box when Core Keeper is not active, and unknown names are ignored.
    /// </summary>
    public void MarkInvalidInput(string settingName)
    {
        TextBox? box = settingName switch
        {
            "World name" => WorldNameTextBox,
            "Maximum players" => MaxPlayersTextBox,
            "Direct-connect port" => PortTextBox,
            "Server name" => WindRoseServerNameTextBox,
            _ => null
        };
        if (!ViewModel.IsActiveCoreKeeper && settingName == "Maximum players") box = WindRoseMaxPlayersTextBox;
        if (box is null) return;
        box.Background = _invalidInputBrush;
        box.BorderBrush = (Brush)FindResource("BadBrush");
    }

    /// <summary>
    /// Puts the normal background and LineBrush border back on all five inputs, which removes both
    /// dirty and invalid marks.
    /// </summary>
    private void ResetInputAppearance()
    {
        foreach (var box in new[] { WorldNameTextBox, MaxPlayersTextBox, PortTextBox })
        {
            box.Background = _normalInputBrush;
            box.BorderBrush = (Brush)FindResource("LineBrush");
        }
        foreach (var box in new[] { WindRoseServerNameTextBox, WindRoseMaxPlayersTextBox })
        {
            box.Background = _normalInputBrush;
            box.BorderBrush = (Brush)FindResource("LineBrush");
        }
    }

    /// <summary>
    /// Uses the same name-to-control mapping as MarkInvalidInput. Here it selects the badge shown
    /// next to the saved input.
    /// </summary>
    public void ShowSavedIndicator(string settingName)
    {
        Border? badge = settingName switch
        {
            "World name" => WorldNameSavedBadge,
            "Maximum players" => MaxPlayersSavedBadge,
            "Direct-connect port" => PortSavedBadge,
            "Server name" => WindRoseServerNameSavedBadge,
            _ => null
        };
        if (!ViewModel.IsActiveCoreKeeper && settingName == "Maximum players") badge = WindRoseMaxPlayersSavedBadge;
        if (badge is null) return;

        badge.Visibility = Visibility.Visible;
        if (!_savedBadgeTimers.TryGetValue(badge, out var timer))
        {
            timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(2.5)
            };
            // The tick hides the badge and stops its own timer, so it fires once per save. Saves
            // that arrive within 2.5 s restart the countdown and keep the badge visible until 2.5
            // s after the last one.
            timer.Tick += (_, _) =>
            {
                badge.Visibility = Visibility.Collapsed;
                if (_savedBadgeTimers.TryGetValue(badge, out var activeTimer)) activeTimer.Stop();
            };
            _savedBadgeTimers.Add(badge, timer);
        }

        timer.Stop();
        timer.Start();
    }

    public void ShowLoadedState()
    {
        CoreKeeperTile.Visibility = Visibility.Collapsed;
        EmptyGamesTile.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Collapses the same tiles as ShowLoadedState and also empties the log view.
    /// </summary>
    public void ShowEmptyState()
    {
        CoreKeeperTile.Visibility = Visibility.Collapsed;
        EmptyGamesTile.Visibility = Visibility.Collapsed;
        MainWindow.SetReadOnlyTextPreservingView(LogTextBox, string.Empty);
    }

    internal void ShowLog(string text) => MainWindow.SetReadOnlyTextPreservingView(LogTextBox, text);

    /// <summary>
    /// Core Keeper shows "online / max" using the max-players input, and WindRose shows the count
    /// alone. With null telemetry only a placeholder is written and the previous tooltip stays.
    /// </summary>
    internal void ShowPlayers(Peldedex.Core.Ipc.ServerTelemetryResult? telemetry)
    {
        if (telemetry is null)
        {
            PlayersText.Text = ViewModel.IsActiveCoreKeeper ? "— / " + MaxPlayersTextBox.Text : "—";
            return;
        }
        PlayersText.Text = ViewModel.IsActiveCoreKeeper
            ? $"{telemetry.PlayerActivity.OnlineCount?.ToString() ?? "—"} / {MaxPlayersTextBox.Text}"
            : telemetry.PlayerActivity.OnlineCount?.ToString() ?? "—";
        PlayersText.ToolTip = telemetry.PlayerActivity.Detail;
    }

    /// <summary>
    /// The enabled flag gates only the runtime-folder button; serviceActionsEnabled gates every
    /// other action. Most actions also require a selected profile and no running lifecycle
    /// operation for it.
    /// </summary>
    internal void SetActionsEnabled(bool enabled, bool serviceActionsEnabled)
    {
        var viewModel = ViewModel;
        var hasProfile = viewModel.ProfileId.HasValue;
        var profileId = viewModel.ProfileId.GetValueOrDefault();
        var operationRunning = hasProfile && Servers.LifecycleOperations.Contains(profileId);
        var canModifyGame = !operationRunning && GameServersViewModel.CanModifyGame(viewModel.LastServerState);
        var installation = hasProfile ? Servers.InstallationStatuses.GetValueOrDefault(profileId) : null;
        var installed = installation is not null && NativePresentationRules.CanStartInstalledPackage(installation.State);
        var installationActive = installation?.State == Peldedex.Core.Packages.GamePackageInstallationState.Installing;
        var installPackageAvailable = viewModel.ActiveProfile is not null && NativePresentationRules.CanUseGameInstallation(viewModel.ActiveProfile, viewModel.ManagementDetails);
        var firewall = hasProfile ? Servers.FirewallStatuses.GetValueOrDefault(profileId) : null;
        // Firewall actions apply when a rule is needed, any rule already exists, or the status
        // lists at least one program. Missing status makes all three tests false.
        var firewallApplicable = firewall?.IsNecessary == true || firewall?.AnyRulePresent == true || firewall?.Programs.Count > 0;
        var state = viewModel.LastServerState;
        AddGameButton.IsEnabled = serviceActionsEnabled && !hasProfile;
        InstallPackageButton.Visibility = hasProfile && !installed ? Visibility.Visible : Visibility.Collapsed;
        InstallPackageButton.IsEnabled = serviceActionsEnabled && !operationRunning && hasProfile && installation is not null && NativePresentationRules.CanRequestPackageInstallation(installation.State, installPackageAvailable, canModifyGame);
        StartServerButton.IsEnabled = serviceActionsEnabled && hasProfile && canModifyGame && installed;
        // Stop is allowed only while the server is Starting, Running or Stopping. Restart, two
        // lines below, is allowed only from Stopped or Error with an installed package.
        StopServerButton.IsEnabled = serviceActionsEnabled && !operationRunning && hasProfile && state is ServerState.Starting or ServerState.Running or ServerState.Stopping;
        RestartServerButton.IsEnabled = serviceActionsEnabled && !operationRunning && hasProfile && canModifyGame && installed && state is ServerState.Stopped or ServerState.Error;
        OpenPortsButton.IsEnabled = serviceActionsEnabled && hasProfile && canModifyGame && firewallApplicable && NativePresentationRules.CanUseFirewallAction(firewall?.AnyRulePresent == true, installation?.State);
        // An empty or rootless executable path yields no directory, so the button stays disabled.
        OpenRuntimeButton.IsEnabled = enabled && !operationRunning && hasProfile && Directory.Exists(Path.GetDirectoryName(ExecutablePathTextBox.Text));
        ImportWorldsButton.IsEnabled = serviceActionsEnabled && hasProfile && canModifyGame && !installationActive && viewModel.Capabilities.SupportsWorldImport;
        BackupRestoreButton.IsEnabled = serviceActionsEnabled && !operationRunning && hasProfile && !installationActive && viewModel.Capabilities.SupportsBackupRestore;
        // Without an active profile, removal is unavailable and the tooltip explains that service
        // verification is needed.
        var removal = viewModel.ActiveProfile is { } profile ? NativePresentationRules.PermanentRemoval(profile, viewModel.ManagementDetails) : (Available: false, Reason: "Permanent removal is unavailable until Peldedex Service verifies this server's removal support.");
        RemoveGameButton.IsEnabled = serviceActionsEnabled && hasProfile && canModifyGame && !installationActive && removal.Available;
        RemoveGameButton.ToolTip = removal.Reason;
        // Core Keeper inputs are editable only with service actions enabled, a selected profile, a
        // state that allows changes, and Core Keeper active. The lock tooltip names the state only
        // when the state is the cause.
        var editorLocked = !serviceActionsEnabled || !hasProfile || !canModifyGame || !viewModel.IsActiveCoreKeeper;
        foreach (var box in new[] { WorldNameTextBox, MaxPlayersTextBox, PortTextBox })
        {
            box.IsReadOnly = editorLocked;
            box.Cursor = editorLocked ? Cursors.No : Cursors.IBeam;
            box.ForceCursor = true;
            box.ToolTip = editorLocked && hasProfile && !canModifyGame
                ? $"Editing is locked while {viewModel.ActiveDisplayName} is {state.ToString().ToLowerInvariant()}. Stop the server before changing this setting."
                : box == WorldNameTextBox
                ? "The friendly world name passed to Core Keeper. Changes save automatically after a short pause while the server is stopped."
                : box == MaxPlayersTextBox
                ? "The maximum simultaneous player count, from 1 through 100. Changes save automatically after a short pause while the server is stopped."
                : "The Core Keeper direct-connect game port. Peldedex also opens the adjacent Steam query port. With 27015 selected, forward UDP 27015 and 27016 from your router to this computer.";
        }

        // WindRose inputs also require details that belong to the current profile, contain
        // settings, and mark the matching setting with CanEdit true. Otherwise they stay read-only
        // even while the server is stopped.
        var windRoseDetails = hasProfile && viewModel.ManagementDetails is { } details && details.ProfileId == profileId && details.Settings.Count > 0;
        foreach (var box in new[] { WindRoseServerNameTextBox, WindRoseMaxPlayersTextBox })
        {
            var matchingId = box == WindRoseServerNameTextBox ? "server-name" : "max-players";
            var setting = viewModel.ManagementDetails?.Settings.SingleOrDefault(candidate => string.Equals(candidate.Id, matchingId, StringComparison.Ordinal));
            var locked = !serviceActionsEnabled || !hasProfile || !canModifyGame || viewModel.IsActiveCoreKeeper || !windRoseDetails || setting?.CanEdit != true;
            box.IsReadOnly = locked;
            box.Cursor = locked ? Cursors.No : Cursors.IBeam;
            box.ForceCursor = true;
            box.ToolTip = locked && hasProfile && !canModifyGame
                ? $"Editing is locked while {viewModel.ActiveDisplayName} is {state.ToString().ToLowerInvariant()}. Stop the server before changing this setting."
                : setting?.HelpText ?? (box == WindRoseServerNameTextBox
                    ? "The public server name stored in WindRose's R5/ServerDescription.json. Changes save automatically while WindRose is stopped."
                    : "The maximum simultaneous player count stored in WindRose's R5/ServerDescription.json. Changes save automatically while WindRose is stopped.");
        }
    }
}
