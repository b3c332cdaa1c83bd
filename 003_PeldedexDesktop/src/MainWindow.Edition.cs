/*
 * Handles window actions that go through the background service over `_client`: stopping a listed
 * activity and later reporting that it ended, registering or removing the admin approval task,
 * switching Desktop Gadgets, and reading the installed edition. Each request is awaited on the UI
 * thread. Its answer or exception is turned into control states and a toast or feedback line.
 * Flags such as `_adminApprovalBusy` and `_desktopGadgetsSaving` make a repeated click return at
 * once while a request is still running. ApplyEdition stores each edition answer in `_edition`,
 * which RefreshDemoStrips, RefreshDemoKeptText and RedirectHeldNavigation read afterwards.
 * RefreshDemoKeptText does nothing until that first answer has been stored.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Peldedex.Core.Activity;
using Peldedex.Core.Edition;
using Peldedex.Core.Ipc;
using Peldedex.Core.Localization;
using Peldedex.Core.Persistence;
using Peldedex.Core.Paths;
using Peldedex.Core.Runtime;
using Peldedex.Core.Updates;

namespace Peldedex.Desktop;

public partial class MainWindow : Window, IDesktopShell, IPeldedexUpdateHandoff, IGameServersHost, IServerPageHost, IOperationsCenterHost, IServerTemplateHost
{
    private const string NavigationGroupName = "PeldedexNavigation";
    internal const string ManagedPortsNavigationTag = "ManagedPorts";
    internal const string OwnOrderToolTip = "Servers are in your own order: drag a server onto another one to move it. Click to list running servers first.";
    internal const string RunningFirstToolTip = "Running servers are listed first, and a game's servers stay together. Dragging a server goes back to your own order. Click to go back to your own order.";
    internal const int NavigationServerFilterThreshold = 12;
    private const int StartupServiceAttemptCount = 2;
    private const int MaximumConcurrentServerCardRefreshes = 4;

    private static bool _successButtonHandlerRegistered;

    /// <summary>
    /// Set while a register or unregister request runs. RefreshAdminApprovalAsync and
    /// ChangeAdminApprovalAsync both return at once while it is true.
    /// </summary>
    private bool _adminApprovalBusy;
    private bool _adminApprovalLoaded;
    /// <summary>
    /// Set while a Desktop Gadgets change is being sent, so that a second click meanwhile is
    /// ignored.
    /// </summary>
    private bool _desktopGadgetsSaving;
    /// <summary>
    /// Replaced by every ApplyEdition call. There, the value it held before decides whether new
    /// time-limit stops are toasted.
    /// </summary>
    private PeldedexEditionStatus? _edition;
    /// <summary>
    /// Time of the last upgrade already announced. Answers that repeat the same upgrade show no
    /// second toast.
    /// </summary>
    private DateTimeOffset? _announcedUpgradeAtUtc;
    /// <summary>
    /// Read by the next ApplyEdition to add a "still the demo" note. ApplyEdition clears it after
    /// every answer.
    /// </summary>
    private bool _editionCheckRequested;
    /// <summary>
    /// Local backup count that RefreshDemoKeptText lists among what a demo keeps.
    /// </summary>
    private int _demoLocalBackupCount;
    private DateTimeOffset _demoBackupCountedAtUtc;
    private bool _languageSelectorReady;
    private bool _languageRequestRunning;
    private DispatcherTimer? _licenceCodeTimer;
    private string? _licenceCodeSubmitted;
    private bool _licenceCodeBusy;
    private string? _licenceStateReason;
    private StartupStepTracker? _startupSteps;
    private DispatcherTimer? _startupStepTimer;
    private ShutdownStepTracker? _shutdownSteps;
    private DispatcherTimer? _shutdownStepTimer;
    private DashboardPage _currentPage;
    private bool _serverPageVisible;
    private Guid? _serverPageProfileId;
    private string? _playerActivityProblem;
    private PlayerActivityReportResult? _lastPlayerActivityReport;
    private DispatcherTimer? _hostStatsTimer;
    private bool _hostStatsRefreshing;
    private string? _renderedServerErrorKey;
    private DispatcherTimer? _peldedexUpdateCheckTimer;
    private DateTimeOffset? _lastQuietPeldedexUpdateCheckUtc;
    private string? _navigationServersMenuKey;
    private MoveWorldsWindow? _moveWorlds;
    private Point _sidebarDragStart;
    private Guid? _sidebarDragProfileId;
    private bool _sidebarDragging;
    private SidebarDropLineAdorner? _sidebarDropLine;
    private OperationsCenterViewModel _operations;
    private GameServersViewModel _servers;
    private ServerPageViewModel _page;
    private SteamConsoleController _steamConsoles;
    private bool _usageStatisticsSaving;
    private string? _usageStatisticsPreview;
    private readonly PeldedexPaths _paths;
    private readonly DesktopWindowPlacementStore _windowPlacementStore;
    private readonly OperationsAlertDismissalStore _alertDismissals;
    private readonly DispatcherTimer _successfulInstallationFeedbackTimer;
    private readonly ServerTileSortSettingsStore _serverTileSortSettings;
    private readonly FirstRunSetupSettingsStore _firstRunSetupSettingsStore;
    private readonly WindowsStartupRegistration _windowsStartupRegistration;
    private readonly DesktopWindowPlacement? _savedWindowPlacement;
    private readonly PeldedexServiceClient _client;
    private readonly bool _packagedStartupSmoke;
    private readonly bool _steamManagedDistribution;
    private readonly DispatcherTimer _refreshTimer;
    private readonly DispatcherTimer _feedbackClearTimer;
    private readonly DispatcherTimer _shortcutOverlayTimer;
    private readonly DispatcherTimer _copyConfirmationTimer;
    private bool _busy;
    private bool _serviceRecoveryInProgress;
    private bool _startupInventoryLoading;
    private bool _webRecoveryInProgress;
    private bool _refreshTickInProgress;
    private bool _serviceOnline;
    private bool _webReady;
    private bool _webRuntimeDownloadOpened;
    private bool _webRuntimeConfirmed;
    private WebRuntimePrerequisiteResult? _lastWebRuntimePrerequisite;
    private bool _allowClose;
    private bool _exitInProgress;
    private bool _shutdownRequested;
    private TerminalShutdownRetry? _terminalShutdownRetry;
    private bool _terminalRequestWasSent;
    private bool _hardShutdownRequested;
    private DispatcherTimer? _hardShutdownOfferTimer;
    private Stopwatch? _shutdownAttemptClock;
    private bool _playerActivityRefreshInProgress;
    private bool _shortcutOverlayOpen;
    private bool _shortcutPortTestSelection;
    private string? _lanIpAddress;
    private string? _externalIpAddress;

    /// <summary>
    /// Asks the service to stop the activity behind the clicked entry and
    /// remembers it so that the finished stop can be reported later.
    /// </summary>
    private async void StopActivityButton_Click(object sender, RoutedEventArgs e)
    {
        // Only an element whose DataContext is an ActivityEntry with an ActivityId can be stopped.
        // Any other sender returns without feedback.
        if (sender is not FrameworkElement element
            || element.DataContext is not ActivityEntry entry
            || entry.ActivityId is not { } activityId)
        {
            return;
        }

        // The element stays disabled while the request runs. It stays disabled afterwards too when
        // the stop was accepted, because the activity is then expected to end.
        element.IsEnabled = false;
        try
        {
            var result = await _client.SendAsync<StopActivityPayload, StopActivityResult>(
                PipeOperation.StopActivity, new StopActivityPayload(activityId), CancellationToken.None);
            var (message, tone) = OperationsCenterPresentationRules.StopRequestToast(entry.Title, result);
            ShowStopToast(message, tone);
            // Requested and AlreadyRequested both mean the service is stopping the activity. The
            // id is remembered with its title so that ReportFinishedActivityStops can announce the
            // end, and the activity list is refreshed straight away.
            if (result.Outcome is StopActivityOutcome.Requested or StopActivityOutcome.AlreadyRequested)
            {
                _pendingActivityStops[activityId] = entry.Title;
                await RefreshDurablePeldedexActivityBestEffortAsync();
                return;
            }

            // Any other outcome leaves the activity as it was, so the element becomes usable
            // again.
            element.IsEnabled = true;
        }
        catch (Exception exception)
        {
            // A failed request shows the exception message with the Bad tone and re-enables the
            // element.
            ShowStopToast("Could not stop " + entry.Title + ": " + exception.Message, StopToastTone.Bad);
            element.IsEnabled = true;
        }
    }

    /// <summary>
    /// Reports each requested stop whose activity is no longer running.
    /// </summary>
    private void ReportFinishedActivityStops(IReadOnlyList<PeldedexActivityItem> activities)
    {
        if (_pendingActivityStops.Count == 0)
        {
            return;
        }

        // ToArray takes a snapshot, so entries can be removed from `_pendingActivityStops` inside
        // the loop.
        foreach (var (activityId, title) in _pendingActivityStops.ToArray())
        {
            var activity = activities.FirstOrDefault(item => item.ActivityId == activityId);
            // A stop whose activity still reports Running stays pending for a later call.
            if (activity is not null && activity.Status == PeldedexActivityStatus.Running)
            {
                continue;
            }

            // A stop is dropped from the pending set once its activity has any status other than
            // Running, or is absent from the list. Only the first case gets a finished toast,
            // built from that status and message. An absent activity has no status to report, so
            // it is removed silently.
            _pendingActivityStops.Remove(activityId);
            if (activity is not null)
            {
                var (message, tone) = OperationsCenterPresentationRules.StopFinishedToast(
                    title, activity.Status, activity.Message);
                ShowStopToast(message, tone);
            }
        }
    }

    private void ShowStopToast(string message, StopToastTone tone)
    {
        // Good and Bad have their own brushes. Every other tone falls through to WarningBrush and
        // the third glyph. FindResource throws if the key is missing from the resources.
        var brushKey = tone switch
        {
            StopToastTone.Good => "GoodBrush",
            StopToastTone.Bad => "BadBrush",
            _ => "WarningBrush",
        };
        var brush = (Brush)FindResource(brushKey);
        var glyph = tone switch
        {
            StopToastTone.Bad => "\uEA39",
            StopToastTone.Good => "\uE73E",
            _ => "\uE7BA",
        };
        ShowTransientFeedback(message, brush, glyph);
    }

    private async Task RefreshAdminApprovalAsync()
    {
        // Skipped while a change is running, so that this status read cannot overwrite what the
        // change itself presents.
        if (_adminApprovalBusy)
        {
            return;
        }

        try
        {
            var status = await _client.SendAsync<ElevationApprovalStatus>(
                PipeOperation.GetElevationApprovalStatus, CancellationToken.None);
            PresentAdminApproval(status);
        }
        catch (Exception exception)
        {
            // On any failure the status text shows the exception message and both buttons are
            // disabled, since their state cannot be decided.
            AdminApprovalStatusText.Text = "Status unavailable: " + exception.Message;
            RegisterAdminApprovalButton.IsEnabled = false;
            UnregisterAdminApprovalButton.IsEnabled = false;
        }
    }

    private void PresentAdminApproval(ElevationApprovalStatus status)
    {
        AdminApprovalStatusText.Text = NativePresentationRules.FormatElevationApproval(status);
        // Register stays offered whenever the task is not usable, even if it is registered, so a
        // broken registration can be redone. Unregister is offered whenever a task is registered.
        // Example: a registered but unusable task enables both buttons.
        RegisterAdminApprovalButton.IsEnabled = !status.TaskUsable;
        UnregisterAdminApprovalButton.IsEnabled = status.TaskRegistered;
    }

    private async void RegisterAdminApprovalButton_Click(object sender, RoutedEventArgs e)
    {
        await ChangeAdminApprovalAsync(
            PipeOperation.RegisterElevationApproval,
            "Asking Windows for approval and registering the task…");
    }

    private async void UnregisterAdminApprovalButton_Click(object sender, RoutedEventArgs e)
    {
        await ChangeAdminApprovalAsync(PipeOperation.UnregisterElevationApproval, "Removing the task…");
    }

    private async Task ChangeAdminApprovalAsync(PipeOperation operation, string progress)
    {
        if (_adminApprovalBusy)
        {
            return;
        }

        // Both buttons are disabled and the progress text is shown until the answer arrives.
        // PresentAdminApproval then sets the buttons again from the returned status.
        _adminApprovalBusy = true;
        RegisterAdminApprovalButton.IsEnabled = false;
        UnregisterAdminApprovalButton.IsEnabled = false;
        AdminApprovalStatusText.Text = progress;
        try
        {
            var status = await _client.SendAsync<ElevationApprovalStatus>(operation, CancellationToken.None);
            PresentAdminApproval(status);
            // A task that is registered yet not usable is reported as a warning. Every other
            // answer is reported as success, with the service's Detail as the text.
            var kind = !status.TaskUsable && status.TaskRegistered
                ? FeedbackKind.Warning
                : FeedbackKind.Success;
            SetFeedback(status.Detail, kind, null, null, false);
        }
        catch (Exception exception)
        {
            SetFeedback(exception.Message, FeedbackKind.Error, null, null, false);
            // The flag is cleared before the refresh because RefreshAdminApprovalAsync returns at
            // once while it is set. The finally block clears it again.
            _adminApprovalBusy = false;
            await RefreshAdminApprovalAsync();
        }
        finally
        {
            _adminApprovalBusy = false;
        }
    }

    private async Task RefreshDesktopGadgetsAsync()
    {
        try
        {
            var setting = await _client.SendAsync<DesktopGadgetsSettingResult>(
                PipeOperation.GetDesktopGadgets, CancellationToken.None);
            DesktopGadgetsToggle.IsChecked = setting.Enabled;
            DesktopGadgetsToggle.IsEnabled = true;
        }
        catch (Exception exception) when (IsServiceRequestFailure(exception))
        {
            DesktopGadgetsToggle.IsEnabled = false;
        }
    }

    private async void DesktopGadgetsToggle_Click(object sender, RoutedEventArgs e)
    {
        if (_desktopGadgetsSaving)
        {
            return;
        }

        // A WPF ToggleButton has already flipped IsChecked before Click is raised, so this is the
        // state being asked for. A null IsChecked counts as off.
        var enabled = DesktopGadgetsToggle.IsChecked.GetValueOrDefault();
        _desktopGadgetsSaving = true;
        DesktopGadgetsToggle.IsEnabled = false;
        try
        {
            await _client.SendAsync<SetDesktopGadgetsPayload, DesktopGadgetsSettingResult>(
                PipeOperation.SetDesktopGadgets, new SetDesktopGadgetsPayload(enabled), CancellationToken.None);
            DesktopGadgetsErrorText.Visibility = Visibility.Collapsed;
            ShowTileFeedback(enabled ? "Desktop Gadgets turned on." : "Desktop Gadgets turned off.", true, false);
        }
        catch (Exception exception) when (IsServiceRequestFailure(exception))
        {
            // The change was not saved, so the toggle is put back to its state before the click.
            DesktopGadgetsToggle.IsChecked = !enabled;
            // The message shows only the exception's type name, not its message.
            var problem = "Peldedex could not save it (" + exception.GetType().Name + ").";
            DesktopGadgetsErrorText.Text = problem;
            DesktopGadgetsErrorText.Visibility = Visibility.Visible;
            ShowTileFeedback("Desktop Gadgets was not saved: " + problem, false, false);
        }
        finally
        {
            // Runs on success and on a caught failure, so the toggle is always usable again
            // afterwards.
            _desktopGadgetsSaving = false;
            DesktopGadgetsToggle.IsEnabled = true;
        }
    }

    /// <summary>
    /// The edition the service reports. Null until the first answer arrives.
    /// </summary>
    internal PeldedexEditionStatus? Edition => _edition;

    /// <summary>
    /// Asks the service which edition is installed and shows the answer.
    /// </summary>
    private async Task RefreshEditionBestEffortAsync()
    {
        // Connection failures propagate. Any other failure is swallowed, and the edition on screen
        // stays as it was.
        try
        {
            var edition = await _client.SendAsync<PeldedexEditionStatus>(
                PipeOperation.GetEditionStatus, CancellationToken.None);
            ApplyEdition(edition);
        }
        catch (Exception exception) when (!IsServiceConnectionFailure(exception))
        {
            // A connection failure is left to the caller.
        }
    }

    /// <summary>
    /// Shows the edition the service reported: the badges and the licence
    /// code box, the held-back sections, the full version section, the demo
    /// strips on the server cards, and a note for each new time-limit stop
    /// or upgrade.
    /// </summary>
    private void ApplyEdition(PeldedexEditionStatus edition)
    {
        // `previous` is null only on the first answer. Later answers toast time-limit stops that
        // were not seen before.
        var previous = _edition;
        _edition = edition;
        var now = DateTimeOffset.UtcNow;

        // The demo and full version badges are exclusive, so exactly one of them is visible.
        var demo = edition.IsDemo;
        DemoEditionBadge.Visibility = demo ? Visibility.Visible : Visibility.Collapsed;
        FullVersionEditionBadge.Visibility = demo ? Visibility.Collapsed : Visibility.Visible;
        GetFullVersionButton.Visibility = demo ? Visibility.Visible : Visibility.Collapsed;

        // Without an installed licence the badge, the button and the licence
        // code box ask for a licence code.
        var needsLicence = demo
            && edition.LimitedBecause == PeldedexLimitReason.NoLicence;
        DemoEditionBadgeText.Text = needsLicence ? "NO LICENCE" : "DEMO";
        DemoEditionBadge.ToolTip = needsLicence
            ? "This Peldedex has no licence yet: one game, 2 hours per start. Enter your licence code to remove the limits. Nothing you set up is lost."
            : "This is the Peldedex demo: one server, 2 hours per start. Everything you set up carries into the full version.";
        GetFullVersionButton.Content = needsLicence ? "Enter licence code" : "Get the full version";
        GetFullVersionButton.ToolTip = needsLicence
            ? "Opens the box for your licence code. Your servers, worlds, backups and settings stay exactly as they are."
            : "Shows what the full version adds. Your server, world, backups and settings stay exactly as they are.";
        LicenceCodePanel.Visibility = needsLicence ? Visibility.Visible : Visibility.Collapsed;
        ShowLicenceStateReason(DemoEditionPresentation.LicenceStateReason(edition));
        // The Steam buy text and the check-now button show whenever no licence code is needed.
        // When a code is needed, the code box takes their place.
        DemoSteamBuyText.Visibility = needsLicence ? Visibility.Collapsed : Visibility.Visible;
        CheckEditionNowButton.Visibility = needsLicence ? Visibility.Collapsed : Visibility.Visible;

        // Held sections are hidden together with their navigation entries.
        foreach (var (sectionTag, elementName) in DemoEditionPresentation.HeldSectionElements)
        {
            // A section is held only in a demo, and only when its tag is held, so the full version
            // shows every section. If FindName finds no element, only the navigation entry is
            // changed.
            var hold = demo && edition.IsHeld(DemoEditionPresentation.HeldSectionTags[sectionTag]);
            if (FindName(elementName) is FrameworkElement section)
            {
                section.Visibility = hold ? Visibility.Collapsed : Visibility.Visible;
            }

            SetNavigationEntryVisible(sectionTag, !hold);
        }

        // Duplicating a server is blocked under the same rule: only in a demo that holds
        // "duplicate-server".
        _servers.DuplicateHeld = demo && edition.IsHeld("duplicate-server");

        // The full version section shows for a demo, and after an upgrade
        // while its summary is there.
        var showDemoSection = demo || edition.Upgrade is not null;
        DemoFullVersionSection.Visibility = showDemoSection ? Visibility.Visible : Visibility.Collapsed;
        SetNavigationEntryVisible("FullVersion", showDemoSection);
        DemoHeldPanel.Visibility = demo ? Visibility.Visible : Visibility.Collapsed;
        // The upgrade panel shows only for a full version that carries an upgrade summary. The
        // held panel shows for every demo.
        DemoUpgradePanel.Visibility = !demo && edition.Upgrade is not null
            ? Visibility.Visible
            : Visibility.Collapsed;
        DemoHeldFeaturesList.ItemsSource = edition.HeldBackFeatures;
        if (edition.Upgrade is { } summary)
        {
            DemoUpgradeSummaryText.Text = DesktopLanguage.TranslateLines(
                DemoEditionPresentation.UpgradeLines(summary, edition.CameFromDemo));
        }

        // The limit is compared with the number of server cards. Example: with
        // MaximumInstalledGames 1 and one card, limitReached is true and the one-game line shows
        // if the edition supplies one. With no limit the line never shows.
        var limitReached = edition.MaximumInstalledGames is { } limit
            && _servers.Cards.Count >= limit;
        DemoServerLimitText.Text = edition.OneGameLine ?? string.Empty;
        DemoServerLimitText.Visibility = limitReached && edition.OneGameLine is not null
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Strips and kept text are rebuilt on each answer because both depend on the edition just
        // stored.
        RefreshDemoStrips(now);
        RefreshDemoKeptText();

        foreach (var stop in edition.TimeLimitStops)
        {
            // Add returns true only for a (profile, stop time) pair not seen before. A stop
            // repeated across answers is therefore toasted at most once, and never on the first
            // answer.
            if (_announcedTimeLimitStops.Add((stop.ProfileId, stop.StoppedAtUtc))
                && previous is not null)
            {
                ShowTileFeedback(
                    DemoEditionPresentation.TimeLimitStopToastTitle(stop) + ". " + stop.Message,
                    null,
                    false);
            }
        }

        // On the first answer the stops that already happened are only
        // marked as announced.
        if (previous is null)
        {
            foreach (var stop in edition.TimeLimitStops)
            {
                _announcedTimeLimitStops.Add((stop.ProfileId, stop.StoppedAtUtc));
            }
        }

        // An upgrade is toasted once per UpgradedAtUtc. The wording notes that a server kept
        // running when the summary lists any.
        if (!demo
            && edition.Upgrade is { } upgrade
            && _announcedUpgradeAtUtc != upgrade.UpgradedAtUtc)
        {
            _announcedUpgradeAtUtc = upgrade.UpgradedAtUtc;
            ShowTileFeedback(
                upgrade.RunningServersKeptRunning.Count > 0
                    ? "Peldedex is now the full version. Nothing was reinstalled. Your server kept running."
                    : "Peldedex is now the full version. Nothing was reinstalled.",
                true,
                true);
        }
        else if (_editionCheckRequested && demo)
        {
            ShowTileFeedback(
                "This is still the demo. After buying the full version in Steam, check again.",
                null,
                false);
        }

        // Cleared after every answer, so the "still the demo" note appears at most once per
        // requested check.
        _editionCheckRequested = false;

        OfferLicenceTransferOnce(edition);
    }

    /// <summary>
    /// Updates the demo strip on every server card.
    /// </summary>
    private void RefreshDemoStrips(DateTimeOffset nowUtc)
    {
        foreach (var card in _servers.Cards)
        {
            // Every card's strip is computed from the current `_edition` and the same instant, so
            // all cards agree.
            card.ApplyDemoStrip(DemoEditionPresentation.ForServer(_edition, card.ProfileId, nowUtc));
        }
    }

    /// <summary>
    /// Lists the servers and local backups that a demo keeps.
    /// </summary>
    private void RefreshDemoKeptText()
    {
        var edition = _edition;
        if (edition is null || !edition.IsDemo)
        {
            return;
        }

        // Names are listed in card order. The backup count is the last value stored in
        // `_demoLocalBackupCount`.
        var names = _servers.Cards.Select(card => card.DisplayName).ToArray();
        DemoKeptText.Text = DesktopLanguage.TranslateLines(
            DemoEditionPresentation.KeptLines(names, _demoLocalBackupCount));
    }

    /// <summary>
    /// Lets the edition decide where a navigation to a held page goes.
    /// </summary>
    private string RedirectHeldNavigation(string target)
    {
        // `_edition` is still null here when no answer has arrived. The redirect decision is then
        // left entirely to DemoEditionPresentation.
        return DemoEditionPresentation.RedirectNavigation(_edition, target);
    }
}
