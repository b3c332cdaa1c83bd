/*
 * Drives the Desktop's close paths and its progress overlays. A full or update-handoff shutdown
 * runs fixed steps in order: flush pending server settings, wait for background refresh and
 * recovery, drain the local Web companion, then send one terminal pipe operation to the Service
 * and wait for it to exit. Only after that does it set _allowClose and close. The
 * _terminalRequestWasSent flag decides whether a failure restores the normal UI or keeps it locked
 * with a stored retry. Once _hardShutdownRequested is set, the resume paths do nothing and
 * ShowShutdownFailure returns before any error feedback or dialog. The same file builds the
 * sidebar navigation and scrolls pages to sections.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Peldedex.Core;
using Peldedex.Core.Ipc;

namespace Peldedex.Desktop;

public partial class MainWindow : Window, IDesktopShell, IPeldedexUpdateHandoff, IGameServersHost, IServerPageHost, IOperationsCenterHost, IServerTemplateHost
{
    /// <summary>
    /// Locks the UI and shows the overlay, then walks the steps in order. The Web drain comes
    /// before the Service stop, and the window closes only after the Service has accepted
    /// ShutdownServiceAndGames and exited. runningServerNames only labels the Service stop step.
    /// </summary>
    private async Task CompleteFullShutdownAsync(IReadOnlyList<string> runningServerNames)
    {
        _busy = true;
        SetActionButtonsEnabled(false);
        ShutdownOverlay.Visibility = Visibility.Visible;
        BeginShutdownSteps(false, runningServerNames);
        try
        {
            ShutdownStep("Saving server settings");
            SetShutdownProgress("Saving pending server settings…");
            await _page.FlushPendingServerSettingsAsync(false);
            ShutdownStep("Finishing dashboard refresh");
            SetShutdownProgress("Finishing the current dashboard refresh…");
            await WaitForBackgroundRecoveryToQuiesceAsync();
            ShutdownStep("Stopping Local Web", "Peldedex.Web");
            SetShutdownProgress("Stopping the verified local Web companion…");
            await StopCurrentWebCompanionAsync();
            SetShutdownProgress("Peldedex Service is finishing or safely cancelling maintenance, stopping managed servers cleanly, and closing…");
            await StopCurrentServiceCompanionAsync(PipeOperation.ShutdownServiceAndGames);

            ShutdownStep("Closing Desktop");
            // Both are set before Close(). The hard-shutdown offer timer also reads _allowClose to
            // keep its button hidden once closing is allowed.
            _terminalShutdownRetry = null;
            _allowClose = true;
            Close();
        }
        catch (Exception exception)
        {
            // _terminalRequestWasSent is set just before the pipe send, so true means the Service
            // may already have accepted a terminal operation. In that case the UI stays locked and
            // a retry with ShutdownServiceAndGames and no server names is stored. Otherwise the
            // shutdown is undone and, if the Service is still online, the Web companion drained
            // earlier is brought back best-effort.
            if (_terminalRequestWasSent)
            {
                _terminalShutdownRetry = new TerminalShutdownRetry(
                    PipeOperation.ShutdownServiceAndGames,
                    Array.Empty<string>());
                ResumeAfterTerminalFailure();
                ShowShutdownFailure(exception);
            }
            else
            {
                ResumeAfterCancelledShutdown();
                ShowShutdownFailure(exception);
                if (_serviceOnline)
                {
                    await EnsureWebControlBestEffortAsync();
                }
            }
            return;
        }
    }

    /// <summary>
    /// Runs the same sequence as the full shutdown but ends with ShutdownServiceForUpdate. It keeps
    /// the servers' display names so that a failed terminal send can be retried with the same list.
    /// </summary>
    private async Task CompleteUpdateHandoffShutdownAsync(IReadOnlyList<ServerListItem> runningServers)
    {
        _busy = true;
        SetActionButtonsEnabled(false);
        ShutdownOverlay.Visibility = Visibility.Visible;
        BeginShutdownSteps(true, runningServers.Select(static server => server.DisplayName).ToArray());
        try
        {
            ShutdownStep("Saving server settings");
            SetShutdownProgress("Saving pending server settings…");
            await _page.FlushPendingServerSettingsAsync(false);
            ShutdownStep("Finishing dashboard refresh");
            SetShutdownProgress("Finishing the current dashboard refresh…");
            await WaitForBackgroundRecoveryToQuiesceAsync();
            ShutdownStep("Stopping Local Web", "Peldedex.Web");
            SetShutdownProgress("Stopping the verified local Web companion…");
            await StopCurrentWebCompanionAsync();
            SetShutdownProgress("Verifying the running game-process identities and preparing the Service for an in-place update…");
            await StopCurrentServiceCompanionAsync(PipeOperation.ShutdownServiceForUpdate);

            ShutdownStep("Closing Desktop");
            _terminalShutdownRetry = null;
            _allowClose = true;
            Close();
        }
        catch (Exception exception)
        {
            if (_terminalRequestWasSent)
            {
                // Unlike the full path, this retry keeps the display names, which
                // RetryTerminalShutdownAsync lists in its choice dialog.
                _terminalShutdownRetry = new TerminalShutdownRetry(
                    PipeOperation.ShutdownServiceForUpdate,
                    runningServers.Select(static server => server.DisplayName).ToArray());
                ResumeAfterTerminalFailure();
                ShowShutdownFailure(exception);
            }
            else
            {
                ResumeAfterCancelledShutdown();
                ShowShutdownFailure(exception);
                if (_serviceOnline)
                {
                    await EnsureWebControlBestEffortAsync();
                }
            }
            return;
        }
    }

    /// <summary>
    /// Re-runs only the terminal part of a shutdown; the settings flush and the refresh wait are
    /// not repeated.
    /// </summary>
    private async Task RetryTerminalShutdownAsync(TerminalShutdownRetry retry)
    {
        var operation = retry.Operation;
        // For an interrupted update handoff the user chooses again: Primary retries leave-running,
        // Secondary switches to stopping the servers, and Cancel keeps the locked state. A
        // full-shutdown retry skips the dialog and reuses its operation.
        if (operation == PipeOperation.ShutdownServiceForUpdate)
        {
            ShutdownOverlay.Visibility = Visibility.Collapsed;
            // With no stored names a generic warning is shown. Otherwise each name becomes a
            // bullet line, e.g. ["A","B"] gives "• A\n• B".
            var snapshot = retry.RunningServerNames.Count == 0
                ? "The previously verified managed servers may still be online."
                : string.Join("\n", retry.RunningServerNames.Select(static name => "• " + name));
            var choice = DsmDialogWindow.Choose(
                this,
                "Close Peldedex",
                "Retry the interrupted shutdown",
                snapshot + "\n\nThe Service has already stopped admitting ordinary operations. Choose the terminal action to retry; Peldedex will not rely on a stale server-list query.",
                "Retry leave-running",
                "Stop servers and close",
                "Cancel",
                DsmDialogKind.Warning);
            if (choice == DsmDialogChoice.Cancel)
            {
                ResumeAfterTerminalFailure();
                return;
            }
            operation = choice == DsmDialogChoice.Primary
                ? PipeOperation.ShutdownServiceForUpdate
                : PipeOperation.ShutdownServiceAndGames;
        }

        // The retry record is replaced before sending, so if this attempt also fails, the next
        // retry uses the operation just chosen.
        _terminalShutdownRetry = new TerminalShutdownRetry(operation, retry.RunningServerNames);
        ShutdownOverlay.Visibility = Visibility.Visible;
        BeginShutdownSteps(operation == PipeOperation.ShutdownServiceForUpdate, retry.RunningServerNames);
        try
        {
            SetShutdownProgress("Reconnecting to the verified shutdown coordinator…");
            // If the Service process is gone, a coordinator is started first; otherwise
            // StopCurrentServiceCompanionAsync would spend its one allowed restart on it.
            if (!IsCurrentServiceCompanionPresent())
            {
                await EnsureShutdownCoordinatorAsync();
            }

            ShutdownStep("Stopping Local Web", "Peldedex.Web");
            SetShutdownProgress("Stopping the verified local Web companion…");
            await StopCurrentWebCompanionAsync();
            SetShutdownProgress(operation == PipeOperation.ShutdownServiceForUpdate
                ? "Retrying the verified running-server update handoff…"
                : "Retrying the authoritative clean server shutdown…");
            await StopCurrentServiceCompanionAsync(operation);

            ShutdownStep("Closing Desktop");
            _terminalShutdownRetry = null;
            _allowClose = true;
            Close();
        }
        catch (Exception exception)
        {
            // A failed retry always returns to the locked terminal state, never to the normal UI.
            ResumeAfterTerminalFailure();
            ShowShutdownFailure(exception);
        }
    }

    private async Task WaitForBackgroundRecoveryToQuiesceAsync()
    {
        // Polls every 50 ms for up to 30 seconds. On timeout it returns without error, and
        // shutdown proceeds while the flags may still be set.
        var deadline = DateTimeOffset.UtcNow.AddSeconds(30);
        while ((_refreshTickInProgress || _webRecoveryInProgress || _serviceRecoveryInProgress)
               && DateTimeOffset.UtcNow < deadline)
        {
            await Task.Delay(50);
        }
    }

    private void SetShutdownProgress(string message)
    {
        ShutdownProgressText.Text = message;
        // Mirrors each step message into the main feedback bar as a warning.
        SetFeedback(message, FeedbackKind.Warning);
    }

    /// <summary>
    /// Starts the updater. On a start failure it first restores the normal UI, then throws an
    /// InvalidOperationException whose message is failure followed by the system's reason. Only the
    /// three listed exception types are converted; any other propagates with the UI still in
    /// shutdown state.
    /// </summary>
    private void StartUpdaterOrResume(ProcessStartInfo startInfo, string failure)
    {
        Process process;
        try
        {
            process = Process.Start(startInfo);
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception or UnauthorizedAccessException)
        {
            ResumeAfterCancelledShutdown();
            throw new InvalidOperationException(failure + " " + exception.Message, exception);
        }

        // Process.Start can return null without throwing, and that is treated as a failure too.
        if (process is null)
        {
            ResumeAfterCancelledShutdown();
            throw new InvalidOperationException(failure);
        }
        // Disposing releases only this handle; the started updater keeps running.
        process.Dispose();
    }

    /// <summary>
    /// Undoes a shutdown that never sent a terminal request: it clears the flags, lets companion
    /// starts resume, unlocks the UI and restarts refresh. Once a hard shutdown has begun it does
    /// nothing.
    /// </summary>
    private void ResumeAfterCancelledShutdown()
    {
        if (_hardShutdownRequested)
        {
            return;
        }

        _shutdownRequested = false;
        _companionStartGate.ResumeStarts();
        _exitInProgress = false;
        _busy = false;
        ShutdownOverlay.Visibility = Visibility.Collapsed;
        _shutdownStepTimer?.Stop();
        SetActionButtonsEnabled(true);
        _refreshTimer.Start();
        // Edits still pending are given a fresh auto-save so they are not left unsaved.
        if (_page.HasPendingEdits)
        {
            _page.ScheduleAutoSave();
        }
    }

    /// <summary>
    /// Used once a terminal request may have been accepted. The shutdown flags are cleared so the
    /// overlay and offer logic reset, but the UI stays busy: actions, auto-save and refresh stay
    /// stopped, and companion starts are not resumed.
    /// </summary>
    private void ResumeAfterTerminalFailure()
    {
        if (_hardShutdownRequested)
        {
            return;
        }

        _shutdownRequested = false;
        _exitInProgress = false;
        _busy = true;
        ShutdownOverlay.Visibility = Visibility.Collapsed;
        _shutdownStepTimer?.Stop();
        SetActionButtonsEnabled(false);
        ServerEditor.StopAutoSave();
        _refreshTimer.Stop();
    }

    private void ShowShutdownFailure(Exception exception)
    {
        // The tracker's NameFailure result replaces the exception. The tracker is then cleared so
        // that a later failure is not reported against these steps.
        var steps = _shutdownSteps;
        if (steps is not null)
        {
            exception = steps.NameFailure(exception);
            _shutdownSteps = null;
        }
        StopShutdownSteps();
        // During a hard shutdown the process is about to exit, so no error feedback or dialog is
        // shown.
        if (_hardShutdownRequested)
        {
            return;
        }
        SetFeedback(
            "Peldedex stayed open: " + exception.Message,
            FeedbackKind.Error);
        // afterFailure skips the two-second wait that OfferHardShutdown otherwise requires.
        OfferHardShutdown(
            exception.Message + "\n\nPeldedex did not force-stop an unverified process. A server whose clean stop already completed remains stopped.",
            afterFailure: true);
    }

    /// <summary>
    /// Starts the attempt clock and a one-shot two-second timer. When the timer fires, the Hard
    /// shutdown button appears only if a shutdown is still requested, closing is not yet allowed
    /// and no hard shutdown has started.
    /// </summary>
    private void ArmHardShutdownOffer()
    {
        _shutdownAttemptClock = Stopwatch.StartNew();
        HardShutdownButton.Visibility = Visibility.Collapsed;
        _hardShutdownOfferTimer?.Stop();
        _hardShutdownOfferTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(2),
        };
        _hardShutdownOfferTimer.Tick += (_, _) =>
        {
            _hardShutdownOfferTimer.Stop();
            if (!_allowClose && !_hardShutdownRequested && _shutdownRequested)
            {
                HardShutdownButton.Visibility = Visibility.Visible;
            }
        };
        _hardShutdownOfferTimer.Start();
    }

    private void HardShutdownButton_Click(object sender, RoutedEventArgs e)
    {
        OfferHardShutdown("Normal shutdown has not completed.");
    }

    /// <summary>
    /// Returns true when a hard shutdown is or becomes in progress. Without afterFailure it returns
    /// false until ArmHardShutdownOffer's clock shows at least two seconds; a click at 1.5 s, for
    /// example, returns false and shows no dialog.
    /// </summary>
    private bool OfferHardShutdown(string detail, bool afterFailure = false)
    {
        if (_hardShutdownRequested)
        {
            return true;
        }
        if (!afterFailure && (_shutdownAttemptClock is null
                              || _shutdownAttemptClock.Elapsed < TimeSpan.FromSeconds(2)))
        {
            return false;
        }
        var choice = DsmDialogWindow.Choose(
            this,
            afterFailure ? "Close Peldedex did not complete" : "Hard shutdown — Peldedex",
            afterFailure ? "Peldedex stayed open after a shutdown error" : "Close Peldedex now?",
            detail + "\n\nHard shutdown force-closes Peldedex's local services and closes this window. It interrupts unfinished operations and may lose pending changes. Games may remain running, and their final save is unconfirmed. App updates cannot use a safe handoff after hard shutdown.",
            afterFailure ? "Keep Peldedex open" : "Keep waiting",
            "Hard shutdown",
            "Cancel",
            DsmDialogKind.Warning);
        // Only the Secondary button means hard shutdown; Primary and Cancel both keep the current
        // state.
        if (choice != DsmDialogChoice.Secondary)
        {
            return false;
        }
        // Fire-and-forget, since HardShutdownAsync ends in Environment.Exit and there is nothing
        // to await.
        _ = HardShutdownAsync();
        return true;
    }

    private async Task HardShutdownAsync()
    {
        // These flags are set first so that the resume and failure handlers of any shutdown still
        // running do nothing.
        _hardShutdownRequested = true;
        _shutdownRequested = true;
        _companionStartGate.RequestHardShutdown();
        _exitInProgress = true;
        _hardShutdownOfferTimer?.Stop();
        HardShutdownButton.IsEnabled = false;
        ShutdownOverlay.Visibility = Visibility.Visible;
        ServerEditor.StopAutoSave();
        _refreshTimer.Stop();
        SetShutdownProgress("Hard shutdown: interrupting only verified Peldedex companions; game processes are not force-stopped…");
        string service;
        string web;
        try
        {
            service = FindServiceExecutable();
            web = FindWebExecutable();
            // The companion hard shutdown runs on the thread pool.
            var result = await Task.Run(() => _companionProcesses.HardShutdownCurrentBundleAsync(_paths.RootDirectory, service, web));
            SetShutdownProgress(result.UnconfirmedCompanions == 0
                ? "Verified Peldedex companions exited. Closing Desktop; game-save completion is not guaranteed."
                : "Some companion identities/exits could not be confirmed. Unverified processes were not killed. Closing Desktop.");
        }
        catch (Exception)
        {
        }
        finally
        {
            // Every outcome, including an exception while locating executables or stopping
            // companions, ends with the process exiting with code 0.
            _allowClose = true;
            Application.Current.Shutdown();
            Environment.Exit(0);
        }
    }

    /// <summary>
    /// Drains the Web companions found under the bundle root, then marks the Web side not ready.
    /// </summary>
    private async Task StopCurrentWebCompanionAsync()
    {
        var webExecutable = FindWebExecutable();
        await _companionProcesses.DrainVerifiedWebCompanionsAsync(
            webExecutable,
            _paths.RootDirectory);
        _webReady = false;
    }

    /// <summary>
    /// Sends the terminal operation to exactly one Service process and waits for it, and for any
    /// known firewall helpers, to exit. It throws if several Service processes exist, if an
    /// unverified process runs from the same executable, or if the Service exits twice before
    /// accepting.
    /// </summary>
    private async Task StopCurrentServiceCompanionAsync(PipeOperation operation = PipeOperation.ShutdownServiceAndGames)
    {
        var executable = FindServiceExecutable();
        var companions = _companionProcesses.FindExpectedCompanions(PeldedexCompanionKind.Service, executable, _paths.RootDirectory);
        try
        {
            // The step detail names the servers, e.g. "Alpha, Beta", and is null when the list is
            // empty.
            ShutdownStep(
                operation == PipeOperation.ShutdownServiceForUpdate ? "Handing servers to update" : "Saving and stopping servers",
                _shutdownServerNames.Count == 0 ? null : string.Join(", ", _shutdownServerNames));
            var coordinatorRecoveryAttempts = 0;
            while (true)
            {
                // This is checked on every pass, including after a restart.
                if (companions.Count > 1)
                {
                    throw new InvalidOperationException(
                        "More than one Service process is running from this portable Peldedex.Service.exe. Peldedex did not guess which one to stop.");
                }

                if (companions.Count == 0 || companions[0].Process.HasExited)
                {
                    // When no Service is found, an unverifiable same-path process blocks recovery.
                    // A Service that was found but has exited goes to the restart without this
                    // check.
                    if (companions.Count == 0 && await WaitForServiceRemnantsAsync(executable) == PeldedexCompanionProcessManager.ServiceRemnant.Unknown)
                    {
                        throw new InvalidOperationException(
                            "A process is running from Peldedex.Service.exe, but its Peldedex assembly identity could not be verified. It was not stopped.");
                    }
                    // The counter allows exactly one restart: the first pass reads 0 and
                    // continues, the second reads 1 and throws.
                    if (coordinatorRecoveryAttempts++ != 0)
                    {
                        throw new InvalidOperationException(
                            "The trusted shutdown coordinator exited twice before accepting the terminal operation. Peldedex stayed open so managed games are not silently abandoned.");
                    }
                    DisposeCompanions(companions);
                    companions = Array.Empty<PeldedexCompanionProcess>();
                    SetShutdownProgress("The Service exited before it completed shutdown. Restarting the exact trusted shutdown coordinator…");
                    await EnsureShutdownCoordinatorAsync();
                    companions = _companionProcesses.FindExpectedCompanions(PeldedexCompanionKind.Service, executable, _paths.RootDirectory);
                    continue;
                }

                try
                {
                    // Set before sending, so a send that fails after the Service may already have
                    // acted is treated as terminal by the callers.
                    _terminalRequestWasSent = true;
                    // A non-timeout exception while the Service is still running propagates to the
                    // caller. If the Service has exited, the loop comes back round to the
                    // exited-process branch.
                    await _client.SendAsync(operation);
                    break;
                }
                catch (TimeoutException)
                {
                    // A timeout keeps the loop running. A live Service is sent the same operation
                    // again on the next pass, while an exited one goes to the restart branch.
                    if (companions[0].Process.HasExited)
                    {
                        continue;
                    }
                    SetShutdownProgress(operation == PipeOperation.ShutdownServiceForUpdate
                        ? "Peldedex Service is still completing the verified running-server update handoff…"
                        : "Peldedex Service is still finishing maintenance and cleanly stopping the managed servers…");
                }
                catch (Exception) when (companions[0].Process.HasExited)
                {
                    // The accepted request may have torn down the pipe as the Service exited.
                }
            }

            // From here the Service counts as offline, and companions holds exactly one entry.
            _serviceOnline = false;
            ShutdownStep("Stopping Peldedex Service", $"Peldedex.Service PID {companions[0].Identity.ProcessId}");
            // Waits up to ten minutes for that Service to exit, then checks the executable path
            // again for leftovers.
            await PeldedexCompanionProcessManager.WaitForExitAsync(companions[0], timeout: TimeSpan.FromMinutes(10));
            if (await WaitForServiceRemnantsAsync(executable) == PeldedexCompanionProcessManager.ServiceRemnant.Unknown)
            {
                throw new InvalidOperationException(
                    "Service accepted shutdown but another process from Peldedex.Service.exe is still running (" +
                    DescribeUnknownServiceProcesses(executable) + "). Peldedex did not stop it. Desktop stayed open.");
            }
        }
        finally
        {
            // Disposes whichever companion list is current, including one found after a restart.
            DisposeCompanions(companions);
        }
    }

    /// <summary>
    /// Returns the classification unchanged unless only known helper processes remain. In that case
    /// it shows which PIDs it is waiting on and returns the result of waiting for those helpers.
    /// </summary>
    private async Task<PeldedexCompanionProcessManager.ServiceRemnant> WaitForServiceRemnantsAsync(string executable)
    {
        var remnant = _companionProcesses.ClassifyServiceRemnants(executable);
        if (remnant != PeldedexCompanionProcessManager.ServiceRemnant.KnownHelpers)
        {
            return remnant;
        }

        // Lists every same-path PID, helpers included, for example "Peldedex.Service PID 4120,
        // 5032".
        ShutdownStep(
            "Waiting for firewall helper",
            "Peldedex.Service PID " + string.Join(
                ", ",
                PeldedexCompanionProcessManager.FindSamePathProcesses(PeldedexCompanionKind.Service, executable)
                    .Select(static process => process.ProcessId.ToString(CultureInfo.InvariantCulture))));
        SetShutdownProgress("Waiting for Peldedex's firewall helper to close…");
        return await _companionProcesses.WaitForServiceHelpersToExitAsync(executable);
    }

    /// <summary>
    /// Lists same-path PIDs that aren't known helpers; for example, processes 4120 and 5032 with
    /// 4120 known give "PID 5032". If none are left by now, the text says it has since exited.
    /// </summary>
    private string DescribeUnknownServiceProcesses(string executable)
    {
        var known = _companionProcesses.KnownServiceHelpers;
        var unknown = PeldedexCompanionProcessManager.FindSamePathProcesses(PeldedexCompanionKind.Service, executable)
            .Where(process => !known.Contains(process))
            .Select(static process => process.ProcessId.ToString(CultureInfo.InvariantCulture))
            .ToArray();
        return unknown.Length == 0 ? "it has since exited" : "PID " + string.Join(", ", unknown);
    }

    /// <summary>
    /// The timer is created once and reused. It redraws the step view every second at Render
    /// priority while the overlay is up.
    /// </summary>
    private void BeginStartupSteps()
    {
        _startupSteps = new StartupStepTracker();
        StartupOverlay.Visibility = Visibility.Visible;
        _startupStepTimer ??= new DispatcherTimer(
            TimeSpan.FromSeconds(1),
            DispatcherPriority.Render,
            (_, _) => RefreshStartupSteps(),
            Dispatcher);
        _startupStepTimer.Start();
        RefreshStartupSteps();
    }

    private void StartupStep(string label, string waitingOn = null)
    {
        // Without an active tracker the step is dropped, though the panel still refreshes.
        _startupSteps?.Begin(label, waitingOn);
        RefreshStartupSteps();
    }

    private void RefreshStartupSteps()
    {
        var tracker = _startupSteps;
        if (tracker is not null && StartupOverlay.Visibility == Visibility.Visible)
        {
            StartupStepsPanel.Show(tracker.View());
        }
    }

    /// <summary>
    /// Clears the tracker before hiding, so a timer tick that is already pending draws nothing.
    /// </summary>
    private void EndStartupSteps()
    {
        _startupSteps = null;
        _startupStepTimer?.Stop();
        StartupOverlay.Visibility = Visibility.Collapsed;
        StartupStepsPanel.Show(OperationProgressView.Hidden);
    }

    /// <summary>
    /// Names are trimmed and nulls or blanks dropped, e.g. [" Alpha ", null, ""] becomes ["Alpha"];
    /// the result labels the Service stop step.
    /// </summary>
    private void BeginShutdownSteps(bool forUpdate, IReadOnlyList<string> runningServerNames)
    {
        _shutdownSteps = new ShutdownStepTracker(forUpdate);
        _shutdownServerNames = runningServerNames
            .Select(static name => name?.Trim() ?? string.Empty)
            .Where(static name => name.Length != 0)
            .ToArray();
        // One timer is shared across attempts, so a retry simply starts it again.
        _shutdownStepTimer ??= new DispatcherTimer(
            TimeSpan.FromSeconds(1),
            DispatcherPriority.Render,
            (_, _) => RefreshShutdownSteps(),
            Dispatcher);
        _shutdownStepTimer.Start();
        RefreshShutdownSteps();
    }

    private void ShutdownStep(string label, string waitingOn = null)
    {
        _shutdownSteps?.Begin(label, waitingOn);
        RefreshShutdownSteps();
    }

    private void RefreshShutdownSteps()
    {
        var tracker = _shutdownSteps;
        if (tracker is null || ShutdownOverlay.Visibility != Visibility.Visible)
        {
            return;
        }

        ShutdownStepsPanel.Show(tracker.View());
        // While steps are shown the indeterminate bar is hidden. StopShutdownSteps brings the bar
        // back, so a hard shutdown that follows a failure shows the bar instead of steps.
        ShutdownIndeterminateBar.Visibility = Visibility.Collapsed;
    }

    private void StopShutdownSteps()
    {
        _shutdownStepTimer?.Stop();
        ShutdownStepsPanel.Show(OperationProgressView.Hidden);
        ShutdownIndeterminateBar.Visibility = Visibility.Visible;
    }

    private static void DisposeCompanions(IEnumerable<PeldedexCompanionProcess> companions)
    {
        foreach (var companion in companions)
        {
            companion.Dispose();
        }
    }

    /// <summary>
    /// Builds the sidebar from DashboardSectionCatalog: one radio button per page, placed in the
    /// top list or the main list. All share one group, so checking one unchecks the others, and
    /// Activity starts checked. Pages with a sub-menu get a collapsed, indented panel of section
    /// buttons, stored by page tag in _pageSubMenus. The method also wires the host-stats and quiet
    /// update-check timers, which run between Loaded and Closed.
    /// </summary>
    private void InstallSectionNavigation()
    {
        var navStyle = (Style)FindResource("SidebarNavItemStyle");
        var subItemStyle = (Style)FindResource("SidebarSubItemStyle");
        foreach (var entry in DashboardSectionCatalog.Pages)
        {
            var list = DashboardSectionCatalog.SitsAboveServers(entry.Page) ? NavigationTopPagesList : NavigationPagesList;
            var item = new RadioButton
            {
                Style = navStyle,
                GroupName = NavigationGroupName,
                Content = entry.NavigationLabel,
                Tag = entry.NavigationTag,
                ToolTip = entry.NavigationToolTip,
                IsChecked = entry.Page == DashboardPage.Activity,
            };
            item.Click += NavigationButton_Click;
            list.Children.Add(item);

            if (DashboardSectionCatalog.HasSidebarSubMenu(entry.Page))
            {
                var sections = DashboardSectionCatalog.SectionsOn(entry.Page).ToArray();
                var subPanel = new StackPanel
                {
                    Visibility = Visibility.Collapsed,
                    Margin = new Thickness(14, 0, 0, 6),
                };
                System.Windows.Automation.AutomationProperties.SetName(subPanel, entry.NavigationLabel);
                foreach (var section in sections)
                {
                    // Section entries are plain buttons outside the radio group. Both kinds route
                    // their Tag through NavigationButton_Click.
                    var subItem = new Button
                    {
                        Style = subItemStyle,
                        Content = section.ViewTitle,
                        Tag = section.NavigationTag,
                        ToolTip = section.NavigationToolTip,
                    };
                    subItem.Click += NavigationButton_Click;
                    subPanel.Children.Add(subItem);
                }
                _pageSubMenus[entry.NavigationTag] = subPanel;
                list.Children.Add(subPanel);
            }
        }

        RunningNowItemsControl.ItemsSource = _runningNow;
        HostPowerCard.NextSleepTextChanged += text =>
        {
            TopBarNextSleepText.Text = text;
        };
        _hostStatsTimer = new DispatcherTimer(HostStatsInterval, DispatcherPriority.Render,
            async (_, _) => await RefreshHostStatsAsync(), Dispatcher);
        _peldedexUpdateCheckTimer = new DispatcherTimer(
            TimeSpan.FromMinutes(1),
            DispatcherPriority.Render,
            async (_, _) =>
            {
                // The timer ticks every minute, but a quiet check runs only when
                // QuietCheckInterval has passed since the last one, the build isn't Steam-managed
                // and the Service is online.
                if (_lastQuietPeldedexUpdateCheckUtc is {} last
                    && DateTimeOffset.UtcNow - last < PeldedexUpdatesViewModel.QuietCheckInterval)
                {
                    return;
                }

                if (_steamManagedDistribution || !_serviceOnline)
                {
                    return;
                }

                // The time is recorded before awaiting, so a slow or failing check is not repeated
                // on the next tick.
                _lastQuietPeldedexUpdateCheckUtc = DateTimeOffset.UtcNow;
                await PeldedexUpdatesCard.ViewModel.CheckQuietlyAsync();
            },
            Dispatcher);
        Loaded += (_, _) =>
        {
            _hostStatsTimer.Start();
            _ = RefreshHostStatsAsync();
            _peldedexUpdateCheckTimer.Start();
        };
        Closed += (_, _) =>
        {
            _hostStatsTimer.Stop();
            _peldedexUpdateCheckTimer.Stop();
        };
    }

    private FrameworkElement FindSectionElement(string navigationTag)
    {
        var section = DashboardSectionCatalog.FindByTag(navigationTag);
        // Returns null when the tag is unknown or the named element isn't a FrameworkElement.
        return section is null ? null : FindName(section.ElementName) as FrameworkElement;
    }

    private void NavigationButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string target })
        {
            NavigateTo(target);
        }
    }

    private void NavigateTo(string target)
    {
        // Tags of the form "Server:<guid>" open that server's page. A "Server:" tag whose
        // remainder isn't a GUID falls through to section navigation.
        if (target.StartsWith("Server:", StringComparison.Ordinal)
            && Guid.TryParse(target.AsSpan("Server:".Length), out var serverId))
        {
            NavigateToServerPage(serverId);
            return;
        }
        NavigateToSection(target);
    }

    private void NavigateToSection(string target)
    {
        // The tag first passes through RedirectHeldNavigation, and the returned tag is what gets
        // resolved. Page tags are tried before section tags.
        target = RedirectHeldNavigation(target);
        if (DashboardSectionCatalog.FindPageByTag(target) is { } pageEntry)
        {
            DesktopWindowFocus.RequestActivation(this);
            ShowPage(pageEntry.Page);
            GetPageScrollViewer(pageEntry.Page).ScrollToTop();
            return;
        }

        var section = DashboardSectionCatalog.FindByTag(target);
        var element = FindSectionElement(target);
        if (section is null || element is null)
        {
            return;
        }
        // A section hosted in another window is only activated and brought into view there; the
        // main window's page stays as it is.
        var containingWindow = DesktopWindowFocus.GetContainingWindow(element, this);
        DesktopWindowFocus.RequestActivation(containingWindow);
        if (!ReferenceEquals(containingWindow, this))
        {
            element.BringIntoView();
            return;
        }

        ShowPage(section.Page);
        var viewer = GetPageScrollViewer(section.Page);
        // UpdateLayout makes the newly shown page measure itself before the offset is read.
        viewer.UpdateLayout();
        var position = element.TranslatePoint(new Point(0, 0), viewer);
        // Places the section 8 px below the top of the viewer, clamped at 0; e.g. offset 200 and
        // element Y 150 give 342.
        viewer.ScrollToVerticalOffset(Math.Max(0, viewer.VerticalOffset + position.Y - 8));
    }

    private ScrollViewer GetPageScrollViewer(DashboardPage page)
        => (ScrollViewer)FindName(DashboardSectionCatalog.GetPage(page).ScrollViewerName);

    /// <summary>
    /// When a server page is shown, its FocusScrollViewer is used if present; otherwise the current
    /// dashboard page's viewer is used.
    /// </summary>
    private ScrollViewer CurrentPageScrollViewer =>
        _serverPageVisible
            ? FindNamedDescendant<ScrollViewer>(ServerPage, "FocusScrollViewer")
              ?? GetPageScrollViewer(_currentPage)
            : GetPageScrollViewer(_currentPage);

    /// <summary>
    /// Shows only the chosen page's viewer, hides the server page and syncs the sidebar selection
    /// to that page's tag.
    /// </summary>
    private void ShowPage(DashboardPage page)
    {
        _currentPage = page;
        _serverPageVisible = false;
        foreach (var entry in DashboardSectionCatalog.Pages)
        {
            GetPageScrollViewer(entry.Page).Visibility = entry.Page == page
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
        HideServerPage();
        SelectSidebarItem(DashboardSectionCatalog.GetPage(page).NavigationTag);
    }

    private void HideServerPage()
    {
        ServerPage.Visibility = Visibility.Collapsed;
        // Clearing Content drops the server view instead of just hiding it.
        ServerPage.Content = null;
    }
}
