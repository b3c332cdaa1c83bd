/*
 * Builds and runs the app's main window. The constructor binds the operation and server-card
 * collections to their item controls and locates the install paths that every settings store is
 * built from. It also restores a valid saved window placement, creates the dispatcher timers, and
 * stops all of them again when the window closes. The router port-forwarding panel renders empty
 * rows and extra rules as cards with delete buttons. Each delete re-checks the cached
 * `_managedPortsStatus` before asking for confirmation, sends a pipe request through `_client`,
 * and re-renders from the status the request returns. Driver switching and prerequisite downloads
 * are handled in the same part of the class.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.ManagedPorts;
using Peldedex.Core.Networking;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.RemotePortal;

namespace Peldedex.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Created with an initial and a maximum count of one, so it admits a single holder at a time.
    /// </summary>
    private readonly SemaphoreSlim _discordSettingsSaveGate = new SemaphoreSlim(1, 1);
    private readonly SuccessfulInstallationFeedbackTracker _successfulInstallationFeedback = new SuccessfulInstallationFeedbackTracker(null);
    private readonly SuccessfulInstallationFeedbackTracker _externalPortCompletionFeedback = new SuccessfulInstallationFeedbackTracker(null);
    /// <summary>
    /// Starts as an empty array rather than null, so code that reads it can enumerate it before any
    /// list has been assigned.
    /// </summary>
    private IReadOnlyList<ServerListItem> _manualServerList = Array.Empty<ServerListItem>();
    private readonly PeldedexCompanionProcessManager _companionProcesses = new PeldedexCompanionProcessManager();
    private readonly PeldedexCompanionStartGate _companionStartGate = new PeldedexCompanionStartGate();
    /// <summary>
    /// One client shared by the window, with a two-second timeout: a request that runs longer fails
    /// with a cancellation exception instead of waiting. The `Closed` handler disposes it.
    /// </summary>
    private readonly HttpClient _webClient = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
    private readonly ObservableCollection<ActivityEntry> _activities = new ObservableCollection<ActivityEntry>();
    /// <summary>
    /// These four collections become the `ItemsSource` of the operation lists in the constructor,
    /// and `ObservableCollection` change notifications keep those lists in step with adds and
    /// removes.
    /// </summary>
    private readonly ObservableCollection<ActivityEntry> _activeOperations = new ObservableCollection<ActivityEntry>();
    private readonly ObservableCollection<ActivityEntry> _waitingOperations = new ObservableCollection<ActivityEntry>();
    private readonly ObservableCollection<ActivityEntry> _attentionOperations = new ObservableCollection<ActivityEntry>();
    private readonly ObservableCollection<ActivityEntry> _recentOperations = new ObservableCollection<ActivityEntry>();
    private readonly ObservableCollection<ServerCardEntry> _serverCards = new ObservableCollection<ServerCardEntry>();
    private readonly ManagedPortsEditorState _managedPortsEditor = new ManagedPortsEditorState();
    /// <summary>
    /// Every delete button created while rendering empty router rows or old rules is appended here.
    /// </summary>
    private readonly List<Button> _managedPortsTakeOverButtons = new List<Button>();
    /// <summary>
    /// Stays true until `InitializeComponent` has run; the constructor clears it right after,
    /// before calling `UpdateManagedPortsEditorControls`.
    /// </summary>
    private bool _populatingManagedPorts = true;
    /// <summary>
    /// Per-profile state, keyed by the profile's `Guid`: the profile itself, its install status,
    /// telemetry, management details, connection tests, firewall status and log text.
    /// </summary>
    private readonly Dictionary<Guid, ServerProfile> _serverProfiles = new Dictionary<Guid, ServerProfile>();
    private readonly Dictionary<Guid, GamePackageInstallationStatus> _installationStatuses = new Dictionary<Guid, GamePackageInstallationStatus>();
    private readonly Dictionary<Guid, ServerTelemetryResult> _serverCardRuntime = new Dictionary<Guid, ServerTelemetryResult>();
    private readonly Dictionary<Guid, ServerManagementDetailsResult> _serverManagementDetails = new Dictionary<Guid, ServerManagementDetailsResult>();
    /// <summary>
    /// Ethernet readings per installation, held as a queue of samples along with the start of the
    /// current attempt and the time of the last sample.
    /// </summary>
    private readonly Dictionary<Guid, Queue<double>> _installationEthernetSamples = new Dictionary<Guid, Queue<double>>();
    private readonly Dictionary<Guid, DateTimeOffset?> _installationEthernetAttemptStarts = new Dictionary<Guid, DateTimeOffset?>();
    private readonly Dictionary<Guid, DateTimeOffset> _lastInstallationEthernetSampleAtUtc = new Dictionary<Guid, DateTimeOffset>();
    private readonly Dictionary<Guid, ConnectionTestResult> _connectionTests = new Dictionary<Guid, ConnectionTestResult>();
    private readonly Dictionary<Guid, ServerFirewallStatusResult> _serverFirewallStatuses = new Dictionary<Guid, ServerFirewallStatusResult>();
    private readonly Dictionary<Guid, string> _serverLogs = new Dictionary<Guid, string>();
    /// <summary>
    /// Badge timers are kept by profile or by `Border` so the `Closed` handler can stop every one
    /// of them.
    /// </summary>
    private readonly Dictionary<Guid, DispatcherTimer> _tileSavedTimers = new Dictionary<Guid, DispatcherTimer>();
    private readonly Dictionary<Border, DispatcherTimer> _savedBadgeTimers = new Dictionary<Border, DispatcherTimer>();
    /// <summary>
    /// Dark tinted backgrounds: the first marks an input with unsaved changes, the second an input
    /// holding an invalid value.
    /// </summary>
    private readonly Brush _dirtyInputBrush = new SolidColorBrush(Color.FromRgb(58, 45, 18));
    private readonly Brush _invalidInputBrush = new SolidColorBrush(Color.FromRgb(54, 25, 35));
    private readonly NativeProfileOperations _profileLifecycleOperations = new NativeProfileOperations();
    private readonly SemaphoreSlim _profileEditorSelectionGate = new SemaphoreSlim(1, 1);
    /// <summary>
    /// `MinValue` means nothing has been recorded yet; subtracting it from the current time gives a
    /// span far larger than any refresh interval.
    /// </summary>
    private DateTimeOffset _lastWebRuntimeCheckUtc = DateTimeOffset.MinValue;
    private GamePackageCapabilities _activeCapabilities = new GamePackageCapabilities();
    private DateTimeOffset _lastManagementRefreshUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _lastHostPowerRefreshAttemptUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _lastPlayerActivityRefreshUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _lastConnectionTestRefreshUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _lastAdapterPackageCheckUtc = DateTimeOffset.MinValue;
    private IReadOnlyDictionary<string, string> _availableAdapterPackageVersions = new Dictionary<string, string>();
    private string _pendingSettingName = "Server settings";
    private string _pendingSettingValue = string.Empty;
    /// <summary>
    /// Ordinal comparison, so keys match only when their characters are exactly equal, case
    /// included.
    /// </summary>
    private readonly HashSet<string> _expandedActivityDetails = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// The public constructor is the normal startup, with the packaged smoke-test mode turned off.
    /// </summary>
    public MainWindow() : this(false)
    {
    }

    internal MainWindow(bool packagedStartupSmoke)
    {
        InitializeComponent();
        // Cleared only once the XAML has loaded, so the editor controls are brought up to date
        // with the flag already false.
        _populatingManagedPorts = false;
        UpdateManagedPortsEditorControls();
        PopulateHostScheduleTimeChoices();
        UpdateDiscordInputPlaceholders();
        ActivityItemsControl.ItemsSource = _recentOperations;
        ActiveOperationsItemsControl.ItemsSource = _activeOperations;
        WaitingOperationsItemsControl.ItemsSource = _waitingOperations;
        AttentionOperationsItemsControl.ItemsSource = _attentionOperations;
        ServerProfilesItemsControl.ItemsSource = _serverCards;
        RemotePortalSection.PublicIpv4EvidenceChanged += RenderHostPublicIpv4;
        // Paths are found relative to the executable's folder. All the stores built below take
        // `_paths`, so this call must come before them.
        _paths = PeldedexPaths.Discover(AppContext.BaseDirectory);
        _alertDismissals = new OperationsAlertDismissalStore(_paths);
        RemotePortalSection.UpdateAvailabilityChanged += UpdatePortalOperationsStatus;
        _serverTileSortSettings = new ServerTileSortSettingsStore(_paths);
        _serverTileSortMode = _serverTileSortSettings.Load();
        // Index 1 is shown for `RunningFirst` and index 0 for any other saved mode.
        ServerTileSortComboBox.SelectedIndex = _serverTileSortMode == ServerTileSortMode.RunningFirst ? 1 : 0;
        // Set only after the saved mode has been pushed into the combo box.
        _serverTileSortInitialized = true;
        InstallSectionNavigation();
        InstallDetachableSectionHosts();
        _steamManagedDistribution = SteamDistribution.IsActive(_paths);
        _windowPlacementStore = new DesktopWindowPlacementStore(_paths);
        _fullDebugLogsSettingsStore = new FullDebugLogsSettingsStore(_paths);
        _webAccessPasswordStore = new WebAccessPasswordStore(_paths);
        _firstRunSetupSettingsStore = new FirstRunSetupSettingsStore(_paths);
        // If the process path is null, construction throws here and the window is never created.
        _windowsStartupRegistration = new WindowsStartupRegistration(
            Environment.ProcessPath ??
                throw new InvalidOperationException("Windows did not report the running Peldedex Desktop executable path."),
            _paths.RootDirectory);
        // An invalid or missing placement is ignored, and the window keeps its XAML startup
        // location.
        _savedWindowPlacement = _windowPlacementStore.LoadBestEffort();
        if (DesktopWindowPlacementRules.IsValid(_savedWindowPlacement))
        {
            // WPF applies `Left` and `Top` only when the startup location is `Manual`, so this has
            // to be set for the restored position to take effect.
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = _savedWindowPlacement.Left;
            Top = _savedWindowPlacement.Top;
            Width = _savedWindowPlacement.Width;
            Height = _savedWindowPlacement.Height;
        }
        SourceInitialized += MainWindow_SourceInitialized;
        _packagedStartupSmoke = packagedStartupSmoke;
        // The service client is given the root directory and used for every pipe operation in this
        // class.
        _client = new PeldedexServiceClient(_paths.RootDirectory);
        RefreshRollbackPeldedexUpdateAvailability();
        // A Steam-managed install hides both the update and rollback buttons.
        // RefreshRollbackPeldedexUpdateAvailability above runs first, so the status text set here
        // replaces whatever it showed.
        if (_steamManagedDistribution)
        {
            PeldedexUpdateStatusText.Text = "This installation is managed by Steam. Peldedex's independent signed updater and rollback controls are disabled.";
            CheckForPeldedexUpdateButton.Visibility = Visibility.Collapsed;
            RollbackPeldedexUpdateButton.Visibility = Visibility.Collapsed;
        }
        // `FindResource` throws if the key is missing, so the `PanelTwoBrush` resource must exist
        // by this point.
        _normalInputBrush = (Brush)FindResource("PanelTwoBrush");
        // This `DispatcherTimer` constructor starts the timer at once. The refresh timer is left
        // running, while each timer after it is stopped straight away and started only when
        // needed.
        _refreshTimer = new DispatcherTimer(NormalRefreshInterval, DispatcherPriority.Background, OnRefreshTick, Dispatcher);
        // Auto-save fires 750 ms after being started, which lets a burst of edits settle before
        // saving.
        _autoSaveTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(750), DispatcherPriority.Background, OnAutoSaveTick, Dispatcher);
        _autoSaveTimer.Stop();
        _feedbackClearTimer = new DispatcherTimer(TransientFeedbackLifetime, DispatcherPriority.Background, OnFeedbackClear, Dispatcher);
        _feedbackClearTimer.Stop();
        _shortcutOverlayTimer = new DispatcherTimer(TimeSpan.FromSeconds(8), DispatcherPriority.Background,
            (_, _) => CloseShortcutOverlay(), Dispatcher);
        _shortcutOverlayTimer.Stop();
        // The timer stops itself on its first tick, so the copy toast is hidden once, three
        // seconds after the timer starts.
        _copyConfirmationTimer = new DispatcherTimer(TimeSpan.FromSeconds(3), DispatcherPriority.Background,
            (sender, _) =>
            {
                (sender as DispatcherTimer)?.Stop();
                CopyConfirmationToast.Visibility = Visibility.Collapsed;
            }, Dispatcher);
        _copyConfirmationTimer.Stop();
        // Ticks every 100 ms while running, to refresh the success feedback after an installation.
        _successfulInstallationFeedbackTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(100), DispatcherPriority.Background,
            (_, _) => RefreshSuccessfulInstallationFeedback(), Dispatcher);
        _successfulInstallationFeedbackTimer.Stop();
        // A class handler applies to every `ButtonBase` in the application. Passing `true` makes
        // it run even for clicks that were already handled. The flag makes sure the registration
        // happens only while it is still false.
        if (!_successButtonHandlerRegistered)
        {
            EventManager.RegisterClassHandler(typeof(ButtonBase), ButtonBase.ClickEvent, new RoutedEventHandler(OnNativeButtonClick), true);
            _successButtonHandlerRegistered = true;
        }
        Loaded += MainWindow_Loaded;
        NativeWindowChrome.Attach(this);
        Closing += MainWindow_Closing;
        // On close, every timer, including each badge timer, is stopped and the shared HTTP client
        // is disposed.
        Closed += (_, _) =>
        {
            _refreshTimer.Stop();
            _autoSaveTimer.Stop();
            _feedbackClearTimer.Stop();
            _shortcutOverlayTimer.Stop();
            _copyConfirmationTimer.Stop();
            _successfulInstallationFeedbackTimer.Stop();
            foreach (var timer in _savedBadgeTimers.Values)
            {
                timer.Stop();
            }
            foreach (var timer in _tileSavedTimers.Values)
            {
                timer.Stop();
            }
            _webClient.Dispose();
        };
        Title = "Peldedex " + GetVersion() + " — Dedicated Server Manager";
        HostText.Text = "Computer Name: " + Environment.MachineName;
        // A null address shows as "unavailable" and disables the copy button.
        _lanIpAddress = NativePresentationRules.GetCanonicalIpv4OrNull(GetLanAddress());
        IpText.Text = "LAN IP: " + (_lanIpAddress ?? "unavailable");
        LanIpCopyButton.IsEnabled = _lanIpAddress != null;
        FirewallProfileText.Text = "Network profile: " + GetActiveFirewallProfile().DisplayName;
        // Service and web state both start as `Starting` until the refresh cycle reports
        // otherwise.
        SetServiceState(ReadinessState.Starting, "Peldedex engine connecting…");
        SetWebState(ReadinessState.Starting, "Local Peldedex Web Control starting…");
    }

    /// <summary>
    /// The router table is rendered first, then the panel is cleared and rebuilt. When the router
    /// is unreachable, both rules and empty rows are treated as empty lists.
    /// </summary>
    private void RenderAdditionalManagedPortRules(ManagedPortsStatus status)
    {
        RenderManagedPortsRouterTable(status);
        ManagedPortsAdditionalRulesPanel.Children.Clear();
        IReadOnlyList<ManagedPortAdditionalRule> rules = status.IsReachable
            ? status.AdditionalRules
            : Array.Empty<ManagedPortAdditionalRule>();
        // The placeholder appears only when there is nothing else to show. Example: reachable with
        // 0 rules and 2 empty rows gives no placeholder and 2 cards; an unreachable router always
        // gives the "unavailable" text.
        if (rules.Count == 0 && (!status.IsReachable || status.EmptyRows.Count == 0))
        {
            ManagedPortsAdditionalRulesPanel.Children.Add(new TextBlock
            {
                Text = status.IsReachable
                    ? "No additional forwarding rules were observed."
                    : "Router rules are unavailable; inspect the saved router configuration to see the full list.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)FindResource("MutedBrush")
            });
        }

        IReadOnlyList<ManagedPortEmptyRow> emptyRows = status.IsReachable
            ? status.EmptyRows
            : Array.Empty<ManagedPortEmptyRow>();
        // Empty-row cards come before the rule cards.
        foreach (var empty in emptyRows)
        {
            var content = new StackPanel();
            content.Children.Add(new TextBlock
            {
                Text = $"Empty disabled router row {empty.RowIndex + 1}",
                FontWeight = FontWeights.Bold,
                TextWrapping = TextWrapping.Wrap
            });
            content.Children.Add(new TextBlock
            {
                Text = "No ports are forwarded by this blank row. Delete removes the row itself.",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 5, 0, 0)
            });
            var deleteButton = new Button
            {
                Content = "Delete Empty Row",
                Style = (Style)FindResource("SmallButtonStyle"),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 8, 0, 0)
            };
            // Each handler captures its own loop variable, so a button always deletes the row it
            // was drawn for.
            deleteButton.Click += async (_, _) => await DeleteEmptyManagedPortRowAsync(empty);
            _managedPortsTakeOverButtons.Add(deleteButton);
            content.Children.Add(deleteButton);
            ManagedPortsAdditionalRulesPanel.Children.Add(new Border
            {
                Child = content,
                BorderBrush = new SolidColorBrush(Color.FromRgb(101, 169, 237)),
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(11),
                Padding = new Thickness(13, 11, 13, 11),
                Margin = new Thickness(0, 0, 0, 8)
            });
        }

        foreach (var row in rules)
        {
            var isOldRule = row.IsPotentialOldManagedRule;
            // Possible old managed rules get the warning accent and an amber background; every
            // other rule gets the blue accent and a dark blue background.
            var accent = isOldRule
                ? (Brush)FindResource("WarningBrush")
                : new SolidColorBrush(Color.FromRgb(101, 169, 237));
            var content = new StackPanel();
            content.Children.Add(new TextBlock
            {
                Text = isOldRule ? "Possible old / other-client / conflicting * rule" : "Additional rule · read-only",
                Foreground = accent,
                FontWeight = FontWeights.Bold,
                TextWrapping = TextWrapping.Wrap
            });
            content.Children.Add(new TextBox
            {
                Text = DescribeManagedPortRule(row.Rule) + "\n" + row.Detail,
                Style = (Style)FindResource("SelectableTextStyle"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 5, 0, 0)
            });
            // The delete button is added only for rules that `CanOfferOldManagedPortRuleDeletion`
            // accepts, and the same check runs again when the button is clicked.
            if (CanOfferOldManagedPortRuleDeletion(row))
            {
                var deleteButton = new Button
                {
                    Content = "Delete Old Rule",
                    Style = (Style)FindResource("SmallButtonStyle"),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 8, 0, 0),
                    ToolTip = "Review the exact rule and explicitly confirm its deletion. Current game requirements cannot be deleted here."
                };
                deleteButton.Click += async (_, _) => await DeleteOldManagedPortRuleAsync(row);
                _managedPortsTakeOverButtons.Add(deleteButton);
                content.Children.Add(deleteButton);
            }
            ManagedPortsAdditionalRulesPanel.Children.Add(new Border
            {
                Child = content,
                BorderBrush = accent,
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(11),
                Background = new SolidColorBrush(isOldRule ? Color.FromRgb(49, 39, 17) : Color.FromRgb(18, 43, 68)),
                Padding = new Thickness(13, 11, 13, 11),
                Margin = new Thickness(0, 0, 0, 8)
            });
        }
    }

    /// <summary>
    /// A button can outlive the status it was drawn from. This method therefore re-reads the
    /// current cached status and stops without a prompt if the router is now unreachable or the row
    /// is no longer listed.
    /// </summary>
    private async Task DeleteEmptyManagedPortRowAsync(ManagedPortEmptyRow row)
    {
        if (!CanUseSavedManagedPortsRules()) return;
        // This snapshot is captured before the dialog opens, so the request uses the router
        // address from the same status that was checked, even if `_managedPortsStatus` is replaced
        // while the dialog is open.
        var inspected = _managedPortsStatus;
        if (inspected is null || !inspected.IsReachable || !inspected.EmptyRows.Contains(row)) return;
        var confirmed = DsmDialogWindow.Confirm(
            this,
            "Delete empty DD-WRT row",
            $"Remove empty row {row.RowIndex + 1}?",
            "Peldedex will recheck the complete router table, use its row-removal action and verify that all forwarding rules are preserved.",
            "Delete Empty Row",
            DsmDialogKind.Danger,
            "Cancel",
            true);
        if (!confirmed) return;
        await RunUiOperationAsync(async () =>
        {
            var updated = await _client.SendAsync<DeleteOldManagedPortRulePayload, ManagedPortsStatus>(
                PipeOperation.DeleteOldManagedPortRule,
                new DeleteOldManagedPortRulePayload(inspected.Configuration.RouterAddress, null) { ExpectedEmptyRow = row });
            // The panel is redrawn from the status returned by the request, not from the older
            // snapshot.
            RenderManagedPorts(updated);
            SetFeedback("The empty router row was removed and remaining forwards verified.", FeedbackKind.Success, null, null, false);
        });
    }

    /// <summary>
    /// Same guard order as the empty-row path, plus the deletion-eligibility check repeated in case
    /// the rule's standing has changed since the button was drawn.
    /// </summary>
    private async Task DeleteOldManagedPortRuleAsync(ManagedPortAdditionalRule row)
    {
        if (!CanUseSavedManagedPortsRules() || !CanOfferOldManagedPortRuleDeletion(row)) return;
        var inspected = _managedPortsStatus;
        // `Contains` relies on the rule type's equality, so a rule that no longer matches an entry
        // in the current status cancels the delete silently.
        if (inspected is null || !inspected.IsReachable || !inspected.AdditionalRules.Contains(row)) return;
        var confirmed = DsmDialogWindow.Confirm(
            this,
            "Delete old DD-WRT rule",
            "Delete this exact old forwarding rule?",
            DescribeManagedPortRule(row.Rule) + "\n\nThis may belong to another client. Only this exact rule will be removed after Service rechecks the router and current game requirements. There is no automatic undo.",
            "Delete Old Rule",
            DsmDialogKind.Danger,
            "Cancel",
            true);
        if (!confirmed) return;
        await RunUiOperationAsync(async () =>
        {
            var updated = await _client.SendAsync<DeleteOldManagedPortRulePayload, ManagedPortsStatus>(
                PipeOperation.DeleteOldManagedPortRule,
                new DeleteOldManagedPortRulePayload(inspected.Configuration.RouterAddress, row.Rule));
            RenderManagedPorts(updated);
            SetFeedback("The exact old router rule was deleted. Other forwarding rules were preserved.", FeedbackKind.Success, null, null, false);
        });
    }

    /// <summary>
    /// This method catches its own exceptions and shows the message as error feedback; the row
    /// deletions route their work through `RunUiOperationAsync` instead.
    /// </summary>
    private async Task TakeOverManagedPortsProfileAsync(Guid profileId)
    {
        if (!CanUseSavedManagedPortsRules()) return;
        try
        {
            var updated = await _client.SendAsync<TakeOverManagedPortsProfilePayload, ManagedPortsStatus>(
                PipeOperation.TakeOverManagedPortsProfile,
                new TakeOverManagedPortsProfilePayload(profileId));
            RenderManagedPorts(updated);
            SetFeedback("Peldedex-managed DD-WRT ports were retargeted to this Host.", FeedbackKind.Success, null, null, false);
        }
        catch (Exception ex)
        {
            SetFeedback(ex.Message, FeedbackKind.Error, null, null, false);
        }
    }

    /// <summary>
    /// The driver id comes from the clicked element's string `Tag`; a missing or blank tag ends the
    /// handler.
    /// </summary>
    private async void UseRouterDriverInstead_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string driverId } || string.IsNullOrWhiteSpace(driverId)) return;
        // Setting the flag before the await and clearing it in `finally` makes a second click
        // during the request return early, including when the request throws.
        if (!CanUseSavedManagedPortsRules() || _managedPortsRefreshInProgress) return;
        _managedPortsRefreshInProgress = true;
        using var detectionWatch = WatchManagedPortsDetection();
        try
        {
            var updated = await _client.SendAsync<PreferManagedPortsRouterDriverPayload, ManagedPortsStatus>(
                PipeOperation.PreferManagedPortsRouterDriver,
                new PreferManagedPortsRouterDriverPayload(driverId));
            RenderManagedPorts(updated);
            // Case-insensitive match. If the returned identity is a different driver, the message
            // reports that the current driver was kept and uses Info rather than Success.
            var switched = string.Equals(updated.RouterIdentity.DriverId, driverId, StringComparison.OrdinalIgnoreCase);
            SetFeedback(
                switched
                    ? "Peldedex now manages router forwards through " + updated.RouterIdentity.DisplayName + "."
                    : "That driver did not answer; Peldedex stays with " + updated.RouterIdentity.DisplayName + ".",
                switched ? FeedbackKind.Success : FeedbackKind.Info,
                null,
                null,
                false);
        }
        catch (Exception ex)
        {
            SetFeedback(ex.Message, FeedbackKind.Error, null, null, false);
        }
        finally
        {
            _managedPortsRefreshInProgress = false;
        }
    }

    /// <summary>
    /// Returns a `Uri` only when the value equals one of three fixed strings exactly (ordinal,
    /// case-sensitive `==`). Any other value, null included, gives null.
    /// </summary>
    internal static Uri GetOfficialPrerequisiteUri(string value)
        => value == "https://learn.microsoft.com/en-us/cpp/windows/latest-supported-vc-redist/" ||
           value == "https://www.microsoft.com/en-us/download/details.aspx?id=27598" ||
           value == "https://www.microsoft.com/en-us/download/details.aspx?id=35"
            ? new Uri(value)
            : null;

    private async void PrerequisiteDownload_Click(object sender, RoutedEventArgs e)
    {
        await RunUiOperationAsync(() =>
        {
            if (sender is FrameworkElement { DataContext: GameLibraryRequirement requirement })
            {
                // A requirement whose URL is not on that fixed list does nothing, with no feedback
                // shown.
                var uri = GetOfficialPrerequisiteUri(requirement.OfficialDownloadUrl);
                if (uri != null)
                {
                    // Shell execution hands the address to the system's default handler for web
                    // links.
                    Process.Start(new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true });
                }
            }
            return Task.CompletedTask;
        });
    }
}
