/*
 * Backs the Remote Portal card: it validates and saves a portal URL, site ID and API key through a
 * local pipe client, and draws each returned snapshot into the bridge badge, a setup summary or
 * form, per-game port cards and update controls. A setup payload can fill all three fields by drag
 * and drop, by pasting into any field, or by typing it into the key box. Actions share one
 * in-progress flag that also pauses polling. Feedback goes to the host window's tile notices.
 * Renders may queue an automatic update check, deduplicated by key and paused 30 seconds after a
 * failure.
 */
using Peldedex.Core;
using Peldedex.Core.Ipc;
using Peldedex.Core.RemotePortal;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Peldedex.Desktop;

public partial class RemotePortalCard : UserControl
{
    /// <summary>
    /// One card per game profile, built from ExternalPortGroupRules.Game. Each visibility flag
    /// follows whether its text or port list is empty. Explanation returns the same fixed text for
    /// every card.
    /// </summary>
    private sealed record ExternalGamePresentation(
        string Title,
        string StatusLabel,
        Brush StatusBrush,
        string Note,
        Visibility NoteVisibility,
        string FailureText,
        Visibility FailureVisibility,
        IReadOnlyList<ExternalPortPresentation> Ports,
        Visibility PortsVisibility,
        Brush PackageAccentBrush)
    {
        public string Explanation
        {
            get
            {
                return "Peldedex sends a one-use challenge to this PC's public address and waits for it to come back. "
                    + "Open means the router forwards the port; joining from outside is the final test.";
            }
        }
    }

    /// <summary>
    /// One port row inside a game card. CanCopyPort comes from TryGetPortCopyValue on the port
    /// text, and PortCopyAutomationName is "Copy " followed by the port name.
    /// </summary>
    private sealed record ExternalPortPresentation(
        string Name,
        string Target,
        string Checked,
        string StatusLabel,
        Visibility StatusVisibility,
        Brush StatusBrush,
        string PortValue,
        bool CanCopyPort,
        string PortCopyAutomationName);

    /// <summary>
    /// Every status read, test, save, update check and install in this card goes through this
    /// client.
    /// </summary>
    private readonly PeldedexServiceClient _client = DesktopServiceClients.Create();

    /// <summary>
    /// Bound once in the constructor. Each render clears and refills this same collection.
    /// </summary>
    private readonly ObservableCollection<ExternalGamePresentation> _externalResults = [];

    private IReadOnlyDictionary<Guid, string> _projectedPackageAccents =
        new Dictionary<Guid, string>();

    /// <summary>
    /// One-slot gate: non-forced polls give up when it is taken and forced ones wait, so only one
    /// status poll runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    /// <summary>
    /// Latest rendered snapshot; null until the first successful reply, which is also when inputs
    /// are first filled.
    /// </summary>
    private RemotePortalStatusResult? _status;
    /// <summary>
    /// The status handed to UpdateAvailabilityChanged; set only by renders that publish host
    /// evidence and cleared by SetUnavailable.
    /// </summary>
    private RemotePortalStatusResult? _operationsUpdateStatus;
    private bool _loaded;
    private bool _operationInProgress;
    private bool _automaticPortalUpdateCheckInProgress;
    private bool _serviceAvailable;
    /// <summary>
    /// Key of the last automatic update check that started or finished; a matching key blocks a
    /// repeat check, and null allows a retry.
    /// </summary>
    private string? _automaticPortalUpdateCheckKey;
    /// <summary>
    /// True while the full setup form was opened on purpose (Change or a filled payload). It keeps
    /// the summary hidden even when connected and is cleared by Cancel or a successful save.
    /// </summary>
    private bool _setupFormOpen;
    private DateTimeOffset _lastRefreshAtUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// Earliest moment another automatic update check may start; moved 30 seconds ahead after each
    /// failed check.
    /// </summary>
    private DateTimeOffset _automaticPortalUpdateRetryNotBeforeUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// Set while FillPortalSetup writes the key box, so the PasswordChanged handler does not treat
    /// that write as a new payload.
    /// </summary>
    private bool _fillingPortalSetup;
    /// <summary>
    /// Payload kind read at drag enter and reused by the drag-over events, which do not read the
    /// data again.
    /// </summary>
    private RemotePortalSetupPayloadKind _portalSetupDragKind;
    /// <summary>
    /// Set by drag leave and cleared by any enter or over. The deferred reset after a leave runs
    /// only if nothing came back in between, as happens when the pointer moves between child
    /// elements.
    /// </summary>
    private bool _portalSetupDragLeft;

    private Window OwnerWindow => Window.GetWindow(this) ?? throw new InvalidOperationException(
        "Remote Portal controls are not attached to a Peldedex window.");

    public RemotePortalCard()
    {
        InitializeComponent();
        ExternalResultsItemsControl.ItemsSource = _externalResults;
        UpdateSecretActionStates();
        Loaded += RemotePortalCard_Loaded;

        // Paste handlers on all three fields let one pasted payload fill the whole form instead of
        // a single box.
        DataObject.AddPastingHandler(PortalUrlTextBox, PortalSetupField_Pasting);
        DataObject.AddPastingHandler(PortalSiteIdTextBox, PortalSetupField_Pasting);
        DataObject.AddPastingHandler(PortalApiKeyPasswordBox, PortalSetupField_Pasting);
    }

    internal void SetProjectedPackageAccents(
        IReadOnlyDictionary<Guid, string> accentColors
    )
    {
        // A copy is kept, so later changes to the caller's dictionary do not change the colours
        // drawn.
        _projectedPackageAccents =
            new Dictionary<Guid, string>(accentColors);

        // Re-project the retained snapshot so its results pick up
        // the new package colours.
        if (_status is not null)
            RenderExternalResults(_status);
    }

    /// <summary>
    /// Returns null when there is no snapshot or no test for the profile.
    /// </summary>
    internal ServerExternalPortTestStatus? GetExternalPortTestStatus(Guid profileId) =>
        _status?.ExternalPortTests.FirstOrDefault(test => test.ProfileId == profileId);

    internal event Action<string?>? PublicIpv4EvidenceChanged;
    internal event Action<RemotePortalStatusResult?, bool>? UpdateAvailabilityChanged;

