/*
 * Handles the edition and licence-code flows, language selection, window placement and the startup
 * sequence that brings the background Service companion online. Most handlers call the Service
 * through `_client.SendAsync` with a pipe operation and pass the reply to `ApplyEdition` or
 * `ShowTileFeedback`, reporting most failures as feedback rather than letting them escape. A
 * licence code is submitted 900 ms after the last keystroke or when the box loses focus, and
 * `_licenceCodeBusy` and `_licenceCodeSubmitted` stop the same code being sent twice. On load,
 * startup first ensures a compatible Service, retrying once or offering to replace an older
 * portable copy. It then loads settings, servers and connections, and only after that checks the
 * edition and the first-run prompts.
 */
using Peldedex.Core.Edition;
using Peldedex.Core.Ipc;
using Peldedex.Core.Paths;
using System.Security.Principal;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AppProcess = System.Diagnostics.Process;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;

namespace Peldedex.Desktop;

public partial class MainWindow : Window, IDesktopShell, IPeldedexUpdateHandoff, IGameServersHost, IServerPageHost, IOperationsCenterHost, IServerTemplateHost
{
    /// <summary>
    /// Looks at the navigation list's direct children and, for children that are panels, one level
    /// of their children. It matches by Tag, so an entry nested deeper than that is never reached,
    /// and every match is toggled, including duplicates.
    /// </summary>
    private void SetNavigationEntryVisible(string tag, bool visible)
    {
        foreach (var item in NavigationPagesList.Children.OfType<FrameworkElement>())
        {
            if (Equals(item.Tag, tag)) item.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (item is not Panel panel) continue;
            foreach (var child in panel.Children.OfType<FrameworkElement>().Where(child => Equals(child.Tag, tag)))
                child.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }
    }
    /// <summary>
    /// Refuses only when the edition reports a MaximumInstalledGames limit and the card count has
    /// reached it; a null edition or a null limit never refuses. Example: with limit 1 and one
    /// existing card the add is refused and that card is named, while with limit 1 and no cards it
    /// is allowed.
    /// </summary>
    private bool RefuseAddServerForDemo()
    {
        var edition = _edition;
        if (edition?.MaximumInstalledGames is not { } limit || _servers.Cards.Count < limit) return false;
        var current = _servers.Cards.FirstOrDefault();
        ShowTileFeedback(
            DemoEditionLimits.SecondGameRefusal(edition.LimitedBecause!, current?.DisplayName),
            false);
        return true;
    }
    private async void UpgradeAddGameServerButton_Click(object sender, RoutedEventArgs e) => await OpenAddGameServerGalleryAsync();
    internal void ShowFullVersionCard() => NavigateTo("FullVersion");

    private void GetFullVersionButton_Click(object sender, RoutedEventArgs e)
    {
        NavigateTo("FullVersion");
        // The focus move happens only if the licence panel is visible once the page has been
        // shown, so nothing is focused when the panel is hidden.
        if (LicenceCodePanel.Visibility == Visibility.Visible) LicenceCodeBox.Focus();
    }
    private void RemoveDemoLimitButton_Click(object sender, RoutedEventArgs e) => NavigateTo("FullVersion");

    private async void CheckEditionNowButton_Click(object sender, RoutedEventArgs e)
    {
        // Disabling the button for the whole await stops overlapping checks, and the finally block
        // re-enables it even if the refresh throws.
        CheckEditionNowButton.IsEnabled = false;
        try
        {
            _editionCheckRequested = true;
            // Null is passed as the outcome because the result is not known while the check runs.
            ShowTileFeedback("Checking whether this is the full version…", null);
            await RefreshEditionBestEffortAsync();
        }
        finally { CheckEditionNowButton.IsEnabled = true; }
    }

