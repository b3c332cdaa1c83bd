/*
 * Builds the dashboard's section navigation and detachable section hosts, handles the diagnostics,
 * Web Control password, Start with Windows and IP-copy settings, and runs the window's load and
 * close sequences. Loading reads the local settings first, then inside RunUiOperationAsync brings
 * up a compatible Service before it loads the profile, refreshes every section and starts the
 * refresh timer. Closing always cancels the WPF close and takes its own path. It stops the timers,
 * asks the Service for the server list under one five-second deadline and restarts the Service at
 * most once if it has vanished. It then shows a stop, leave-running or cancel choice, or a
 * hard-shutdown offer, before handing off to one of the shutdown completions. Shared flags such as
 * _shutdownRequested, _exitInProgress and _serviceOnline connect these paths, so startup work that
 * is still running will not restart timers once a close has begun.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Peldedex.Core.Deployment;
using Peldedex.Core.DiscordIntegration;
using Peldedex.Core.Games;
using Peldedex.Core.Ipc;
using Peldedex.Core.Networking;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.Runtime;
using Peldedex.Core.Security;

namespace Peldedex.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Creates one navigation button per catalog entry, using the bar's own button style, and keeps
    /// a reference to the PlayerActivity button in a field for later use.
    /// </summary>
    private void InstallSectionNavigation()
    {
        var buttonStyle = (Style)NavigationBar.FindResource("NavigationButtonStyle");
        // The new buttons go just before SetupGuideButton, and the post-increment keeps them in
        // catalog order. For example, if SetupGuideButton sits at index 4, three sections land at
        // 4, 5 and 6, and SetupGuideButton moves to 7.
        var insertIndex = NavigationBar.Children.IndexOf(SetupGuideButton);
        foreach (var section in DashboardSectionCatalog.NavigationButtons)
        {
            var button = new Button
            {
                Style = buttonStyle,
                Content = section.NavigationLabel,
                Tag = section.NavigationTag,
                ToolTip = section.NavigationToolTip
            };
            button.Click += NavigationButton_Click;
            // If two catalog entries carried this tag, the later button would overwrite the
            // earlier one in the field.
            if (section.NavigationTag == "PlayerActivity")
                _navigationPlayersButton = button;
            NavigationBar.Children.Insert(insertIndex++, button);
        }
    }

    /// <summary>
    /// Maps a navigation tag to its catalog entry, then to the element of that name in the window.
    /// It returns null when the tag is unknown or the name does not resolve to a FrameworkElement.
    /// </summary>
    private FrameworkElement? FindSectionElement(string navigationTag)
    {
        var section = DashboardSectionCatalog.FindByTag(navigationTag);
        return section is null ? null : FindName(section.ElementName) as FrameworkElement;
    }

    /// <summary>
    /// Wraps each catalog section's element in a DetachableViewHost that takes the element's exact
    /// place in its parent panel, so the layout and child order are unchanged.
    /// </summary>
    private void InstallDetachableSectionHosts()
    {
        foreach (var section in DashboardSectionCatalog.Sections)
        {
            // Sections whose element is missing, or whose direct parent is not a Panel (for
            // example a Border), are left unwrapped.
            if (FindName(section.ElementName) is not FrameworkElement element) continue;
            if (element.Parent is not Panel parent) continue;

            var sectionTitle = section.ViewTitle;
            var viewKey = section.ViewKey;
            // The index is read before removal so the host can be inserted back at the element's
            // former position.
            var index = parent.Children.IndexOf(element);
            var host = new DetachableViewHost { ViewKey = viewKey, ViewTitle = sectionTitle, RestoresSavedWindow = true };
            // Only the top-level Game Servers host owns the Settings pop-out. Nested
            // Live Setup and Remote Portal hosts would otherwise drive the same
            // window and, with the previous ownership rule, repeatedly ping-pong
            // Settings in and out of the dock while auto-refresh runs.
            if (element == GameServersSection)
                element.SetBinding(DetachableViewHost.SuppressNestedPopOutProperty, new System.Windows.Data.Binding(nameof(DetachableViewHost.IsDetached))
                {
                    Source = host
                });
            // Grid placement is copied onto the host because, once wrapped, the host rather than
            // the element is the panel's child that the Grid lays out.
            Grid.SetRow(host, Grid.GetRow(element));
            Grid.SetColumn(host, Grid.GetColumn(element));
            Grid.SetRowSpan(host, Grid.GetRowSpan(element));
            Grid.SetColumnSpan(host, Grid.GetColumnSpan(element));
            // The host's Visibility follows the element's Visibility, so code that shows or hides
            // the section element still shows or hides the whole host.
            host.SetBinding(VisibilityProperty, new System.Windows.Data.Binding(nameof(Visibility)) { Source = element });
            // The element is taken out of the panel before it becomes the host's View. The host
            // then fills the freed index.
            parent.Children.RemoveAt(index);
            host.View = element;
            parent.Children.Insert(index, host);
        }
    }
    /// <summary>
    /// Turning the toggle on saves at once, while turning it off first requires confirmation
    /// because it deletes retained logs. Declining the confirmation puts the check back on.
    /// </summary>
    private async void FullDebugLogsToggle_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var enabled = FullDebugLogsToggle.IsChecked == true;
            if (!enabled && !DsmDialogWindow.Confirm(this, "Turn off Full Debug Logs", "Delete retained debug logs?", "Turning Full Debug Logs off deletes Peldedex's retained Service, Discord, Remote Portal and archived game-run logs. This cannot be undone. Active games continue running.", "Delete logs and turn off", DsmDialogKind.Warning, cancelText: "Keep Full Debug Logs on"))
            {
                FullDebugLogsToggle.IsChecked = true;
                return;
            }

            // Logs are deleted before the Off setting is saved. An IO or access failure in either
            // step reaches the catch, which reports only that the setting could not be saved.
            if (!enabled)
                await _fullDebugLogsSettingsStore.ClearRetainedLogsAsync();

            await _fullDebugLogsSettingsStore.SaveAsync(new FullDebugLogsSettings { Enabled = enabled });
            FullDebugLogsStatusText.Text = enabled
                ? "Full Debug Logs are On: all Peldedex, Discord, Remote Portal and archived game-run logs are retained for diagnostics."
                : "Full Debug Logs are Off and retained debug logs were deleted.";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            FullDebugLogsStatusText.Text = "Full Debug Logs setting could not be saved.";
        }
    }

    /// <summary>
    /// Holds the last status message derived from the stored password state, so
    /// WebAccessPasswordInputChanged can restore it once input errors are gone.
    /// </summary>
    private string? _webAccessStateText;

    /// <summary>
    /// A null result from the store means no password is set. The Clear button is enabled only when
    /// one exists, and the status text is cached in _webAccessStateText.
    /// </summary>
    private async Task RefreshWebAccessPasswordStateAsync()
    {
        try
        {
            var configured = await _webAccessPasswordStore.GetAsync() is not null;
            ClearWebAccessPasswordButton.IsEnabled = configured;
            WebAccessStatusText.Text = _webAccessStateText = configured
                ? "Web Control password is On: other devices must sign in."
                : "Web Control password is Off: any device on your network can use Web Control.";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // An unreadable store is handled like a configured password: other devices are
            // described as blocked, and Clear stays enabled so the user can reset it.
            ClearWebAccessPasswordButton.IsEnabled = true;
            WebAccessStatusText.Text = _webAccessStateText = "Web Control password setting is unreadable, so other devices are blocked. Set it again or turn it off.";
        }
    }

    /// <summary>
    /// Recomputes state on every change to either box. Set is enabled only for non-empty input that
    /// passes validation and matches the confirmation. Messages are chosen in this order: the
    /// validation error, then a mismatch (shown only once both boxes have text), then the cached
    /// stored-state text.
    /// </summary>
    private void WebAccessPasswordInputChanged(object sender, RoutedEventArgs e)
    {
        var candidate = WebAccessPasswordBox.Password;
        // An empty first box skips validation, so clearing it shows no error and falls back to the
        // cached state text.
        var validationMessage = candidate.Length == 0 ? null : WebAccessPassword.Validate(candidate);
        var matches = candidate == WebAccessPasswordConfirmBox.Password;
        SetWebAccessPasswordButton.IsEnabled = candidate.Length > 0 && validationMessage is null && matches;
        if (validationMessage is not null)
            WebAccessStatusText.Text = validationMessage;
        else if (candidate.Length > 0 && WebAccessPasswordConfirmBox.Password.Length > 0 && !matches)
            WebAccessStatusText.Text = "The two passwords do not match.";
        else if (_webAccessStateText is not null)
            WebAccessStatusText.Text = _webAccessStateText;
    }

    private async void SetWebAccessPasswordButton_Click(object sender, RoutedEventArgs e)
    {
        var password = WebAccessPasswordBox.Password;
        // Validation runs again at click time. Through ??, a rule violation from Validate takes
        // priority over the mismatch message.
        var validationMessage = WebAccessPassword.Validate(password)
            ?? (password == WebAccessPasswordConfirmBox.Password ? null : "The two passwords do not match.");
        if (validationMessage is not null)
        {
            WebAccessStatusText.Text = validationMessage;
            return;
        }

        // The button stays disabled after a successful save. The boxes are cleared, so there is
        // nothing valid to submit until the user types again.
        SetWebAccessPasswordButton.IsEnabled = false;
        try
        {
            // SetAsync is started on a thread-pool thread. Its exceptions flow back through the
            // awaited task into the catch below.
            await Task.Run(() => _webAccessPasswordStore.SetAsync(password));
            WebAccessPasswordBox.Clear();
            WebAccessPasswordConfirmBox.Clear();
            // The refresh caches the plain On state text, then this line replaces the visible text
            // with a message that also says signed-in devices must sign in again.
            await RefreshWebAccessPasswordStateAsync();
            WebAccessStatusText.Text = "Web Control password is On. Other devices must sign in; devices that were signed in must sign in again.";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            WebAccessStatusText.Text = "Web Control password could not be saved.";
            SetWebAccessPasswordButton.IsEnabled = true;
        }
    }

    private async void ClearWebAccessPasswordButton_Click(object sender, RoutedEventArgs e)
    {
        if (!DsmDialogWindow.Confirm(this, "Turn off Web Control password", "Turn off the Web Control password?", "Any device on your network will be able to use Web Control without signing in.", "Turn off password", DsmDialogKind.Warning, cancelText: "Keep password"))
            return;

        try
        {
            // Clearing and then refreshing lets RefreshWebAccessPasswordStateAsync disable Clear
            // and show the Off text from the store's actual state.
            await _webAccessPasswordStore.ClearAsync();
            await RefreshWebAccessPasswordStateAsync();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            WebAccessStatusText.Text = "Web Control password could not be turned off.";
        }
    }

    private void RenderHostPublicIpv4(string? publicIpv4)
    {
        // Only a canonical IPv4 form is stored, or null. The displayed text is formatted
        // separately, and the copy button is enabled only when a canonical address exists.
        _externalIpAddress = NativePresentationRules.GetCanonicalIpv4OrNull(publicIpv4);
        HostPublicIpv4Text.Text = NativePresentationRules.FormatHostPublicIpv4(_externalIpAddress);
        ExternalIpCopyButton.IsEnabled = _externalIpAddress is not null;
    }

    private async void CopyHostIpButton_Click(object sender, RoutedEventArgs e)
    {
        // The source value is chosen by the sender button's Name. Any other sender yields null and
        // returns below without copying.
        var value = sender is Button { Name: "LanIpCopyButton" } ? _lanIpAddress
            : sender is Button { Name: "ExternalIpCopyButton" } ? _externalIpAddress
            : null;
        // Any sender other than LanIpCopyButton is labelled External IP, but a null value returns
        // before the label is used.
        var displayName = sender == LanIpCopyButton ? "LAN IP" : "External IP";
        // Display labels never become clipboard text. Only the canonical address is copied.
        if (NativePresentationRules.GetCanonicalIpv4OrNull(value) is not { } address)
            return;

        // TrySetTextAsync returning false is handled as a busy clipboard, and the user is asked to
        // retry.
        if (await NativeClipboard.TrySetTextAsync(address))
        {
            SetFeedback($"{displayName} copied to the Windows clipboard.", FeedbackKind.Success);
            ShowCopyConfirmation($"{displayName} copied to clipboard.");
        }
        else
        {
            SetFeedback("The Windows clipboard is busy. Try Copy again.", FeedbackKind.Warning);
        }
    }

    private async void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Placement is saved on every close attempt, including the final allowed close, before any
        // shutdown logic runs.
        SaveWindowPlacementBestEffort();
        if (_allowClose) return;

        // The cancel must be set before the first await. WPF reads e.Cancel when this async void
        // handler returns at its first suspension, so setting it later would not stop the close.
        e.Cancel = true;
        // A repeated close request during a running exit only updates the progress text and offers
        // a hard shutdown. It never starts a second shutdown sequence.
        if (_exitInProgress)
        {
            SetShutdownProgress("Shutdown is already in progress. No more clicks are needed; Peldedex will close automatically when its servers and companions reach a safe boundary…");
            OfferHardShutdown("The normal shutdown is still in progress.");
            return;
        }

        _shutdownRequested = true;
        _exitInProgress = true;
        // Marks shutdown in the shared flags and the companion start gate, then stops both timers,
        // so auto-save and refresh do not act on the Service while its state is being checked.
        _companionStartGate.RequestShutdown();
        ArmHardShutdownOffer();
        _busy = true;
        SetActionButtonsEnabled(false);
        ShutdownOverlay.Visibility = Visibility.Visible;
        SetShutdownProgress("Checking managed server state before Peldedex closes…");
        _autoSaveTimer.Stop();
        _refreshTimer.Stop();
        // A pending terminal retry means a terminal request was already sent earlier. That fact is
        // recorded before the retry is replayed below.
        _terminalRequestWasSent = _terminalShutdownRetry is not null;

        // When the Service is offline and OfferHardShutdown returns true, the handler ends here.
        // Otherwise it still tries to reach the Service.
        if (!_serviceOnline && OfferHardShutdown("The local Service is unavailable, so Peldedex cannot confirm game-server state."))
            return;

        if (_terminalShutdownRetry is not null)
        {
            await RetryTerminalShutdownAsync(_terminalShutdownRetry);
            return;
        }

        IReadOnlyList<ServerListItem>? servers = null;
        Exception? listFailure = null;
        // One deadline covers every list attempt in the loop. Time spent restarting the Service is
        // not added back, so a retry after a restart only gets what remains of the five seconds.
        using var shutdownProbeDeadline = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        // Allows at most one Service restart per close attempt, whether the failure was a timeout
        // or any other exception.
        var shutdownCoordinatorRecoveryAttempts = 0;
        // The loop ends with either the server list or listFailure set, or it returns early on the
        // terminal-admission path.
        while (servers is null)
        {
            try
            {
                servers = await _client.SendAsync<IReadOnlyList<ServerListItem>>(PipeOperation.List, shutdownProbeDeadline.Token);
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
                    // Reached when the Service is missing again after the single restart was
                    // already used.
                    listFailure = new InvalidOperationException("Peldedex.Service disappeared again before it could verify managed game processes. Peldedex stayed open.");
                    break;
                }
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
                    // The replayed operation is always FullShutdown with no arguments, stored so a
                    // later close attempt skips listing and retries it directly.
                    _terminalShutdownRetry = new TerminalShutdownRetry(PipeOperation.FullShutdown, Array.Empty<string>());
                    await RetryTerminalShutdownAsync(_terminalShutdownRetry);
                    return;
                }
                catch (Exception exception)
                {
                    ResumeAfterTerminalFailure();
                    ShowShutdownFailure(new InvalidOperationException(
                        "The Service pipe owner changed or exited while Peldedex verified the interrupted shutdown. Peldedex stayed open and sent no terminal operation.",
                        exception));
                    return;
                }
            }
            catch (Exception exception)
            {
                // Any other failure with the Service missing gets the same single restart. With
                // the Service present, or the restart already used, the original exception becomes
                // the failure.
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

        // When the state cannot be verified, the window is resumed and a hard shutdown is offered.
        // If that offer is not taken, a message explains that nothing was stopped.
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
        // Only servers reporting Running are listed to the user. Any other state does not prompt,
        // and the handler proceeds directly to the full shutdown.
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
            // The three-way choice appears only when every running server also wants to stay
            // running. If any has a different desired state, it is mid-transition, and a
            // two-button confirm is mapped to Primary or Cancel.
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
            // Secondary is the leave-running option, which hands the running servers to the update
            // handoff instead of stopping them.
            if (choice == DsmDialogChoice.Secondary)
            {
                await CompleteUpdateHandoffShutdownAsync(runningServers);
                return;
            }
        }

        // Reached with no running servers, or when the user chose Stop servers and close.
        await CompleteFullShutdownAsync();
    }

    /// <summary>
    /// Runs once the window handle exists and before it is shown. The decision combines the saved
    /// placement, the default size and the monitor work areas.
    /// </summary>
    private void MainWindow_SourceInitialized(object? sender, EventArgs e)
    {
        var monitors = DesktopMonitorWorkArea.GetFor(this);
        var decision = DesktopWindowPlacementRules.Decide(_savedWindowPlacement, Width, Height, monitors);
        // Manual startup location makes WPF keep the Left and Top computed here instead of
        // repositioning the window.
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = decision.Bounds.Left;
        Top = decision.Bounds.Top;
        Width = decision.Bounds.Width;
        Height = decision.Bounds.Height;
        if (decision.Maximize)
        {
            // The minimum size is lowered to the monitor size when it is larger, so a maximized
            // window on a small monitor is not held above the monitor's size.
            MinWidth = Math.Min(MinWidth, monitors.Width);
            MinHeight = Math.Min(MinHeight, monitors.Height);
            WindowState = WindowState.Maximized;
        }
    }

    private void SaveWindowPlacementBestEffort()
    {
        // In Normal state the live position and rendered size are saved. When maximized or
        // minimized, RestoreBounds supplies the normal-state bounds, so reopening un-maximized
        // returns to a normal size.
        var bounds = WindowState == WindowState.Normal
            ? new Rect(Left, Top, ActualWidth, ActualHeight)
            : RestoreBounds;
        var placement = new DesktopWindowPlacement(
            1,
            bounds.Left,
            bounds.Top,
            bounds.Width,
            bounds.Height,
            WindowState == WindowState.Maximized,
            false);
        // The best-effort store is used because this runs on every close attempt, where a write
        // failure should not stop the close path.
        _windowPlacementStore.SaveBestEffort(placement);
    }

    /// <summary>
    /// Counts the Service as present if a verified companion is found for this executable and root,
    /// or if the looser running-process check by path and name succeeds. The found companions are
    /// disposed once counted.
    /// </summary>
    private bool IsCurrentServiceCompanionPresent()
    {
        var servicePath = FindServiceExecutable();
        var verifiedCompanions = _companionProcesses.FindExpectedCompanions(
            PeldedexCompanionKind.Service,
            servicePath,
            _paths.RootDirectory);
        try
        {
            return verifiedCompanions.Count > 0 || IsCompanionRunning(servicePath, "Peldedex.Service");
        }
        finally
        {
            foreach (var candidate in verifiedCompanions)
                candidate.Dispose();
        }
    }

    /// <summary>
    /// Only exactly one verified companion counts. Zero or several return false, which lets the
    /// terminal-admission catch fall through to the general failure path.
    /// </summary>
    private bool HasSingleTrustedCurrentServiceCompanion()
    {
        var servicePath = FindServiceExecutable();
        var verifiedCompanions = _companionProcesses.FindExpectedCompanions(
            PeldedexCompanionKind.Service,
            servicePath,
            _paths.RootDirectory);
        try { return verifiedCompanions.Count == 1; }
        finally { foreach (var candidate in verifiedCompanions) candidate.Dispose(); }
    }

    /// <summary>
    /// Returns at once if the Service answers a ping. A compatibility failure is rethrown so an
    /// incompatible Service is never replaced here. Any other ping failure leads to a trusted
    /// restart.
    /// </summary>
    private async Task EnsureShutdownCoordinatorAsync()
    {
        try
        {
            await _client.PingAsync();
            _serviceOnline = true;
            return;
        }
        catch (PeldedexServiceCompatibilityException)
        {
            throw;
        }
        catch
        {
            // An absent or briefly busy coordinator is recovered below.
        }

        var executable = FindServiceExecutable();
        // The executable must pass the trust check before any start. The resulting exception
        // reaches the Closing loop, which records it as the list failure.
        if (!PeldedexCompanionTrust.IsTrustedCompanionExecutable(
            executable,
            PeldedexCompanionKind.Service,
            _paths.RootDirectory,
            GetVersion()))
        {
            throw new InvalidOperationException(
                "The current portable Service executable failed Peldedex's path, metadata, marker, version, or reparse-point trust checks. It was not started.");
        }

        EnsureUnelevatedDesktop();
        var startInfo = new ProcessStartInfo
        {
            FileName = executable,
            WorkingDirectory = Path.GetDirectoryName(executable)!,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // The portable root is passed as --home, so the started Service works from the same root
        // the companion checks use.
        startInfo.ArgumentList.Add("--home");
        startInfo.ArgumentList.Add(_paths.RootDirectory);
        // The gate receives the shutdown flag, the same trust check, the presence check and the
        // start action as delegates, so it can evaluate them when it decides to launch.
        _companionStartGate.TryStartShutdownCoordinatorIfAbsent(
            () => _shutdownRequested,
            () => PeldedexCompanionTrust.IsTrustedCompanionExecutable(executable, PeldedexCompanionKind.Service, _paths.RootDirectory, GetVersion()),
            IsCurrentServiceCompanionPresent,
            () => { Process.Start(startInfo); });
        // The handler waits for the Service to become ready after the gate call, whether or not
        // the gate launched a process.
        await WaitForServiceAsync();
    }

    /// <summary>
    /// Local settings and the Web Control password state are read first, before the
    /// Service-dependent startup chain. _startupInventoryLoading is set for the duration of that
    /// chain and cleared in finally even when it throws.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        RefreshStartWithWindowsState();
        var diagnosticSettings = await _fullDebugLogsSettingsStore.GetAsync();
        FullDebugLogsToggle.IsChecked = diagnosticSettings.Enabled;
        FullDebugLogsStatusText.Text = diagnosticSettings.Enabled
            ? "Full Debug Logs are On: diagnostics retain complete readable logs, including game resets, Discord, Remote Portal and Peldedex activity."
            : "Full Debug Logs are Off: normal retained diagnostics remain available.";
        await RefreshWebAccessPasswordStateAsync();

        _startupInventoryLoading = true;
        try
        {
            await RunUiOperationAsync(async () =>
            {
                // A false result (an incompatible Service whose replacement was not accepted)
                // skips all remaining startup work.
                if (!await EnsureCompatibleServiceAtStartupAsync())
                    return;
                await EnsureWebControlBestEffortAsync();
                await LoadProfileAsync();
                await RefreshHostPowerStatusBestEffortAsync(refreshEmbeddedSections: true);
                // The full refresh needs a loaded profile, so it is skipped when LoadProfileAsync
                // left _profileId null.
                if (_profileId is not null)
                    await RefreshAsync();
                await RefreshEmbeddedPlayerActivityAsync(updatePrimaryNavigation: true);
                await ExternalAccessSection.RefreshStatusBestEffortAsync(quiet: true);
                await RemotePortalSection.RefreshStatusBestEffortAsync(quiet: true);
                await RefreshManagedPortsBestEffortAsync(restoreFeedback: false);
                await RefreshDiscordStatusAsync();
                // A close that began during startup has already stopped the timers, so the refresh
                // timer is not started again here.
                if (!_shutdownRequested)
                {
                    _refreshTimer.Start();
                    SetFeedback("Peldedex Desktop is ready. Server settings save automatically while the server is stopped.", FeedbackKind.Success);
                }
            });
        }
        finally
        {
            _startupInventoryLoading = false;
        }

        // First-run setup is shown only once the Service is online and no close has been
        // requested.
        if (_serviceOnline && !_shutdownRequested)
            await ShowFirstRunSetupIfNeededAsync();
    }

    /// <summary>
    /// _populatingStartWithWindows makes StartWithWindowsToggleButton_Changed ignore the Checked
    /// and Unchecked events raised when IsChecked is set from code. If registration cannot be read,
    /// the toggle is disabled and the error is shown.
    /// </summary>
    private void RefreshStartWithWindowsState()
    {
        _populatingStartWithWindows = true;
        try
        {
            var enabled = _windowsStartupRegistration.IsEnabled();
            StartWithWindowsToggleButton.IsChecked = enabled;
            StartWithWindowsStatusText.Text = enabled
                ? "Peldedex will start after this Windows account signs in. A server that was running before an unexpected restart will be recovered from its saved desired state."
                : "Peldedex will not start automatically. Turn this on to start it after this Windows account signs in.";
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or SecurityException)
        {
            StartWithWindowsToggleButton.IsEnabled = false;
            StartWithWindowsStatusText.Text = "Windows startup registration is unavailable: " + exception.Message;
        }
        finally
        {
            _populatingStartWithWindows = false;
        }
    }

    private void StartWithWindowsToggleButton_Changed(object sender, RoutedEventArgs e)
    {
        if (_populatingStartWithWindows) return;
        try
        {
            // After writing, the state is read back. The feedback then reflects the toggle as set
            // from the re-read registration, not the raw click.
            _windowsStartupRegistration.SetEnabled(StartWithWindowsToggleButton.IsChecked == true);
            RefreshStartWithWindowsState();
            SetFeedback(StartWithWindowsToggleButton.IsChecked == true
                ? "Peldedex will start automatically after this Windows account signs in."
                : "Peldedex will no longer start automatically.", FeedbackKind.Success);
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or SecurityException)
        {
            // On failure the re-read puts the toggle back to the actual registration state before
            // the warning is shown.
            RefreshStartWithWindowsState();
            DsmDialogWindow.ShowMessage(this, "Start with Windows", "Windows startup registration could not be changed", exception.Message, DsmDialogKind.Warning);
        }
    }

    /// <summary>
    /// Makes at most two startup attempts, 500 ms apart. A compatibility failure on either attempt
    /// goes straight to the replacement offer, and that result is returned.
    /// </summary>
    private async Task<bool> EnsureCompatibleServiceAtStartupAsync()
    {
        Exception? firstFailure = null;
        for (var attempt = 1; attempt <= 2; attempt++)
        {
            try
            {
                await EnsureServiceAsync();
                return true;
            }
            catch (PeldedexServiceCompatibilityException exception)
            {
                // Never retry, stop, or replace an incompatible pipe owner automatically. Only the same user
                // can authorize the current executable to replace that irreversible background engine.
                return await OfferIncompatibleCompanionReplacementAsync(exception);
            }
            catch (Exception exception) when (attempt == 1)
            {
                firstFailure = exception;
                SetServiceState(ReadinessState.Starting, "Peldedex engine startup failed once · retrying…");
                SetFeedback("Peldedex.Service did not become ready (" + exception.Message + "). Retrying once…", FeedbackKind.Warning);
                await Task.Delay(500);
            }
            catch (Exception exception)
            {
                SetServiceState(ReadinessState.Error, "Peldedex engine failed to start");
                // For example, a first failure of "pipe timeout" and a final failure of "access
                // denied" yield "Peldedex.Service failed both bounded startup attempts. First
                // attempt: pipe timeout Final attempt: access denied Review …\Peldedex.Service.log
                // for the host failure."
                var firstFailureText = firstFailure is null
                    ? string.Empty
                    : " First attempt: " + firstFailure.Message;
                throw new InvalidOperationException(
                    $"Peldedex.Service failed both bounded startup attempts.{firstFailureText} " +
                    "Final attempt: " + exception.Message + " Review " +
                    Path.Combine(_paths.LogsDirectory, "Peldedex.Service.log") + " for the host failure.",
                    exception);
            }
        }

        throw new InvalidOperationException("Peldedex.Service startup ended without a readiness result.");
    }
}