    internal async Task RefreshStatusBestEffortAsync(bool force = false)
    {
        // Polls are dropped before load and while an action runs, so they cannot overwrite what
        // that action renders.
        if (!_loaded || _operationInProgress)
            return;

        // Example: if the last refresh finished at t = 0 s, a non-forced call at 3 s returns and
        // one at 6 s goes on; forced calls skip this check.
        if (!force &&
            DateTimeOffset.UtcNow - _lastRefreshAtUtc < TimeSpan.FromSeconds(5))
        {
            return;
        }

        // Wait(0) takes the gate only when it is free, so an overlapping poll is dropped rather
        // than queued.
        if (!force && !_refreshGate.Wait(0))
            return;

        // Both branches hold the gate before the request; the forced branch first waits for any
        // running poll to finish.
        var ownsGate = force;
        if (force)
            await _refreshGate.WaitAsync();
        else
            ownsGate = true;

        try
        {
            var status = await _client.SendAsync<RemotePortalStatusResult>(PipeOperation.GetRemotePortalStatus);
            // Inputs are filled only from the first snapshot. The default publishHostEvidence
            // means each successful poll publishes IPv4 evidence and update availability.
            RenderStatus(status, populateInputs: _status is null);
            _lastRefreshAtUtc = DateTimeOffset.UtcNow;
        }
        catch (Exception exception)
        {
            if (ShouldRetainLastConnectedStatus(
                    exception,
                    _status?.ConnectionState,
                    _serviceAvailable))
            {
                PortalOperationStatusText.Foreground = (Brush)FindResource("WarningBrush");
                PortalOperationStatusText.Text =
                    "Portal status refresh is delayed while Peldedex.Service is busy. "
                    + "The last confirmed Connected state is retained; Peldedex will retry automatically.";
                // The throttle restarts even on this delayed path, so the next routine poll waits
                // five seconds and does not pile up on a busy service.
                _lastRefreshAtUtc = DateTimeOffset.UtcNow;
            }
            else
            {
                // Any other failure shows the unavailable view but keeps the retained _status.
                SetUnavailable($"Remote Portal status is unavailable: {exception.Message}");
            }
        }
        finally
        {
            // Releases the gate taken above on every path through the try, so the next poll can
            // run.
            if (ownsGate)
                _refreshGate.Release();
        }
    }

    internal void SetServiceAvailable(bool available)
    {
        // True only on a change from unavailable to available; repeated true calls do not redraw.
        var availabilityChanged = available && !_serviceAvailable;
        _serviceAvailable = available;
        SetActionsEnabled(available && !_operationInProgress);
        UpdateSecretActionStates();

        if (!available)
        {
            SetUnavailable(
                "Peldedex's local engine is unavailable; " +
                "Remote Portal actions will return when it reconnects.");
        }
        else if (availabilityChanged && _status is not null)
        {
            // On reconnection, show the retained status again
            // instead of waiting for the next refresh.
            RenderStatus(_status, populateInputs: false);
        }
    }

    internal static bool ShouldRetainLastConnectedStatus(
        Exception exception,
        RemotePortalConnectionState? lastConnectionState,
        bool serviceAvailable)
    {
        // A timeout on an established pipe is not the same as an
        // unavailable service, so one delayed status read does not
        // hide a connection that was last confirmed as working.
        return
            serviceAvailable &&
            exception is TimeoutException &&
            lastConnectionState == RemotePortalConnectionState.Connected;
    }

    private async void RemotePortalCard_Loaded(object sender, RoutedEventArgs e)
    {
        _loaded = true;
        await RefreshStatusBestEffortAsync(force: true);
    }

    private void PortalApiKeyPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        UpdateSecretActionStates();

        // Filling the box programmatically also raises this event;
        // only text carrying the setup-payload prefix is treated
        // as a setup payload.
        if (_fillingPortalSetup ||
            !PortalApiKeyPasswordBox.Password.StartsWith(
                "peldedex-portal:",
                StringComparison.Ordinal))
        {
            return;
        }

