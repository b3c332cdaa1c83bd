using System.Windows;
using Peldedex.Core.Ipc;
using Peldedex.Core.Runtime;

namespace Peldedex.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// This handler is async void, so the window stops waiting at the first await. The close
    /// therefore has to be cancelled synchronously below and cannot wait for the shutdown work.
    /// Placement is saved before the _allowClose check, so every close attempt saves it, including
    /// the final allowed one.
    /// </summary>
    private async void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        SaveWindowPlacementBestEffort();
        if (_allowClose) return;

        e.Cancel = true;
        if (_exitInProgress)
        {
            SetShutdownProgress("Shutdown is already in progress. No more clicks are needed; Peldedex will close automatically when its servers and companions reach a safe boundary…");
            OfferHardShutdown("The normal shutdown is still in progress.");
            return;
        }

        _shutdownRequested = true;
        _exitInProgress = true;
        _companionStartGate.RequestShutdown();
        ArmHardShutdownOffer();
        _busy = true;
        SetActionButtonsEnabled(false);
        ShutdownOverlay.Visibility = Visibility.Visible;
        SetShutdownProgress("Checking managed server state before Peldedex closes…");
        ServerEditor.StopAutoSave();
        _refreshTimer.Stop();
        // This records whether a terminal shutdown request was already outstanding before this
        // close attempt began.
        _terminalRequestWasSent = _terminalShutdownRetry is not null;

        // When the Service is offline, the hard-shutdown offer may end this attempt. If it is
        // declined, the probe below still tries to reach or restart the Service.
        if (!_serviceOnline && OfferHardShutdown("The local Service is unavailable, so Peldedex cannot confirm game-server state."))
            return;

        if (_terminalShutdownRetry is not null)
        {
            await RetryTerminalShutdownAsync(_terminalShutdownRetry);
            return;
        }

        IReadOnlyList<ServerListItem>? servers = null;
        Exception? listFailure = null;
        // One five-second deadline covers the whole probe loop, including the single coordinator
        // restart and any busy-maintenance waits. Retries never extend it.
        using var shutdownProbeDeadline = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var shutdownCoordinatorRecoveryAttempts = 0;
        // The loop ends only when the server list arrives, when listFailure is set, or when the
        // terminal-retry path returns. shutdownCoordinatorRecoveryAttempts is shared by both catch
        // blocks, so at most one Service restart happens per close attempt.
        while (servers is null)
        {
            try
            {
                servers = await _client.SendAsync<IReadOnlyList<ServerListItem>>(PipeOperation.ListServers, shutdownProbeDeadline.Token);
                _serviceOnline = true;
            }
            catch (OperationCanceledException) when (shutdownProbeDeadline.IsCancellationRequested)
            {
                listFailure = new TimeoutException("Peldedex could not verify game-server state within five seconds.");
                break;
            }
            catch (TimeoutException)
            {
                if (shutdownProbeDeadline.IsCancellationRequested)
                {
                    listFailure = new TimeoutException("Peldedex could not verify game-server state within five seconds.");
                    break;
                }
                if (!IsCurrentServiceCompanionPresent())
                {
                    if (shutdownCoordinatorRecoveryAttempts == 0)
                    {
                        shutdownCoordinatorRecoveryAttempts++;
                        try
                        {
                            SetShutdownProgress("Restarting the verified local Service so it can authoritatively finish shutdown…");
                            await EnsureShutdownCoordinatorAsync();
                            continue;
                        }
                        catch (Exception exception)
                        {
                            listFailure = exception;
                            break;
                        }
                    }
                    listFailure = new InvalidOperationException("Peldedex.Service disappeared again before it could verify managed game processes. Peldedex stayed open.");
                    break;
                }
                // A timeout while the Service process is still present is treated as a busy
                // coordinator. The loop keeps probing until the shared deadline expires.
                ShutdownOverlay.Visibility = Visibility.Visible;
                SetShutdownProgress("Waiting for the current maintenance operation to reach a safe boundary before checking managed servers…");
            }
            catch (PeldedexServiceTerminalAdmissionClosedException) when (HasSingleTrustedCurrentServiceCompanion())
            {
                // The current same-boot Service instance remains the sole trusted pipe owner. Retry the
                // coordinator only after re-proving that exact pipe identity, without replaying menu work.
                try
                {
                    await _client.VerifyCurrentServiceIdentityAsync();
                    _terminalShutdownRetry = new TerminalShutdownRetry(PipeOperation.ShutdownServiceAndGames, Array.Empty<string>());
                    await RetryTerminalShutdownAsync(_terminalShutdownRetry);
                    return;
                }
                catch (Exception exception)
                {
                    // If that identity check or the retry fails, the window resumes and no
                    // terminal operation is reported as sent.
                    ResumeAfterTerminalFailure();
                    ShowShutdownFailure(new InvalidOperationException(
                        "The Service pipe owner changed or exited while Peldedex verified the interrupted shutdown. Peldedex stayed open and sent no terminal operation.",
                        exception));
                    return;
                }
            }
            catch (Exception exception)
            {
                if (!IsCurrentServiceCompanionPresent())
                {
                    if (shutdownCoordinatorRecoveryAttempts == 0)
                    {
                        shutdownCoordinatorRecoveryAttempts++;
                        try
                        {
                            SetShutdownProgress("Restarting the verified local Service so it can authoritatively verify managed games…");
                            await EnsureShutdownCoordinatorAsync();
                            continue;
                        }
                        catch (Exception restartFailure)
                        {
                            listFailure = new InvalidOperationException(
                                "Peldedex could not restart its exact trusted Service to verify whether managed game processes remain online.",
                                restartFailure);
                            break;
                        }
                    }
                }
                listFailure = exception;
                break;
            }
        }

        if (listFailure is not null)
        {
            ResumeAfterCancelledShutdown();
            if (OfferHardShutdown(listFailure.Message))
                return;
            DsmDialogWindow.ShowMessage(
                this,
                "Close Peldedex",
                "Peldedex could not verify the managed servers",
                "Peldedex stayed open because its local Service could not provide authoritative server state. No process was stopped.\n\n" + listFailure.Message,
                DsmDialogKind.Warning);
            return;
        }
        if (servers is null)
        {
            ResumeAfterCancelledShutdown();
            return;
        }
        var runningServers = servers.Where(server => server.State == ServerState.Running).ToArray();
        if (runningServers.Length > 0)
        {
            ShutdownOverlay.Visibility = Visibility.Collapsed;
            var serverDescriptions = string.Join(
                "\n",
                runningServers.Select(server => "• " + server.DisplayName + " is " + server.State.ToString().ToLowerInvariant()));
            var question = serverDescriptions +
                "\n\nStop servers and close performs a clean game-server shutdown, then closes Peldedex Web, Service, and Desktop." +
                "\n\nLeave servers running for update verifies and preserves each running game process, then closes Peldedex Web, Service, and Desktop. Existing game processes and Windows Firewall rules remain; Peldedex Web/Portal controls, monitoring, and sleep automation pause until Peldedex reopens." +
                "\n\nDo not move or copy this portable root, and do not update game packages or game data while Peldedex is closed. Replace only Peldedex App/support files in this exact portable root, then reopen Peldedex so Service can re-adopt the saved process identities.";
            // The rows were already filtered to Running, so this test reduces to checking that
            // each server is also desired Running. Any server in transition limits the user to
            // stop-or-cancel. That Confirm result is mapped to Primary or Cancel, so Secondary can
            // only come from the three-way dialog.
            var choice = runningServers.All(server =>
                server.State == ServerState.Running && server.DesiredState == DesiredServerState.Running)
                ? DsmDialogWindow.Choose(
                    this,
                    "Close Peldedex",
                    "Managed servers are still online",
                    question,
                    "Stop servers and close",
                    "Leave servers running for update",
                    "Cancel",
                    DsmDialogKind.Warning)
                : DsmDialogWindow.Confirm(
                    this,
                    "Close Peldedex",
                    "Peldedex is completing a server transition",
                    serverDescriptions + "\n\nStop servers and close lets Peldedex finish the active transition, stop every managed server cleanly, and close all companions.",
                    "Stop servers and close",
                    DsmDialogKind.Warning,
                    cancelText: "Cancel")
                    ? DsmDialogChoice.Primary
                    : DsmDialogChoice.Cancel;
            if (choice == DsmDialogChoice.Cancel)
            {
                ResumeAfterCancelledShutdown();
                return;
            }
            // Secondary is "Leave servers running for update". Primary falls through to the full
            // shutdown below.
            if (choice == DsmDialogChoice.Secondary)
            {
                await CompleteUpdateHandoffShutdownAsync(runningServers);
                return;
            }
        }

        await CompleteFullShutdownAsync(runningServers.Select(static server => server.DisplayName).ToArray());
    }
}
