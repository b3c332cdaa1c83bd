using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Peldedex.Core;
using Peldedex.Core.Activity;
using Peldedex.Core.Diagnostics;
using Peldedex.Core.Ipc;
using Peldedex.Core.Networking;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.Runtime;
using Peldedex.Core.Updates;

namespace Peldedex.Desktop;

public partial class MainWindow : Window, IDesktopShell, IPeldedexUpdateHandoff, IGameServersHost, IServerPageHost, IOperationsCenterHost, IServerTemplateHost
{
    private readonly Dictionary<Guid, string> _pendingActivityStops = new();
    /// <summary>
    /// One profile can have several entries; the profile and timestamp together form the key.
    /// </summary>
    private readonly HashSet<(Guid ProfileId, DateTimeOffset UtcTimestamp)> _announcedTimeLimitStops = new();
    /// <summary>
    /// Ordinal, so keys match only with exact case.
    /// </summary>
    private readonly HashSet<string> _licenceTransferOffered = new(StringComparer.Ordinal);
    // Refreshed with each inventory synchronisation so that closing the window while the
    // engine has died can still say which servers the data folder holds, so stopping them
    // before closing stays an option instead of finding out after the fact.
    private IReadOnlyList<string> _shutdownServerNames = Array.Empty<string>();
    private readonly Dictionary<Guid, List<TextBox>> _focusLogTextBoxes = new();
    private readonly List<Panel> _focusPlayerActivityPanels = new();
    private readonly ObservableCollection<ServerCardViewModel> _runningNow = new();
    // Every clickable element that carries text and can jump somewhere, in the order the
    // user would meet them. Built once from what the shell drew rather than hand-kept as
    // a second list of sections and claims that could disagree with it.
    private readonly List<QuickJumpEntry> _quickJumpEntries = new();
    // Area tag → the row of page sub-menu buttons it expanded. Sections that have none,
    // and every area other than the open one, simply have no entry.
    private readonly Dictionary<string, StackPanel> _pageSubMenus = new(StringComparer.Ordinal);
    private readonly PeldedexCompanionProcessManager _companionProcesses = new();
    private readonly PeldedexCompanionStartGate _companionStartGate = new();
    // One client per window, disposed when the window closes.
    private readonly HttpClient _webClient = new() { Timeout = TimeSpan.FromSeconds(2) };
    private DateTimeOffset _lastWebRuntimeCheckUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _lastPlayerActivityRefreshUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// MinValue makes the first check due at once; for connection tests the first tile refresh
    /// always runs them.
    /// </summary>
    private DateTimeOffset _lastConnectionTestRefreshUtc = DateTimeOffset.MinValue;

    /// <summary>Production constructor.</summary>
    public MainWindow() : this(false) { }