        var kind = RemotePortalSetupDropRules.Classify(
            PortalApiKeyPasswordBox.Password,
            out var details);
        // Cleared before filling, so the raw payload text does not stay in the box. That Clear
        // raises this event again with an empty password, which fails the prefix check.
        PortalApiKeyPasswordBox.Clear();
        FillPortalSetup(kind, details);
    }

    /// <summary>
    /// Filling from a payload is allowed under the same conditions as the other actions.
    /// </summary>
    private bool CanFillPortalSetup =>
        _serviceAvailable && !_operationInProgress;

    private void PortalSetup_PreviewDragEnter(object sender, DragEventArgs e)
    {
        // The data is read once at drag enter; the details are discarded because only the kind
        // decides the highlight.
        _portalSetupDragKind = RemotePortalSetupDropRules.Read(
            e.Data,
            out _);
        ShowPortalSetupDrag(e);
    }

    private void PortalSetup_PreviewDragOver(object sender, DragEventArgs e)
    {
        ShowPortalSetupDrag(e);
    }

    private void ShowPortalSetupDrag(DragEventArgs e)
    {
        _portalSetupDragLeft = false;

        // Drags that are not payloads are left unhandled, so the fields' ordinary drag behaviour
        // continues.
        if (_portalSetupDragKind == RemotePortalSetupPayloadKind.NotAPayload)
        {
            PortalSetupDropHighlight.Visibility = Visibility.Collapsed;
            return;
        }

        // Any payload drag, even an invalid one or one that arrives while filling is blocked, is
        // accepted as a copy, so the drop still reaches PreviewDrop and FillPortalSetup can
        // explain a refusal.
        e.Effects = DragDropEffects.Copy;
        e.Handled = true;
        // The highlight appears only for a valid payload while filling is allowed.
        PortalSetupDropHighlight.Visibility =
            _portalSetupDragKind == RemotePortalSetupPayloadKind.Valid &&
            CanFillPortalSetup
                ? Visibility.Visible
                : Visibility.Collapsed;
    }

    private void PortalSetup_PreviewDragLeave(object sender, DragEventArgs e)
    {
        _portalSetupDragLeft = true;
        // The reset is deferred through the dispatcher. If the pointer only moved into a child
        // element, the following enter or over clears the flag first, and the reset is skipped.
        Dispatcher.BeginInvoke(() =>
        {
            if (!_portalSetupDragLeft)
                return;

            _portalSetupDragKind = RemotePortalSetupPayloadKind.NotAPayload;
            PortalSetupDropHighlight.Visibility = Visibility.Collapsed;
        });
    }

    private void PortalSetup_PreviewDrop(object sender, DragEventArgs e)
    {
        // The stored kind and highlight are reset first, so the highlight is gone whether or not
        // the drop is used.
        _portalSetupDragKind = RemotePortalSetupPayloadKind.NotAPayload;
        PortalSetupDropHighlight.Visibility = Visibility.Collapsed;

        // The data is read again at drop time, because the stored kind reflects only what was seen
        // at drag enter.
        var kind = RemotePortalSetupDropRules.Read(
            e.Data,
            out var details);
        if (kind == RemotePortalSetupPayloadKind.NotAPayload)
            return;

        e.Effects = DragDropEffects.Copy;
        e.Handled = true;

        // Activates the host window, if there is one, before the fields are filled.
        Window.GetWindow(this)?.Activate();
        FillPortalSetup(kind, details);
    }

    private void PortalSetupField_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        var kind = RemotePortalSetupDropRules.Read(
            e.SourceDataObject,
            out var details);
        // Ordinary text pastes normally.
        if (kind == RemotePortalSetupPayloadKind.NotAPayload)
            return;

        // A setup payload fills all setup fields instead of being
        // pasted into this one.
        e.CancelCommand();
        // The fill is queued on the dispatcher, so it runs after this pasting event has returned
        // with the paste cancelled.
        Dispatcher.BeginInvoke(() => FillPortalSetup(kind, details));
    }

    private void FillPortalSetup(
        RemotePortalSetupPayloadKind kind,
        RemotePortalSetupDetails? details)
    {
        // A refusal from the rules, such as when actions are blocked, takes priority. Null details
        // without a refusal produce the generic message.
        var refusal = RemotePortalSetupDropRules.Refusal(kind, CanFillPortalSetup);
        if (refusal is not null || details is null)
        {
            Notify(
                refusal ??
                "Remote Portal details were not filled in: the text is incomplete or is not a " +
                "Portal address, Site ID and API key Peldedex accepts. Use the Portal's handle " +
                "or Copy all again.",
                false);
            return;
        }

        // Opens the full form and redraws, so ApplyCompactSetup shows the form before the fields
        // are written.
        _setupFormOpen = true;
        if (_status is not null)
            RenderStatus(_status, populateInputs: false);

        _fillingPortalSetup = true;
        try
        {
            PortalUrlTextBox.Text = details.PortalUrl;
            PortalSiteIdTextBox.Text = details.SiteId;
            // Assigning Password raises PasswordChanged; the flag set above makes that handler
            // return early.
            PortalApiKeyPasswordBox.Password = details.ApiKey;
        }
        finally
        {
            _fillingPortalSetup = false;
        }

        PortalSetupForm.BringIntoView();
        // Focus moves to Save & Test. Nothing is sent until the user clicks it.
        SaveAndTestPortalButton.Focus();
        Notify("Remote Portal details filled in. Choose Save & Test to connect.", true);
    }

    private async void SaveAndTestPortalButton_Click(object sender, RoutedEventArgs e)
    {
        await RunOperationAsync(async () =>
        {
            // Invalid input throws here; RunOperationAsync reports it, and no request is sent.
            var configuration = ReadConfiguration();
            // An empty box yields null, meaning no new key was entered.
            var apiKey = ReadOptionalSecret(PortalApiKeyPasswordBox);

            Notify("Testing the supplied Remote Portal setup before saving it…");
            // The test carries the unsaved setup. Its reply is drawn without publishing host
            // evidence, so listeners never see results from a setup that might not be saved.
            var tested = await _client.SendAsync<TestRemotePortalConnectionPayload, RemotePortalStatusResult>(
                PipeOperation.TestRemotePortalConnection,
                new TestRemotePortalConnectionPayload(configuration, apiKey));
            RenderStatus(tested, populateInputs: false, publishHostEvidence: false);

            // Any state other than Connected stops before the save, so a failed test leaves the
            // stored configuration unchanged.
            if (tested.ConnectionState != RemotePortalConnectionState.Connected)
            {
                Notify(
                    "Remote Portal test did not connect, so settings were not saved: " +
                    tested.ConnectionDetail,
                    false);
                return;
            }

            var saved = await _client.SendAsync<SaveRemotePortalConfigurationPayload, RemotePortalStatusResult>(
                PipeOperation.SaveRemotePortalConfiguration,
                new SaveRemotePortalConfigurationPayload(
                    configuration,
                    apiKey,
                    ClearApiKey: false));
            // The typed key is cleared only after the save reply arrives; if the save throws, the
            // box keeps it.
            ClearSecretEntry(PortalApiKeyPasswordBox);
            PublishPublicIpv4Evidence(saved);

            // Copies the test reply and overrides four members from the saved reply, so connection
            // state, detail and port tests come from the test.
            RenderStatus(
                tested with
                {
                    Configuration = saved.Configuration,
                    HasStoredApiKey = saved.HasStoredApiKey,
                    HasApiKey = saved.HasApiKey,
                    BridgeSession = saved.BridgeSession,
                },
                populateInputs: false,
                publishHostEvidence: false);
            // Cleared after the render above, which ran with the form still open; the summary
            // appears on the next render if the setup is complete and connected.
            _setupFormOpen = false;
            Notify(
                "The authenticated bridge test connected, then Remote Portal settings were saved.",
                true);
        });
    }

    private async void ClearPortalApiKeyButton_Click(object sender, RoutedEventArgs e)
    {
        // The dialog is skipped unless a key is stored, which also makes sure _status is not null
        // where the operation reads it below.
        if (_status?.HasStoredApiKey != true ||
            !DsmDialogWindow.Confirm(
                OwnerWindow,
                "Clear Remote Portal API key — Peldedex",
                "Clear the locally protected Remote Portal API key?",
                "Peldedex will disable its outbound bridge before clearing the key. Enter a replacement key and choose Save & Test to reconnect later. The portal deployment itself will not be changed.",
                "Clear API key",
                DsmDialogKind.Warning,
                "Cancel",
                isDestructive: false))
        {
            return;
        }

        await RunOperationAsync(async () =>
        {
            Notify("Clearing the Remote Portal API key…");
            // The current configuration is sent with Enabled false and ClearApiKey set, so one
            // request disables the bridge and removes the key.
            var cleared = await _client.SendAsync<SaveRemotePortalConfigurationPayload, RemotePortalStatusResult>(
                PipeOperation.SaveRemotePortalConfiguration,
                new SaveRemotePortalConfigurationPayload(
                    _status.Configuration with { Enabled = false },
                    ApiKey: null,
                    ClearApiKey: true));
            ClearSecretEntry(PortalApiKeyPasswordBox);
            RenderStatus(cleared, populateInputs: false);
            Notify("The outbound bridge was disabled and its local API key was cleared. No stored value was displayed.", true);
        });
    }

    private async void InstallPortalUpdateButton_Click(object sender, RoutedEventArgs e)
    {
        await InstallAvailablePortalUpdateAsync();
    }

    /// <summary>
    /// Asks for confirmation itself. The outcome is dropped because the method returns a plain
    /// Task.
    /// </summary>
    internal Task InstallAvailablePortalUpdateAsync()
    {
        return InstallPortalUpdateAsync(alreadyConfirmed: false);
    }

    /// <summary>
    /// For callers that have already confirmed: skips the dialog and returns the outcome.
    /// </summary>
    internal Task<PortalUpdateOutcome> InstallConfirmedPortalUpdateAsync()
    {
        return InstallPortalUpdateAsync(alreadyConfirmed: true);
    }

    private async Task<PortalUpdateOutcome> InstallPortalUpdateAsync(
        bool alreadyConfirmed)
    {
        // Null when the service is offline, an automatic check is running, or there is no
        // snapshot; all three give the "not available" outcome below.
        var update = _serviceAvailable && !_automaticPortalUpdateCheckInProgress
            ? _status?.PortalUpdate
            : null;
        if (update is null ||
            (!update.CanUpdate && !CanRecheckPortalUpdateFailure(update)))
        {
            return new PortalUpdateOutcome(
                false,
                "the Remote Portal update is not available right now.");
        }

        // Default result, kept if RunOperationAsync skips the lambda because another operation is
        // running.
        var outcome = new PortalUpdateOutcome(
            false,
            "the Remote Portal update did not run.");

        await RunOperationAsync(async () =>
        {
            try
            {
                // A failed phase is rechecked first, so the install decision uses current
                // eligibility and not the stale failure.
                if (CanRecheckPortalUpdateFailure(update))
                {
                    SetPortalUpdateProgress(
                        "Rechecking the bundled signed Portal update before retry…");
                    var recheck = await _client.SendAsync<RemotePortalStatusResult>(
                        PipeOperation.CheckForRemotePortalUpdate);
                    RenderStatus(recheck, populateInputs: false);
                    update = recheck.PortalUpdate;
                }

                // The property pattern both checks for null and binds the version used in the
                // dialog and progress text.
                if (update is null ||
                    !update.CanUpdate ||
                    update.AvailableVersion is not { } availableVersion)
                {
                    outcome = new PortalUpdateOutcome(
                        false,
                        update?.Detail ??
                        "no signed Portal update can be installed right now.");
                    return;
                }

                if (!alreadyConfirmed && !DsmDialogWindow.Confirm(
                    OwnerWindow,
                    "Update Remote Portal — Peldedex",
                    $"Update Remote Portal to {availableVersion}?",
                    "Peldedex will verify the signed Portal package bundled with this Peldedex release, " +
                    "then send it to the authenticated Portal installer for independent verification, " +
                    "atomic staging, health checking, and rollback. Running game servers will not be stopped.",
                    "Update Portal",
                    DsmDialogKind.Warning,
                    "Cancel",
                    isDestructive: false))
                {
                    outcome = new PortalUpdateOutcome(
                        false,
                        "the update was cancelled.");
                    return;
                }

                SetPortalUpdateProgress($"Updating Remote Portal to {availableVersion}…");
                Notify($"Updating Remote Portal to {availableVersion}…");
                var updated = await _client.SendAsync<RemotePortalStatusResult>(
                    PipeOperation.InstallRemotePortalUpdate);
                RenderStatus(updated, populateInputs: false);
                // Only the Succeeded phase counts as success; the detail is reported either way.
                var succeeded =
                    updated.PortalUpdate.Phase == RemotePortalUpdatePhase.Succeeded;
                Notify(updated.PortalUpdate.Detail, succeeded);
                outcome = new PortalUpdateOutcome(
                    succeeded,
                    updated.PortalUpdate.Detail);
            }
            catch (Exception exception)
            {
                // The message is recorded before rethrowing. RunOperationAsync catches the
                // exception, shows it, and returns normally, so the caller still receives this
                // outcome.
                outcome = new PortalUpdateOutcome(false, exception.Message);
                throw;
            }
        });

        return outcome;
    }

    private void UpdateSecretActionStates()
    {
        // Enabled only with the service up, no action running and a stored key in the latest
        // snapshot; a null snapshot keeps it disabled.
        ClearPortalApiKeyButton.IsEnabled =
            _serviceAvailable &&
            !_operationInProgress &&
            _status?.HasStoredApiKey == true;
    }

    private async Task RunOperationAsync(Func<Task> operation)
    {
        // A second action started while one runs is dropped, not queued.
        if (_operationInProgress)
            return;

        // Automatic status refreshes are skipped while this is set.
        _operationInProgress = true;
        // Also publishes update availability with the busy flag now set.
        SetActionsEnabled(false);

        try
        {
            await operation();
        }
        catch (Exception exception)
        {
            // The failure goes to the tile notice and a warning dialog; it does not reach the
            // async void click handlers.
            Notify(exception.Message, false);
            DsmDialogWindow.ShowMessage(
                OwnerWindow,
                "Remote Portal — Peldedex",
                "The Remote Portal operation could not complete",
                exception.Message,
                DsmDialogKind.Warning);
        }
        finally
        {
            _operationInProgress = false;
            // Controls come back according to current service availability, not to their state
            // before the action.
            SetActionsEnabled(_serviceAvailable);
            UpdateSecretActionStates();
        }
    }

    private RemotePortalConfiguration ReadConfiguration()
    {
        // Rejects relative text, schemes other than HTTPS (case-insensitive), and any address with
        // a query string or fragment.
        if (!Uri.TryCreate(PortalUrlTextBox.Text.Trim(), UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            !string.IsNullOrEmpty(uri.Query) ||
            !string.IsNullOrEmpty(uri.Fragment))
        {
            throw new InvalidOperationException(
                "Portal URL must be an absolute HTTPS address without a query string or fragment.");
        }

        var siteId = PortalSiteIdTextBox.Text.Trim();
        // After trimming, the ID must be 1 to 64 characters of ASCII letters, digits, underscore
        // or hyphen; "site_01" passes and "site 01" fails.
        if (siteId.Length is 0 or > 64 ||
            siteId.Any(character => !char.IsAsciiLetterOrDigit(character) &&
                character != '_' &&
                character != '-'))
        {
            throw new InvalidOperationException(
                "Site ID must contain 1–64 letters, numbers, underscores or hyphens before the bridge can be enabled.");
        }

        // Saving through the form always turns the bridge on. The slash that AbsoluteUri adds
        // after a bare host is trimmed.
        return new RemotePortalConfiguration
        {
            Enabled = true,
            PortalUrl = uri.AbsoluteUri.TrimEnd('/'),
            SiteId = siteId
        };
    }

    private void RenderStatus(
        RemotePortalStatusResult status,
        bool populateInputs,
        bool publishHostEvidence = true)
    {
        // Stored first, so the helpers below and later click handlers read this snapshot.
        _status = status;
        if (publishHostEvidence)
        {
            PublishPublicIpv4Evidence(status);
            _operationsUpdateStatus = status;
            PublishUpdateAvailability();
        }

        if (populateInputs)
        {
            // The URL box is filled only when the stored setup shows earlier use; the site ID is
            // copied in either case.
            var hasSavedConnection = status.Configuration.Enabled ||
                status.HasStoredApiKey ||
                !string.IsNullOrWhiteSpace(status.Configuration.SiteId);
            PortalUrlTextBox.Text = hasSavedConnection ? status.Configuration.PortalUrl : string.Empty;
            PortalSiteIdTextBox.Text = status.Configuration.SiteId;
        }

        PortalStatusText.Text = NativePresentationRules.FormatRemotePortalState(
            status.ConnectionState);
        PortalConnectionDetailText.Text = status.ConnectionDetail;
        SetPortalStatusVisual(status.ConnectionState);
        // While an action runs, its own progress text stays in place.
        if (!_operationInProgress)
        {
            PortalOperationStatusText.Foreground =
                GetConnectionBrush(status.ConnectionState);
            PortalOperationStatusText.Text = status.ConnectionDetail;
        }

        PortalVersionText.Text = EmptyAsDash(
            status.PortalVersion ?? status.ExternalConnectivity.PortalVersion);
        PortalLastSyncText.Text = FormatTimestamp(status.LastSuccessAtUtc, "Never");
        PortalObservedBridgeText.Text =
            EmptyAsDash(status.ExternalConnectivity.ObservedBridgeAddress);
        // The public IPv4 text reads "Not discovered" when no fresh observation is selected at the
        // current time.
        PortalPublicIpv4Text.Text = NativePresentationRules
            .SelectFreshRemotePortalPublicIpv4(status, DateTimeOffset.UtcNow)
            ?? "Not discovered";
        PortalPublicIpv4Text.ToolTip = status.LastKnownPublicIpv4ObservedAtUtc is { } observedAt
            ? $"Last observed {observedAt.ToLocalTime():g}. Retained for up to 24 hours; not evidence of port reachability."
            : "No retained public IPv4 observation is available.";
        // The text shows the transfer summary, and the tooltip holds the full session description.
        PortalBridgeSessionText.Text =
            NativePresentationRules.FormatPortalBridgeTransfer(status.BridgeSession);
        PortalBridgeSessionText.ToolTip =
            NativePresentationRules.FormatPortalBridgeSession(status.BridgeSession);
        PortalIpv6PolicyText.Text = BuildIpv6Policy(status.ExternalConnectivity);
        // The public IPv4 card's tooltip combines the observation note with the IPv6 policy text.
        PortalPublicIpv4Card.ToolTip =
            $"{PortalPublicIpv4Text.ToolTip} {PortalIpv6PolicyText.Text}";
        var observedBridgeAddress = status.ExternalConnectivity.ObservedBridgeAddress;
        // The observed-bridge card is hidden when its address is blank or equals the public IPv4
        // text on screen, so the same address is not shown twice.
        PortalObservedBridgeCard.Visibility = string.IsNullOrWhiteSpace(observedBridgeAddress) ||
            string.Equals(observedBridgeAddress, PortalPublicIpv4Text.Text, StringComparison.Ordinal)
                ? Visibility.Collapsed
                : Visibility.Visible;

        PortalApiKeyStateText.Text = status.HasApiKey
            ? "Stored locally · usable · hidden · enter a value only to replace"
            : status.HasStoredApiKey
                ? "Stored locally but unavailable to this Windows account · replace or clear"
                : "No API key is stored.";
        ApplyCompactSetup(status);

        // Checks routed through peldedex.ca need no Portal, so they carry no Portal notice.
        var externalNotice = status.ExternalTestRoute == ExternalPortTestRoute.PeldedexCa
            ? null
            : NativePresentationRules.FormatExternalChecksPortalNotice(status.ConnectionState);
        ExternalPortalRequiredBanner.Visibility = externalNotice is null
            ? Visibility.Collapsed
            : Visibility.Visible;
        ExternalPortalRequiredText.Text = externalNotice ?? string.Empty;
        // Without a notice the route can be used. With one, the results are disabled and dimmed to
        // 45% opacity, and a prerequisite line appears.
        var routeAvailable = externalNotice is null;
        ExternalResultsItemsControl.IsEnabled = routeAvailable;
        ExternalResultsItemsControl.Opacity = routeAvailable ? 1 : 0.45;
        ExternalPortalPrerequisiteText.Visibility = routeAvailable
            ? Visibility.Collapsed
            : Visibility.Visible;
        if (externalNotice is null)
        {
            // The intro is built from the fresh IPv4 and the route. The connectivity message is
            // appended only when the status is Unavailable and the message is not blank.
            ExternalSummaryText.Text = ExternalPortGroupRules.Intro(
                NativePresentationRules.SelectFreshRemotePortalPublicIpv4(
                    status,
                    DateTimeOffset.UtcNow),
                status.ExternalTestRoute);
            if (status.ExternalConnectivity.Status == ExternalConnectivityStatus.Unavailable &&
                !string.IsNullOrWhiteSpace(status.ExternalConnectivity.Message))
            {
                ExternalSummaryText.Text +=
                    " " + status.ExternalConnectivity.Message;
            }
        }

        // The automatic check is queued after the update controls are drawn, so its synchronous
        // progress text replaces the detail just rendered.
        RenderExternalResults(status);
        RenderPortalUpdate(status.PortalUpdate);
        QueueAutomaticPortalUpdateCheck(status);
        UpdateSecretActionStates();
    }

    private void ApplyCompactSetup(RemotePortalStatusResult status)
    {
        var connected = status.ConnectionState == RemotePortalConnectionState.Connected;
        var setUp = NativePresentationRules.IsRemotePortalSetUp(status);
        // Example: set up, connected and form closed shows the summary. A disconnected or
        // incomplete setup always shows the form.
        var showSummary = setUp && connected && !_setupFormOpen;

        PortalSetupSummary.Visibility = showSummary ? Visibility.Visible : Visibility.Collapsed;
        PortalSetupForm.Visibility = showSummary ? Visibility.Collapsed : Visibility.Visible;
        // Cancel appears only when there is a saved setup to go back to and the form was opened on
        // purpose.
        CancelPortalSetupButton.Visibility = setUp && _setupFormOpen
            ? Visibility.Visible
            : Visibility.Collapsed;

        PortalSummaryUrlText.Text = NativePresentationRules.FormatPortalSummaryUrl(
            status.Configuration.PortalUrl);
        PortalSummarySiteText.Text = EmptyAsDash(status.Configuration.SiteId);

        // While connected, the connection detail is hidden; while the
        // setup is summarised, the operation status is hidden too.
        PortalConnectionDetailText.Visibility = connected
            ? Visibility.Collapsed
            : Visibility.Visible;
        PortalOperationStatusText.Visibility = showSummary
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    private async void CopyPortalPublicIpv4Button_Click(object sender, RoutedEventArgs e)
    {
        // Without a snapshot there is nothing to select, and the user is told the address is not
        // known yet.
        var publicIpv4 = _status is null
            ? null
            : NativePresentationRules.SelectFreshRemotePortalPublicIpv4(
                _status,
                DateTimeOffset.UtcNow);
        if (string.IsNullOrWhiteSpace(publicIpv4))
        {
            Notify("The public IPv4 is not known yet.", false);
            return;
        }

        if (await NativeClipboard.TrySetTextAsync(publicIpv4))
            ShowCopyConfirmation("Public IPv4 copied to clipboard.");
        else
            Notify("The Windows clipboard is busy. Try Copy again.", false);
    }

    private void ChangePortalSetupButton_Click(object sender, RoutedEventArgs e)
    {
        // Opens the form and repopulates it from the snapshot, replacing any unsaved edits in the
        // URL and site ID boxes.
        _setupFormOpen = true;
        if (_status is not null)
            RenderStatus(_status, populateInputs: true);
        PortalUrlTextBox.Focus();
    }

    private void CancelPortalSetupButton_Click(object sender, RoutedEventArgs e)
    {
        // Closes the form, clears any typed key, and restores the fields from the snapshot; the
        // redraw brings the summary back when the setup is complete and connected.
        _setupFormOpen = false;
        PortalApiKeyPasswordBox.Clear();
        if (_status is not null)
            RenderStatus(_status, populateInputs: true);
    }

    private void RenderExternalResults(RemotePortalStatusResult status)
    {
        _externalResults.Clear();
        // Each failed port is paired with its game's title for the banner text.
        var failedOpenPorts = new List<(
            string AppName,
            ServerExternalPortTestEndpoint Port)>();
        // One timestamp is taken for all games, so every card is derived against the same moment.
        var now = DateTimeOffset.UtcNow;

        foreach (var test in status.ExternalPortTests)
        {
            var packageAccentBrush = ResolveExternalPackageAccent(
                test.ProfileId);
            var game = ExternalPortGroupRules.Game(test, now);
            foreach (var port in test.Endpoints)
            {
                // Only ports with status Failed are counted for the banner; other statuses appear
                // only on their cards.
                if (port.Status == ExternalCheckStatus.Failed)
                    failedOpenPorts.Add((game.Title, port));
            }

            _externalResults.Add(new ExternalGamePresentation(
                game.Title,
                game.StatusLabel,
                (Brush)FindResource(ExternalPortGroupRules.BrushKey(game.StatusTone)),
                game.Note,
                game.Note.Length == 0 ? Visibility.Collapsed : Visibility.Visible,
                game.FailureText,
                game.FailureText.Length == 0 ? Visibility.Collapsed : Visibility.Visible,
                game.Ports.Select(port => new ExternalPortPresentation(
                    port.Name,
                    port.Target,
                    port.Checked,
                    port.StatusLabel ?? string.Empty,
                    port.StatusLabel is null ? Visibility.Collapsed : Visibility.Visible,
                    (Brush)FindResource(ExternalPortGroupRules.BrushKey(port.StatusTone)),
                    port.Port.ToString(CultureInfo.InvariantCulture),
                    NativePresentationRules.TryGetPortCopyValue(
                        port.Port.ToString(CultureInfo.InvariantCulture),
                        out _),
                    "Copy " + port.Name))
                    .ToList(),
                PortsVisibility: game.Ports.Count == 0
                    ? Visibility.Collapsed
                    : Visibility.Visible,
                PackageAccentBrush: packageAccentBrush));
        }

        // The banner is shown whenever at least one port failed; the rules build its text from the
        // pairs.
        ExternalFailureBanner.Visibility = failedOpenPorts.Count == 0
            ? Visibility.Collapsed
            : Visibility.Visible;
        ExternalFailureText.Text =
            ExternalPortGroupRules.FailureBanner(failedOpenPorts);
    }

    private async void CopyExternalPortAddressButton_Click(
        object sender,
        RoutedEventArgs e
    )
    {
        // Returns unless the sender is an element bound to a row whose port can be copied, carries
        // a string Tag, and yields clipboard text for the port.
        if (sender is not FrameworkElement { DataContext: ExternalPortPresentation { CanCopyPort: true } result, Tag: string kind } ||
            !NativePresentationRules.TryGetPortCopyValue(
                result.PortValue,
                out var port))
        {
            return;
        }

        // A Tag of "WEB", in any case, selects the fresh public IPv4. Any other string selects the
        // LAN IPv4.
        var web = string.Equals(kind, "WEB", StringComparison.OrdinalIgnoreCase);
        var host = web
            ? NativePresentationRules.SelectFreshRemotePortalPublicIpv4(
                _status,
                DateTimeOffset.UtcNow)
            : GetLocalLanIpv4();
        var kindLabel = web ? "external" : "LAN";

        // Without an address, only the port is copied, so the click still puts something useful on
        // the clipboard.
        if (string.IsNullOrWhiteSpace(host))
        {
            if (await NativeClipboard.TrySetTextAsync(port))
            {
                // result.PortCopyAutomationName is "Copy <name>".
                Notify(
                    $"The {kindLabel} IP is unavailable; {result.PortCopyAutomationName[5..]} port {port} was copied instead.");
            }
            else
            {
                Notify("The Windows clipboard is busy. Try Copy again.", false);
            }
            return;
        }

        if (await NativeClipboard.TrySetTextAsync($"{host}:{port}"))
            ShowCopyConfirmation($"{kindLabel} address copied to clipboard.");
        else
            Notify("The Windows clipboard is busy. Try Copy again.", false);
    }

    private static string? GetLocalLanIpv4()
    {
        // The first non-loopback IPv4 address of this host.
        try
        {
            // Returns the first non-loopback IPv4 among the resolved addresses, or null when there
            // is none or the lookup throws a SocketException.
            return Dns.GetHostAddresses(Dns.GetHostName())
                .FirstOrDefault(address =>
                    address.AddressFamily == AddressFamily.InterNetwork &&
                    !IPAddress.IsLoopback(address))
                ?.ToString();
        }
        catch (SocketException)
        {
            return null;
        }
    }

    private void Notify(string message, bool? succeeded = null)
    {
        // A null succeeded gives neutral feedback; outside MainWindow the message is not shown.
        if (Window.GetWindow(this) is MainWindow main)
            main.ShowTileFeedback(message, succeeded, false);
    }

    private void ShowCopyConfirmation(string message)
    {
        if (Window.GetWindow(this) is MainWindow main)
            main.ShowCopyConfirmation(message);
    }

    private void SetActionsEnabled(bool enabled)
    {
        // Published first, so listeners see the busy state before the controls change.
        PublishUpdateAvailability();
        PortalUrlTextBox.IsEnabled = enabled;
        PortalSiteIdTextBox.IsEnabled = enabled;
        PortalApiKeyPasswordBox.IsEnabled = enabled;
        SaveAndTestPortalButton.IsEnabled = enabled;
        var update = _status?.PortalUpdate;
        // Install needs a snapshot and no running automatic check, plus either an installable
        // update or a failed phase that may be rechecked.
        InstallPortalUpdateButton.IsEnabled =
            enabled &&
            !_automaticPortalUpdateCheckInProgress &&
            update is not null &&
            (update.CanUpdate || CanRecheckPortalUpdateFailure(update));
    }

    private void SetPortalStatusVisual(RemotePortalConnectionState state)
    {
        var brush = GetConnectionBrush(state);
        PortalStatusBadge.BorderBrush = brush;
        // Connected uses a fixed translucent fill; every other state uses the panel brush.
        PortalStatusBadge.Background = state == RemotePortalConnectionState.Connected
            ? new SolidColorBrush(Color.FromArgb(52, 93, 224, 146))
            : (Brush)FindResource("PanelTwoBrush");
        PortalStatusText.Foreground = state == RemotePortalConnectionState.Connected
            ? brush
            : (Brush)FindResource("TextBrush");
        PortalStatusBullet.Background = brush;
        // Only Connected and Unavailable glow. The cast assumes the brush resource is a
        // SolidColorBrush.
        PortalStatusBullet.Effect =
            state is RemotePortalConnectionState.Connected or RemotePortalConnectionState.Unavailable
                ? new DropShadowEffect
                {
                    Color = ((SolidColorBrush)brush).Color,
                    BlurRadius = 14,
                    ShadowDepth = 0,
                    Opacity = 0.9
                }
                : null;
    }

    /// <summary>
    /// NeverConnected is shown as a warning; every state not listed here falls back to muted.
    /// </summary>
    private Brush GetConnectionBrush(RemotePortalConnectionState state) => state switch
    {
        RemotePortalConnectionState.Connected => (Brush)FindResource("GoodBrush"),
        RemotePortalConnectionState.Unavailable => (Brush)FindResource("BadBrush"),
        RemotePortalConnectionState.NeverConnected => (Brush)FindResource("WarningBrush"),
        _ => (Brush)FindResource("MutedBrush")
    };

    private Brush GetExternalBrush(ExternalCheckStatus status, bool flagged) =>
        (Brush)FindResource(NativePresentationRules.ExternalCheckBrushResourceKey(
            status,
            flagged));

    private Brush ResolveExternalPackageAccent(Guid profileId)
    {
        _projectedPackageAccents.TryGetValue(
            profileId,
            out var accentColor);
        // A profile without an entry passes a null colour, which GetProjectedPackageAccentRgb
        // turns into the RGB used.
        var (red, green, blue) =
            NativePresentationRules.GetProjectedPackageAccentRgb(
                accentColor);
        var brush = new SolidColorBrush(
            Color.FromRgb(red, green, blue));
        // A frozen brush is read-only, which WPF allows to be shared and skips change tracking
        // for.
        brush.Freeze();
        return brush;
    }

    private void SetUnavailable(string message)
    {
        // Listeners then get null instead of a status the disconnected service can no longer back.
        _operationsUpdateStatus = null;
        PublishUpdateAvailability();
        // Evidence from the retained snapshot is still published, so a public IPv4 that is still
        // fresh stays available to listeners.
        PublicIpv4EvidenceChanged?.Invoke(
            NativePresentationRules.SelectFreshRemotePortalPublicIpv4(
                _status,
                DateTimeOffset.UtcNow));
        PortalStatusText.Text = "Unavailable";
        PortalConnectionDetailText.Text = message;
        SetPortalStatusVisual(RemotePortalConnectionState.Unavailable);
        PortalOperationStatusText.Foreground = (Brush)FindResource("BadBrush");
        PortalOperationStatusText.Text = message;
        PortalBridgeSessionText.Text =
            "Bridge-session transfer statistics are unavailable while Peldedex's local engine is disconnected.";
        PortalUpdateStatusText.Foreground = (Brush)FindResource("BadBrush");
        PortalUpdateStatusText.Text =
            "Portal update status is unavailable while the local engine is disconnected.";
        PortalVersionCard.ToolTip = PortalUpdateStatusText.Text;
    }

    private void PublishPublicIpv4Evidence(RemotePortalStatusResult? status)
    {
        PublicIpv4EvidenceChanged?.Invoke(
            NativePresentationRules.SelectFreshRemotePortalPublicIpv4(
                status,
                DateTimeOffset.UtcNow));
    }

    private void PublishUpdateAvailability()
    {
        // Null is sent while the service is unavailable, together with the combined busy flag.
        UpdateAvailabilityChanged?.Invoke(
            _serviceAvailable ? _operationsUpdateStatus : null,
            _operationInProgress || _automaticPortalUpdateCheckInProgress);
    }

    private void RenderPortalUpdate(RemotePortalUpdateStatus update)
    {
        var recheck = CanRecheckPortalUpdateFailure(update);
        InstallPortalUpdateButton.Content = update.Phase == RemotePortalUpdatePhase.Failed
            ? "Recheck / Retry"
            : "Update";
        // Shown when an update can be installed or the last attempt failed. A failed phase can be
        // visible yet disabled when no recheck is allowed.
        InstallPortalUpdateButton.Visibility =
            update.CanUpdate || update.Phase == RemotePortalUpdatePhase.Failed
                ? Visibility.Visible
                : Visibility.Collapsed;
        InstallPortalUpdateButton.IsEnabled =
            _serviceAvailable &&
            !_operationInProgress &&
            !_automaticPortalUpdateCheckInProgress &&
            (update.CanUpdate || recheck);
        PortalUpdateStatusText.Text = update.Detail;
        // The full detail is also the version card's tooltip.
        PortalVersionCard.ToolTip = update.Detail;
        // For Current and Succeeded the detail line is hidden, and the "current" text below is
        // shown instead.
        PortalUpdateStatusText.Visibility =
            update.Phase is RemotePortalUpdatePhase.Current
                or RemotePortalUpdatePhase.Succeeded
                ? Visibility.Collapsed
                : Visibility.Visible;
        PortalVersionCurrentText.Visibility =
            update.Phase is RemotePortalUpdatePhase.Current
                or RemotePortalUpdatePhase.Succeeded
                ? Visibility.Visible
                : Visibility.Collapsed;
        PortalUpdateStatusText.Foreground = update.Phase switch
        {
            RemotePortalUpdatePhase.Failed => (Brush)FindResource("BadBrush"),
            RemotePortalUpdatePhase.Available => (Brush)FindResource("WarningBrush"),
            RemotePortalUpdatePhase.Current or RemotePortalUpdatePhase.Succeeded => (Brush)FindResource("GoodBrush"),
            _ => (Brush)FindResource("MutedBrush")
        };
        PortalUpdateProgressBar.Visibility = update.OperationInProgress ||
            update.Phase is RemotePortalUpdatePhase.Checking or RemotePortalUpdatePhase.Installing
            ? Visibility.Visible
            : Visibility.Collapsed;
        // A null percentage gives an indeterminate bar with value 0.
        PortalUpdateProgressBar.IsIndeterminate = update.ProgressPercent is null;
        PortalUpdateProgressBar.Value = update.ProgressPercent ?? 0;
        // The step list is completed on success and cleared once no progress is shown; while the
        // bar is visible it keeps its reported steps.
        if (update.Phase == RemotePortalUpdatePhase.Succeeded)
            PortalUpdateSteps.Complete();
        else if (PortalUpdateProgressBar.Visibility != Visibility.Visible)
            PortalUpdateSteps.Clear();
    }

    private void SetPortalUpdateProgress(string detail, int? progress = null)
    {
        PortalUpdateStatusText.Text = detail;
        PortalVersionCard.ToolTip = detail;
        PortalUpdateStatusText.Foreground = (Brush)FindResource("WarningBrush");
        PortalUpdateProgressBar.Visibility = Visibility.Visible;
        PortalUpdateProgressBar.IsIndeterminate = progress is null;
        PortalUpdateProgressBar.Value = progress ?? 0;
        // Each progress message is also added to the step list.
        PortalUpdateSteps.Report(detail);
    }

    private void QueueAutomaticPortalUpdateCheck(RemotePortalStatusResult status)
    {
        // Automatic checks need an available service, no action or check running, an expired
        // cooldown, a Connected bridge and a phase ShouldAutomaticallyCheckPortalUpdate accepts.
        if (!_serviceAvailable ||
            _operationInProgress ||
            _automaticPortalUpdateCheckInProgress ||
            DateTimeOffset.UtcNow < _automaticPortalUpdateRetryNotBeforeUtc ||
            status.ConnectionState != RemotePortalConnectionState.Connected ||
            !ShouldAutomaticallyCheckPortalUpdate(status.PortalUpdate))
        {
            return;
        }

        var key = BuildAutomaticPortalUpdateCheckKey(
            status.Configuration.PortalUrl,
            status.Configuration.SiteId,
            status.PortalVersion ?? status.ExternalConnectivity.PortalVersion,
            status.PortalUpdate);
        if (string.Equals(key, _automaticPortalUpdateCheckKey, StringComparison.Ordinal))
            return;

        // A result waits for the next changed Portal identity,
        // version, update phase, or candidate version.
        _automaticPortalUpdateCheckKey = key;
        // Not awaited, so the render returns at once; the check handles its own request failures.
        _ = CheckPortalUpdateAutomaticallyAsync();
    }

    internal static bool ShouldAutomaticallyCheckPortalUpdate(
        RemotePortalUpdateStatus update)
    {
        // Example: CanCheck with phase Ready, Current or Succeeded gives true. Available gives
        // true only while CanUpdate is false. Failed, Checking, Installing and other phases give
        // false.
        return update.CanCheck &&
            (update.Phase is RemotePortalUpdatePhase.Ready
                or RemotePortalUpdatePhase.Current
                or RemotePortalUpdatePhase.Succeeded ||
            update.Phase == RemotePortalUpdatePhase.Available &&
                !update.CanUpdate);
    }

    internal static bool CanRecheckPortalUpdateFailure(
        RemotePortalUpdateStatus update)
    {
        // A failed phase can be rechecked only when checking is allowed and no update operation is
        // running.
        return update.Phase == RemotePortalUpdatePhase.Failed &&
            update.CanCheck &&
            !update.OperationInProgress;
    }

    internal static string BuildAutomaticPortalUpdateCheckKey(
        string portalUrl,
        string siteId,
        string? portalVersion,
        RemotePortalUpdateStatus update)
    {
        // Joins the parts with '|'; null versions become empty, so a change to any part, such as a
        // new available version, gives a new key.
        return string.Join(
            '|',
            portalUrl,
            siteId,
            portalVersion ?? string.Empty,
            update.Phase,
            update.AvailableVersion ?? string.Empty,
            update.CanUpdate);
    }

    private async Task CheckPortalUpdateAutomaticallyAsync()
    {
        // The flag is set and published before the request, so listeners and the install button
        // treat the card as busy.
        _automaticPortalUpdateCheckInProgress = true;
        PublishUpdateAvailability();
        SetPortalUpdateProgress("Checking the bundled signed Portal update…");
        InstallPortalUpdateButton.IsEnabled = false;
        try
        {
            var status = await _client.SendAsync<RemotePortalStatusResult>(
                PipeOperation.CheckForRemotePortalUpdate);
            // The flag is still set during this render, so the QueueAutomaticPortalUpdateCheck
            // call inside it returns at once and no nested check starts.
            RenderStatus(status, populateInputs: false);
            if (status.PortalUpdate.Phase == RemotePortalUpdatePhase.Failed)
            {
                // A later refresh retries after this short window.
                _automaticPortalUpdateCheckKey = null;
                _automaticPortalUpdateRetryNotBeforeUtc = DateTimeOffset.UtcNow.AddSeconds(30);
                return;
            }

            // Stores the key of the result, which can differ from the key that started the check,
            // so rendering this result again does not trigger another check.
            _automaticPortalUpdateCheckKey = BuildAutomaticPortalUpdateCheckKey(
                status.Configuration.PortalUrl,
                status.Configuration.SiteId,
                status.PortalVersion ?? status.ExternalConnectivity.PortalVersion,
                status.PortalUpdate);
        }
        catch (Exception exception)
        {
            // Do not mask a transient engine/Portal failure as a verified
            // current result.
            _automaticPortalUpdateCheckKey = null;
            _automaticPortalUpdateRetryNotBeforeUtc = DateTimeOffset.UtcNow.AddSeconds(30);
            PortalUpdateStatusText.Foreground = (Brush)FindResource("BadBrush");
            PortalUpdateStatusText.Text = $"Portal update check failed: {exception.Message}";
            PortalVersionCard.ToolTip = PortalUpdateStatusText.Text;
            PortalUpdateProgressBar.Visibility = Visibility.Collapsed;
            PortalUpdateSteps.Clear();
        }
        finally
        {
            _automaticPortalUpdateCheckInProgress = false;
            // Clears the flag, then recomputes the controls and republishes availability from the
            // current state.
            SetActionsEnabled(_serviceAvailable && !_operationInProgress);
        }
    }

    private static string BuildIpv6Policy(ExternalConnectivityState external)
    {
        // A colon in the observed address is taken to mean IPv6, since IPv4 text has none; an
        // empty address gives the second message.
        return external.ObservedBridgeAddress.Contains(':', StringComparison.Ordinal)
            ? $"Bridge observed over IPv6 ({external.ObservedBridgeAddress}); IPv6 is informational and intentionally ignored because router-forward testing uses public IPv4."
            : "IPv6 is informational only and ignored for external forwarding tests; the router target remains public IPv4.";
    }

    /// <summary>
    /// A null timestamp yields the fallback, for example "Never"; otherwise local time in the
    /// current culture's short "g" format.
    /// </summary>
    private static string FormatTimestamp(DateTimeOffset? timestamp, string fallback) =>
        timestamp?.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
        ?? fallback;

    /// <summary>
    /// Null, empty or whitespace-only text is shown as an em dash.
    /// </summary>
    private static string EmptyAsDash(string? value)
        => string.IsNullOrWhiteSpace(value) ? "—" : value;

    // An empty box means no new key was entered.
    private static string? ReadOptionalSecret(PasswordBox passwordBox) =>
        passwordBox.Password.Length == 0 ? null : passwordBox.Password;

    /// <summary>
    /// Removes the typed key from the box after a save or a clear-key action.
    /// </summary>
    private static void ClearSecretEntry(PasswordBox passwordBox)
        => passwordBox.Clear();
}
