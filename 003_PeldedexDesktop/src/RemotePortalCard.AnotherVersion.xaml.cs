/*
 * Backs a WPF card that configures an outbound Remote Portal bridge and shows its status, external
 * port checks and Portal update state, using a local pipe client for every request. Each reply
 * passes through RenderStatus, which stores it in _status; the copy buttons, the clear-key action
 * and the update actions later read that snapshot. User actions run through RunOperationAsync,
 * whose _operationInProgress flag drops overlapping actions and pauses polling. Polls are limited
 * to one per five seconds behind a one-slot semaphore. A render may start a deduplicated automatic
 * update check, and two events report public IPv4 evidence and update availability to the host.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Peldedex.Core.Ipc;
using Peldedex.Core.RemotePortal;

namespace Peldedex.Desktop;

/// <summary>
/// Native editor for Peldedex's optional outbound Remote Portal bridge and the
/// external-connectivity verdict it carries from the deployed portal.
/// </summary>
public partial class RemotePortalCard : UserControl
{
    /// <summary>
    /// Every status read, connection test, save, update check and update install in this card goes
    /// through this one client.
    /// </summary>
    private readonly PeldedexServiceClient _client = new();
    private readonly ObservableCollection<ExternalResultPresentation> _externalResults = new();
    /// <summary>
    /// One-slot gate around the status poll. Non-forced refreshes give up at once when it is taken,
    /// while forced refreshes wait for it, so only one RefreshStatusBestEffortAsync request is in
    /// flight at a time.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    /// <summary>
    /// Maps a profile ID to the accent colour string used for that profile's result cards. It is
    /// replaced as a whole by SetProjectedPackageAccents, and a missing ID falls through to the
    /// default colour rules in ResolveExternalPackageAccent.
    /// </summary>
    private IReadOnlyDictionary<Guid, string> _projectedPackageAccents =
        new Dictionary<Guid, string>();
    /// <summary>
    /// The latest snapshot drawn by RenderStatus. It stays null until the first successful reply,
    /// and that null is also how the first refresh knows it should fill the input boxes.
    /// </summary>
    private RemotePortalStatusResult? _status;
    /// <summary>
    /// The snapshot offered to UpdateAvailabilityChanged listeners. It is set only by renders that
    /// publish host evidence, so a pre-save connection test never reaches them, and SetUnavailable
    /// clears it.
    /// </summary>
    private RemotePortalStatusResult? _operationsUpdateStatus;
    private bool _loaded;
    private bool _operationInProgress;
    private bool _automaticPortalUpdateCheckInProgress;
    private bool _serviceAvailable;
    /// <summary>
    /// Key of the last automatic update check that was started or finished. A render whose key
    /// matches does not start another check. After a failure it is reset to null, so the same state
    /// can be checked again once the cooldown ends.
    /// </summary>
    private string? _automaticPortalUpdateCheckKey;
    private DateTimeOffset _lastRefreshAtUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// Earliest moment another automatic update check may start. Each failed check, whether it
    /// returns a Failed phase or throws, moves it 30 seconds past the time of failure.
    /// </summary>
    private DateTimeOffset _automaticPortalUpdateRetryNotBeforeUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// Compared case-insensitively with "External" and "Portal"; any other value, including the
    /// default "All", shows both the portal controls and the external results.
    /// </summary>
    private string _presentationMode = "All";

    /// <summary>
    /// Carries the fresh public IPv4 picked from a snapshot, or null when none is fresh.
    /// </summary>
    internal event Action<string?>? PublicIpv4EvidenceChanged;
    /// <summary>
    /// Carries the status that listeners may act on (null while the service is unavailable) and
    /// whether a user action or an automatic check is busy.
    /// </summary>
    internal event Action<RemotePortalStatusResult?, bool>? UpdateAvailabilityChanged;

    /// <summary>
    /// Confirmation and message dialogs need an owner window; this throws instead of returning null
    /// when the control is not inside a window.
    /// </summary>
    private Window OwnerWindow =>
        Window.GetWindow(this)
        ?? throw new InvalidOperationException(
            "Remote Portal controls are not attached to a Peldedex window.");

    /// <summary>
    /// Native visual host for the External Access section owned by this card.
    /// </summary>
    internal FrameworkElement ExternalAccessAnchor => ExternalAccessAnchorElement;

    internal void SetProjectedPackageAccents(
        IReadOnlyDictionary<Guid, string> accentColors)
    {
        _projectedPackageAccents = new Dictionary<Guid, string>(accentColors);
        // When a snapshot exists, only the result cards are rebuilt, so the new accents appear
        // without touching the inputs or the status text.
        if (_status is not null)
        {
            RenderExternalResults(_status);
        }
    }

    internal ServerExternalPortTestStatus? GetExternalPortTestStatus(Guid profileId)
    {
        // The field is read once into a local, so the null check and the search both use the same
        // snapshot. The result is the first test whose profile matches, or null when there is no
        // snapshot or no match.
        RemotePortalStatusResult? status = _status;
        if (status is null)
        {
            return null;
        }

        return status.ExternalPortTests.FirstOrDefault(
            test => test.ProfileId == profileId);
    }

    /// <summary>
    /// Selects the native Operations layout. External Access moves entirely
    /// into its dedicated sidebar mode, while Portal mode retains every cloud,
    /// bridge, setup, sync and API-key control.
    /// </summary>
    public string PresentationMode
    {
        get => _presentationMode;
        set
        {
            // A null value becomes "All", so the later string comparisons never see null.
            _presentationMode = value ?? "All";
            ApplyPresentationMode();
        }
    }

    private void ApplyPresentationMode()
    {
        // Named elements are null until InitializeComponent has run. Setting the mode before then
        // only stores it, and later renders read the stored value.
        if (PortalHeader is null)
        {
            return;
        }

        // Example: "External" hides the portal header and setup grid, "Portal" hides the external
        // anchor, results list and failure banner, and "All" shows everything except the failure
        // banner, which keeps its current visibility.
        bool externalOnly = string.Equals(
            _presentationMode, "External", StringComparison.OrdinalIgnoreCase);
        bool portalOnly = string.Equals(
            _presentationMode, "Portal", StringComparison.OrdinalIgnoreCase);

        PortalHeader.Visibility = externalOnly ? Visibility.Collapsed : Visibility.Visible;
        PortalSetupGrid.Visibility = externalOnly ? Visibility.Collapsed : Visibility.Visible;
        ExternalAccessAnchorElement.Visibility = portalOnly
            ? Visibility.Collapsed
            : Visibility.Visible;
        // Outside Portal mode the banner keeps whatever RenderExternalResults last set, because
        // only that method knows whether any endpoint failed.
        ExternalFailureBanner.Visibility = portalOnly
            ? Visibility.Collapsed
            : ExternalFailureBanner.Visibility;
        ExternalResultsItemsControl.Visibility = portalOnly
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    public RemotePortalCard()
    {
        InitializeComponent();
        // The collection is bound once here. Each render clears and refills the same instance, so
        // the ItemsControl updates in place.
        ExternalResultsItemsControl.ItemsSource = _externalResults;
        // Runs before any service state or snapshot is known, so the clear-key button starts out
        // disabled.
        UpdateSecretActionStates();
        // The first status fetch waits for Loaded, because refreshes are ignored until _loaded is
        // set.
        Loaded += RemotePortalCard_Loaded;
    }

    internal async Task RefreshStatusBestEffortAsync(bool force = false)
    {
        // Polls are dropped before the control has loaded and while a user action runs, so a
        // routine reply cannot overwrite what that action is about to render.
        if (!_loaded || _operationInProgress)
        {
            return;
        }

        // Throttle for routine polls. If the last refresh finished at t = 0 s, a non-forced call
        // at 3 s returns here and one at 6 s goes on. A forced call skips this check.
        if (!force && DateTimeOffset.UtcNow - _lastRefreshAtUtc < TimeSpan.FromSeconds(5))
        {
            return;
        }

        // Wait(0) takes the gate only when it is free, so a poll that overlaps a running one is
        // dropped instead of queued.
        if (!force && !_refreshGate.Wait(0))
        {
            return;
        }

        // Both branches end up holding the gate. The forced branch first waits for any running
        // refresh to release it before sending its own request.
        bool ownsGate = force;
        if (force)
        {
            await _refreshGate.WaitAsync();
        }
        else
        {
            ownsGate = true;
        }

        try
        {
            RemotePortalStatusResult status = await _client.SendAsync<RemotePortalStatusResult>(
                PipeOperation.GetRemotePortalStatus);
            // Inputs are filled only when no snapshot existed before, so later polls leave the
            // user's typed edits alone.
            RenderStatus(status, populateInputs: _status is null, publishHostEvidence: true);
            // Stamped after a successful render, so the five-second window counts from the last
            // good reply.
            _lastRefreshAtUtc = DateTimeOffset.UtcNow;
        }
        catch (Exception exception)
        {
            // Health refresh must not reset a received authenticated bridge exchange to
            // "Starting" merely because the local service pipe is momentarily busy. Genuine
            // service-unavailability transitions are still rendered by SetServiceAvailable.
            if (ShouldRetainLastConnectedStatus(
                    exception, _status?.ConnectionState, _serviceAvailable))
            {
                PortalOperationStatusText.Foreground =
                    (Brush)FindResource("WarningBrush");
                PortalOperationStatusText.Text =
                    "Portal status refresh is delayed while Peldedex.Service is busy. The last confirmed " +
                    "Connected state is retained; Peldedex will retry automatically.";

                // Do not stampede an already-busy service. The next routine
                // five-second lifecycle refresh will retry automatically.
                _lastRefreshAtUtc = DateTimeOffset.UtcNow;
                return;
            }

            // Any other failure, including a timeout when the last state was not Connected, shows
            // the unavailable view. The retained _status is kept.
            SetUnavailable($"Remote Portal status is unavailable: {exception.Message}");
        }
        finally
        {
            if (ownsGate)
            {
                // Releases the gate taken above so the next poll can run, whether the request
                // succeeded, took the retained-status branch or failed.
                _refreshGate.Release();
            }
        }
    }

    internal void SetServiceAvailable(bool available)
    {
        // True only on a change from unavailable to available, so repeated calls with true do not
        // redraw anything.
        bool becameAvailable = available && !_serviceAvailable;
        _serviceAvailable = available;
        SetActionsEnabled(available && !_operationInProgress);
        UpdateSecretActionStates();
        if (!available)
        {
            SetUnavailable(
                "Peldedex's local engine is unavailable; Remote Portal actions will return when it reconnects.");
        }
        else if (becameAvailable && _status is not null)
        {
            // Redraws the retained snapshot over the text SetUnavailable wrote, without
            // overwriting the inputs, instead of waiting for the next poll.
            RenderStatus(_status, populateInputs: false);
        }
    }

    /// <summary>
    /// Example: a TimeoutException while the service is available and the last state was Connected
    /// returns true. An IOException, a last state of Starting, or an unavailable service returns
    /// false, and the caller then shows the unavailable view.
    /// </summary>
    internal static bool ShouldRetainLastConnectedStatus(
        Exception exception,
        RemotePortalConnectionState? lastConnectionState,
        bool serviceAvailable) =>
        serviceAvailable &&
        exception is TimeoutException &&
        lastConnectionState == RemotePortalConnectionState.Connected;

    private async void RemotePortalCard_Loaded(object sender, RoutedEventArgs e)
    {
        _loaded = true;
        // Forced, so the first fetch skips the five-second throttle and waits for the gate instead
        // of giving up when it is busy.
        await RefreshStatusBestEffortAsync(force: true);
    }

    private void PortalApiKeyPasswordBox_PasswordChanged(object sender, RoutedEventArgs e) =>
        UpdateSecretActionStates();

    private async void SaveAndTestPortalButton_Click(object sender, RoutedEventArgs e)
    {
        await RunOperationAsync(async () =>
        {
            // ReadConfiguration throws on invalid input; RunOperationAsync shows the message
            // inline and in a dialog, and no request is sent.
            RemotePortalConfiguration configuration = ReadConfiguration();

            // An empty box yields null, which means no new key was typed.
            string? apiKey = ReadOptionalSecret(PortalApiKeyPasswordBox);

            // Exercise the exact requested URL and Site ID before persisting a
            // potentially malformed or unauthorised enrollment.
            PortalOperationStatusText.Text =
                "Testing the supplied Remote Portal setup before saving it…";
            PortalOperationStatusText.Foreground = (Brush)FindResource("WarningBrush");

            // The test carries the unsaved configuration and key. Its reply is drawn without
            // publishing host evidence, so listeners never see results from a setup that might not
            // be saved.
            RemotePortalStatusResult tested = await _client.SendAsync<
                TestRemotePortalConnectionPayload,
                RemotePortalStatusResult>(
                PipeOperation.InspectRemotePortalConnection,
                new TestRemotePortalConnectionPayload(configuration, apiKey));
            RenderStatus(tested, populateInputs: false, publishHostEvidence: false);
            // Any state other than Connected stops here, before the save request, so a failed test
            // never changes the stored configuration.
            if (tested.ConnectionState != RemotePortalConnectionState.Connected)
            {
                // Leave the authoritative saved configuration untouched.
                PortalOperationStatusText.Foreground =
                    GetConnectionBrush(tested.ConnectionState);
                PortalOperationStatusText.Text =
                    "Remote Portal test did not connect, so settings were not saved: " +
                    tested.ConnectionDetail;
                return;
            }

            RemotePortalStatusResult saved = await _client.SendAsync<
                SaveRemotePortalConfigurationPayload,
                RemotePortalStatusResult>(
                PipeOperation.SaveRemotePortalConfiguration,
                new SaveRemotePortalConfigurationPayload(configuration, apiKey));
            // The typed key is cleared only after the save reply arrives; if the save throws, the
            // box keeps what was typed.
            ClearSecretEntry(PortalApiKeyPasswordBox);
            // Evidence is published from the saved reply, because the render below is told not to
            // publish it.
            PublishPublicIpv4Evidence(saved);
            // The `with` expression copies the test reply and overrides four members from the
            // saved reply. Connection state, detail and external port tests therefore come from
            // the test.
            RenderStatus(tested with
            {
                // External-test timestamps/results observed during the pre-save probe are
                // already current. Adopt only configuration and secret-presence authority.
                Configuration = saved.Configuration,
                HasStoredApiKey = saved.HasStoredApiKey,
                HasApiKey = saved.HasApiKey,
                BridgeSession = saved.BridgeSession
            }, populateInputs: false, publishHostEvidence: false);
            PortalOperationStatusText.Foreground =
                GetConnectionBrush(tested.ConnectionState);
            PortalOperationStatusText.Text =
                "The authenticated bridge test connected, then Remote Portal settings were saved.";
        });
    }

    private async void ClearPortalApiKeyButton_Click(object sender, RoutedEventArgs e)
    {
        // Besides matching the button's enabled rule, this check makes sure _status is not null
        // where the operation below reads its configuration.
        if (_status?.HasStoredApiKey != true)
        {
            return;
        }

        if (!DsmDialogWindow.Confirm(
                OwnerWindow,
                "Clear Remote Portal API key — Peldedex",
                "Clear the locally protected Remote Portal API key?",
                "Peldedex will disable its outbound bridge before clearing the key. Enter a replacement key and choose Save & Test to reconnect later. The portal deployment itself will not be changed.",
                confirmButtonText: "Clear API key", kind: DsmDialogKind.Warning, cancelButtonText: "Cancel"))
        {
            return;
        }

        await RunOperationAsync(async () =>
        {
            // The current configuration is sent with Enabled set to false and ClearApiKey set, so
            // one request turns the bridge off and removes the key.
            RemotePortalStatusResult status = await _client.SendAsync<
                SaveRemotePortalConfigurationPayload,
                RemotePortalStatusResult>(
                PipeOperation.SaveRemotePortalConfiguration,
                new SaveRemotePortalConfigurationPayload(
                    _status.Configuration with { Enabled = false },
                    ApiKey: null,
                    ClearApiKey: true));
            ClearSecretEntry(PortalApiKeyPasswordBox);
            RenderStatus(status, populateInputs: false);
            PortalOperationStatusText.Foreground = (Brush)FindResource("GoodBrush");
            PortalOperationStatusText.Text =
                "The outbound bridge was disabled and its local API key was cleared. No stored value was displayed.";
        });
    }

    private async void InstallPortalUpdateButton_Click(object sender, RoutedEventArgs e) =>
        await InstallAvailablePortalUpdateAsync();

    internal async Task CheckPortalUpdateFromOperationsAsync()
    {
        // Skips while the service is offline or an automatic check is running. It also skips when
        // the snapshot forbids checking, and a missing snapshot counts as forbidden.
        if (!_serviceAvailable ||
            _automaticPortalUpdateCheckInProgress ||
            _status?.PortalUpdate.CanCheck != true)
        {
            return;
        }

        await RunOperationAsync(async () =>
        {
            SetPortalUpdateProgress(
                "Checking the bundled signed Portal update…", progress: null);
            RemotePortalStatusResult checkedStatus = await _client.SendAsync<RemotePortalStatusResult>(
                PipeOperation.CheckRemotePortalUpdate);
            RenderStatus(checkedStatus, populateInputs: false);
        });
    }

    internal async Task InstallAvailablePortalUpdateAsync()
    {
        if (!_serviceAvailable || _automaticPortalUpdateCheckInProgress)
        {
            return;
        }

        RemotePortalUpdateStatus? update = _status?.PortalUpdate;
        // Goes on only if the update can be installed now or a failed phase may be rechecked;
        // otherwise it returns silently without a message.
        if (update is null || (!update.CanUpdate && !CanRecheckPortalUpdateFailure(update)))
        {
            return;
        }

        await RunOperationAsync(async () =>
        {
            // The captured local is replaced with the rechecked status, so the install decision
            // below uses current eligibility and not the failed phase.
            if (CanRecheckPortalUpdateFailure(update!))
            {
                // A manual retry must not reuse a stale failed phase. An explicit
                // bundled-manifest check materialises the current update eligibility
                // before installation is offered again.
                SetPortalUpdateProgress(
                    "Rechecking the bundled signed Portal update before retry…",
                    progress: null);
                RemotePortalStatusResult rechecked =
                    await _client.SendAsync<RemotePortalStatusResult>(
                        PipeOperation.CheckRemotePortalUpdate);
                RenderStatus(rechecked, populateInputs: false);
                update = rechecked.PortalUpdate;
            }

            string? releaseVersion = update?.AvailableVersion;
            // Three ways out without installing: the update still cannot be installed, there is no
            // version to name, or the user cancels. The dialog appears only when the first two
            // pass.
            if (update?.CanUpdate != true ||
                releaseVersion is null ||
                !DsmDialogWindow.Confirm(
                    OwnerWindow,
                    "Update Remote Portal — Peldedex",
                    $"Update Remote Portal to {releaseVersion}?",
                    "Peldedex will verify the signed Portal package bundled with this Peldedex release, then send it to the authenticated Portal installer for independent verification, atomic staging, health checking, and rollback. Running game servers will not be stopped.",
                    confirmButtonText: "Update Portal",
                    kind: DsmDialogKind.Warning,
                    cancelButtonText: "Cancel"))
            {
                return;
            }

            SetPortalUpdateProgress(
                $"Updating Remote Portal to {releaseVersion}…", progress: null);
            RemotePortalStatusResult updated = await _client.SendAsync<RemotePortalStatusResult>(
                PipeOperation.InstallRemotePortalUpdate);
            RenderStatus(updated, populateInputs: false);
            // Only the Updated phase is coloured as success. Any other phase in the reply is shown
            // in the bad colour with its detail.
            PortalOperationStatusText.Foreground = updated.PortalUpdate.Phase ==
                RemotePortalUpdatePhase.Updated
                    ? (Brush)FindResource("GoodBrush")
                    : (Brush)FindResource("BadBrush");
            PortalOperationStatusText.Text = updated.PortalUpdate.Detail;
        });
    }

    private void UpdateSecretActionStates()
    {
        // Enabled only when the service is up, no action is running and the latest snapshot
        // reports a stored key. A null snapshot keeps the button disabled.
        ClearPortalApiKeyButton.IsEnabled =
            _serviceAvailable && !_operationInProgress && _status?.HasStoredApiKey == true;
    }

    private async Task RunOperationAsync(Func<Task> operation)
    {
        // A second action started while one runs is dropped, not queued.
        if (_operationInProgress)
        {
            return;
        }

        _operationInProgress = true;
        // SetActionsEnabled also publishes update availability, now with the busy flag set, so
        // listeners see the action start.
        SetActionsEnabled(false);
        try
        {
            await operation();
        }
        catch (Exception exception)
        {
            // The failure is shown inline and in a warning dialog. The exception does not reach
            // the async void click handlers.
            PortalOperationStatusText.Foreground = (Brush)FindResource("BadBrush");
            PortalOperationStatusText.Text = exception.Message;
            DsmDialogWindow.ShowMessage(
                OwnerWindow, "Remote Portal — Peldedex",
                "The Remote Portal operation could not complete",
                exception.Message,
                kind: DsmDialogKind.Warning);
        }
        finally
        {
            // Controls come back according to current service availability, not to the state they
            // had before the action started.
            _operationInProgress = false;
            SetActionsEnabled(_serviceAvailable);
            UpdateSecretActionStates();
        }
    }

    private RemotePortalConfiguration ReadConfiguration()
    {
        // Rejects relative text, any scheme other than HTTPS (compared case-insensitively), and
        // any address that has a query string or a fragment.
        if (!Uri.TryCreate(PortalUrlTextBox.Text.Trim(), UriKind.Absolute, out Uri? portalUri) ||
            !string.Equals(portalUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            !string.IsNullOrEmpty(portalUri.Query) ||
            !string.IsNullOrEmpty(portalUri.Fragment))
        {
            throw new InvalidOperationException(
                "Portal URL must be an absolute HTTPS address without a query string or fragment.");
        }

        string siteId = PortalSiteIdTextBox.Text.Trim();
        // After trimming, the ID must be 1 to 64 characters of ASCII letters, digits, underscore
        // or hyphen. For example, "site_01" passes and "site 01" fails because of the space.
        if (siteId.Length > 64 || siteId.Length == 0 ||
            siteId.Any(character =>
                !char.IsAsciiLetterOrDigit(character) && character != '_' && character != '-'))
        {
            throw new InvalidOperationException(
                "Site ID must contain 1–64 letters, numbers, underscores or hyphens before the bridge can be enabled.");
        }

        // The result always has Enabled set, because saving through this form turns the bridge on.
        // The trailing slash that AbsoluteUri adds to a bare host is trimmed.
        return new RemotePortalConfiguration
        {
            Enabled = true,
            PortalUrl = portalUri.AbsoluteUri.TrimEnd('/'),
            SiteId = siteId
        };
    }


    private void RenderStatus(
        RemotePortalStatusResult status,
        bool populateInputs,
        bool publishHostEvidence = true)
    {
        // Stored first, so the helpers below and any later click handlers read this snapshot.
        _status = status;
        if (publishHostEvidence)
        {
            PublishPublicIpv4Evidence(status);
            // Keep Operations' quiet update affordance synchronised everywhere the native
            // Portal card materialises status, including Portal-page-only update checks.
            _operationsUpdateStatus = status;
            PublishUpdateAvailability();
        }

        // populateInputs is true only for an intentional first/reset materialisation; later
        // refreshes leave the user's in-progress edits untouched.
        if (populateInputs)
        {
            // The URL box is filled only when the stored setup shows earlier use (bridge enabled,
            // a key stored, or a site ID); otherwise it is left empty. The site ID is copied in
            // either case.
            bool meaningfulStoredConfiguration =
                status.Configuration.Enabled ||
                status.HasStoredApiKey ||
                !string.IsNullOrWhiteSpace(status.Configuration.SiteId);
            PortalUrlTextBox.Text = meaningfulStoredConfiguration
                ? status.Configuration.PortalUrl
                : string.Empty;
            PortalSiteIdTextBox.Text = status.Configuration.SiteId;
        }

        string visibleState = NativePresentationRules.FormatRemotePortalState(
            status.ConnectionState);
        PortalStatusText.Text = visibleState;
        PortalConnectionDetailText.Text = status.ConnectionDetail;
        SetPortalStatusVisual(status.ConnectionState);
        // While an action runs, its own progress text stays in place and is not replaced by the
        // connection detail.
        if (!_operationInProgress)
        {
            PortalOperationStatusText.Foreground = GetConnectionBrush(status.ConnectionState);
            PortalOperationStatusText.Text = status.ConnectionDetail;
        }

        PortalVersionText.Text = EmptyAsDash(
            status.PortalVersion ?? status.ExternalConnectivity.PortalVersion);
        PortalLastSyncText.Text = FormatTimestamp(status.LastSuccessAtUtc, fallback: "Never");
        PortalObservedBridgeText.Text =
            EmptyAsDash(status.ExternalConnectivity.ObservedBridgeAddress);
        // Selection is made against the current time. When it returns null, the text reads "Not
        // discovered".
        PortalPublicIpv4Text.Text = NativePresentationRules.SelectFreshRemotePortalPublicIpv4(
            status, DateTimeOffset.UtcNow) ?? "Not discovered";
        PortalPublicIpv4Text.ToolTip = status.LastKnownPublicIpv4ObservedAtUtc is DateTimeOffset observedAt
            ? $"Last observed {observedAt.ToLocalTime():g}. Retained for up to 24 hours; not evidence of port reachability."
            : "No retained public IPv4 observation is available.";
        PortalBridgeSessionText.Text =
            NativePresentationRules.FormatPortalBridgeSession(status.BridgeSession);
        PortalIpv6PolicyText.Text = BuildIpv6Policy(status.ExternalConnectivity);
        // Three states: a key that can be used, a key that is stored but cannot be read by this
        // Windows account, and no key.
        PortalApiKeyStateText.Text = status.HasApiKey
            ? "Stored locally · usable · hidden · enter a value only to replace"
            : status.HasStoredApiKey
                ? "Stored locally but unavailable to this Windows account · replace or clear"
                : "No API key is stored.";
        string? portalRequiredNotice =
            NativePresentationRules.FormatExternalChecksPortalNotice(status.ConnectionState);
        ExternalPortalRequiredBanner.Visibility =
            portalRequiredNotice is null ? Visibility.Collapsed : Visibility.Visible;
        ExternalPortalRequiredText.Text = portalRequiredNotice ?? string.Empty;

        // The summary is left unchanged only when a portal-required notice is shown and the
        // connectivity status is Pass; in every other case the message is copied in.
        if (portalRequiredNotice is null ||
            status.ExternalConnectivity.Status != ExternalConnectivityStatus.Pass)
        {
            ExternalSummaryText.Text = status.ExternalConnectivity.Message;
        }

        // The automatic check is queued after the update controls are drawn, so the check's
        // synchronous progress text replaces the detail just rendered.
        RenderExternalResults(status);
        RenderPortalUpdate(status.PortalUpdate);
        QueueAutomaticPortalUpdateCheck(status);
        UpdateSecretActionStates();
    }

    private void RenderExternalResults(RemotePortalStatusResult status)
    {
        // Rebuilt from scratch on each render; accent changes also come through here.
        _externalResults.Clear();
        List<ServerExternalPortTestEndpoint> failedFlaggedEndpoints = new();
        foreach (ServerExternalPortTestStatus testStatus in status.ExternalPortTests)
        {
            Brush packageAccent = ResolveExternalPackageAccent(testStatus.ProfileId);
            // A test with no endpoints produces one muted card without a port, labelled "Not
            // necessary" or "Unavailable" depending on its availability.
            if (testStatus.Endpoints.Count == 0)
            {
                _externalResults.Add(new ExternalResultPresentation(
                    Title: EmptyAsDash(testStatus.ServerName),
                    StatusLabel: testStatus.Availability ==
                        ExternalPortTestAvailability.NotNecessary
                            ? "Not necessary"
                            : "Unavailable",
                    EndpointLabel: "No fixed external endpoint",
                    PortValue: string.Empty,
                    PortCopyVisibility: Visibility.Collapsed,
                    CanCopyPort: false,
                    PortCopyAutomationName: string.Empty,
                    Message: EmptyAsDash(testStatus.DisabledReason),
                    EvidenceLabel: "No portal-origin probe was sent.",
                    PackageAccentBrush: packageAccent,
                    StatusBrush: (Brush)FindResource("MutedBrush")));
                continue;
            }

            // One card per endpoint. Failed endpoints are also collected for the banner below.
            foreach (ServerExternalPortTestEndpoint endpointStatus in testStatus.Endpoints)
            {
                if (endpointStatus.Status == ExternalCheckStatus.Fail)
                {
                    failedFlaggedEndpoints.Add(endpointStatus);
                }

                string endpointName = EmptyAsDash(endpointStatus.DisplayName);
                int port = endpointStatus.Port;
                string portValue = port.ToString(CultureInfo.InvariantCulture);
                bool canCopyPort = NativePresentationRules.TryGetPortCopyValue(
                    portValue, out string copyAutomationName);
                // Example: with no public address and port 2456 the label shows "Public
                // IPv4:2456". With an address it shows that address, a colon and the port.
                string fallbackAddress =
                    string.IsNullOrWhiteSpace(status.ExternalConnectivity.PublicAddress)
                        ? $"Public IPv4:{endpointStatus.Port}"
                        : $"{status.ExternalConnectivity.PublicAddress}:{endpointStatus.Port}";
                _externalResults.Add(new ExternalResultPresentation(
                    Title: $"{EmptyAsDash(testStatus.ServerName)} — {endpointName}",
                    StatusLabel: NativePresentationRules.FormatExternalCheckStatus(
                        endpointStatus.Status,
                        flagged: endpointStatus.Status == ExternalCheckStatus.Fail),
                    EndpointLabel: $"{endpointStatus.Protocol} · {fallbackAddress}",
                    PortValue: portValue,
                    PortCopyVisibility: canCopyPort ? Visibility.Visible : Visibility.Collapsed,
                    CanCopyPort: canCopyPort,
                    PortCopyAutomationName: $"Copy {endpointName}",
                    Message: EmptyAsDash(endpointStatus.Message),
                    EvidenceLabel: endpointStatus.CheckedAtUtc is null
                        ? "Not checked yet · portal-origin evidence; gameplay join not proven."
                        : $"Checked {endpointStatus.CheckedAtUtc.Value.ToLocalTime():g} · portal-origin evidence; gameplay join not proven.",
                    PackageAccentBrush: packageAccent,
                    StatusBrush: GetExternalBrush(
                        endpointStatus.Status,
                        endpointStatus.Status == ExternalCheckStatus.Fail)));
            }
        }

        // The banner is shown only outside Portal mode and only when at least one endpoint failed.
        ExternalFailureBanner.Visibility = !string.Equals(
            _presentationMode, "Portal", StringComparison.OrdinalIgnoreCase)
            && failedFlaggedEndpoints.Count > 0
                ? Visibility.Visible : Visibility.Collapsed;
        // Example: 0 failures gives the generic text (the banner is hidden anyway), 1 gives that
        // endpoint's own message, and 3 gives "3 required external endpoints failed…".
        ExternalFailureText.Text = failedFlaggedEndpoints.Count switch
        {
            0 => "A required external endpoint failed its confirmation test.",
            1 => failedFlaggedEndpoints[0].Message,
            _ => $"{failedFlaggedEndpoints.Count} required external endpoints failed their confirmation tests. Review the game-owned result cards below."
        };
    }

    private async void CopyExternalPortButton_Click(object sender, RoutedEventArgs e)
    {
        // Returns unless the sender is a template element bound to a result whose port can be
        // copied and turned into clipboard text.
        if (sender is not FrameworkElement {
                DataContext: ExternalResultPresentation result
            } || !result.CanCopyPort ||
            !NativePresentationRules.TryGetPortCopyValue(
                result.PortValue, out string portText))
        {
            return;
        }

        if (await NativeClipboard.TrySetTextAsync(portText))
        {
            PortalOperationStatusText.Foreground = (Brush)FindResource("GoodBrush");
            PortalOperationStatusText.Text =
                $"{result.PortCopyAutomationName[5..]} copied to the Windows clipboard.";
            ShowCopyConfirmation($"{result.PortCopyAutomationName[5..]} copied to clipboard.");
        }
        else
        {
            PortalOperationStatusText.Foreground = (Brush)FindResource("WarningBrush");
            PortalOperationStatusText.Text = "The Windows clipboard is busy. Try Copy again.";
        }
    }

    private async void CopyExternalPortAddressButton_Click(
        object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement {
                DataContext: ExternalResultPresentation result
            } ||
            !result.CanCopyPort ||
            sender is not FrameworkElement copyControl ||
            copyControl.Tag is not string sourceToken ||
            !NativePresentationRules.TryGetPortCopyValue(
                result.PortValue, out string port))
        {
            return;
        }

        // A Tag of "WEB", in any case, selects the fresh public IPv4. Any other string selects
        // this host's LAN IPv4.
        bool external = string.Equals(sourceToken, "WEB", StringComparison.OrdinalIgnoreCase);
        string? address = external
            ? NativePresentationRules.SelectFreshRemotePortalPublicIpv4(_status, DateTimeOffset.UtcNow)
            : GetLocalLanIpv4();
        string kind = external ? "external" : "LAN";
        // When no address is known, only the port is copied, so the click still puts something
        // useful on the clipboard, and a warning says so.
        if (string.IsNullOrWhiteSpace(address))
        {
            if (await NativeClipboard.TrySetTextAsync(port))
            {
                PortalOperationStatusText.Foreground = (Brush)FindResource("WarningBrush");
                PortalOperationStatusText.Text =
                    $"The {kind} IP is unavailable; {result.PortCopyAutomationName[5..]} port {port} was copied instead.";
                ShowCopyConfirmation($"{result.PortCopyAutomationName[5..]} port copied to clipboard.");
            }
            else
            {
                PortalOperationStatusText.Foreground = (Brush)FindResource("WarningBrush");
                PortalOperationStatusText.Text = "The Windows clipboard is busy. Try Copy again.";
            }
            return;
        }

        string endpoint = $"{address}:{port}";
        if (await NativeClipboard.TrySetTextAsync(endpoint))
        {
            PortalOperationStatusText.Foreground = (Brush)FindResource("GoodBrush");
            PortalOperationStatusText.Text =
                $"{kind} address for {result.PortCopyAutomationName[5..]} copied to the Windows clipboard.";
            ShowCopyConfirmation($"{kind} address copied to clipboard.");
        }
        else
        {
            PortalOperationStatusText.Foreground = (Brush)FindResource("WarningBrush");
            PortalOperationStatusText.Text = "The Windows clipboard is busy. Try Copy again.";
        }
    }

    /// <summary>
    /// Returns the first non-loopback IPv4 among the host's resolved addresses. It returns null
    /// when there is none or when the DNS lookup throws a SocketException.
    /// </summary>
    private static string? GetLocalLanIpv4()
    {
        try
        {
            string hostName = Dns.GetHostName();
            return Dns.GetHostAddresses(hostName)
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

    private void ShowCopyConfirmation(string message)
    {
        // Shown only when the host window is MainWindow; otherwise nothing happens.
        if (Window.GetWindow(this) is MainWindow mainWindow)
        {
            mainWindow.ShowCopyConfirmation(message);
        }
    }

    private void SetActionsEnabled(bool enabled)
    {
        // Published first, so listeners learn the busy state before the controls change.
        PublishUpdateAvailability();
        PortalUrlTextBox.IsEnabled = enabled;
        PortalSiteIdTextBox.IsEnabled = enabled;
        PortalApiKeyPasswordBox.IsEnabled = enabled;

        SaveAndTestPortalButton.IsEnabled = enabled;
        // Install stays disabled while an automatic check runs, even when enabled is true. A
        // failed phase still enables it when a recheck is allowed.
        InstallPortalUpdateButton.IsEnabled = enabled &&
            !_automaticPortalUpdateCheckInProgress &&
            (_status?.PortalUpdate.CanUpdate == true ||
             (_status?.PortalUpdate is RemotePortalUpdateStatus failedUpdate &&
              CanRecheckPortalUpdateFailure(failedUpdate)));
    }

    private void SetPortalStatusVisual(RemotePortalConnectionState state)
    {
        Brush semantic = GetConnectionBrush(state);
        PortalStatusBadge.BorderBrush = semantic;
        // Connected uses a fixed translucent fill; every other state uses the panel brush.
        PortalStatusBadge.Background = state == RemotePortalConnectionState.Connected
            ? new SolidColorBrush(Color.FromArgb(0x34, 0x5D, 0xE0, 0x92))
            : (Brush)FindResource("PanelTwoBrush");
        PortalStatusText.Foreground = state == RemotePortalConnectionState.Connected
            ? semantic
            : (Brush)FindResource("TextBrush");
        PortalStatusBullet.Background = semantic;
        // Only Connected and Rejected get a glow. The cast assumes the connection brush resource
        // is a SolidColorBrush.
        PortalStatusBullet.Effect = state == RemotePortalConnectionState.Connected ||
                                     state == RemotePortalConnectionState.Rejected
            ? new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = ((SolidColorBrush)semantic).Color,
                BlurRadius = 14,
                ShadowDepth = 0,
                Opacity = 0.9
            }
            : null;
    }

    /// <summary>
    /// Any state not listed here, including those not yet handled, falls back to the muted brush.
    /// </summary>
    private Brush GetConnectionBrush(RemotePortalConnectionState state) => state switch
    {
        RemotePortalConnectionState.Connected => (Brush)FindResource("GoodBrush"),
        RemotePortalConnectionState.Rejected => (Brush)FindResource("BadBrush"),
        RemotePortalConnectionState.Starting => (Brush)FindResource("WarningBrush"),
        _ => (Brush)FindResource("MutedBrush")
    };

    private Brush GetExternalBrush(ExternalCheckStatus status, bool flagged) =>
        (Brush)FindResource(NativePresentationRules.ExternalCheckBrushResourceKey(
            status, flagged));

    private Brush ResolveExternalPackageAccent(Guid profileId)
    {
        // A profile without an entry passes a null colour, which GetProjectedPackageAccentRgb
        // turns into the RGB used.
        _projectedPackageAccents.TryGetValue(profileId, out string? accentColor);
        (byte red, byte green, byte blue) =
            NativePresentationRules.GetProjectedPackageAccentRgb(accentColor);
        SolidColorBrush brush = new(Color.FromRgb(red, green, blue));
        // Freezing makes the brush read-only, which WPF allows to be shared across threads and
        // renders without change tracking.
        brush.Freeze();
        return brush;
    }

    private void SetUnavailable(string message)
    {
        // Failed refreshes preserve in-progress UI edits; clear only the polled authority that
        // a subsequent successful native refresh will supply again.
        _operationsUpdateStatus = null;
        PublishUpdateAvailability();
        // Evidence is still published from the retained snapshot, so listeners keep a public IPv4
        // that is still fresh while the service is out.
        PublicIpv4EvidenceChanged?.Invoke(NativePresentationRules.SelectFreshRemotePortalPublicIpv4(
            _status, DateTimeOffset.UtcNow));
        PortalStatusText.Text = "Unavailable";
        PortalConnectionDetailText.Text = message;
        SetPortalStatusVisual(RemotePortalConnectionState.Rejected);
        PortalOperationStatusText.Foreground = (Brush)FindResource("BadBrush");
        PortalOperationStatusText.Text = message;
        PortalBridgeSessionText.Text =
            "Bridge-session transfer statistics are unavailable while Peldedex's local engine is disconnected.";
        PortalUpdateStatusText.Foreground = (Brush)FindResource("BadBrush");
        PortalUpdateStatusText.Text =
            "Portal update status is unavailable while the local engine is disconnected.";
        PortalVersionCard.ToolTip = PortalUpdateStatusText.Text;
    }

    private void PublishPublicIpv4Evidence(RemotePortalStatusResult status)
    {
        PublicIpv4EvidenceChanged?.Invoke(
            NativePresentationRules.SelectFreshRemotePortalPublicIpv4(status, DateTimeOffset.UtcNow));
    }

    private void PublishUpdateAvailability()
    {
        // Listeners get null while the service is unavailable, whatever snapshot is retained,
        // together with the combined busy flag.
        UpdateAvailabilityChanged?.Invoke(
            _serviceAvailable ? _operationsUpdateStatus : null,
            _operationInProgress || _automaticPortalUpdateCheckInProgress);
    }

    private void RenderPortalUpdate(RemotePortalUpdateStatus update)
    {
        // The install button appears only in Portal mode.
        bool adminView = string.Equals(
            _presentationMode, "Portal", StringComparison.OrdinalIgnoreCase);
        bool recheckFailure = CanRecheckPortalUpdateFailure(update);
        // Use action-specific copy so a failed revalidation still identifies the exact
        // operation before the detail status explains whether the blocker was transient.
        InstallPortalUpdateButton.Content = update.Phase == RemotePortalUpdatePhase.Failed
            ? "Recheck / Retry"
            : "Update";
        // Shown when an update can be installed or the last attempt failed. A failed phase can be
        // visible yet disabled when checking is not allowed or an operation is in progress.
        InstallPortalUpdateButton.Visibility = adminView && (update.CanUpdate || update.Phase == RemotePortalUpdatePhase.Failed)
            ? Visibility.Visible : Visibility.Collapsed;
        InstallPortalUpdateButton.IsEnabled = _serviceAvailable &&
            !_operationInProgress &&
            !_automaticPortalUpdateCheckInProgress &&
            (update.CanUpdate || recheckFailure);
        PortalUpdateStatusText.Text = update.Detail;
        PortalVersionCard.ToolTip = update.Detail;
        PortalUpdateStatusText.Foreground = update.Phase switch
        {
            RemotePortalUpdatePhase.Failed => (Brush)FindResource("BadBrush"),
            RemotePortalUpdatePhase.UpdateAvailable => (Brush)FindResource("WarningBrush"),
            RemotePortalUpdatePhase.Updated or RemotePortalUpdatePhase.Integrated => (Brush)FindResource("GoodBrush"),
            _ => (Brush)FindResource("MutedBrush")
        };
        // Keep indeterminate feedback visible while a check or installation is in progress.
        PortalUpdateProgressBar.Visibility = update.OperationInProgress ||
            update.Phase is RemotePortalUpdatePhase.Checking or RemotePortalUpdatePhase.Updating
                ? Visibility.Visible
                : Visibility.Collapsed;
        // A null percentage gives an indeterminate bar with value 0.
        PortalUpdateProgressBar.IsIndeterminate = update.ProgressPercent is null;
        PortalUpdateProgressBar.Value = update.ProgressPercent ?? 0;
    }

    private void SetPortalUpdateProgress(string detail, int? progress)
    {
        PortalUpdateStatusText.Text = detail;
        PortalVersionCard.ToolTip = detail;
        PortalUpdateStatusText.Foreground = (Brush)FindResource("WarningBrush");
        PortalUpdateProgressBar.Visibility = Visibility.Visible;
        PortalUpdateProgressBar.IsIndeterminate = progress is null;
        PortalUpdateProgressBar.Value = progress ?? 0;
    }

    private void QueueAutomaticPortalUpdateCheck(RemotePortalStatusResult status)
    {
        // Automatic checks need Portal mode, an available service, no action or check running, an
        // expired cooldown, a Connected bridge and a phase that
        // ShouldAutomaticallyCheckPortalUpdate accepts.
        if (!string.Equals(_presentationMode, "Portal", StringComparison.OrdinalIgnoreCase) ||
            !_serviceAvailable || _operationInProgress ||
            _automaticPortalUpdateCheckInProgress ||
            DateTimeOffset.UtcNow < _automaticPortalUpdateRetryNotBeforeUtc ||
            status.ConnectionState != RemotePortalConnectionState.Connected ||
            !ShouldAutomaticallyCheckPortalUpdate(status.PortalUpdate))
        {
            return;
        }

        // Automatic checks wait until the portal-authenticated bridge is connected. Failures
        // retain a cooldown to defend the deployment and Peldedex service from a tight polling loop.
        string checkKey = BuildAutomaticPortalUpdateCheckKey(
            status.Configuration.PortalUrl,
            status.Configuration.SiteId,
            status.PortalVersion ?? status.ExternalConnectivity.PortalVersion,
            status.PortalUpdate);
        // A matching key means this exact state was already checked or is being checked, so polls
        // do not repeat the request.
        if (string.Equals(checkKey, _automaticPortalUpdateCheckKey, StringComparison.Ordinal))
        {
            return;
        }

        _automaticPortalUpdateCheckKey = checkKey;
        // Not awaited, so the render returns at once; the check handles its own request failures.
        _ = CheckPortalUpdateAutomaticallyAsync();
    }

    internal static bool ShouldAutomaticallyCheckPortalUpdate(RemotePortalUpdateStatus update)
    {
        // Example: CanCheck with phase Unknown, Integrated or Updated gives true. UpdateAvailable
        // gives true only while CanUpdate is false. Failed, Checking and any other phase give
        // false, as does CanCheck being false.
        return update.CanCheck && update.Phase switch
        {
            RemotePortalUpdatePhase.Unknown or
            RemotePortalUpdatePhase.Integrated or
            RemotePortalUpdatePhase.Updated => true,

            // A newer signed release reported by the portal can be rechecked while Portal admin
            // mode is visible.
            RemotePortalUpdatePhase.UpdateAvailable => !update.CanUpdate,

            _ => false
        };
    }

    /// <summary>
    /// A failed phase can be rechecked only when checking is allowed and no update operation is
    /// running.
    /// </summary>
    internal static bool CanRecheckPortalUpdateFailure(RemotePortalUpdateStatus update) =>
        update.Phase == RemotePortalUpdatePhase.Failed &&
        update.CanCheck &&
        !update.OperationInProgress;

    /// <summary>
    /// Joins with "|" the URL, site ID, portal version, phase, available version and CanUpdate.
    /// Null versions become empty, so a change to any of these parts, such as a new available
    /// version, yields a new key.
    /// </summary>
    internal static string BuildAutomaticPortalUpdateCheckKey(
        string portalUrl,
        string siteId,
        string? portalVersion,
        RemotePortalUpdateStatus update) =>
        string.Join("|",
            portalUrl,
            siteId,
            portalVersion ?? string.Empty,
            update.Phase,
            update.AvailableVersion ?? string.Empty,
            update.CanUpdate);

    private async Task CheckPortalUpdateAutomaticallyAsync()
    {
        // The flag is set and published before the request, so listeners and the install button
        // treat the card as busy.
        _automaticPortalUpdateCheckInProgress = true;
        PublishUpdateAvailability();
        SetPortalUpdateProgress(
            "Checking the bundled signed Portal update…", progress: null);
        InstallPortalUpdateButton.IsEnabled = false;

        try
        {
            RemotePortalStatusResult status = await _client.SendAsync<RemotePortalStatusResult>(
                PipeOperation.CheckRemotePortalUpdate);
            // The flag is still set during this render, so the QueueAutomaticPortalUpdateCheck
            // call inside it returns at once and no nested check starts.
            RenderStatus(status, populateInputs: false);

            if (status.PortalUpdate.Phase == RemotePortalUpdatePhase.Failed)
            {
                // A Failed phase clears the key and starts a 30-second cooldown, so the same state
                // can be retried later but not on every poll.
                _automaticPortalUpdateCheckKey = null;
                _automaticPortalUpdateRetryNotBeforeUtc = DateTimeOffset.UtcNow.AddSeconds(30);
            }
            else
            {
                // Stores the key of the result, which can differ from the key that started the
                // check, so rendering this result again does not trigger another check.
                _automaticPortalUpdateCheckKey = BuildAutomaticPortalUpdateCheckKey(
                    status.Configuration.PortalUrl,
                    status.Configuration.SiteId,
                    status.PortalVersion ?? status.ExternalConnectivity.PortalVersion,
                    status.PortalUpdate);
            }
        }
        catch (Exception exception)
        {
            _automaticPortalUpdateCheckKey = null;
            _automaticPortalUpdateRetryNotBeforeUtc = DateTimeOffset.UtcNow.AddSeconds(30);
            PortalUpdateStatusText.Foreground = (Brush)FindResource("BadBrush");
            PortalUpdateStatusText.Text =
                $"Portal update check failed: {exception.Message}";
            PortalVersionCard.ToolTip = PortalUpdateStatusText.Text;
            PortalUpdateProgressBar.Visibility = Visibility.Collapsed;
        }
        finally
        {
            _automaticPortalUpdateCheckInProgress = false;
            // Clears the flag, then recomputes the controls and republishes availability from the
            // current service and action state.
            SetActionsEnabled(_serviceAvailable && !_operationInProgress);
        }
    }

    private static string BuildIpv6Policy(ExternalConnectivityState external)
    {
        // A colon in the observed address is taken to mean IPv6, since dotted IPv4 text has none.
        // An empty address gives the second message.
        bool observedIPv6 = external.ObservedBridgeAddress.Contains(':', StringComparison.Ordinal);
        return observedIPv6
            ? $"Bridge observed over IPv6 ({external.ObservedBridgeAddress}); IPv6 is informational and intentionally ignored because router-forward testing uses public IPv4."
            : "IPv6 is informational only and ignored for external forwarding tests; the router target remains public IPv4.";
    }

    /// <summary>
    /// A null timestamp yields the fallback, for example "Never"; otherwise local time in the
    /// current culture's short "g" format.
    /// </summary>
    private static string FormatTimestamp(DateTimeOffset? timestamp, string fallback) =>
        timestamp?.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) ?? fallback;

    /// <summary>
    /// Null, empty or whitespace-only text is shown as an em dash.
    /// </summary>
    private static string EmptyAsDash(string? value) => string.IsNullOrWhiteSpace(value) ? "—" : value;

    /// <summary>
    /// An empty box gives null, which means no new key was entered.
    /// </summary>
    private static string? ReadOptionalSecret(PasswordBox passwordBox) =>
        passwordBox.Password.Length == 0
            ? null
            : passwordBox.Password;

    /// <summary>
    /// Clears the typed key from the box after it has been sent or when a clear-key action
    /// finishes.
    /// </summary>
    private static void ClearSecretEntry(PasswordBox passwordBox) =>
        passwordBox.Clear();

    /// <summary>
    /// Row model for the results template. PortCopyAutomationName also serves as the label source
    /// through its "Copy " prefix.
    /// </summary>
    private sealed record ExternalResultPresentation(
        string Title,
        string StatusLabel,
        string EndpointLabel,
        string PortValue,
        Visibility PortCopyVisibility,
        bool CanCopyPort,
        string PortCopyAutomationName,
        string Message,
        string EvidenceLabel,
        Brush PackageAccentBrush,
        Brush StatusBrush);
}
