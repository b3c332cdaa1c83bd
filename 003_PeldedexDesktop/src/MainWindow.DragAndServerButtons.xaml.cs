/*
 * Handles the main window's server-tile drag-and-drop and the buttons that act on a server. Each
 * handler first checks window state: the _busy flag, the tile sort mode, the loaded profile and
 * the active capabilities. It then runs its work inside RunUiOperationAsync,
 * RunProfileUiOperationAsync or RunTileActionAsync, sends a typed request over _client tagged with
 * a PipeOperation, and shows the reply through RenderStatus, the tile entries and SetFeedback. A
 * tile drag passes through the window fields _tileDragStart and _tileDragProfileId, carries the
 * source profile Guid through DragDrop, reorders _serverCards and then saves the whole order to
 * the service. Firewall, installation and profile state are cached in the window's dictionaries
 * and fields, and later handlers read from them.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Threading.Tasks;
using Peldedex.Core.Configuration;
using Peldedex.Core.Integration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Runtime;
using Peldedex.Core.Security;
using Microsoft.Win32;

namespace Peldedex.Desktop;

public partial class MainWindow : Window
{
    private async void TileExternalPortTestButton_Click(object sender, RoutedEventArgs e)
    {
        // Returns silently while another operation is busy, or when the clicked element is not
        // bound to a ServerCardEntry.
        if (_busy || sender is not FrameworkElement { DataContext: ServerCardEntry entry }) return;
        var externalPortTestStatus = ExternalAccessSection.GetExternalPortTestStatus(entry.ProfileId);
        // `!= true` treats a missing status object the same as CanTest being false, so a null
        // lookup shows the warning instead of starting a test.
        if (externalPortTestStatus?.CanTest != true)
        {
            // The fixed text is used when there is no status at all or when the status gives no
            // DisabledReason.
            var message = externalPortTestStatus?.DisabledReason ?? "External port testing is unavailable until the Remote Portal is connected and this game's exact endpoint policy is loaded.";
            entry.ReportFeedback(message, (Brush)FindResource("WarningBrush"));
            SetFeedback(message, FeedbackKind.Warning, null, "Unavailable");
            return;
        }

        await RunProfileUiOperationAsync(entry, async () =>
        {
            // The tile is put into its "started" state before the request is sent, so the card
            // shows progress while the Remote Portal tests the endpoints.
            entry.ReportExternalPortTest(NativePresentationRules.ExternalPortTestStarted(entry.PackageName), (Brush)FindResource("WarningBrush"));
            entry.ReportFeedback($"Testing every declared external endpoint for {entry.PackageName} from the Remote Portal…", (Brush)FindResource("WarningBrush"));
            try
            {
                var result = await _client.SendAsync<TestServerExternalPortPayload, ServerExternalPortTestResult>(PipeOperation.TestServerExternalPort, new TestServerExternalPortPayload(entry.ProfileId));
                // The external-access section is refreshed before the result is turned into UI
                // state, so the section and the tile show the same round of results.
                await ExternalAccessSection.RefreshStatusBestEffortAsync(reportFailures: true);
                var completion = NativePresentationRules.ExternalPortTestCompleted(entry.PackageName, result.Test.Endpoints);
                var succeeded = completion.Outcome == NativeExternalPortTestOutcome.Succeeded;
                // Failed maps to BadBrush and Succeeded to GoodBrush; every other outcome,
                // including Unavailable, falls through to WarningBrush.
                var brush = completion.Outcome == NativeExternalPortTestOutcome.Failed
                    ? (Brush)FindResource("BadBrush")
                    : (Brush)FindResource(succeeded ? "GoodBrush" : "WarningBrush");
                entry.ReportExternalPortTest(completion, brush);
                entry.ReportFeedback(completion.Detail, brush);
                RefreshSuccessfulInstallationFeedback();
                // The feedback kind follows the same three-way split as the brush. The
                // "Unavailable" title is passed only for the Unavailable outcome and is null
                // otherwise.
                SetFeedback(
                    completion.Detail,
                    succeeded ? FeedbackKind.Success : completion.Outcome == NativeExternalPortTestOutcome.Failed ? FeedbackKind.Error : FeedbackKind.Warning,
                    null,
                    completion.Outcome == NativeExternalPortTestOutcome.Unavailable ? "Unavailable" : null);
                // The server list is fetched again after the test so the tiles pick up any state
                // the test changed.
                var tiles = await _client.SendAsync<IReadOnlyList<ServerListItem>>(PipeOperation.ListServers);
                UpdateServerCards(tiles);
            }
            catch (Exception)
            {
                // Any exception from the send, the status refresh or the tile reload lands here.
                // It is shown as an "unavailable" warning and is not rethrown to the wrapper.
                var unavailable = NativePresentationRules.ExternalPortTestUnavailable(entry.PackageName);
                entry.ReportExternalPortTest(unavailable, (Brush)FindResource("WarningBrush"));
                entry.ReportFeedback(unavailable.Detail, (Brush)FindResource("WarningBrush"));
                RefreshSuccessfulInstallationFeedback();
                SetFeedback(unavailable.Detail, FeedbackKind.Warning, null, "Unavailable");
            }
        }, ServerTileActionErrorKind.Other);
    }

    /// <summary>
    /// These four tile buttons share RunTileActionAsync and differ only in the delegate that does
    /// the work.
    /// </summary>
    private async void TileBackupButton_Click(object sender, RoutedEventArgs e) => await RunTileActionAsync(sender, e, BackupTileWorldAsync);
    private async void TileOpenFolderButton_Click(object sender, RoutedEventArgs e) => await RunTileActionAsync(sender, e, OpenTileFolderAsync);
    private async void TileRemoveButton_Click(object sender, RoutedEventArgs e) => await RunTileActionAsync(sender, e, RemoveTileGameAsync);
    private async void TileTestConnectionButton_Click(object sender, RoutedEventArgs e) => await RunTileActionAsync(sender, e, TestTileConnectionAsync);

    private void TileDragHandle_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Dragging is armed only in manual Order mode; clearing the id here means a drag armed
        // earlier cannot start after the sort mode changes.
        if (_serverTileSortMode != ServerTileSortMode.Order)
        {
            _tileDragProfileId = null;
            return;
        }
        if (sender is not FrameworkElement { DataContext: ServerCardEntry entry }) return;
        // The start point is taken relative to the window, the same reference that
        // PreviewMouseMove uses, so the two positions can be compared.
        _tileDragStart = e.GetPosition(this);
        _tileDragProfileId = entry.ProfileId;
    }

    private void TileDragHandle_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        // A drag needs Order mode, the left button still held and an id armed by the mouse-down
        // handler; otherwise the move is ignored.
        if (_serverTileSortMode != ServerTileSortMode.Order || e.LeftButton != MouseButtonState.Pressed || _tileDragProfileId is not { } sourceId) return;
        var position = e.GetPosition(this);
        // The drag starts only when the pointer passes the system threshold on at least one axis.
        // For example, a 2-pixel move on both axes with 4-pixel thresholds returns here.
        if (Math.Abs(position.X - _tileDragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(position.Y - _tileDragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }
        try
        {
            // The profile Guid is stored under the Guid type as its data format, which is the
            // format that the DragOver and Drop handlers query.
            var data = new DataObject(typeof(Guid), sourceId);
            // DoDragDrop runs its own modal loop and returns only when the drop ends or is
            // cancelled.
            DragDrop.DoDragDrop((DependencyObject)sender, data, DragDropEffects.Move);
        }
        finally
        {
            // Clearing the armed id in finally, even if the drag throws, stops further mouse moves
            // from starting a second drag.
            _tileDragProfileId = null;
        }
    }

    private void ManagedServerTile_DragEnter(object sender, DragEventArgs e)
    {
        SetManagedServerTileDragEffect(sender, e);
    }

    private void ManagedServerTile_DragOver(object sender, DragEventArgs e)
    {
        SetManagedServerTileDragEffect(sender, e);
    }

    /// <summary>
    /// Move is allowed only over a Border bound to a different card, with a Guid payload, in Order
    /// mode; any other case shows None. Marking the event handled keeps the effect from being
    /// overwritten further along the route.
    /// </summary>
    private void SetManagedServerTileDragEffect(object sender, DragEventArgs e)
    {
        e.Effects = sender is Border { DataContext: ServerCardEntry target } &&
            e.Data.GetDataPresent(typeof(Guid)) &&
            e.Data.GetData(typeof(Guid)) is Guid sourceId &&
            sourceId != target.ProfileId &&
            _serverTileSortMode == ServerTileSortMode.Order
            ? DragDropEffects.Move
            : DragDropEffects.None;
        e.Handled = true;
    }

    private async void ManagedServerTile_Drop(object sender, DragEventArgs e)
    {
        // Drop checks everything again, adding _busy, because it runs separately from the DragOver
        // effect and state can change during the drag.
        if (_busy || _serverTileSortMode != ServerTileSortMode.Order ||
            sender is not Border { DataContext: ServerCardEntry target } ||
            !e.Data.GetDataPresent(typeof(Guid)) ||
            e.Data.GetData(typeof(Guid)) is not Guid sourceId ||
            sourceId == target.ProfileId) return;
        // The event is marked handled only after every check passes, so a rejected drop leaves
        // routing unchanged.
        e.Handled = true;
        // Both positions are looked up by profile id in the current card list. A card that has
        // disappeared gives -1.
        var sourceIndex = _serverCards.ToList().FindIndex(card => card.ProfileId == sourceId);
        var targetIndex = _serverCards.ToList().FindIndex(card => card.ProfileId == target.ProfileId);
        // When either card is gone, the drop is dropped silently and no order request is sent.
        if (sourceIndex < 0 || targetIndex < 0) return;
        // The source card takes the target's index. For example, dropping the first of A, B, C
        // onto C gives B, C, A.
        _serverCards.Move(sourceIndex, targetIndex);
        try
        {
            // The full list of profile ids in the new order is sent, not just the one move, so the
            // service stores the complete sequence.
            var profileIds = _serverCards.Select(card => card.ProfileId).ToArray();
            await _client.SendAsync<ReorderServersPayload, ReorderServersResult>(
                PipeOperation.ReorderServers, new ReorderServersPayload(profileIds));
            SetFeedback("Server tile order saved. Native and local Web Control will use the same order.", FeedbackKind.Success);
        }
        catch (Exception exception)
        {
            SetFeedback($"Server tile order was not saved — {exception.Message}", FeedbackKind.Error);
            // The local move is not undone by hand. The cards are reloaded from the service after
            // the error is reported.
            await RefreshServerCardsAsync();
        }
    }

    private async void InstallPackageButton_Click(object sender, RoutedEventArgs e)
    {
        await RunUiOperationAsync(async () =>
        {
            EnsureProfileLoaded();
            var displayName = ActiveDisplayName;
            SetFeedback($"Peldedex is backing up {displayName}, then it will stop, update, validate and conditionally restart the server…", FeedbackKind.Warning, $"{displayName} package update");
            // The install request is started but not awaited yet, so the loop below can keep
            // refreshing activity while it runs.
            var updateTask = _client.SendAsync<InstallGamePackagePayload, GamePackageInstallationResult>(
                PipeOperation.InstallGamePackage, new InstallGamePackagePayload(_profileId!.Value));
            while (!updateTask.IsCompleted)
            {
                // WhenAny wakes when the update finishes or after one second, whichever comes
                // first, so activity refreshes about once per second during a long update.
                await Task.WhenAny(updateTask, Task.Delay(1_000));
                await RefreshDurablePeldedexActivityBestEffortAsync();
            }
            // Awaiting the finished task returns its result, or rethrows its failure to
            // RunUiOperationAsync.
            var result = await updateTask;
            // The status is cached per profile; the Windows Access handler later reads this cache
            // to decide whether firewall rules may be applied.
            _installationStatuses[_profileId.Value] = result.Status;
            RenderInstallationStatus(result.Status);
            await RefreshServerCardsAsync();
            // An Installing state gets a fixed background-install message; any other state shows
            // the service's message. Only Failed is an error, and Installing counts as success.
            SetFeedback(result.Status.State == GamePackageInstallationState.Installing
                ? $"Peldedex is using the verified package provider to install and validate {displayName} in the background. Start Server will become available after the trusted game executable is ready."
                : result.Status.Message,
                result.Status.State == GamePackageInstallationState.Failed ? FeedbackKind.Error : FeedbackKind.Success,
                $"{displayName} package update");
        });
    }

    private async void OpenRuntimeButton_Click(object sender, RoutedEventArgs e)
    {
        await RunUiOperationAsync(() =>
        {
            EnsureProfileLoaded();
            // The folder is taken from the executable path text box. GetDirectoryName gives null
            // for a null, empty or root-only path, and the check below catches that.
            var executableDirectory = Path.GetDirectoryName(ExecutablePathTextBox.Text);
            if (string.IsNullOrWhiteSpace(executableDirectory) || !Directory.Exists(executableDirectory))
            {
                // The exception reaches the operation wrapper; "(path unavailable)" stands in when
                // the directory could not be worked out.
                throw new DirectoryNotFoundException($"The {ActiveDisplayName} server folder does not exist yet: {executableDirectory ?? "(path unavailable)"}");
            }
            // ArgumentList passes the folder to Explorer as a single argument, so spaces in the
            // path do not split it.
            Process.Start(new ProcessStartInfo { FileName = "explorer.exe", UseShellExecute = true, ArgumentList = { executableDirectory } });
            SetFeedback($"Opened the {ActiveDisplayName} server folder: {executableDirectory}", FeedbackKind.Info);
            // The work is synchronous, so a completed task satisfies the wrapper's async
            // signature.
            return Task.CompletedTask;
        });
    }

    private async void ImportWorldsButton_Click(object sender, RoutedEventArgs e)
    {
        await RunUiOperationAsync(async () =>
        {
            EnsureProfileLoaded();
            if (!_activeCapabilities.SupportsWorldImport)
                throw new InvalidOperationException($"World import is not available for {ActiveDisplayName} in this revision.");
            // The current status is fetched from the service, not taken from a cached value,
            // before the import is allowed.
            var statusResult = await _client.SendAsync<ServerIdPayload, ServerStatus>(PipeOperation.GetServerStatus, new ServerIdPayload(_profileId!.Value));
            RenderStatus(statusResult);
            if (!CanModifyGame(statusResult.State)) throw new InvalidOperationException($"Stop {ActiveDisplayName} before importing world data.");

            var importWindow = new WorldImportWindow(_profileId.Value, _client, _paths, _activeProfile.Package.PackageId, ActiveDisplayName, _managementDetails?.SavePresentation)
            {
                Owner = this
            };
            // Only a true dialog result counts as an import; false or null report that nothing
            // else was changed.
            if (importWindow.ShowDialog() == true)
            {
                SetFeedback(importWindow.ResultMessage ?? $"{ActiveDisplayName} worlds imported.", FeedbackKind.Success);
                await RefreshAsync();
            }
            else
            {
                SetFeedback("World import closed; no additional files were changed.", FeedbackKind.Info);
            }
        });
    }

    private async void OpenPortsButton_Click(object sender, RoutedEventArgs e)
    {
        await RunUiOperationAsync(async () =>
        {
            EnsureProfileLoaded();
            var profile = _activeProfile
                ?? throw new InvalidOperationException("No dedicated game server profile is currently selected.");
            var declaredAccess = _serverFirewallStatuses.GetValueOrDefault(profile.Id);
            // Access can be changed only when a firewall policy is loaded and shows a need, an
            // existing rule or a listed program. A policy with none of the three is rejected with
            // its own summary.
            if (declaredAccess is null || (!declaredAccess.IsNecessary && !declaredAccess.AnyRulePresent && (declaredAccess.Programs?.Count ?? 0) <= 0))
                throw new InvalidOperationException(declaredAccess?.Summary ?? $"Peldedex has not loaded {ActiveDisplayName}'s exact Windows Firewall access policy yet.");
            // Rules may be applied only when the cached installation state passes
            // CanApplyFirewallRules; a profile with no cached status passes null.
            if (!NativePresentationRules.CanApplyFirewallRules(_installationStatuses.GetValueOrDefault(profile.Id)?.State))
                throw new InvalidOperationException($"Wait for {ActiveDisplayName} to report Installed before changing Windows Access.");
            SetFeedback("Preparing the local Windows Firewall rules…", FeedbackKind.Warning);
            var includePublic = ConfirmFirewallProfileScope(ActiveDisplayName);
            // A null answer from the scope prompt ends the operation before any consent is cached
            // or request sent.
            if (includePublic is null) return;
            // Consent is cached before the request, so the chosen scope is kept even if the broker
            // call then fails.
            CacheFirewallConsent(profile.Id, includePublic.Value);
            SetWebState(
                ReadinessState.Starting,
                "Local Peldedex Web Control · Waiting for Windows Firewall authorization…");
            SetFeedback(
                "Waiting for the Peldedex Service Windows Firewall authorization broker. Approve Windows authorization if this is the first firewall change in the current broker session…",
                FeedbackKind.Warning);
            var firewallStatus = await _client.SendAsync<ApplyServerFirewallRulesPayload, ServerFirewallStatusResult>(
                PipeOperation.ApplyServerFirewallRules,
                new ApplyServerFirewallRulesPayload(_profileId!.Value, includePublic.Value));
            // The returned firewall status replaces the cached entry that Windows Access, Remove
            // Game and the connection test read.
            _serverFirewallStatuses[_profileId.Value] = firewallStatus;
            await RefreshWebReadinessAsync();
            SetFeedback(firewallStatus.Summary, FeedbackKind.Success);
        });
    }

    private async void StartServerButton_Click(object sender, RoutedEventArgs e)
    {
        await RunUiOperationAsync(async () =>
        {
            EnsureProfileLoaded();
            // A non-null message means the satellite path handled the start, and the local
            // package, settings and firewall steps are skipped.
            var satelliteMessage = await TrySatelliteLifecycleAsync(_profileId!.Value, "start");
            if (satelliteMessage != null)
            {
                SetFeedback(satelliteMessage, FeedbackKind.Success);
                await RefreshServerCardsAsync();
                return;
            }
            // Local order: check the package can start, save any pending settings, confirm the
            // firewall rules, then send the start request.
            EnsurePackageReadyForStart();
            await FlushPendingServerSettingsAsync();
            if (_activeCapabilities.SupportsWindowsFirewall &&
                !await EnsureFirewallRulesBeforeLifecycleAsync())
            {
                // A false result from the firewall step ends the start without sending any
                // request.
                return;
            }
            SetFeedback($"{ActiveDisplayName} is starting…", FeedbackKind.Warning);
            // A Starting status is shown at once so the UI reacts before the service replies; the
            // returned status then replaces it.
            RenderStatus(new ServerStatus
            {
                ProfileId = _profileId.Value,
                State = ServerState.Starting,
                DesiredState = DesiredServerState.Running,
                UpdatedAtUtc = DateTimeOffset.UtcNow
            });
            var result = await _client.SendAsync<StartServerPayload, ServerStatus>(PipeOperation.StartServer, new StartServerPayload(_profileId.Value));
            RenderStatus(result);
            await RefreshLogAsync();
            SetFeedback($"{ActiveDisplayName} accepted the start request and is ready for status monitoring.", FeedbackKind.Success);
        });
    }

    private async void RestartServerButton_Click(object sender, RoutedEventArgs e)
    {
        await RunUiOperationAsync(async () =>
        {
            EnsureProfileLoaded();
            // Restart follows the same sequence as Start, including the readiness, settings and
            // firewall steps.
            var satelliteMessage = await TrySatelliteLifecycleAsync(_profileId!.Value, "restart");
            if (satelliteMessage != null)
            {
                SetFeedback(satelliteMessage, FeedbackKind.Success);
                await RefreshServerCardsAsync();
                return;
            }
            EnsurePackageReadyForStart();
            await FlushPendingServerSettingsAsync();
            if (_activeCapabilities.SupportsWindowsFirewall &&
                !await EnsureFirewallRulesBeforeLifecycleAsync())
            {
                return;
            }
            SetFeedback($"{ActiveDisplayName} is restarting…", FeedbackKind.Warning);
            // Restart is shown as Starting with desired state Running, the same as a fresh start.
            RenderStatus(new ServerStatus
            {
                ProfileId = _profileId.Value,
                State = ServerState.Starting,
                DesiredState = DesiredServerState.Running,
                UpdatedAtUtc = DateTimeOffset.UtcNow
            });
            var result = await _client.SendAsync<RestartServerPayload, ServerStatus>(PipeOperation.RestartServer, new RestartServerPayload(_profileId.Value));
            RenderStatus(result);
            await RefreshLogAsync();
            SetFeedback($"{ActiveDisplayName} accepted the restart request and is ready for status monitoring.", FeedbackKind.Success);
        });
    }

    private async void StopServerButton_Click(object sender, RoutedEventArgs e)
    {
        await RunUiOperationAsync(async () =>
        {
            EnsureProfileLoaded();
            // Stop tries the satellite path too, but locally it skips the package and firewall
            // checks that Start and Restart need.
            var satelliteMessage = await TrySatelliteLifecycleAsync(_profileId!.Value, "stop");
            if (satelliteMessage != null)
            {
                SetFeedback(satelliteMessage, FeedbackKind.Success);
                await RefreshServerCardsAsync();
                return;
            }
            SetFeedback($"{ActiveDisplayName} is stopping…", FeedbackKind.Warning);
            // A Stopping status is shown before the request; the service's reply then replaces it.
            RenderStatus(new ServerStatus
            {
                ProfileId = _profileId.Value,
                State = ServerState.Stopping,
                DesiredState = DesiredServerState.Stopped,
                UpdatedAtUtc = DateTimeOffset.UtcNow
            });
            var result = await _client.SendAsync<ServerIdPayload, ServerStatus>(PipeOperation.StopServer, new ServerIdPayload(_profileId.Value));
            RenderStatus(result);
            await RefreshLogAsync();
            SetFeedback($"{ActiveDisplayName} stopped.", FeedbackKind.Success);
        });
    }

    private async void BackupRestoreButton_Click(object sender, RoutedEventArgs e)
    {
        await RunUiOperationAsync(async () =>
        {
            EnsureProfileLoaded();
            if (!_activeCapabilities.SupportsBackupRestore)
                throw new InvalidOperationException($"Backup and restore is not available for {ActiveDisplayName} in this revision.");
            // Status is refreshed and rendered before the dialog opens. The dialog itself decides
            // what it allows.
            var statusResult = await _client.SendAsync<ServerIdPayload, ServerStatus>(PipeOperation.GetServerStatus, new ServerIdPayload(_profileId!.Value));
            RenderStatus(statusResult);
            var backupWindow = new BackupRestoreWindow(_profileId.Value, _client, _activeProfile.Package.PackageId, ActiveDisplayName, _managementDetails?.SavePresentation) { Owner = this };
            backupWindow.ShowDialog();
            // A null ResultMessage means the dialog changed nothing, which is reported as Info;
            // any message is reported as Success.
            SetFeedback(
                backupWindow.ResultMessage ?? "Backup and restore closed; no additional files were changed.",
                backupWindow.ResultMessage is null ? FeedbackKind.Info : FeedbackKind.Success);
            // The view is refreshed however the dialog closed.
            await RefreshAsync();
        });
    }

    private async void TestConnectionButton_Click(object sender, RoutedEventArgs e)
    {
        await RunUiOperationAsync(async () =>
        {
            EnsureProfileLoaded();
            if (!_activeCapabilities.SupportsConnectionTest)
                throw new InvalidOperationException($"{ActiveDisplayName} uses invite-code/NAT traversal and has no fixed local connection test in this revision.");
            SetFeedback($"Testing {ActiveDisplayName} local connection readiness…", FeedbackKind.Warning);
            var result = await _client.SendAsync<ServerIdPayload, ConnectionTestResult>(PipeOperation.TestConnection, new ServerIdPayload(_profileId!.Value));
            // This is true when Windows is on the Public profile and Public-profile rules have not
            // been authorized for this server.
            var publicProfileNeedsBroker = NativePresentationRules.NeedsPublicFirewallAuthorization(
                GetActiveFirewallProfile().IncludesPublic,
                _allowPublicFirewallProfile);
            // Each port is written as, for example, "UDP 2456: listening", joined with commas.
            var portSummary = string.Join(", ", result.Ports.Select(port => $"UDP {port.Port}: {(port.IsListening ? "listening" : "not listening")}"));
            var ruleSummary = $"Game rule: {(result.FirewallRulePresent ? "present" : "missing")}; Web rule: {(result.WebFirewallRulePresent ? "present" : "missing")}.";
            var firewallAuthorizationNote = publicProfileNeedsBroker
                ? " Windows is currently using the Public firewall profile, but this server has not been authorized for Public-profile rules. Choose Windows Access or Start Server and explicitly approve Public access."
                : string.Empty;
            var message = $"{result.Summary} {portSummary}. {ruleSummary}{firewallAuthorizationNote} {result.RouterLimitation}";
            // A server counts as ready only when the service reports it ready for LAN and no
            // Public-profile authorization is still needed.
            var ready = result.ReadyForLan && !publicProfileNeedsBroker;
            SetFeedback(message, ready ? FeedbackKind.Success : FeedbackKind.Warning, null, "Completed");
            DsmDialogWindow.ShowMessage(this,
                $"{ActiveDisplayName} connection test — Peldedex",
                ready ? "Local connection checks passed" : "Local connection checks need attention",
                message,
                ready ? DsmDialogKind.Success : DsmDialogKind.Warning);
        });
    }

    private async void RemoveGameButton_Click(object sender, RoutedEventArgs e)
    {
        await RunUiOperationAsync(async () =>
        {
            EnsureProfileLoaded();
            // Permanent removal is checked before the dialog opens and again after it closes,
            // because the profile or its details can change while the dialog is open.
            var permanentRemoval = NativePresentationRules.PermanentRemoval(_activeProfile, _managementDetails);
            if (!permanentRemoval.Allowed)
                throw new NotSupportedException(permanentRemoval.Blocker);
            // This uses the last rendered server state, not a fresh status request.
            if (!CanModifyGame(_lastServerState)) throw new InvalidOperationException($"Stop {ActiveDisplayName} before removing the game.");
            var currentHost = _serverFirewallStatuses.GetValueOrDefault(_profileId!.Value);
            // The dialog offers firewall cleanup only when the cached policy shows a need, an
            // existing rule or listed programs.
            var canRemoveFirewallAccess = currentHost?.IsNecessary == true || currentHost?.AnyRulePresent == true ||
                currentHost?.Programs?.Count > 0;
            var removalDialog = new RemoveGameWindow(
                ActiveDisplayName,
                _activeProfile?.Package.DisplayName ?? ActiveDisplayName,
                canRemoveFirewallAccess,
                permanentRemoval.Allowed,
                permanentRemoval.Blocker)
            {
                Owner = this
            };
            if (removalDialog.ShowDialog() != true)
            {
                SetFeedback("Remove Game cancelled; no files or firewall rules were changed.", FeedbackKind.Info);
                return;
            }
            // The profile id is captured after confirmation, so the request names the profile the
            // user confirmed.
            var confirmedProfileId = _profileId.Value;
            // The note about removed firewall rules in the final message comes from the status
            // cached before removal, not from the removal result.
            var firewallWasRemoved = currentHost?.AnyRulePresent == true;
            RemoveGameResult result;
            try
            {
                var permanentRemovalStillAllowed = NativePresentationRules.PermanentRemoval(
                    _activeProfile,
                    _managementDetails);
                if (!permanentRemovalStillAllowed.Allowed)
                    throw new NotSupportedException(permanentRemovalStillAllowed.Blocker);
                result = await _client.SendAsync<RemoveGamePayload, RemoveGameResult>(
                    PipeOperation.RemoveGame,
                    new RemoveGamePayload(confirmedProfileId, removalDialog.ConfirmationText));
            }
            catch (Exception ex)
            {
                // Any failure, including the recheck's NotSupportedException, is wrapped with
                // retry guidance; the original is kept as the inner exception.
                throw new InvalidOperationException(
                    "Game removal did not complete. Review its current tile and Windows Access status before retrying. " +
                    "If firewall cleanup already completed, re-open Windows Access before using this game again. " +
                    ex.Message,
                    ex);
            }
            // The selection is cleared before LoadProfileAsync so the deleted profile is not
            // loaded again.
            _profileId = null;
            _activeProfile = null;
            await LoadProfileAsync();
            // N0 formats the path count with group separators and no decimals; for example, 1234
            // shows as "1,234" in an English culture.
            SetFeedback($"Permanently deleted {result.DisplayName}, its managed files and local profile{(firewallWasRemoved ? ", including its Peldedex-managed Windows Firewall access rules" : string.Empty)} ({result.DeletedPathCount:N0} managed paths removed).", FeedbackKind.Success);
        });
    }

    /// <summary>
    /// Adding a game opens the server gallery directly, without the busy check or operation wrapper
    /// the other buttons use.
    /// </summary>
    private async void AddGameButton_Click(object sender, RoutedEventArgs e) => await OpenAddGameServerGalleryAsync();
}
