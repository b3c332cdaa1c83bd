/*
 * Holds the window's shared state and runs two panels. The admin-approval panel asks the service
 * for the elevation task's status over the pipe client and enables the register and unregister
 * buttons from it. Register and unregister both go through ChangeAdminApprovalAsync, which sets
 * _adminApprovalBusy, disables both buttons for the call, then shows the returned status or
 * refreshes after a failure. Discord control handlers set draft flags and raise
 * _discordHeartbeatRevision. QueueDiscordFormSave takes a new revision and starts
 * SaveDiscordFormAsync with it without awaiting.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using Peldedex.Core.Configuration;
using Peldedex.Core.Discord;
using Peldedex.Core.ManagedPorts;
using Peldedex.Core.Networking;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.Ipc;
using Peldedex.Core.Power;
using Peldedex.Core.RemotePortal;
using Peldedex.Core.Runtime;
using Peldedex.Core.Updates;

namespace Peldedex.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// True while a register or unregister call is in flight. Both the refresh and the change
    /// method return early while it is set, so a refresh cannot replace the progress text mid-call.
    /// </summary>
    private bool _adminApprovalBusy;
    private bool _adminApprovalLoaded;
    private bool _renderingDiscordPreferences;
    private bool _discordHeartbeatDraft;
    private bool _discordFormDraft;
    private bool _discordChecksInitialized;
    /// <summary>
    /// Raised by every field edit and every queued save. The value taken in QueueDiscordFormSave is
    /// the one handed to SaveDiscordFormAsync.
    /// </summary>
    private long _discordHeartbeatRevision;
    /// <summary>
    /// Counts queued Discord saves. In this code it is only ever incremented, in
    /// QueueDiscordFormSave.
    /// </summary>
    private int _discordHeartbeatRequests;
    private bool _discordUsersEdited;
    private CancellationTokenSource? _managedPortsDetectionWatch;
    private const int StartupServiceAttemptCount = 2;
    private readonly PeldedexPaths _paths;
    private readonly DesktopWindowPlacementStore _windowPlacementStore;
    private readonly OperationsAlertDismissalStore _alertDismissals;
    private readonly DispatcherTimer _successfulInstallationFeedbackTimer;
    private static bool _successButtonHandlerRegistered;
    private readonly ServerTileSortSettingsStore _serverTileSortSettings;
    private ServerTileSortMode _serverTileSortMode;
    private bool _serverTileSortInitialized;
    private readonly FullDebugLogsSettingsStore _fullDebugLogsSettingsStore;
    private readonly WebAccessPasswordStore _webAccessPasswordStore;
    private readonly FirstRunSetupSettingsStore _firstRunSetupSettingsStore;
    private readonly WindowsStartupRegistration _windowsStartupRegistration;
    private readonly DesktopWindowPlacement _savedWindowPlacement;
    private readonly PeldedexServiceClient _client;
    private bool _discordHasSavedWebhook;
    private readonly bool _packagedStartupSmoke;
    private readonly bool _steamManagedDistribution;
    private readonly DispatcherTimer _refreshTimer;
    private readonly DispatcherTimer _autoSaveTimer;
    private readonly DispatcherTimer _feedbackClearTimer;
    private readonly DispatcherTimer _shortcutOverlayTimer;
    private readonly DispatcherTimer _copyConfirmationTimer;
    private SatelliteRuntimeStatus? _satelliteRuntimeStatus;
    private ManagedPortsStatus? _managedPortsStatus;
    private readonly Brush _normalInputBrush;
    private Guid? _profileId;
    private bool _busy;
    private bool _autoSaveInProgress;
    private Task<ProfileSaveResult>? _trackedSettingsSave;
    private bool _serviceRecoveryInProgress;
    private bool _startupInventoryLoading;
    private bool _webRecoveryInProgress;
    private bool _refreshTickInProgress;
    private bool _serviceOnline;
    private bool _webReady;
    private bool _webRuntimeDownloadOpened;
    private bool _webRuntimeConfirmed;
    private WebRuntimePrerequisiteResult? _lastWebRuntimePrerequisite;
    private bool _populatingProfile;
    private bool _allowClose;
    private bool _exitInProgress;
    private bool _shutdownRequested;
    private TerminalShutdownRetry? _terminalShutdownRetry;
    private bool _terminalRequestWasSent;
    private bool _hardShutdownRequested;
    private DispatcherTimer? _hardShutdownOfferTimer;
    private Stopwatch? _shutdownAttemptClock;
    private bool _powerInputsDirty;
    private bool _populatingPowerInputs;
    private bool _populatingHostSchedule;
    private bool _populatingStartWithWindows;
    private bool _hostPowerRefreshInProgress;
    private bool _playerActivityRefreshInProgress;
    private bool _allowPublicFirewallProfile;
    private bool _shortcutOverlayOpen;
    private bool _shortcutPortTestSelection;
    private bool _managedPortsRefreshInProgress;
    private ServerProfile? _activeProfile;
    private HostPowerStatus? _hostPowerStatus;
    private ServerManagementDetailsResult? _managementDetails;
    private bool _adapterPackageCheckBusy;
    private string? _powerSettingsUri;
    private string _lanIpAddress = "Checking…";
    private string _externalIpAddress = "Checking…";
    private Guid? _dirtyProfileId;
    private long _editGeneration;
    private long _persistedEditGeneration;
    private string? _lastActivityMessage;
    private ServerState? _lastServerState;
    private PeldedexUpdateCheckResult? _pendingPeldedexUpdate;
    private RemotePortalStatusResult? _portalOperationsStatus;
    private bool _portalOperationsBusy;
    private PortalOperationsUpdateNotice? _portalOperationsNotice;
    private string? _rollbackPeldedexUpdateDirectory;
    private string? _rollbackPeldedexUpdateVersion;
    private Point _tileDragStart;
    private Guid? _tileDragProfileId;
    private Button? _navigationPlayersButton;
    private const int MaximumConcurrentServerCardRefreshes = 4;
    private bool _updateAllRunning;

    /// <summary>
    /// Fetches the current approval status and renders it. Any exception leaves both buttons
    /// disabled and shows the exception message instead.
    /// </summary>
    private async Task RefreshAdminApprovalAsync()
    {
        if (_adminApprovalBusy) return;
        try
        {
            var status = await _client.SendAsync<ElevationApprovalStatus>(PipeOperation.AdminApprovalStatus);
            PresentAdminApproval(status);
        }
        catch (Exception exception)
        {
            // Do not show an enabled unregister action from an older snapshot;
            // the next successful refresh is the truth.
            AdminApprovalStatusText.Text = $"Status unavailable: {exception.Message}";
            RegisterAdminApprovalButton.IsEnabled = false;
            UnregisterAdminApprovalButton.IsEnabled = false;
        }
    }

    private void PresentAdminApproval(ElevationApprovalStatus status)
    {
        AdminApprovalStatusText.Text = NativePresentationRules.FormatElevationApproval(status);
        // Register stays enabled whenever the task is not usable, even if it is registered, so a
        // registered but unusable task can be registered again. Unregister is enabled whenever a
        // task is registered.
        RegisterAdminApprovalButton.IsEnabled = !status.TaskUsable;
        UnregisterAdminApprovalButton.IsEnabled = status.TaskRegistered;
    }

    private async void RegisterAdminApprovalButton_Click(object sender, RoutedEventArgs e)
    {
        await ChangeAdminApprovalAsync(
            PipeOperation.RegisterAdminApproval,
            "Asking Windows for approval and registering the task…");
    }

    private async void UnregisterAdminApprovalButton_Click(object sender, RoutedEventArgs e)
    {
        await ChangeAdminApprovalAsync(PipeOperation.UnregisterAdminApproval, "Removing the task…");
    }

    /// <summary>
    /// Both buttons are disabled before the pipe call, so one click cannot start a second change
    /// while the first is running.
    /// </summary>
    private async Task ChangeAdminApprovalAsync(PipeOperation operation, string progress)
    {
        if (_adminApprovalBusy) return;
        _adminApprovalBusy = true;
        RegisterAdminApprovalButton.IsEnabled = false;
        UnregisterAdminApprovalButton.IsEnabled = false;
        AdminApprovalStatusText.Text = progress;
        try
        {
            var status = await _client.SendAsync<ElevationApprovalStatus>(operation);
            PresentAdminApproval(status);
            // The outcome is Success when the task ends usable, or ends unregistered as after a
            // removal. It is Info only when a task is registered but still not usable.
            SetFeedback(status.Detail, status.TaskUsable || !status.TaskRegistered
                ? FeedbackKind.Success
                : FeedbackKind.Info);
        }
        catch (Exception exception)
        {
            SetFeedback(exception.Message, FeedbackKind.Error);
            // The flag must be cleared before the refresh, because RefreshAdminApprovalAsync
            // returns at once while it is set. The finally block then clears it again, which has
            // no further effect.
            _adminApprovalBusy = false;
            await RefreshAdminApprovalAsync();
            return;
        }
        finally
        {
            _adminApprovalBusy = false;
        }
    }

    private void DiscordHeartbeatIntervalChanged(object sender, SelectionChangedEventArgs e)
    {
        // All gating happens inside QueueDiscordHeartbeatSave, so this handler can fire freely
        // during setup.
        QueueDiscordHeartbeatSave();
    }

    private void DiscordClearTokenChanged(object sender, RoutedEventArgs e)
    {
        // Skips events raised before the window is initialized, and skips changes made while
        // _renderingDiscordPreferences is set.
        if (!IsInitialized || _renderingDiscordPreferences) return;
        _discordFormDraft = true; QueueDiscordFormSave();
    }

    /// <summary>
    /// Marks the form as a draft and raises the revision without queueing a save. Only senders that
    /// are Controls have their saved value cleared.
    /// </summary>
    private void MarkDiscordFieldEdited(object sender)
    {
        if (_renderingDiscordPreferences || _shutdownRequested) return;
        _discordFormDraft = true;
        _discordHeartbeatRevision++;
        if (sender is Control edited) SavedField.SetSavedValue(edited, null);
    }

    private void InitializeDiscordSavedChecks(DiscordStatusResult status)
    {
        // Runs at most once. It is also skipped while any draft exists, so a field with an unsaved
        // edit is never acknowledged from service status.
        if (_discordChecksInitialized || _discordFormDraft || _discordHeartbeatDraft) return;
        _discordChecksInitialized = true;
        if (status.ConfiguredWebhookCount > 0)
            SavedField.Acknowledge(DiscordWebhookBox);
        if (status.HasBotToken) SavedField.Acknowledge(DiscordBotTokenBox);
        // The users box is acknowledged only when the service reports zero mutating users.
        if (status.ConfiguredMutatingUserCount == 0) SavedField.Acknowledge(DiscordUsersTextBox);
        // The heartbeat interval box is acknowledged unconditionally.
        SavedField.Acknowledge(DiscordRunningHeartbeatIntervalComboBox);
    }

    private void QueueDiscordHeartbeatSave()
    {
        // Heartbeat saves need the service online, a saved webhook, and the outbound box checked.
        // IsChecked of null blocks the save just as false does.
        if (!IsInitialized || _renderingDiscordPreferences || _shutdownRequested ||
            !_serviceOnline || !_discordHasSavedWebhook ||
            DiscordOutboundCheckBox.IsChecked != true) return;
        _discordHeartbeatDraft = true;
        QueueDiscordFormSave();
    }

    private void QueueDiscordFormSave()
    {
        if (!IsInitialized || _renderingDiscordPreferences || _shutdownRequested || !_serviceOnline)
            return;
        // Prefix increment: with the revision at 5, the counter becomes 6 and the save is tagged
        // 6.
        var revision = ++_discordHeartbeatRevision;
        _discordHeartbeatRequests++;
        // The task is discarded, so any exception it raises is not observed here.
        _ = SaveDiscordFormAsync(revision);
    }
}