    internal MainWindow(bool packagedStartupSmoke)
    {
        // Must come before anything that touches named elements.
        InitializeComponent();
        InitializeLanguageSelector();
        RemotePortalSection.PublicIpv4EvidenceChanged += RenderHostPublicIpv4;
        // Every store created below depends on these paths.
        _paths = PeldedexPaths.Discover(AppContext.BaseDirectory);
        _alertDismissals = new OperationsAlertDismissalStore(_paths);
        _serverTileSortSettings = new ServerTileSortSettingsStore(_paths);
        InstallSectionNavigation();
        // Read before the pipe client opens.
        _steamManagedDistribution = SteamDistribution.IsActive(_paths);
        // Shell-owned interaction state is not an engine responsibility, so it
        // is stored in the desktop's own settings area rather than Core.
        _windowPlacementStore = new DesktopWindowPlacementStore(_paths);
        _firstRunSetupSettingsStore = new FirstRunSetupSettingsStore(_paths);
        // Throws if Windows reports no process path, so the window is never constructed without
        // one.
        _windowsStartupRegistration = new WindowsStartupRegistration(
            Environment.ProcessPath ?? throw new InvalidOperationException("Windows did not report the running Peldedex Desktop executable path."),
            _paths.RootDirectory);
        _savedWindowPlacement = _windowPlacementStore.LoadBestEffort();
        // An invalid saved placement leaves the default startup location in effect.
        if (DesktopWindowPlacementRules.IsValid(_savedWindowPlacement))
        {
            // Without Manual, WPF ignores Left and Top at startup.
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = _savedWindowPlacement.Left;
            Top = _savedWindowPlacement.Top;
            Width = _savedWindowPlacement.Width;
            Height = _savedWindowPlacement.Height;
        }
        SourceInitialized += MainWindow_SourceInitialized;
        _packagedStartupSmoke = packagedStartupSmoke;
        _client = DesktopServiceClients.Create(_paths.RootDirectory);
        AttachTiles();
        // This DispatcherTimer constructor starts the timer at once; the refresh timer is meant to
        // keep running.
        _refreshTimer = new DispatcherTimer(NormalRefreshInterval, DispatcherPriority.Background, OnRefreshTick, Dispatcher);
        _feedbackClearTimer = new DispatcherTimer(TransientFeedbackLifetime, DispatcherPriority.Background, OnFeedbackClear, Dispatcher);
        // The timers below are also started by their constructors, so each is stopped until
        // needed.
        _feedbackClearTimer.Stop();
        _shortcutOverlayTimer = new DispatcherTimer(TimeSpan.FromSeconds(8), DispatcherPriority.Background, (_, _) => CloseShortcutOverlay(), Dispatcher);
        _shortcutOverlayTimer.Stop();
        // The toast timer stops itself on its first tick, so each Start fires it exactly once.
        _copyConfirmationTimer = new DispatcherTimer(TimeSpan.FromSeconds(3), DispatcherPriority.Background, (sender, _) =>
        {
            if (sender is DispatcherTimer timer)
                timer.Stop();
            CopyConfirmationToast.Visibility = Visibility.Collapsed;
        }, Dispatcher);
        _copyConfirmationTimer.Stop();
        _successfulInstallationFeedbackTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(100), DispatcherPriority.Background,
            (_, _) => _servers.RefreshSuccessfulInstallationFeedback(), Dispatcher);
        _successfulInstallationFeedbackTimer.Stop();
        if (!_successButtonHandlerRegistered)
        {
            // Class handlers apply to every button in the process and cannot be removed, so this
            // must happen once; handledEventsToo lets even clicks already handled reach it.
            EventManager.RegisterClassHandler(typeof(System.Windows.Controls.Primitives.ButtonBase),
                System.Windows.Controls.Primitives.ButtonBase.ClickEvent,
                new RoutedEventHandler(OnNativeButtonClick), handledEventsToo: true);
            _successButtonHandlerRegistered = true;
        }
        Loaded += MainWindow_Loaded;
        NativeWindowChrome.Attach(this);
        TaskbarButtonKeeper.Attach(this);
        Closing += MainWindow_Closing;
        Closed += (_, _) =>
        {
            // Every timer is stopped so no tick reaches a closed window, and the HTTP client is
            // released.
            _refreshTimer.Stop();
            ServerEditor.StopTimers();
            _feedbackClearTimer.Stop();
            _shortcutOverlayTimer.Stop();
            _copyConfirmationTimer.Stop();
            _successfulInstallationFeedbackTimer.Stop();
            _servers.StopTimers();
            _webClient.Dispose();
        };
        Title = "Peldedex " + GetVersion() + " — Dedicated Server Manager";
        TitleBar.Version = GetVersion();
        HostText.Text = $"Computer Name: {Environment.MachineName}";
        // Null when no usable IPv4 address exists; copying is then disabled.
        _lanIpAddress = NativePresentationRules.GetCanonicalIpv4OrNull(GetLanAddress());
        IpText.Text = $"LAN IP: {_lanIpAddress ?? "unavailable"}";
        LanIpCopyButton.IsEnabled = _lanIpAddress is not null;
        FirewallProfileText.Text = "Network profile: " + GetActiveFirewallProfile().DisplayName;
        SetServiceState(ReadinessState.Starting, "Peldedex engine connecting…");
        SetWebState(ReadinessState.Starting, "Local Peldedex Web Control starting…");
    }

    private static void OnNativeButtonClick(object sender, RoutedEventArgs e)
    {
        // The static handler reaches the window through the application; it does nothing before
        // load or once shutdown has begun.
        if (Application.Current?.MainWindow is MainWindow window && window.IsLoaded && !window._shutdownRequested)
            window._servers.ClearVisibleCompletions();
    }

    private static bool IsServiceRequestFailure(Exception exception) => ViewModelBase.IsServiceRequestFailure(exception);

    private void RenderHostPublicIpv4(string publicIpv4)
    {
        _externalIpAddress = NativePresentationRules.GetCanonicalIpv4OrNull(publicIpv4);
        HostPublicIpv4Text.Text = NativePresentationRules.FormatHostPublicIpv4(_externalIpAddress);
        ExternalIpCopyButton.IsEnabled = _externalIpAddress is not null;
    }

    // Both IP rows use the shell's captured Windows clipboard instead of
    // leaving copying to a browser page or a manual selection inside the UI.
    private async void CopyHostIpButton_Click(object sender, RoutedEventArgs e)
    {
        // The address comes from the button's name; any other sender yields null and returns at
        // the check below.
        var ipAddress = sender is Button button
            ? button.Name switch
            {
                "LanIpCopyButton" => _lanIpAddress,
                "ExternalIpCopyButton" => _externalIpAddress,
                _ => null
            }
            : null;
        var displayName = sender == LanIpCopyButton ? "LAN IP" : "External IP";
        // Canonicalised again so only a well-formed IPv4 string reaches the clipboard.
        var clipboardText = NativePresentationRules.GetCanonicalIpv4OrNull(ipAddress);
        if (clipboardText is null)
        {
            return;
        }
        // The clipboard is a shared Windows resource, so another application can
        // hold it briefly; SetText can then throw COM/ExternalException.
        if (await NativeClipboard.TrySetTextAsync(clipboardText))
        {
            SetFeedback($"{displayName} copied to the Windows clipboard.", FeedbackKind.Success);
            ShowCopyConfirmation($"{displayName} copied to clipboard.");
        }
        else
        {
            SetFeedback("The Windows clipboard is busy. Try Copy again.", FeedbackKind.Warning);
        }
    }

    private async void CheckForPeldedexUpdateButton_Click(object sender, RoutedEventArgs e)
    {
        await PeldedexUpdatesCard.ViewModel.CheckOrInstallAsync();
    }

    private void RefreshPeldedexUpdatePrompts()
    {
        // With no pending update the top-bar button is hidden and its text and tooltip cleared.
        var version = PeldedexUpdatesCard.ViewModel.PendingUpdate?.AvailableVersion;
        TopBarPeldedexUpdateButton.Visibility = version is null ? Visibility.Collapsed : Visibility.Visible;
        TopBarPeldedexUpdateButton.Content = version is null ? string.Empty : $"Update Peldedex to {version}";
        TopBarPeldedexUpdateButton.ToolTip = version is null ? null
            : $"Downloads, verifies and installs Peldedex {version}, the same as Update on Host and updates. Peldedex asks first; running game servers keep running.";
    }

    private async Task RefreshAsync()
    {
        // ProfileId is dereferenced right after, so a profile must be loaded here.
        _page.EnsureProfileLoaded();
        var status = await _client.SendAsync<ServerIdPayload, ServerStatus>(PipeOperation.GetServerStatus,
            new ServerIdPayload(_page.ProfileId!.Value));
        // Marked online only after GetStatus succeeds; a failure leaves the engine state
        // unchanged.
        _serviceOnline = true;
        SetServiceState(ReadinessState.Ready, "Peldedex engine Ready");
        _page.RenderStatus(status);
        await _page.RefreshManagementDetailsBestEffortAsync(false);
        await RefreshServerCardsAsync();
        await RefreshTelemetryBestEffortAsync();
    }

    private async Task RefreshServerCardsAsync()
    {
        // Not awaited; skipped while the startup inventory loads or the engine is offline.
        if (!_startupInventoryLoading && _serviceOnline && _servers.AdapterPackageCheckDue)
            _servers.CheckAdapterPackageVersionsAsync();
        var servers = await ReadServerInventoryAsync();
        var currentIds = servers.Select(server => server.ProfileId).ToHashSet();
        // A deletion may come from another Peldedex window or from an
        // older local backup restore. Dashboard must follow authority,
        // not retain an abandoned fallback from its idempotent initialisation.
        _servers.ForgetRemovedServers(currentIds);
        // Every row is read in parallel, with an upper bound so the probes do not
        // grow without limit as more servers are added.
        var refreshConnectionTests = DateTimeOffset.UtcNow - _lastConnectionTestRefreshUtc >= TimeSpan.FromSeconds(10);
        // At most four tiles refresh at once.
        var tileRefresh = new SemaphoreSlim(4);
        try
        {
            await Task.WhenAll(servers
                .Select(async server =>
                {
                    await tileRefresh.WaitAsync();
                    try
                    {
                        await _servers.RefreshServerCardBestEffortAsync(server, refreshConnectionTests);
                    }
                    finally
                    {
                        tileRefresh.Release();
                    }
                }));
        }
        finally
        {
            // Disposed only after every tile task has finished.
            tileRefresh.Dispose();
        }
        // Only details for profiles still present whose own ProfileId matches their key are used.
        var projectedAccents = _servers.ManagementDetails
            .Where(pair => _servers.Profiles.ContainsKey(pair.Key) && pair.Value.ProfileId == pair.Key)
            .ToDictionary(pair => pair.Key, pair => pair.Value.Package.AccentColor);
        // Keep the projected package accents in step with the current inventory.
        RemotePortalSection.SetProjectedPackageAccents(projectedAccents);
        ManagedPortsSection.SetProjectedPackageAccents(projectedAccents);
        // Stamped only after the whole pass; if a tile refresh throws, the stamp stays old and the
        // next call retries the tests.
        if (refreshConnectionTests)
            _lastConnectionTestRefreshUtc = DateTimeOffset.UtcNow;
        await RefreshDurablePeldedexActivityBestEffortAsync();
        _servers.UpdateServerCards(servers);
        // Derived rows must observe each inventory snapshot only after its tiles have been
        // applied; before that, the preceding snapshot and an intentional empty state collide.
        if (!_startupInventoryLoading && ManagedPortsSection.ViewModel is { } managedPorts)
            await managedPorts.RefreshIfServersChangedAsync();
        // After every tile is current, restate the selected project from its own server's record.
        if (_page.ProfileId is { } selectedId && _servers.InstallationStatuses.TryGetValue(selectedId, out var selectedStatus))
            _page.RenderInstallationStatus(selectedStatus);
    }

    private async Task RefreshDurablePeldedexActivityBestEffortAsync()
    {
        if (await _operations.RefreshDurableAsync() is { } activity)
            ReportFinishedActivityStops(activity);
        // History is refreshed only while its first page is shown, so a user viewing an older page
        // is not moved.
        if (_operations.HistoryPageIndex == 0)
            await _operations.RefreshHistoryAsync(0);
    }

    private async Task RefreshTelemetryBestEffortAsync()
    {
        if (_page.ProfileId is not { } profileId)
            return;
        try
        {
            var telemetry = await _client.SendAsync<ServerIdPayload, ServerTelemetryResult>(
                PipeOperation.GetServerTelemetry, new ServerIdPayload(profileId));
            ServerEditor.ShowPlayers(telemetry);
        }
        catch
        {
            // Any failure clears the player view rather than leaving stale players.
            ServerEditor.ShowPlayers(null);
        }
    }

    private async Task RefreshLogAsync()
    {
        if (_page.ProfileId is not { } profileId)
        {
            // With no selected server the editor log is cleared.
            ServerEditor.ShowLog(string.Empty);
            return;
        }
        var expandedCard = _servers.Cards.FirstOrDefault(card => card.ProfileId == profileId);
        if (expandedCard is null || !expandedCard.IsDetailsExpanded)
        {
            // Collapsed rows skip the log read and leave the editor's log empty.
            ServerEditor.ShowLog(string.Empty);
            return;
        }
        // One TailLog round trip refreshes this server's card and the visible Edit drawer.
        await _servers.RefreshTileLogBestEffortAsync(profileId);
        ServerEditor.ShowLog(NativePresentationRules.FormatRecentLogText(
            _servers.Logs.GetValueOrDefault(profileId)));
    }

    private void UpdateTileRecentLog(ServerCardViewModel tile, string text)
    {
        var logTextBox = FindTileRecentLogTextBox(tile);
        // The offset is captured before the text changes, since the new text can move it.
        if (logTextBox is not null)
            tile.LogViewport.BeginContentUpdate(logTextBox.VerticalOffset);
        tile.SetRecentLog(text);
        if (logTextBox is null)
            return;
        // The property change has just asked a future layout pass to measure a possibly
        // new text extent. An already-posted reveal must not run ahead of that pass.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            var (followNewLines, offsetToPreserve) = tile.LogViewport.CompleteContentUpdate();
            // A user may scroll after this tile text refresh and before its retry. Follow new
            // lines already at bottom; otherwise restore the control's clamped current offset.
            if (followNewLines)
                logTextBox.ScrollToEnd();
            else
                logTextBox.ScrollToVerticalOffset(offsetToPreserve);
        });
    }
}
