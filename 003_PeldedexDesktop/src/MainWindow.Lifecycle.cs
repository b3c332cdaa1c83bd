/*
 * Closes the Desktop by shutting down its local Web and Service companion processes, and replaces
 * an incompatible older companion pair when the user approves. The full shutdown and the
 * update-handoff shutdown follow the same order: flush pending settings, let background refresh
 * and recovery settle, drain the Web companion, then send the terminal operation to the Service.
 * _terminalRequestWasSent chooses the failure path. Before the send, the window resumes normal
 * work. After it, the window records a TerminalShutdownRetry and stays locked until the exact
 * operation is retried. A hard-shutdown offer becomes available two seconds after a shutdown
 * attempt starts; it force-closes the verified companions of this bundle and exits the process.
 * The flags _shutdownRequested, _hardShutdownRequested, _allowClose and _busy keep these paths
 * from interfering with one another.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Peldedex.Core;
using Peldedex.Core.Ipc;
using Microsoft.Win32;

namespace Peldedex.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Returns true once this Desktop is connected to a Service started from its own portable root.
    /// Returns false on every path that closes the window instead.
    /// </summary>
    private async Task<bool> OfferIncompatibleCompanionReplacementAsync(PeldedexServiceCompatibilityException exception)
    {
        // A Service that answered the compatibility endpoint with a contract revision other than
        // 20 gets no shutdown request at all.
        if (exception.CompatibilityEndpointAnswered && exception.ServiceContractRevision != 20)
        {
            SetServiceState(ReadinessState.Error, "Incompatible Peldedex engine needs its matching Desktop");
            DsmDialogWindow.ShowMessage(this, "Incompatible Peldedex companions", "Use the Desktop that matches the running Service", $"Service {exception.ServiceVersion} answered with a different explicit IPC contract. This Desktop did not send either a legacy or revision-3 shutdown request. Close the companion from its matching Peldedex bundle, then reopen this copy.", DsmDialogKind.Warning);
            _allowClose = true;
            Close();
            return false;
        }

        // The finally at the end disposes every process handle found here, whichever path returns.
        var companions = _companionProcesses.FindPortableCompanions();
        try
        {
            PeldedexCompanionReplacementPlan plan;
            try
            {
                // An InvalidOperationException from plan selection means the companions could not
                // be identified uniquely, so nothing is stopped and the Desktop closes.
                plan = PeldedexCompanionTrust.SelectReplacementPlan(
                    companions.Select(companion => companion.Identity),
                    _paths.RootDirectory,
                    GetVersion(),
                    exception.ServiceVersion);
            }
            catch (InvalidOperationException verificationException)
            {
                SetServiceState(ReadinessState.Error, "Incompatible Peldedex engine needs manual closure");
                DsmDialogWindow.ShowMessage(
                    this,
                    "Incompatible Peldedex companions",
                    "Peldedex did not stop an unverified process",
                    $"Desktop {exception.DesktopVersion} reached Service {exception.ServiceVersion}, but the older portable companion could not be identified uniquely and safely.\n\n{verificationException.Message}\n\nNo process, configuration, game, or save data was changed.",
                    DsmDialogKind.Warning);
                _allowClose = true;
                Close();
                return false;
            }

            // For revision 20, replacement proceeds only when both normalized versions are equal
            // and the Service reported a portable root that matches the plan's root.
            if (exception.ServiceContractRevision == 20 &&
                (!string.Equals(PeldedexCompanionTrust.NormalizeVersion(exception.ServiceVersion),
                    PeldedexCompanionTrust.NormalizeVersion(GetVersion()),
                    StringComparison.OrdinalIgnoreCase) ||
                    exception.ServicePortableRootPath is null ||
                    !PeldedexCompanionTrust.PathsEqual(plan.PortableRoot, exception.ServicePortableRootPath)))
            {
                SetServiceState(ReadinessState.Error, "Incompatible Peldedex engine needs its matching Desktop");
                DsmDialogWindow.ShowMessage(this, "Incompatible Peldedex companions", "This Desktop cannot replace that Service", "Revision-3 replacement is allowed only for the same Peldedex version from a different verified portable root. Close the owning Desktop or Service from its matching bundle; Peldedex did not send a shutdown operation.", DsmDialogKind.Warning);
                _allowClose = true;
                Close();
                return false;
            }

            var verifiedList = string.Join(
                "\n",
                plan.StopOrder.Select(companion => $"• {companion.Kind} {companion.Version} — PID {companion.ProcessId}"));
            if (!DsmDialogWindow.Confirm(
                this,
                "Replace older Peldedex companions",
                "An older portable Peldedex copy is still running",
                $"Desktop {exception.DesktopVersion} connected to Service {exception.ServiceVersion} from:\n{plan.PortableRoot}\n\n" +
                $"Verified companions:\n{verifiedList}\n\n" +
                "Stop old version and continue closes only those verified Peldedex Web/Service processes (Web first), waits for them to exit, and starts the companions from this Desktop's portable root. It never stops a game process and does not delete or move configuration, server files, or saves.",
                "Stop old version and continue",
                DsmDialogKind.Warning,
                "Close Desktop"))
            {
                _allowClose = true;
                Close();
                return false;
            }

            // Stopping the refresh timer keeps periodic dashboard work from running while the old
            // companions are being stopped.
            _refreshTimer.Stop();
            SetServiceState(ReadinessState.Starting, "Stopping verified older Peldedex companions…");
            // Maps the plan's Web identities back to the live process handles by process ID,
            // keeping the plan's stop order.
            var oldWebCompanions = plan.StopOrder
                .Where(identity => identity.Kind == PeldedexCompanionKind.Web)
                .Select(identity => companions.Single(item => item.Identity.ProcessId == identity.ProcessId))
                .ToArray();
            try
            {
                // Web companions are stopped one at a time and before the Service.
                foreach (var companion in oldWebCompanions)
                {
                    await _companionProcesses.StopVerifiedWebAsync(companion);
                }

                var oldService = companions.Single(item => item.Identity.ProcessId == plan.Service.ProcessId);
                // The shutdown request alone is not enough: the code then waits for that exact
                // Service process to exit.
                await _client.ShutdownIncompatibleServiceAsync(exception);
                await PeldedexCompanionProcessManager.WaitForExitAsync(oldService);
            }
            catch (Exception shutdownException)
            {
                // Reopen the older Web companion only once every verified Web companion has exited.
                if (oldWebCompanions.Length > 0 && oldWebCompanions.All(companion => companion.Process.HasExited))
                {
                    // Restarts Web only from the plan's verified root and version, so the older
                    // Service that is still running keeps a Web front end.
                    TryRestartVerifiedWebCompanion(plan.PortableRoot, plan.Version);
                }
                SetServiceState(ReadinessState.Error, "Older Peldedex engine stayed running to protect active work");
                DsmDialogWindow.ShowMessage(
                    this,
                    "Older Peldedex replacement did not complete",
                    "The verified older companions were not fully stopped",
                    shutdownException.Message + "\n\nPeldedex did not force-stop the Service or any game process. If the older Web companion was stopped, Peldedex attempted to reopen it from the same verified portable root so you can stop active servers or wait for maintenance there. This Desktop will close.",
                    DsmDialogKind.Warning);
                _allowClose = true;
                Close();
                return false;
            }

            // Reaches this point only after every old Web process and the old Service have exited.
            await WaitForServiceAsync(StartServiceCompanion());
            SetFeedback($"Stopped verified Peldedex {plan.Version} Web/Service companions and connected this same Desktop client to Peldedex {GetVersion()}.", FeedbackKind.Success);
            return true;
        }
        finally
        {
            foreach (var companion in companions)
            {
                companion.Dispose();
            }
        }
    }

    /// <summary>
    /// Best effort: returns silently when a shutdown is under way, when the executable is missing
    /// or fails the trust check for this root and version, or on the listed process and file
    /// errors.
    /// </summary>
    private void TryRestartVerifiedWebCompanion(string portableRoot, string expectedVersion)
    {
        if (_shutdownRequested) return;

        try
        {
            var executable = Path.Combine(portableRoot, "App", "Web", "Peldedex.Web.exe");
            if (!File.Exists(executable) || !PeldedexCompanionTrust.IsTrustedCompanionExecutable(
                    executable,
                    PeldedexCompanionKind.Web,
                    portableRoot,
                    expectedVersion))
            {
                return;
            }

            var startInfo = new ProcessStartInfo
            {
                FileName = executable,
                WorkingDirectory = Path.GetDirectoryName(executable)!,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // ArgumentList passes each argument separately, so a root path containing spaces stays
            // one argument.
            startInfo.ArgumentList.Add("--home");
            startInfo.ArgumentList.Add(portableRoot);
            // Check the shutdown flag again immediately before starting.
            if (_shutdownRequested) return;
            // The gate starts the process only when no matching Web process is found running.
            _companionStartGate.TryStartIfAbsent(
                () => IsCompanionRunning(executable, "Peldedex.Web"),
                () => Process.Start(startInfo));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception or InvalidOperationException)
        {
            return;
        }
    }

    /// <summary>
    /// Settings are flushed and background work is allowed to settle before any companion stops.
    /// Web is drained before the Service receives the terminal request. _allowClose is set only
    /// after the Service has exited.
    /// </summary>
    private async Task CompleteFullShutdownAsync()
    {
        _busy = true;
        SetActionButtonsEnabled(false);
        ShutdownOverlay.Visibility = Visibility.Visible;
        try
        {
            SetShutdownProgress("Saving pending server settings…");
            await FlushPendingServerSettingsAsync(saveFormDrafts: false);
            SetShutdownProgress("Finishing the current dashboard refresh…");
            await WaitForBackgroundRecoveryToQuiesceAsync();
            SetShutdownProgress("Stopping the verified local Web companion…");
            await StopCurrentWebCompanionAsync();
            SetShutdownProgress("Peldedex Service is finishing or safely cancelling maintenance, stopping managed servers cleanly, and closing…");
            await StopCurrentServiceCompanionAsync();
            _terminalShutdownRetry = null;
            _allowClose = true;
            Close();
        }
        catch (Exception exception)
        {
            // Once the terminal request was sent, its outcome is unknown; record it for an exact retry.
            if (_terminalRequestWasSent)
            {
                // A full shutdown needs no server names for a later retry, so the list is empty.
                _terminalShutdownRetry = new TerminalShutdownRetry(PipeOperation.ShutdownService, []);
                ResumeAfterTerminalFailure();
                ShowShutdownFailure(exception);
            }
            else
            {
                // The terminal request never went out, so the Desktop resumes normal work and
                // re-ensures Web control if the Service is still online.
                ResumeAfterCancelledShutdown();
                ShowShutdownFailure(exception);
                if (_serviceOnline)
                {
                    await EnsureWebControlBestEffortAsync();
                }
            }
        }
    }

    /// <summary>
    /// Same sequence as the full shutdown, but asks the Service to exit while leaving managed
    /// servers running. The captured display names are shown again if a retry is needed.
    /// </summary>
    private async Task CompleteUpdateHandoffShutdownAsync(
        IReadOnlyList<ServerListItem> runningServers)
    {
        _busy = true;
        SetActionButtonsEnabled(false);
        ShutdownOverlay.Visibility = Visibility.Visible;
        try
        {
            SetShutdownProgress("Saving pending server settings…");
            await FlushPendingServerSettingsAsync(saveFormDrafts: false);
            SetShutdownProgress("Finishing the current dashboard refresh…");
            await WaitForBackgroundRecoveryToQuiesceAsync();
            SetShutdownProgress("Stopping the verified local Web companion…");
            await StopCurrentWebCompanionAsync();
            SetShutdownProgress("Verifying the running game-process identities and preparing the Service for an in-place update…");
            await StopCurrentServiceCompanionAsync(PipeOperation.ShutdownServiceAndLeaveServersRunning);
            _terminalShutdownRetry = null;
            _allowClose = true;
            Close();
        }
        catch (Exception exception)
        {
            if (_terminalRequestWasSent)
            {
                // The server names are kept from before the failure so the retry dialog can list
                // them without a new server-list query.
                _terminalShutdownRetry = new TerminalShutdownRetry(
                    PipeOperation.ShutdownServiceAndLeaveServersRunning,
                    runningServers.Select(server => server.DisplayName).ToArray());
                ResumeAfterTerminalFailure();
                ShowShutdownFailure(exception);
                return;
            }

            ResumeAfterCancelledShutdown();
            ShowShutdownFailure(exception);
            if (_serviceOnline) await EnsureWebControlBestEffortAsync();
        }
    }

    /// <summary>
    /// Retries the recorded terminal operation. For a leave-running retry the user chooses again:
    /// Primary keeps leave-running, Secondary switches to a full ShutdownService, and Cancel leaves
    /// the window locked.
    /// </summary>
    private async Task RetryTerminalShutdownAsync(TerminalShutdownRetry retry)
    {
        var operation = retry.Operation;
        if (operation == PipeOperation.ShutdownServiceAndLeaveServersRunning)
        {
            ShutdownOverlay.Visibility = Visibility.Hidden;
            var runningNames = retry.RunningServerNames.Count == 0
                ? "The previously verified managed servers may still be online."
                : string.Join("\n", retry.RunningServerNames.Select(name => "• " + name));
            var choice = DsmDialogWindow.Choose(
                this,
                "Close Peldedex",
                "Retry the interrupted shutdown",
                runningNames + "\n\nThe Service has already stopped admitting ordinary operations. Choose the terminal action to retry; Peldedex will not rely on a stale server-list query.",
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
                ? PipeOperation.ShutdownServiceAndLeaveServersRunning
                : PipeOperation.ShutdownService;
        }

        // The chosen operation is recorded before the attempt, so a further failure offers a retry
        // of that same choice.
        _terminalShutdownRetry = new TerminalShutdownRetry(operation, retry.RunningServerNames);
        ShutdownOverlay.Visibility = Visibility.Visible;
        try
        {
            SetShutdownProgress("Reconnecting to the verified shutdown coordinator…");
            // Restarts the shutdown coordinator only when no Service companion from this bundle is
            // present.
            if (!IsCurrentServiceCompanionPresent())
            {
                await EnsureShutdownCoordinatorAsync();
            }
            SetShutdownProgress("Stopping the verified local Web companion…");
            await StopCurrentWebCompanionAsync();
            SetShutdownProgress(operation == PipeOperation.ShutdownServiceAndLeaveServersRunning
                ? "Retrying the verified running-server update handoff…"
                : "Retrying the authoritative clean server shutdown…");
            await StopCurrentServiceCompanionAsync(operation);
            _terminalShutdownRetry = null;
            _allowClose = true;
            Close();
        }
        catch (Exception exception)
        {
            ResumeAfterTerminalFailure();
            ShowShutdownFailure(exception);
        }
    }

    /// <summary>
    /// Polls every 50 ms and gives up after 30 seconds. It returns even if a refresh or recovery is
    /// still running, because shutdown does not depend on them finishing.
    /// </summary>
    private async Task WaitForBackgroundRecoveryToQuiesceAsync()
    {
        var deadline = DateTimeOffset.UtcNow.AddSeconds(30);
        while ((_refreshTickInProgress || _webRecoveryInProgress ||
                _serviceRecoveryInProgress) &&
               DateTimeOffset.UtcNow < deadline)
        {
            await Task.Delay(50);
        }
    }

    private void SetShutdownProgress(string message)
    {
        ShutdownProgressText.Text = message;
        SetFeedback(message, FeedbackKind.Warning);
    }

    /// <summary>
    /// Does nothing once a hard shutdown has started. Otherwise it lets companion starts resume,
    /// unlocks the UI, restarts the refresh timer and reschedules the auto-save for any pending
    /// profile edits.
    /// </summary>
    private void ResumeAfterCancelledShutdown()
    {
        if (_hardShutdownRequested) return;
        _shutdownRequested = false;
        _companionStartGate.ResumeStarts();
        _exitInProgress = false;
        _busy = false;
        ShutdownOverlay.Visibility = Visibility.Hidden;
        SetActionButtonsEnabled(true);
        _refreshTimer.Start();
        if (NativePresentationRules.HasPendingProfileEdits(
                _dirtyProfileId, _profileId, _editGeneration, _persistedEditGeneration))
        {
            ScheduleAutoSave();
        }
    }

    /// <summary>
    /// Unlike a cancelled shutdown, this keeps _busy set, the actions disabled and both timers
    /// stopped. The only way forward is a retry of the recorded terminal operation or a hard
    /// shutdown.
    /// </summary>
    private void ResumeAfterTerminalFailure()
    {
        if (_hardShutdownRequested) return;
        _shutdownRequested = false;
        _exitInProgress = false;
        _busy = true;
        ShutdownOverlay.Visibility = Visibility.Hidden;
        SetActionButtonsEnabled(false);
        _autoSaveTimer.Stop();
        _refreshTimer.Stop();
    }

    private void ShowShutdownFailure(Exception exception)
    {
        if (_hardShutdownRequested) return;
        SetFeedback("Peldedex stayed open: " + exception.Message, FeedbackKind.Error);
        // When the hard-shutdown offer is accepted, the window is closing anyway, so no failure
        // dialog is shown.
        if (OfferHardShutdown(exception.Message))
        {
            return;
        }
        DsmDialogWindow.ShowMessage(
            this,
            "Close Peldedex did not complete",
            "Peldedex stayed open after a shutdown error",
            exception.Message + "\n\nPeldedex did not force-stop an unverified process. A server whose clean stop already completed remains stopped; review the exact error and close Peldedex again.",
            DsmDialogKind.Warning);
    }

    /// <summary>
    /// Restarts the two-second clock that OfferHardShutdown checks, and arms a one-shot timer. The
    /// timer shows the button only if a normal shutdown is still pending at that point.
    /// </summary>
    private void ArmHardShutdownOffer()
    {
        _shutdownAttemptClock = Stopwatch.StartNew();
        HardShutdownButton.Visibility = Visibility.Hidden;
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
    /// Returns true when a hard shutdown is already running or the user picks the Secondary "Hard
    /// shutdown" choice. Returns false during the first two seconds of an attempt, or when no
    /// attempt clock exists.
    /// </summary>
    private bool OfferHardShutdown(string detail)
    {
        if (_hardShutdownRequested)
        {
            return true;
        }
        if (_shutdownAttemptClock is null || _shutdownAttemptClock.Elapsed < TimeSpan.FromSeconds(2))
        {
            return false;
        }
        if (DsmDialogWindow.Choose(
                this,
                "Hard shutdown — Peldedex",
                "Close Peldedex now?",
                detail + "\n\nHard shutdown force-closes Peldedex's local services and closes this window. It interrupts unfinished operations and may lose pending changes. Games may remain running, and their final save is unconfirmed. App updates cannot use a safe handoff after hard shutdown.",
                "Keep waiting",
                "Hard shutdown",
                "Cancel",
                DsmDialogKind.Warning) != DsmDialogChoice.Secondary)
        {
            return false;
        }
        // Started without awaiting; HardShutdownAsync ends the process itself.
        _ = HardShutdownAsync();
        return true;
    }

    private async Task HardShutdownAsync()
    {
        // The flags are raised first, so ResumeAfterCancelledShutdown, ResumeAfterTerminalFailure,
        // ShowShutdownFailure and TryRestartVerifiedWebCompanion all return early from now on.
        _hardShutdownRequested = true;
        _shutdownRequested = true;
        _companionStartGate.RequestHardShutdown();
        _exitInProgress = true;
        _hardShutdownOfferTimer?.Stop();
        HardShutdownButton.IsEnabled = false;
        ShutdownOverlay.Visibility = Visibility.Visible;
        _autoSaveTimer.Stop();
        _refreshTimer.Stop();
        SetShutdownProgress("Hard shutdown: interrupting only verified Peldedex companions; game processes are not force-stopped…");
        try
        {
            var serviceExecutable = FindServiceExecutable();
            var webExecutable = FindWebExecutable();
            // Runs on a thread-pool thread so the UI can keep showing progress while the
            // companions are being closed.
            var shutdownResult = await Task.Run(() =>
                _companionProcesses.HardShutdownCurrentBundleAsync(
                    _paths.RootDirectory,
                    serviceExecutable,
                    webExecutable));
            SetShutdownProgress(shutdownResult.UnconfirmedCompanions == 0
                ? "Verified Peldedex companions exited. Closing Desktop; game-save completion is not guaranteed."
                : "Some companion identities/exits could not be confirmed. Unverified processes were not killed. Closing Desktop.");
        }
        catch (Exception)
        {
            // The Desktop closes regardless of the outcome.
        }

        // Reached whatever the outcome: the Application is shut down first, then Environment.Exit
        // ends the process outright.
        _allowClose = true;
        Application.Current.Shutdown();
        Environment.Exit(0);
    }

    private async Task StopCurrentWebCompanionAsync()
    {
        var executable = FindWebExecutable();
        await _companionProcesses.DrainVerifiedWebCompanionsAsync(
            executable, _paths.RootDirectory);
        // Cleared only after the drain completes; an exception from the drain leaves the flag
        // unchanged.
        _webReady = false;
    }

    /// <summary>
    /// Loops until the Service accepts the terminal operation. More than one matching Service is an
    /// error. A missing or exited Service leads to one coordinator restart, unless an unverifiable
    /// process is running from the same executable. A timeout repeats the send. A pipe error after
    /// the process exits goes back through the coordinator-restart branch, which allows only one
    /// restart.
    /// </summary>
    private async Task StopCurrentServiceCompanionAsync(
        PipeOperation operation = PipeOperation.ShutdownService)
    {
        var executable = FindServiceExecutable();
        var companions = _companionProcesses.FindExpectedCompanions(
            PeldedexCompanionKind.Service, executable, _paths.RootDirectory);
        try
        {
            var coordinatorRecoveryAllowed = true;
            while (true)
            {
                // Throws rather than pick one process when several are running.
                if (companions.Count > 1)
                {
                    throw new InvalidOperationException("More than one Service process is running from this portable Peldedex.Service.exe. Peldedex did not guess which one to stop.");
                }
                if (companions.Count == 0 || companions[0].Process.HasExited)
                {
                    if (companions.Count == 0 && IsCompanionRunning(executable, "Peldedex.Service"))
                    {
                        throw new InvalidOperationException("A process is running from Peldedex.Service.exe, but its Peldedex assembly identity could not be verified. It was not stopped.");
                    }
                    // The shutdown coordinator is restarted at most once before it accepts the terminal operation.
                    if (!coordinatorRecoveryAllowed)
                    {
                        throw new InvalidOperationException("The trusted shutdown coordinator exited twice before accepting the terminal operation. Peldedex stayed open so managed games are not silently abandoned.");
                    }
                    coordinatorRecoveryAllowed = false;
                    DisposeCompanions(companions);
                    companions = [];
                    SetShutdownProgress("The Service exited before it completed shutdown. Restarting the exact trusted shutdown coordinator…");
                    await EnsureShutdownCoordinatorAsync();
                    companions = _companionProcesses.FindExpectedCompanions(
                        PeldedexCompanionKind.Service, executable, _paths.RootDirectory);
                    continue;
                }

                try
                {
                    // The outcome of the terminal request is unknown as soon as it is being sent.
                    _terminalRequestWasSent = true;
                    await _client.SendAsync(operation);
                    break;
                }
                catch (TimeoutException)
                {
                    // A process that exited during the timeout falls through to the
                    // coordinator-restart branch on the next pass.
                    if (companions[0].Process.HasExited) continue;
                    SetShutdownProgress(operation == PipeOperation.ShutdownServiceAndLeaveServersRunning
                        ? "Peldedex Service is still completing the verified running-server update handoff…"
                        : "Peldedex Service is still finishing maintenance and cleanly stopping the managed servers…");
                }
                catch (Exception) when (companions[0].Process.HasExited)
                {
                    // Shutdown can drop the pipe exactly when the Service exits.
                    continue;
                }
            }

            // After the Service accepts, waits up to ten minutes for that process to exit. A
            // matching process still running afterwards keeps the Desktop open.
            _serviceOnline = false;
            await PeldedexCompanionProcessManager.WaitForExitAsync(companions[0], CancellationToken.None, TimeSpan.FromMinutes(10));
            if (IsCompanionRunning(executable, "Peldedex.Service"))
            {
                throw new InvalidOperationException("Service accepted shutdown but a matching process is still running. Desktop stayed open.");
            }
        }
        finally
        {
            DisposeCompanions(companions);
        }
    }

    /// <summary>
    /// Releases each process handle found during the search.
    /// </summary>
    private static void DisposeCompanions(IEnumerable<PeldedexCompanionProcess> companions)
    {
        foreach (var companion in companions)
        {
            companion.Dispose();
        }
    }

    /// <summary>
    /// async void because this is a WPF event handler; RunUiOperationAsync wraps the call to open
    /// the web page at its root path.
    /// </summary>
    private async void OpenWebButton_Click(object sender, RoutedEventArgs e)
    {
        await RunUiOperationAsync(() => OpenWebPageAsync("/"));
    }
}
