/*
 * Exposes the main window's private state and UI helpers to separately built view models and
 * sections through explicit interface members, wires those parts together once, and supervises the
 * local Service and Web companion processes. AttachTiles creates the server list, editor page,
 * operations center and Steam consoles, attaches each section, and links their events so that a
 * card change rebuilds the navigation menu and the operations center. The Service path pings
 * first, launches the executable through the shared start gate only when no matching process
 * exists, and then polls. The Web path probes a health endpoint, checks the runtime and launches
 * in the same way. Every launch checks _shutdownRequested, successful pings set _serviceOnline,
 * and the recovery flags stop overlapping attempts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using Peldedex.Core;
using Peldedex.Core.IO;
using Peldedex.Core.Ipc;
using Peldedex.Core.ManagedPorts;
using Peldedex.Core.Paths;
using Peldedex.Core.RemotePortal;
using Microsoft.Win32;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace Peldedex.Desktop;

public partial class MainWindow : Window, IDesktopShell, IPeldedexUpdateHandoff, IGameServersHost, IServerPageHost, IOperationsCenterHost, IServerTemplateHost
{
    /// <summary>
    /// Explicit implementations keep these shell members off MainWindow's public surface, so they
    /// are reachable only through the interface. Each one reads the window's field at call time, so
    /// callers always see the current value.
    /// </summary>
    PeldedexServiceClient IDesktopShell.Client => _client;
    PeldedexPaths IDesktopShell.Paths => _paths;
    bool IDesktopShell.ServiceOnline => _serviceOnline;
    bool IDesktopShell.IsBusy => _busy;
    bool IDesktopShell.ShutdownRequested => _shutdownRequested;
    /// <summary>
    /// The shell's showDialog flag is passed to SetFeedback as showToast.
    /// </summary>
    void IDesktopShell.Feedback(string message, FeedbackKind kind, bool addToActivity, bool showDialog, bool announceAssertive) =>
        SetFeedback(message, kind, addToActivity: addToActivity, showToast: showDialog, announceAssertive: announceAssertive);

    Task IDesktopShell.RunUiOperationAsync(Func<Task> action) => RunUiOperationAsync(action);

    bool IDesktopShell.Confirm(string title, string heading, string message, string primaryText,
        string cancelText, DsmDialogKind kind, bool defaultToCancel, bool closeAfterConfirm)
        => DsmDialogWindow.Confirm(this, title, heading, message, primaryText, kind, cancelText, defaultToCancel,
            closeAfterConfirm: closeAfterConfirm);

    void IDesktopShell.ShowMessage(string title, string heading, string message, DsmDialogKind kind)
        => DsmDialogWindow.ShowMessage(this, title, heading, message, kind);

    /// <summary>
    /// Setting Owner before ShowDialog keeps the modal dialog tied to this window. ShowDialog
    /// blocks until the dialog closes and returns its DialogResult.
    /// </summary>
    bool? IDesktopShell.ShowDialog(Window dialog)
    {
        dialog.Owner = this;
        return dialog.ShowDialog();
    }

    /// <summary>
    /// The shutdown flags are set and the start gate is told to shut down before anything else.
    /// After that, StartServiceCompanion and StartWebCompanion both return null, so no companion
    /// can be launched while the updater takes over. Autosave and the refresh timer are stopped so
    /// the window stops calling the service, and the terminal-request flag is cleared before the
    /// updater is started or resumed.
    /// </summary>
    void IPeldedexUpdateHandoff.StartUpdater(
        ProcessStartInfo startInfo, string failure)
    {
        _shutdownRequested = true;
        _exitInProgress = true;
        _companionStartGate.RequestShutdown();
        ServerEditor.StopAutoSave();
        _refreshTimer.Stop();
        _terminalRequestWasSent = false;
        StartUpdaterOrResume(startInfo, failure);
    }

    Task IPeldedexUpdateHandoff.CompleteHandoffShutdownAsync(
        IReadOnlyList<ServerListItem> runningServers)
        => CompleteUpdateHandoffShutdownAsync(runningServers);

    /// <summary>
    /// The page's activity title reaches SetFeedback as activityTitleOverride.
    /// </summary>
    void IServerPageHost.Feedback(string message, FeedbackKind kind,
        string? activityTitle, string? terminalActivityStatus)
        => SetFeedback(message, kind, activityTitleOverride: activityTitle,
            terminalActivityStatus: terminalActivityStatus);

    ActiveFirewallProfile IServerPageHost.ActiveFirewallProfile
        => GetActiveFirewallProfile();

    void IServerPageHost.ShowFirewallProfile(string displayName)
        => FirewallProfileText.Text = "Network profile: " + displayName;

    Task IServerPageHost.RefreshAsync() => RefreshAsync();
    Task IServerPageHost.RefreshServerCardsAsync() => RefreshServerCardsAsync();
    Task IServerPageHost.LoadProfileAsync() => LoadProfileAsync();
    Task IServerPageHost.RefreshLogAsync() => RefreshLogAsync();
    Task IServerPageHost.RefreshDurableActivityAsync()
        => RefreshDurablePeldedexActivityBestEffortAsync();
    void IServerPageHost.RefreshActionButtons() => RefreshActionButtons();
    void IServerPageHost.UpdateRefreshCadence()
        => UpdateRefreshCadenceForPackageInstallation();
    void IServerPageHost.NavigateToSection(string tag) => NavigateToSection(tag);
    /// <summary>
    /// Waiting for firewall authorization is shown as Starting, not Error, so the web badge does
    /// not report a failure while Windows is asking the user.
    /// </summary>
    void IServerPageHost.ShowWebAuthorizationPending()
        => SetWebState(ReadinessState.Starting,
            "Local Peldedex Web Control · Waiting for Windows Firewall authorization…");
    Task IServerPageHost.RefreshWebReadinessAsync() => RefreshWebReadinessAsync();

    IReadOnlyList<ActivityEntry> IGameServersHost.Activities
        => _operations.Activities;

    /// <summary>
    /// The null-forgiving operator only silences the nullable warning. If the section has no
    /// ViewModel yet, the result is still null.
    /// </summary>
    ManagedPortsStatus? IGameServersHost.ManagedPortsStatus
        => ManagedPortsSection.ViewModel?.Status!;

    System.Windows.Media.Brush IGameServersHost.FindBrush(string key) => (System.Windows.Media.Brush)FindResource(key);
    ServerExternalPortTestStatus? IGameServersHost.GetExternalPortTestStatus(
        Guid profileId)
        => RemotePortalSection.GetExternalPortTestStatus(profileId);
    Task IGameServersHost.RefreshRemotePortalAsync()
        => RemotePortalSection.RefreshStatusBestEffortAsync(force: true);
    void IGameServersHost.ShowTileRecentLog(ServerCardViewModel tile, string text)
        => UpdateTileRecentLog(tile, text);

    string? IGameServersHost.LanIpAddress => _lanIpAddress;
    string? IGameServersHost.ExternalIpAddress => _externalIpAddress;
    void IGameServersHost.ShowCopyConfirmation(string message)
        => ShowCopyConfirmation(message);
    /// <summary>
    /// The pending state of installation success feedback is carried only by whether this timer is
    /// enabled.
    /// </summary>
    void IGameServersHost.SetCompletionFeedbackPending(bool pending)
        => _successfulInstallationFeedbackTimer.IsEnabled = pending;
    /// <summary>
    /// FeedbackBorder doubles as the view that shows update-all progress.
    /// </summary>
    IUpdateAllView IGameServersHost.UpdateAllView => FeedbackBorder;
    Task<PortalUpdateOutcome> IGameServersHost.InstallConfirmedPortalUpdateAsync()
        => RemotePortalSection.InstallConfirmedPortalUpdateAsync();
    void IGameServersHost.RebuildOperationsCenter() => RebuildOperationsCenter();

    void IOperationsCenterHost.StopActivity(object sender, RoutedEventArgs e)
        => StopActivityButton_Click(sender, e);
    void IOperationsCenterHost.RunMissedSchedule(object sender, RoutedEventArgs e)
        => HostPowerCard.ViewModel.RunMissedScheduleAsync();
    /// <summary>
    /// The sender must be a FrameworkElement whose DataContext is a server card. Any other sender
    /// is ignored. The method is async void only so it can match the routed-event handler
    /// signature.
    /// </summary>
    async void IOperationsCenterHost.UpdateGame(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: ServerCardViewModel item })
            await _servers.UpdateAsync(item);
    }
    async void IOperationsCenterHost.UpdateAdapterPackage(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: ServerCardViewModel item })
            await _servers.UpdateAdapterPackageAsync(item);
    }
    void IOperationsCenterHost.DownloadPrerequisite(object sender, RoutedEventArgs e)
        => PrerequisiteDownload_Click(sender, e);
    void IOperationsCenterHost.ManageServer(object sender, RoutedEventArgs e)
        => TileManageServerButton_Click(sender, e);
    void IOperationsCenterHost.HistoryPageFailed() => ShowTileFeedback(
        "Could not show that page of the Operations Center: Peldedex.Service did not answer. The page shown is unchanged.",
        false, addToActivity: false);
    void IOperationsCenterHost.SteamConsoleLoaded(object sender, RoutedEventArgs e)
        => _steamConsoles.BoxLoaded(sender);
    void IOperationsCenterHost.SteamConsoleScrolled(object sender, System.Windows.Controls.ScrollChangedEventArgs e)
        => _steamConsoles.BoxScrolled(sender, e);
    void IOperationsCenterHost.SteamConsoleUnloaded(object sender, RoutedEventArgs e)
        => _steamConsoles.BoxUnloaded(sender);
    void IOperationsCenterHost.SteamConsoleVisibilityChanged(
        object sender, DependencyPropertyChangedEventArgs e)
        => _steamConsoles.BoxVisibilityChanged(sender, e);
    void IOperationsCenterHost.SteamConsoleDataContextChanged(
        object sender, DependencyPropertyChangedEventArgs e)
        => _steamConsoles.BoxDataContextChanged(sender);
    Task IOperationsCenterHost.UpdateAllAsync(PortalOperationsUpdateNotice portal,
        IReadOnlyList<ServerCardViewModel> packages,
        IReadOnlyList<ServerCardViewModel> servers)
        => _servers.UpdateAllAsync(portal, packages, servers);
    Task IOperationsCenterHost.InstallPortalUpdateAsync()
        => RemotePortalSection.InstallAvailablePortalUpdateAsync();
    /// <summary>
    /// If the dismissal cannot be saved, the method returns before rebuilding, so the alert stays
    /// on screen. The cards are refreshed only while the service is online, and a failed refresh
    /// becomes a warning. The operations center is rebuilt in both of those cases.
    /// </summary>
    async Task IOperationsCenterHost.DismissAlertsAsync(IEnumerable<string> keys)
    {
        if (!await _operations.DismissAsync(keys))
        {
            SetFeedback("The alert acknowledgement could not be saved. The alert remains visible.", FeedbackKind.Warning);
            return;
        }

        if (_serviceOnline)
        {
            try { await RefreshServerCardsAsync(); }
            catch (Exception exception)
            {
                SetFeedback("Alert cleared; current server state could not be refreshed: " + exception.Message,
                    FeedbackKind.Warning);
            }
        }
        RebuildOperationsCenter();
    }

    GameServersViewModel IServerTemplateHost.Servers => _servers;
    void IServerTemplateHost.OpenServerPage(Guid profileId) => NavigateToServerPage(profileId);
    void IServerTemplateHost.OpenManagedPortsBadge(object sender, RoutedEventArgs e)
        => ManagedPortsBadgeButton_Click(sender, e);
    void IServerTemplateHost.FocusJump(object sender, RoutedEventArgs e)
        => FocusJumpButton_Click(sender, e);
    void IServerTemplateHost.FocusPopOut(object sender, RoutedEventArgs e)
        => FocusPopOutButton_Click(sender, e);
    void IServerTemplateHost.FocusLogLoaded(object sender, RoutedEventArgs e)
        => FocusLogTextBox_Loaded(sender, e);
    void IServerTemplateHost.FocusLogUnloaded(object sender, RoutedEventArgs e)
        => FocusLogTextBox_Unloaded(sender, e);
    void IServerTemplateHost.TileRecentLogScrolled(object sender,
        ScrollChangedEventArgs e)
        => TileRecentLogTextBox_ScrollChanged(sender, e);
    void IServerTemplateHost.FocusPlayerActivityLoaded(object sender, RoutedEventArgs e)
        => FocusPlayerActivityPanel_Loaded(sender, e);
    void IServerTemplateHost.FocusPlayerActivityUnloaded(object sender, RoutedEventArgs e)
        => FocusPlayerActivityPanel_Unloaded(sender, e);
    void IServerTemplateHost.FocusPlayerActivityDataContextChanged(
        object sender, DependencyPropertyChangedEventArgs e)
        => FocusPlayerActivityPanel_DataContextChanged(sender, e);

    /// <summary>
    /// The order of steps matters. _servers is created first because almost every later step
    /// receives it. _page can only be read from ServerEditor after ServerEditor.Attach has run.
    /// _operations must exist before FeedbackBorder, the Steam consoles and the portal event can
    /// use it. Page and Operations are assigned to _servers after construction because each of
    /// those objects also takes _servers.
    /// </summary>
    private void AttachTiles()
    {
        _servers = new GameServersViewModel(this, this);
        _servers.CardsUpdated += () =>
        {
            foreach (var item in _servers.Cards)
            {
                // AttachTiles can run once for a WPF instance, but defend
                // against unexpected replacement or shared template reuse.
                item.PropertyChanged -= ServerCard_ErrorChanged;
                item.PropertyChanged += ServerCard_ErrorChanged;
            }
            // After every card update, the navigation menu, the operations center and the
            // installation-success feedback are refreshed, so all three reflect the new card set.
            UpdateNavigationServersMenu();
            RebuildOperationsCenter();
            _servers.RefreshSuccessfulInstallationFeedback();
        };
        // The saved sort mode is applied before the pop-out hosts bind to Cards, so the first
        // layout already uses it.
        _servers.SortMode = _serverTileSortSettings.Load();
        UpdateRunningFirstToggle();
        NavigationRunningFirstButton.IsEnabled = true;
        ServerPopOutHosts.ItemsSource = _servers.Cards;
        ServerEditor.Attach(this, _servers, this);
        _page = ServerEditor.ViewModel;
        _servers.Page = _page;
        _operations = new OperationsCenterViewModel(this, _servers, _alertDismissals);
        _servers.Operations = _operations;
        _operations.Changed += RebuildOperationsCenter;
        FeedbackBorder.Attach(_operations, this);
        // Portal availability changes are pushed into the operations model, and the operations
        // center is rebuilt straight away. Without the rebuild, the portal update notice would
        // stay stale until some other change.
        RemotePortalSection.UpdateAvailabilityChanged += (status, busy) =>
        {
            _operations.SetPortalStatus(status, busy);
            RebuildOperationsCenter();
        };
        _steamConsoles = new SteamConsoleController(
            new SteamConsoleViewModel(this, _operations), _operations, Dispatcher);
        ServerTileTemplates.Host = this;
        HostPowerCard.Attach(this, _windowsStartupRegistration, RefreshActionButtons);
        ManagedPortsSection.Attach(this, _servers, ShowManagedPortsConflict);
        DiagnosticsSection.Attach(this);
        WebAccessSection.Attach(this);
        DiscordSection.Attach(this);
        PeldedexUpdatesCard.Attach(this, this, _steamManagedDistribution);
        // The pending-update handler is subscribed before rollback availability is refreshed, so a
        // change raised by that refresh is not missed.
        PeldedexUpdatesCard.ViewModel.PendingUpdateChanged +=
            RefreshPeldedexUpdatePrompts;
        PeldedexUpdatesCard.ViewModel.RefreshRollbackAvailability();
    }

    /// <summary>
    /// _page is assigned in AttachTiles. These forwarders must not run before it.
    /// </summary>
    private Task<bool> OpenAddGameServerGalleryAsync() => _page.OpenAddGameServerGalleryAsync();
    internal Task OpenRestoreFromOffsiteAsync() => _page.OpenRestoreFromOffsiteAsync();
    private void ShowManagedPortsConflict(Visibility visibility, string text)
        => FeedbackBorder.ShowPortConflict(visibility, text);

    private async void OpenWebButton_Click(object sender, RoutedEventArgs e)
        => await RunUiOperationAsync(() => OpenWebPageAsync("/"));

    private async void SetupGuideButton_Click(object sender, RoutedEventArgs e)
    {
        // Usage statistics are refreshed only when the guide reports that it actually opened.
        var opened = await ShowFirstRunSetupIfNeededAsync(true);
        if (opened) await RefreshUsageStatisticsAsync();
    }

    /// <summary>
    /// Returns at once after shutdown or while another recovery is running, so only one reconnect
    /// sequence runs at a time. Each step depends on the previous one: the service is started or
    /// reached, the profile and inventory are reloaded, power state is refreshed, the selected
    /// server is refreshed only if one is chosen, and then the portal is refreshed. On failure the
    /// service is marked offline and the action buttons are re-enabled. The flag is cleared in
    /// finally so that a later call can try again.
    /// </summary>
    private async Task RecoverServiceBestEffortAsync(Exception originalError)
    {
        if (_shutdownRequested || _serviceRecoveryInProgress) return;
        _serviceRecoveryInProgress = true;
        _serviceOnline = false;
        SetServiceState(ReadinessState.Starting, "Peldedex engine reconnecting…");
        SetFeedback("Peldedex's local engine did not answer (" + originalError.Message + "). Reconnecting automatically…", FeedbackKind.Warning);
        try
        {
            await EnsureServiceAsync();
            await LoadProfileAsync();
            await HostPowerCard.ViewModel.RefreshBestEffortAsync(force: true);
            if (_page.ProfileId.HasValue) await RefreshAsync();
            await RemotePortalSection.RefreshStatusBestEffortAsync(force: true);
            SetFeedback("Peldedex's local engine is ready again.", FeedbackKind.Success);
        }
        catch (Exception recoveryError)
        {
            _serviceOnline = false;
            SetServiceState(ReadinessState.Error, "Peldedex engine unavailable · retrying automatically…");
            SetFeedback("Peldedex could not reconnect yet: " + recoveryError.Message + " Desktop will try again automatically.", FeedbackKind.Error);
            SetActionButtonsEnabled(true);
        }
        finally
        {
            _serviceRecoveryInProgress = false;
        }
    }

    /// <summary>
    /// A successful first ping finishes at once. A compatibility exception is rethrown unchanged
    /// instead of being treated as an absent service, so it never leads to a launch or to polling.
    /// Any other failure leads to a launch when no non-helper Service process exists for that path.
    /// Otherwise the method waits on the existing process without a handle, so the early-exit check
    /// in WaitForServiceAsync is skipped.
    /// </summary>
    private async Task EnsureServiceAsync()
    {
        try
        {
            var ping = await _client.PingAsync();
            _serviceOnline = true;
            SetServiceState(ReadinessState.Ready, "Peldedex engine Ready · " + ping.ServiceVersion);
        }
        catch (PeldedexServiceCompatibilityException)
        {
            throw;
        }
        catch
        {
            var servicePath = FindServiceExecutable();
            Process? launchedProcess = null;
            if (!_companionProcesses.HasNonHelperServiceProcess(servicePath))
            {
                launchedProcess = StartServiceCompanion();
            }
            else
            {
                // A bounded retry is already waiting for the existing process.
                SetServiceState(ReadinessState.Starting, "Peldedex engine busy · reconnecting…");
            }
            await WaitForServiceAsync(launchedProcess);
        }
    }

    private Process? StartServiceCompanion()
    {
        // Never launch Service after shutdown has won.
        if (_shutdownRequested) return null;
        EnsureUnelevatedDesktop();
        var executable = FindServiceExecutable();
        // The window is hidden and no shell is used. --home passes the Peldedex root directory to
        // the service.
        var startInfo = new ProcessStartInfo
        {
            FileName = executable,
            WorkingDirectory = Path.GetDirectoryName(executable),
            UseShellExecute = false,
            CreateNoWindow = true
        };
        startInfo.ArgumentList.Add("--home");
        startInfo.ArgumentList.Add(_paths.RootDirectory);
        // Shutdown is checked again here because the elevation check and the executable lookup run
        // between this point and the first check.
        if (_shutdownRequested) return null;
        Process? launchedProcess = null;
        // The gate repeats the presence check and starts the process only if none is found. When
        // it declines, null is returned and no Starting state is shown. A null result from
        // Process.Start is turned into an exception.
        if (!_companionStartGate.TryStartIfAbsent(
            () => _companionProcesses.HasNonHelperServiceProcess(executable),
            () => launchedProcess = Process.Start(startInfo)
                ?? throw new InvalidOperationException("Windows did not return the started Peldedex.Service process.")))
        {
            return null;
        }
        SetServiceState(ReadinessState.Starting, "Peldedex engine starting…");
        return launchedProcess;
    }

    private async Task WaitForServiceAsync(Process? launchedProcess = null)
    {
        try
        {
            Exception? last = null;
            // Up to 80 attempts, each one after a 250 ms delay, give about 20 seconds of waiting
            // plus the time the pings take. The first ping is sent only after the first delay.
            for (var attempt = 0; attempt < 80; attempt++)
            {
                await Task.Delay(250);
                try
                {
                    var ping = await _client.PingAsync();
                    _serviceOnline = true;
                    SetServiceState(ReadinessState.Ready, "Peldedex engine Ready · " + ping.ServiceVersion);
                    return;
                }
                catch (PeldedexServiceCompatibilityException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    last = exception;
                }

                // The process is checked for exit only after a failed ping. Its exit code goes
                // into the message, and the last ping error becomes the inner exception.
                if (launchedProcess is not null && launchedProcess.HasExited)
                    throw new InvalidOperationException(
                        $"Peldedex.Service exited during startup with code {launchedProcess.ExitCode} before its named pipe became ready.", last);
            }
            throw new InvalidOperationException("Peldedex.Service did not become ready: " + last?.Message);
        }
        finally
        {
            // Disposing releases the process handle. It does not stop the service.
            launchedProcess?.Dispose();
        }
    }

    private async Task EnsureWebControlBestEffortAsync()
    {
        if (_shutdownRequested) return;
        var initialState = await ProbeWebControlAsync();
        // A 503 from the health endpoint still counts as Web being ready. Only the wording changes
        // to say that the engine is still connecting.
        if (initialState == WebProbeState.Ready)
        {
            SetWebState(ReadinessState.Ready, LocalWebReadyText(engineConnecting: false));
            return;
        }
        if (initialState == WebProbeState.WaitingForEngine)
        {
            SetWebState(ReadinessState.Ready, LocalWebReadyText(engineConnecting: true));
            return;
        }
        try
        {
            var executable = FindWebExecutable();
            // A missing runtime ends the attempt quietly, because EnsureWebRuntimeAvailableAsync
            // has already reported it.
            if (!await EnsureWebRuntimeAvailableAsync(executable)) return;
            Process? launchedProcess = null;
            if (!IsCompanionRunning(executable, "Peldedex.Web"))
            {
                launchedProcess = StartWebCompanion();
            }
            else
            {
                SetWebState(ReadinessState.Starting, "Local Peldedex Web Control starting…");
            }

            try
            {
                // 40 probes 250 ms apart give about 10 seconds. At attempt 7, roughly 2 seconds
                // in, one warning is shown and polling continues.
                for (var attempt = 0; attempt < 40; attempt++)
                {
                    await Task.Delay(250);
                    var probe = await ProbeWebControlAsync();
                    if (probe is WebProbeState.Ready or WebProbeState.WaitingForEngine)
                    {
                        SetWebState(ReadinessState.Ready, probe == WebProbeState.Ready
                            ? LocalWebReadyText(engineConnecting: false)
                            : LocalWebReadyText(engineConnecting: true));
                        return;
                    }

                    if (attempt == 7)
                    {
                        SetWebState(ReadinessState.Starting, "Local Peldedex Web Control is still starting…");
                        SetFeedback("Local Peldedex Web Control has not answered yet. Peldedex is continuing its bounded startup check.",
                            FeedbackKind.Warning);
                    }
                }

                // The exit check runs only after all 40 probes have failed. It separates a crashed
                // process from one that is running but unreachable.
                if (launchedProcess is not null && launchedProcess.HasExited)
                {
                    SetWebState(ReadinessState.Error, "Local Peldedex Web Control exited during startup");
                    SetFeedback($"Local Peldedex Web Control exited with code {launchedProcess.ExitCode}. Restart Peldedex after installing any runtime named above.",
                        FeedbackKind.Warning);
                    return;
                }

                SetWebState(ReadinessState.Error, $"Local Peldedex Web Control did not answer on localhost:{LocalWebPort}");
                SetFeedback($"The Web process did not become reachable on localhost:{LocalWebPort}. Peldedex tries 8080 and then the first free port up to 8099; if all are taken, free one and restart Peldedex.",
                    FeedbackKind.Warning);
            }
            finally
            {
                launchedProcess?.Dispose();
            }
        }
        catch (Exception exception)
        {
            SetWebState(ReadinessState.Error, "Local Peldedex Web Control unavailable");
            SetFeedback("Web Control did not start: " + exception.Message, FeedbackKind.Warning);
        }
    }

    /// <summary>
    /// Follows the same double shutdown check and gated launch as StartServiceCompanion. The
    /// loopback-only argument is added only for the packaged startup smoke run.
    /// </summary>
    private Process? StartWebCompanion()
    {
        if (_shutdownRequested) return null;
        EnsureUnelevatedDesktop();
        var executable = FindWebExecutable();
        var startInfo = new ProcessStartInfo
        {
            FileName = executable,
            WorkingDirectory = Path.GetDirectoryName(executable),
            UseShellExecute = false,
            CreateNoWindow = true
        };
        startInfo.ArgumentList.Add("--home");
        startInfo.ArgumentList.Add(_paths.RootDirectory);
        if (_packagedStartupSmoke)
            startInfo.ArgumentList.Add("--loopback-only=true");
        if (_shutdownRequested) return null;
        Process? launchedProcess = null;
        if (!_companionStartGate.TryStartIfAbsent(
            () => IsCompanionRunning(executable, "Peldedex.Web"),
            () => launchedProcess = Process.Start(startInfo)
                ?? throw new InvalidOperationException("Windows did not return the started Peldedex.Web process.")))
        {
            return null;
        }

        SetWebState(ReadinessState.Starting, "Local Peldedex Web Control starting…");
        return launchedProcess;
    }

    /// <summary>
    /// Once a Compatible result is seen, it is cached for the window's lifetime. A new check runs
    /// when there is no cached status, when the cached status is not Missing, or when 10 seconds
    /// have passed. A Missing result is therefore reused. For example, a check at t=0 returns
    /// Missing, a call at t=4 s reuses it, and a call at t=12 s checks again. The config path comes
    /// from the executable name, so Peldedex.Web.exe becomes Peldedex.Web.runtimeconfig.json.
    /// </summary>
    private async Task<bool> EnsureWebRuntimeAvailableAsync(string executable)
    {
        var runtimeConfigPath = Path.ChangeExtension(executable, ".runtimeconfig.json");
        if (_webRuntimeConfirmed) return true;

        var now = DateTimeOffset.UtcNow;
        var status = _lastWebRuntimePrerequisite;
        if (status is null
            || status.Availability != WebRuntimeAvailability.Missing
            || (now - _lastWebRuntimeCheckUtc) >= TimeSpan.FromSeconds(10))
        {
            status = await WebRuntimePrerequisite.CheckAsync(runtimeConfigPath);
            _lastWebRuntimePrerequisite = status;
            _lastWebRuntimeCheckUtc = now;
        }

        if (status.Availability == WebRuntimeAvailability.Compatible)
        {
            _webRuntimeConfirmed = true;
            return true;
        }

        // Any result other than Compatible or Missing still allows the launch to go ahead.
        if (status.Availability != WebRuntimeAvailability.Missing)
            return true;

        // Only Major.Minor is shown, so a required 8.0.3 appears as "8.0". The text "10" is used
        // when no version was reported.
        var requiredVersion = status.RequiredVersion is null
            ? "10"
            : $"{status.RequiredVersion.Major}.{status.RequiredVersion.Minor}";
        SetWebState(ReadinessState.Starting,
            "Local Peldedex Web Control requires ASP.NET Core Runtime " + requiredVersion);
        SetFeedback(
            "Microsoft ASP.NET Core Runtime " + requiredVersion +
            " x64 is required for Local Web Control. Peldedex opened Microsoft's exact runtime download; install it, and Peldedex will retry automatically.",
            FeedbackKind.Warning);
        // The flag is set before the attempt to open the download, so the page is opened at most
        // once per window, even if opening fails.
        if (!_webRuntimeDownloadOpened && status.DownloadUri is not null)
        {
            _webRuntimeDownloadOpened = true;
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = status.DownloadUri.AbsoluteUri,
                    UseShellExecute = true
                });
            }
            catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                SetFeedback("Microsoft ASP.NET Core Runtime " + requiredVersion +
                    " x64 is required. Windows could not open the official download automatically; install that runtime and Peldedex will retry.",
                    FeedbackKind.Warning);
            }
        }
        return false;
    }

    private async Task RefreshWebReadinessAsync()
    {
        if (_shutdownRequested) return;
        var state = await ProbeWebControlAsync();
        // A healthy or engine-waiting probe only refreshes the badge and starts no recovery.
        if (state is WebProbeState.Ready or WebProbeState.WaitingForEngine)
        {
            SetWebState(ReadinessState.Ready, state == WebProbeState.Ready
                ? LocalWebReadyText(engineConnecting: false)
                : LocalWebReadyText(engineConnecting: true));
            return;
        }

        // Only one recovery runs at a time. The return inside the try block still reaches finally,
        // so the flag is always cleared.
        if (_webRecoveryInProgress) return;
        _webRecoveryInProgress = true;
        try
        {
            var executable = FindWebExecutable();
            // Relaunches only when no Web process is found, and does not wait for it to answer. A
            // later readiness refresh picks up the result. A running but unreachable process is
            // left alone.
            if (!IsCompanionRunning(executable, "Peldedex.Web"))
            {
                if (!await EnsureWebRuntimeAvailableAsync(executable)) return;
                StartWebCompanion();
                SetFeedback("Local Peldedex Web Control stopped and is restarting automatically…",
                    FeedbackKind.Warning);
            }
            else
            {
                SetWebState(ReadinessState.Starting,
                    $"Local Peldedex Web Control process is running · waiting for localhost:{LocalWebPort}…");
            }
        }
        catch (Exception exception)
        {
            SetWebState(ReadinessState.Error, "Local Peldedex Web Control unavailable");
            SetFeedback("Web Control recovery is waiting: " + exception.Message, FeedbackKind.Warning);
        }
        finally
        {
            _webRecoveryInProgress = false;
        }
    }

    private async Task<WebProbeState> ProbeWebControlAsync()
    {
        try
        {
            // Both an HTTP 2xx response and a 503 count as the process answering. Any other status
            // maps to HealthDegraded, which callers treat as not ready. Connection errors and
            // HttpClient timeouts, raised as TaskCanceledException, map to Unavailable. All other
            // exceptions reach the caller.
            using var response = await _webClient.GetAsync(LocalWebLoopbackUri("/api/health"));
            if (response.IsSuccessStatusCode)
                return WebProbeState.Ready;
            return response.StatusCode == HttpStatusCode.ServiceUnavailable
                ? WebProbeState.WaitingForEngine
                : WebProbeState.HealthDegraded;
        }
        catch (HttpRequestException)
        {
            return WebProbeState.Unavailable;
        }
        catch (TaskCanceledException)
        {
            return WebProbeState.Unavailable;
        }
    }

    private async Task LoadProfileAsync()
    {
        // The ping runs first, so an unreachable service throws before the inventory is read, and
        // the engine badge is refreshed with the service version.
        var ping = await _client.PingAsync();
        _serviceOnline = true;
        SetServiceState(ReadinessState.Ready, "Peldedex engine Ready · " + ping.ServiceVersion);
        // _page is copied before the awaits, so the inventory is loaded into the page that was
        // current when the call began.
        var page = _page;
        var games = await ReadServerInventoryAsync();
        await page.LoadAsync(games);
    }

    private Task<IReadOnlyList<ServerListItem>> ReadServerInventoryAsync()
    {
        // Outside startup, the list is requested directly. During startup, StartupServerInventory
        // receives a cancellable request and a shutdown predicate, so the load can stop once
        // shutdown is requested.
        if (!_startupInventoryLoading)
            return _client.SendAsync<IReadOnlyList<ServerListItem>>(PipeOperation.ListServers);

        return StartupServerInventory.LoadAsync(
            token => _client.SendAsync<IReadOnlyList<ServerListItem>>(
                PipeOperation.ListServers, token),
            () => _shutdownRequested);
    }
}