    private async void DismissUpgradeButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The summary is hidden only through the status the Service returns. Every exception,
            // including a lost connection, is turned into feedback, because an async void handler
            // has no caller to receive it.
            var status = await _client.SendAsync<PeldedexEditionStatus>(PipeOperation.AcknowledgeEditionUpgrade);
            ApplyEdition(status);
        }
        catch (Exception exception) { ShowTileFeedback("The summary could not be hidden: " + exception.Message, false); }
    }
    private Task RefreshDemoBackupCountIfDueAsync()
    {
        // Runs at most once a minute and only in the demo edition. Example: a call 30 seconds
        // after the last count returns a completed task without counting.
        if (_edition?.IsDemo != true || DateTimeOffset.UtcNow - _demoBackupCountedAtUtc < TimeSpan.FromMinutes(1)) return Task.CompletedTask;
        // The timestamp is set before counting, so a count that fails still waits a full minute
        // before the next try.
        _demoBackupCountedAtUtc = DateTimeOffset.UtcNow;
        return RefreshDemoBackupCountBestEffortAsync();
    }
    private async Task RefreshDemoBackupCountBestEffortAsync()
    {
        if (_edition?.IsDemo != true) return;
        var count = 0;
        // Enumerates a snapshot, so changes to Cards during the awaits cannot break the loop. A
        // server whose request fails for a reason other than a service connection failure adds 0.
        foreach (var card in _servers.Cards.ToArray())
        {
            try
            {
                var response = await _client.SendAsync<ServerIdPayload, ServerBackupCatalogResult>(
                    PipeOperation.GetServerBackups, new ServerIdPayload(card.ProfileId));
                count += response.Backups.Count;
            }
            catch (Exception exception) when (!IsServiceConnectionFailure(exception)) { }
        }
        // A service connection failure propagates before this point, so the previous count and
        // text stay as they were.
        _demoLocalBackupCount = count;
        RefreshDemoKeptText();
    }

    private void InitializeLanguageSelector()
    {
        // Combo items are English, Español — so English is index 0, Spanish index 1.
        LanguageComboBox.SelectedIndex = Peldedex.Desktop.DesktopLanguage.IsSpanish ? 1 : 0;
        // The flag is set only after the initial index, so the SelectionChanged raised by that
        // assignment returns early and is not sent to the Service.
        _languageSelectorReady = true;
        // Another Peldedex client or the next launch may change the shared
        // setting after this window is open. Follow it without feedback choppiness.
        var followTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        // Overlapping ticks are held off by the guard inside FollowSharedLanguageSettingAsync, not
        // by the timer.
        followTimer.Tick += async (_, _) => await FollowSharedLanguageSettingAsync();
        followTimer.Start();
    }

    private async void LanguageComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_languageSelectorReady) return;
        // Any index other than 1 is treated as English.
        var chosen = LanguageComboBox.SelectedIndex == 1 ? "es" : "en";
        if (chosen == Peldedex.Desktop.DesktopLanguage.Current) return;
        // While this is set, the polling timer skips its read, so a reply from before the save
        // cannot flip the selection back.
        _languageRequestRunning = true;
        try
        {
            await _client.SendAsync<SetUiLanguagePayload, UiLanguageSettingResult>(
                PipeOperation.SetUiLanguage, new SetUiLanguagePayload(chosen));
        }
        catch (Exception exception) when (IsServiceRequestFailure(exception))
        {
            // The selection returns to the unchanged language.
            ShowLanguageSelection(Peldedex.Desktop.DesktopLanguage.Current);
            DsmDialogWindow.ShowMessage(this, "Language — Peldedex", "Language not changed",
                "Peldedex could not save the language setting (" + exception.GetType().Name + "). The current language is unchanged.",
                DsmDialogKind.Warning);
            return;
        }
        finally { _languageRequestRunning = false; }
        // The language is applied locally only after the Service accepted it; the failure path
        // returns before this line.
        Peldedex.Desktop.DesktopLanguage.Apply(chosen);
    }

    private async Task FollowSharedLanguageSettingAsync()
    {
        // Taking the flag here as well keeps two polls from overlapping when a Service reply takes
        // longer than the 2-second tick.
        if (_languageRequestRunning || !_serviceOnline) return;
        _languageRequestRunning = true;
        string language;
        try
        {
            language = (await _client.SendAsync<UiLanguageSettingResult>(PipeOperation.GetUiLanguage)).Language;
        }
        catch (Exception exception) when (IsServiceRequestFailure(exception)) { return; }
        finally { _languageRequestRunning = false; }
        // Any value other than "es", including an unknown one, is normalised to "en".
        language = language == "es" ? "es" : "en";
        // Nothing changes while the dropdown is open, so a choice in progress is not overwritten;
        // the next tick tries again.
        if (language == Peldedex.Desktop.DesktopLanguage.Current || LanguageComboBox.IsDropDownOpen) return;
        ShowLanguageSelection(language);
        Peldedex.Desktop.DesktopLanguage.Apply(language);
    }

    private void ShowLanguageSelection(string language)
    {
        // Clearing the ready flag around the index change makes the resulting SelectionChanged
        // return early, so following the shared setting never writes it back to the Service.
        _languageSelectorReady = false;
        LanguageComboBox.SelectedIndex = language == "es" ? 1 : 0;
        _languageSelectorReady = true;
    }

    private void LicenceCodeBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        ClearLicenceCodeProblem();
        _licenceCodeSubmitted = null;   // new text can be checked afresh
        // The timer is created once and restarted on each change. Example: typing at 0 ms and 500
        // ms submits at about 1400 ms.
        _licenceCodeTimer ??= CreateLicenceCodeTimer();
        _licenceCodeTimer.Stop();
        _licenceCodeTimer.Start();
    }

    private async void LicenceCodeBox_LostKeyboardFocus(object? sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        // Losing focus cancels the pending tick and submits at once with leaving set, which is the
        // only path that reports text that is not a code.
        _licenceCodeTimer?.Stop();
        await SubmitLicenceCodeAsync(leaving: true);
    }

    private DispatcherTimer CreateLicenceCodeTimer()
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
        timer.Tick += async (_, _) =>
        {
            // The timer stops itself on its first tick, so each restart produces at most one
            // submission.
            timer.Stop();
            await SubmitLicenceCodeAsync(leaving: false);
        };
        return timer;
    }

    private async Task SubmitLicenceCodeAsync(bool leaving)
    {
        var entry = LicenceCodeEntry.Read(LicenceCodeBox.Text);
        // An empty box, or a submission already in flight, does nothing.
        if (entry.State == LicenceCodeEntryState.Empty || _licenceCodeBusy) return;
        // Text that is not a code stays silent while typing and is reported only when focus
        // leaves, so half-typed codes do not flash errors.
        if (entry.State == LicenceCodeEntryState.NotACode)
        {
            if (leaving)
            {
                ShowLicenceCodeProblem("That is not a Peldedex licence code. A code looks like KELD-XXXXX-XXXXX-XXXXX-XXXXX.");
                ShowTileFeedback("The licence code was not saved. That is not a Peldedex licence code. A code looks like KELD-XXXXX-XXXXX-XXXXX-XXXXX.", false);
            }
            return;
        }
        // A code equal to the last one submitted is ignored. Example: the debounce timer has
        // already sent a code and focus then leaves; nothing is sent again.
        if (string.Equals(entry.Code, _licenceCodeSubmitted, StringComparison.Ordinal)) return;
        // Recording the code before the await means a focus loss during the request already sees
        // it as submitted.
        _licenceCodeSubmitted = entry.Code;
        _licenceCodeBusy = true;
        try
        {
            ShowTileFeedback("Checking the licence code with activation.example…", null);
            var result = await _client.SendAsync<ActivateLicenceCodePayload, LicenceActivationResult>(
                PipeOperation.ActivateLicenceCode,
                new ActivateLicenceCodePayload(entry.Code));
            if (result.Accepted)
            {
                SavedField.Acknowledge(LicenceCodeBox);
                // The acceptance message is shown only when the returned edition is still the demo
                // or has no Upgrade. Otherwise only ApplyEdition updates the view.
                if (result.Edition.IsDemo || result.Edition.Upgrade is null)
                    ShowTileFeedback(result.Message, true, true);
                ApplyEdition(result.Edition);
            }
            else
            {
                ShowLicenceCodeProblem(result.Message);
                ShowTileFeedback("The licence code was not saved. " + result.Message, false);
                // A rejected code still applies the edition the Service returned, so the view
                // follows the Service's current state.
                ApplyEdition(result.Edition);
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            _licenceCodeSubmitted = null;   // let a corrected box be checked
            ShowLicenceCodeProblem(exception.Message);
            ShowTileFeedback("The licence code was not saved. " + exception.Message, false);
        }
        finally { _licenceCodeBusy = false; }
    }

    private void ShowLicenceCodeProblem(string reason)
    {
        LicenceCodeBox.BorderBrush = (Brush)FindResource("BadBrush");
        // Clearing the saved value means a rejected code is not shown as saved.
        SavedField.SetSavedValue(LicenceCodeBox, null);
        LicenceCodeProblemText.Text = reason;
        LicenceCodeProblemText.Visibility = Visibility.Visible;
    }

    private void ShowLicenceStateReason(string? reason)
    {
        // A state reason is shown only while the box is empty and no submission is running, so it
        // never replaces a problem about typed text.
        if (_licenceCodeBusy || LicenceCodeBox.Text.Length > 0) return;
        if (reason is null)
        {
            // Hides the text only if it was showing a state reason, so a problem about typed text
            // that is still displayed stays visible.
            if (_licenceStateReason is not null) LicenceCodeProblemText.Visibility = Visibility.Collapsed;
            _licenceStateReason = null;
            return;
        }
        _licenceStateReason = reason;
        LicenceCodeProblemText.Text = reason;
        LicenceCodeProblemText.Visibility = Visibility.Visible;
    }

    private void OfferLicenceTransferOnce(PeldedexEditionStatus edition)
    {
        if (_packagedStartupSmoke || _shutdownRequested) return;   // no interruption pre-user
        var offerId = DemoEditionPresentation.LicenceTransferOffer(edition);
        // HashSet.Add returns false for an id already offered, so each offer id is shown at most
        // once while this window lives.
        if (offerId is null || !_licenceTransferOffered.Add(offerId)) return;   // once per identity
        // Queued at ApplicationIdle and not awaited, so the card and dialog open after pending UI
        // work and the caller is not blocked.
        _ = Dispatcher.InvokeAsync(async () =>
        {
            ShowFullVersionCard();
            await ShowLicenceTransferDialogAsync();
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    private async Task ShowLicenceTransferDialogAsync()
    {
        var window = new LicenceTransferWindow(_client, (message, succeeded) => ShowTileFeedback(message, succeeded), ApplyEdition)
        {
            Owner = this
        };
        window.ShowDialog();
        // The edition is refreshed only when the dialog reports that the licence was moved.
        if (window.Moved) await RefreshEditionBestEffortAsync();
    }

    private void ClearLicenceCodeProblem()
    {
        // ClearValue drops the local BadBrush so the style's border brush applies again.
        LicenceCodeBox.ClearValue(Control.BorderBrushProperty);
        LicenceCodeProblemText.Visibility = Visibility.Collapsed;
    }
    private void MainWindow_SourceInitialized(object? sender, EventArgs e)
    {
        // Runs in SourceInitialized, once the window handle exists so its monitor can be found and
        // before the window is first shown.
        var area = DesktopMonitorWorkArea.GetFor(this);
        var decision = DesktopWindowPlacementRules.Decide(_savedWindowPlacement, Width, Height, area);
        // Manual placement stops WPF from overriding the Left and Top set below.
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = decision.Bounds.Left;
        Top = decision.Bounds.Top;
        Width = decision.Bounds.Width;
        Height = decision.Bounds.Height;
        if (decision.Maximize)
        {
            // Lower the size floor only to fit a smaller work area,
            // preserving the remembered maximised state.
            MinWidth = Math.Min(MinWidth, area.Width);
            // Example: a MinWidth of 1200 on a 1024-wide work area becomes 1024; a larger work
            // area leaves it unchanged.
            MinHeight = Math.Min(MinHeight, area.Height);
            WindowState = WindowState.Maximized;
        }
    }
    private void SaveWindowPlacementBestEffort()
    {
        // When the window is maximised or minimised, RestoreBounds gives the normal-state
        // rectangle, so the saved size is the one to restore to.
        var bounds = WindowState == WindowState.Normal
            ? new System.Windows.Rect(Left, Top, ActualWidth, ActualHeight)
            : RestoreBounds;
        var placement = new DesktopWindowPlacement(
            1, bounds.Left, bounds.Top,
            bounds.Width, bounds.Height, WindowState == WindowState.Maximized, false);
        _windowPlacementStore.SaveBestEffort(placement);
    }

    private bool IsCurrentServiceCompanionPresent()
    {
        var expected = FindServiceExecutable();
        var matching = _companionProcesses.FindExpectedCompanions(
            PeldedexCompanionKind.Service, expected, _paths.RootDirectory);
        try
        {
            // Counts as present if a verified companion matches or another non-helper Service
            // process for that executable runs. The finally block disposes the matches after the
            // result is computed.
            return matching.Count > 0 || _companionProcesses.HasNonHelperServiceProcess(expected);
        }
        finally
        {
            foreach (var companion in matching) companion.Dispose();
        }
    }

    private bool HasSingleTrustedCurrentServiceCompanion()
    {
        var expected = FindServiceExecutable();
        var matching = _companionProcesses.FindExpectedCompanions(
            PeldedexCompanionKind.Service, expected, _paths.RootDirectory);
        // True only for exactly one verified match; zero or several give false.
        try { return matching.Count == 1; }
        finally
        {
            foreach (var companion in matching) companion.Dispose();
        }
    }

    private async Task EnsureShutdownCoordinatorAsync()
    {
        // A successful ping marks the Service online and skips starting. A compatibility failure
        // is rethrown so startup can offer replacement; any other failure means the Service is
        // absent or still starting.
        try { await _client.PingAsync(); _serviceOnline = true; return; }
        catch (PeldedexServiceCompatibilityException) { throw; }
        catch { }   // absence/startup discovered below

        var executable = FindServiceExecutable();
        if (!PeldedexCompanionTrust.IsTrustedCompanionExecutable(
                executable, PeldedexCompanionKind.Service, _paths.RootDirectory, GetVersion()))
            throw new InvalidOperationException("The current portable Service executable failed Peldedex's path, metadata, marker, version, or reparse-point trust checks. It was not started.");
        EnsureUnelevatedDesktop();
        var startInfo = new ProcessStartInfo
        {
            FileName = executable,
            WorkingDirectory = Path.GetDirectoryName(executable)!,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // The Service is pointed at this copy's root directory through --home.
        startInfo.ArgumentList.Add("--home");
        startInfo.ArgumentList.Add(_paths.RootDirectory);
        // The checks are passed as delegates rather than results, so shutdown, trust and presence
        // are evaluated when the gate decides to start, not now.
        _companionStartGate.TryStartShutdownCoordinatorIfAbsent(
            () => _shutdownRequested,
            () => PeldedexCompanionTrust.IsTrustedCompanionExecutable(
                executable, PeldedexCompanionKind.Service,
                _paths.RootDirectory, GetVersion()),
            IsCurrentServiceCompanionPresent,
            () => AppProcess.Start(startInfo));
        // Waits whether or not a process was started here, since another client may have started
        // the Service.
        await WaitForServiceAsync();
    }
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        HostPowerCard.RefreshStartWithWindowsState();
        // Stays set for the whole load and is cleared in the outer finally even if startup fails.
        _startupInventoryLoading = true;
        BeginStartupSteps();
        try
        {
            await RunUiOperationAsync(async () =>
            {
                try
                {
                    StartupStep("Starting Peldedex Service", "Peldedex.Service");
                    // False means the window is closing or replacement was declined, so the
                    // remaining steps are skipped.
                    if (!await EnsureCompatibleServiceAtStartupAsync()) return;
                    StartupStep("Starting Local Web", "Peldedex.Web");
                    await EnsureWebControlBestEffortAsync();
                    StartupStep("Loading settings");
                    await DiagnosticsSection.ViewModel.RefreshAsync();
                    await RefreshDesktopGadgetsAsync();
                    await RefreshUsageStatisticsAsync();
                    await WebAccessSection.ViewModel.RefreshAsync();
                    StartupStep("Loading servers");
                    await LoadProfileAsync();
                    await HostPowerCard.ViewModel.RefreshBestEffortAsync(force: true);
                    // Server details are refreshed only when a profile is selected.
                    if (_page.ProfileId is not null) await RefreshAsync();
                    StartupStep("Loading players and connections");
                    await RefreshEmbeddedPlayerActivityAsync(force: true);
                    await RemotePortalSection.RefreshStatusBestEffortAsync(force: true);
                    await ManagedPortsSection.ViewModel.RefreshBestEffortAsync(false);
                    await DiscordSection.RefreshStatusAsync();
                }
                catch (Exception exception) when (_startupSteps is { } tracker && !_shutdownRequested)
                {
                    EndStartupSteps();
                    // The tracker wraps the failure so it names the running step. During shutdown,
                    // or with no tracker, the exception propagates unwrapped.
                    throw tracker.NameFailure(exception);
                }
                EndStartupSteps();
                if (!_shutdownRequested)
                {
                    // The periodic refresh starts only after every step succeeded and no shutdown
                    // is pending.
                    _refreshTimer.Start();
                    SetFeedback("Peldedex Desktop is ready. Server settings save automatically while the server is stopped.", FeedbackKind.Success);
                }
            });
        }
        finally { EndStartupSteps(); _startupInventoryLoading = false; }
        // Edition and first-run prompts wait until startup has finished and the Service is online.
        if (_serviceOnline && !_shutdownRequested)
        {
            await RefreshEditionBestEffortAsync();
            // After the first-run setup, usage statistics are reloaded; without it, the usage
            // question is asked if still unanswered.
            if (await ShowFirstRunSetupIfNeededAsync(force: false)) await RefreshUsageStatisticsAsync();
            else await AskUsageStatisticsIfUnansweredAsync();
        }
    }

    private async Task<bool> EnsureCompatibleServiceAtStartupAsync()
    {
        Exception? firstFailure = null;

        // Two attempts at most. A compatibility failure on either attempt goes straight to the
        // replacement path without a retry.
        for (var attempt = 1; attempt <= 2; attempt++)
        {
            try
            {
                await EnsureServiceAsync();
                return true;
            }
            catch (PeldedexServiceCompatibilityException exception)
            {
                return await OfferIncompatibleCompanionReplacementAsync(exception);
            }
            catch (Exception exception) when (attempt < 2)
            {
                // Preserve the first failure in diagnostics.
                firstFailure = exception;
                SetServiceState(ReadinessState.Starting, "Peldedex engine startup failed once · retrying…");
                SetFeedback("Peldedex.Service did not become ready (" + exception.Message + "). Retrying once…", FeedbackKind.Warning);
                // A 500 ms pause before the second attempt.
                await Task.Delay(500);
            }
            catch (Exception exception)
            {
                SetServiceState(ReadinessState.Error, "Peldedex engine failed to start");
                // The final error carries both attempts' messages and the path of the Service log.
                var firstText = firstFailure is null ? string.Empty : " First attempt: " + firstFailure.Message;
                throw new InvalidOperationException(
                    $"Peldedex.Service failed both bounded startup attempts.{firstText} " +
                    $"Final attempt: {exception.Message} " +
                    $"Review {Path.Combine(_paths.LogsDirectory, "Peldedex.Service.log")} for the host failure.",
                    exception);
            }
        }

        // No path through the loop reaches this; the second attempt always returns or throws.
        throw new InvalidOperationException("Peldedex.Service startup ended without a readiness result.");
    }

    private async Task<bool> OfferIncompatibleCompanionReplacementAsync(
        PeldedexServiceCompatibilityException exception)
    {
        // If the service answered the compatibility check with a contract revision other than
        // Core's PeldedexServiceClient.IpcContractRevision (55), it gets no shutdown request at
        // all. The Desktop only explains and closes.
        if (exception.CompatibilityEndpointAnswered
            && exception.ServiceContractRevision != PeldedexServiceClient.IpcContractRevision)
        {
            SetServiceState(ReadinessState.Error, "Incompatible Peldedex engine needs its matching Desktop");
            DsmDialogWindow.ShowMessage(this, "Incompatible Peldedex companions",
                "Use the Desktop that matches the running Service",
                "Service " + exception.ServiceVersion + " answered with a different explicit IPC contract. This Desktop did not send either a legacy or revision-3 shutdown request. Close the companion from its matching Peldedex bundle, then reopen this copy.",
                DsmDialogKind.Warning);
            // Each refusal path sets _allowClose before Close and returns false, so startup stops
            // at once.
            _allowClose = true;
            Close();
            return false;
        }
        // Every companion found is disposed in the finally block on every path, including the
        // early returns.
        var companions = _companionProcesses.FindPortableCompanions();
        try
        {
            PeldedexCompanionReplacementPlan plan;
            try
            {
                // An InvalidOperationException here means no unique replacement plan could be
                // chosen, and the window closes without touching any process.
                plan = PeldedexCompanionTrust.SelectReplacementPlan(
                    companions.Select(companion => companion.Identity), _paths.RootDirectory,
                    GetVersion(), exception.ServiceVersion);
            }
            catch (InvalidOperationException ambiguity)
            {
                SetServiceState(ReadinessState.Error, "Incompatible Peldedex engine needs manual closure");
                DsmDialogWindow.ShowMessage(this, "Incompatible Peldedex companions",
                    "Peldedex did not stop an unverified process",
                    $"Desktop {exception.DesktopVersion} reached Service {exception.ServiceVersion}, but the older portable companion could not be identified uniquely and safely.\n\n{ambiguity.Message}\n\nNo process, configuration, game, or save data was changed.",
                    DsmDialogKind.Warning);
                _allowClose = true;
                Close();
                return false;
            }
            // Do not send the revision-3 request to an arbitrary portable
            // Service. The only acted-on profile is same-Peldedex-version but a
            // different, independently verified portable root.
            if (exception.ServiceContractRevision == PeldedexServiceClient.IpcContractRevision
                && (!string.Equals(PeldedexCompanionTrust.NormalizeVersion(exception.ServiceVersion),
                        PeldedexCompanionTrust.NormalizeVersion(GetVersion()), StringComparison.OrdinalIgnoreCase)
                    || exception.ServicePortableRootPath is null
                    || !PeldedexCompanionTrust.PathsEqual(plan.PortableRoot, exception.ServicePortableRootPath)))
            {
                SetServiceState(ReadinessState.Error, "Incompatible Peldedex engine needs its matching Desktop");
                DsmDialogWindow.ShowMessage(this, "Incompatible Peldedex companions",
                    "This Desktop cannot replace that Service",
                    "Revision-3 replacement is allowed only for the same Peldedex version from a different verified portable root. Close the owning Desktop or Service from its matching bundle; Peldedex did not send a shutdown operation.",
                    DsmDialogKind.Warning);
                _allowClose = true;
                Close();
                return false;
            }
            // One bullet line per companion, in the order they will be stopped.
            var stopOrder = string.Join("\n", plan.StopOrder.Select(companion =>
                $"• {companion.Kind} {companion.Version} — PID {companion.ProcessId}"));
            if (!DsmDialogWindow.Confirm(this, "Replace older Peldedex companions",
                    "An older portable Peldedex copy is still running",
                    $"Desktop {exception.DesktopVersion} connected to Service {exception.ServiceVersion} from:\n{plan.PortableRoot}\n\n" +
                    $"Verified companions:\n{stopOrder}\n\n" +
                    "Stop old version and continue closes only those verified Peldedex Web/Service processes (Web first), waits for them to exit, and starts the companions from this Desktop's portable root. It never stops a game process and does not delete or move configuration, server files, or saves.",
                    "Stop old version and continue", DsmDialogKind.Warning, "Close Desktop"))
            {
                _allowClose = true;
                Close();
                return false;
            }
            // Periodic refresh stops before the old companions are taken down.
            _refreshTimer.Stop();
            SetServiceState(ReadinessState.Starting, "Stopping verified older Peldedex companions…");
            // Stop Web first; only after a verified Web exit does Service stop.
            var oldWebCompanions = plan.StopOrder
                .Where(item => item.Kind == PeldedexCompanionKind.Web)
                .Select(identity => companions.Single(item => item.Identity.ProcessId == identity.ProcessId))
                .ToArray();
            try
            {
                foreach (var web in oldWebCompanions)
                    await _companionProcesses.StopVerifiedWebAsync(web);
                // The Service is stopped by a shutdown request through the client, followed by a
                // wait for exit; it is never killed.
                var oldService = companions.Single(item => item.Identity.ProcessId == plan.Service.ProcessId);
                await _client.ShutdownIncompatibleServiceAsync(exception);
                await PeldedexCompanionProcessManager.WaitForExitAsync(oldService);
            }
            catch (Exception failure)
            {
                // The old Web is reopened only if at least one was stopped and every one has
                // exited, so the older copy is usable again.
                if (oldWebCompanions.Length > 0 && oldWebCompanions.All(companion => companion.Process.HasExited))
                    TryRestartVerifiedWebCompanion(plan.PortableRoot, plan.Version);
                SetServiceState(ReadinessState.Error, "Older Peldedex engine stayed running to protect active work");
                DsmDialogWindow.ShowMessage(this, "Older Peldedex replacement did not complete",
                    "The verified older companions were not fully stopped",
                    failure.Message + "\n\nPeldedex did not force-stop the Service or any game process. If the older Web companion was stopped, Peldedex attempted to reopen it from the same verified portable root so you can stop active servers or wait for maintenance there. This Desktop will close.",
                    DsmDialogKind.Warning);
                _allowClose = true;
                Close();
                return false;
            }

            // Starts the Service from this Desktop's root and waits for it before reporting
            // success.
            await WaitForServiceAsync(StartServiceCompanion());
            SetFeedback($"Stopped verified Peldedex {plan.Version} Web/Service companions and connected this same Desktop client to Peldedex {GetVersion()}.", FeedbackKind.Success);
            return true;
        }
        finally
        {
            foreach (var companion in companions) companion.Dispose();
        }
    }

    private void TryRestartVerifiedWebCompanion(string portableRoot, string expectedVersion)
    {
        if (_shutdownRequested) return;
        try
        {
            // The Web executable is expected under App/Web inside the given root.
            var executable = Path.Combine(portableRoot, "App", "Web", "Peldedex.Web.exe");
            // A missing or untrusted executable returns without starting anything.
            if (!File.Exists(executable) || !PeldedexCompanionTrust.IsTrustedCompanionExecutable(
                    executable, PeldedexCompanionKind.Web, portableRoot, expectedVersion)) return;
            var start = new ProcessStartInfo
            {
                FileName = executable,
                WorkingDirectory = Path.GetDirectoryName(executable)!,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            start.ArgumentList.Add("--home");
            start.ArgumentList.Add(portableRoot);
            // Shutdown is checked again after building the start info, so a close that began
            // meanwhile prevents the start.
            if (_shutdownRequested) return;
            // Starts the Web companion only if it is not already running from that executable.
            _companionStartGate.TryStartIfAbsent(
                () => IsCompanionRunning(executable, "Peldedex.Web"),
                () => AppProcess.Start(start));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Best effort; the older Web companion stays closed.
        }
    }
}
