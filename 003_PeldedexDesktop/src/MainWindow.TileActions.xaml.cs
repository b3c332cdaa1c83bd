/*
 * Handles the buttons and check boxes on each server tile: package install, update and pause,
 * server start, stop and restart, world import and backup, removal, connection tests, clipboard
 * copy and Windows Firewall access. Most click handlers go through RunTileActionAsync or straight
 * to RunProfileUiOperationAsync. These skip the work while the window is busy or shutting down,
 * run it through the per-profile lifecycle runner, report failures on the status bar and the tile,
 * and then refresh the cards. Requests are sent over _client as PipeOperation messages. The
 * results are cached in per-profile dictionaries such as _installationStatuses,
 * _serverFirewallStatuses and _serverProfiles. Actions that change the package or the running
 * server first call FlushTileSettingsAsync, so pending setting edits for that tile are saved
 * before the request goes out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Peldedex.Core.Caching;
using Peldedex.Core.CustomServers;
using Peldedex.Core.Configuration;
using Peldedex.Core.Internals;
using Peldedex.Core.Ipc;
using Peldedex.Core.Logging;
using Peldedex.Core.Networking;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Runtime;
using Peldedex.Core.Security;
using Peldedex.Core.Security.Integrity;
using Peldedex.Core.Serialization;
using PresentationRectangle = System.Windows.Shapes.Rectangle;

namespace Peldedex.Desktop;

public partial class MainWindow : System.Windows.Window
{
    private async void TileStayOnLoadedMapCheckBox_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        // The handler only reacts while the check box has keyboard focus within it, so value
        // changes that happen without that focus are ignored. It also needs a writable
        // stay-on-loaded-map setting, an idle window and an enclosing server card.
        if (sender is not System.Windows.Controls.CheckBox { DataContext: TileSettingEntry setting } checkBox ||
            !setting.IsStayOnLoadedMap || checkBox.IsChecked is not { } enabled || !checkBox.IsKeyboardFocusWithin ||
            setting.IsReadOnly || _busy || FindAncestorDataContext<ServerCardEntry>(checkBox) is not { } entry)
        {
            return;
        }
        try
        {
            // If the tile cannot be made the active profile, the change is dropped before any
            // pending-edit state is touched.
            if (!await ActivateServerTileAsync(entry))
            {
                return;
            }
            setting.StayOnLoadedMapChecked = enabled;
            _pendingSettingName = setting.DisplayName;
            _pendingSettingValue = setting.StayOnLoadedMapStatusText;
            _editGeneration++;
            // FlushTileSettingsAsync compares this profile id with the tile it is acting on, so
            // this assignment is what ties the unsaved edit to this card.
            _dirtyProfileId = entry.ProfileId;
            entry.MarkDirty($"{setting.DisplayName} changed to {_pendingSettingValue}; saving after you pause…", (System.Windows.Media.Brush)FindResource("WarningBrush"));
            SetFeedback($"Server setting — {setting.DisplayName} changed to {_pendingSettingValue}; saving after you pause…", FeedbackKind.Warning);
            ScheduleAutoSave();
        }
        catch (Exception exception)
        {
            // The third argument marks the card with the error brush variant, so a failed edit
            // stays visible on the tile as well as on the status bar.
            entry.MarkDirty("Setting not saved — " + exception.Message, (System.Windows.Media.Brush)FindResource("BadBrush"), true);
            SetFeedback("Setting not saved — " + exception.Message, FeedbackKind.Error);
        }
    }

    /// <summary>
    /// Walks up the visual tree, starting with the element itself, and returns the first
    /// DataContext of type T. It returns null once the root is passed without a match. For example,
    /// a setting check box whose own DataContext is a TileSettingEntry climbs until it reaches the
    /// card container bound to a ServerCardEntry.
    /// </summary>
    private static T? FindAncestorDataContext<T>(System.Windows.DependencyObject element) where T : class
    {
        for (System.Windows.DependencyObject? current = element; current != null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is System.Windows.FrameworkElement { DataContext: T found })
            {
                return found;
            }
        }
        return null;
    }
    /// <summary>
    /// Shared wrapper for tile buttons bound to a ServerCardEntry. It passes the entry to the
    /// operation inside RunProfileUiOperationAsync. Anything that still escapes is shown on the
    /// tile, on the status bar and in a warning dialog.
    /// </summary>
    private async Task RunTileActionAsync(object sender, System.Windows.RoutedEventArgs e,
        Func<ServerCardEntry, Task> operation)
    {
        if (sender is not System.Windows.FrameworkElement { DataContext: ServerCardEntry entry } || _busy) return;
        try { await RunProfileUiOperationAsync(entry, () => operation(entry)); }
        catch (Exception exception)
        {
            entry.ReportActionError(exception.Message, ServerTileActionErrorKind.Other);
            SetFeedback(exception.Message, FeedbackKind.Error);
            DsmDialogWindow.ShowMessage(this, "Peldedex", "The requested operation could not complete", exception.Message,
                DsmDialogKind.Warning);
        }
    }

    private async void TileInstallButton_Click(object sender, System.Windows.RoutedEventArgs e) =>
        await RunTileActionAsync(sender, e, InstallTilePackageAsync);

    /// <summary>
    /// Runs one tile operation for a profile. It does nothing while shutting down or busy. Errors
    /// from the operation are caught here; they go to the tile only when errorKind is not Other,
    /// and to the status bar in every case.
    /// </summary>
    private async Task RunProfileUiOperationAsync(
        ServerCardEntry entry,
        Func<Task> operation,
        ServerTileActionErrorKind errorKind = ServerTileActionErrorKind.Other)
    {
        if (_shutdownRequested || _busy) return;
        var operationSucceeded = false;
        try
        {
            // The runner gets the profile id, the operation, and a callback that redraws the cards
            // and resets button enablement unless shutdown has begun.
            await _profileLifecycleOperations.RunAsync(
                entry.ProfileId,
                async () =>
                {
                    await operation();
                    // Set only when the operation finishes without throwing. An operation that
                    // returns early, for example after the user cancels a confirmation, also
                    // counts as a success here.
                    operationSucceeded = true;
                },
                () =>
                {
                    if (!_shutdownRequested)
                    {
                        UpdateServerCards(_manualServerList);
                        SetActionButtonsEnabled(!_busy);
                    }
                });
        }
        catch (Exception exception)
        {
            if (!_shutdownRequested)
            {
                if (errorKind != ServerTileActionErrorKind.Other)
                    entry.ReportActionError(exception.Message, errorKind);
                SetFeedback(entry.PackageName + ": " + exception.Message, FeedbackKind.Error);
            }
        }
        // The refresh runs whether the operation failed or not. A tile error of the same kind is
        // cleared only after a success. For example, a failed start sets a Lifecycle error, and a
        // later completed stop clears it.
        if (!_shutdownRequested && _serviceOnline)
        {
            try
            {
                await RefreshServerCardsAsync();
                if (operationSucceeded)
                    entry.ResolveActionError(errorKind);
            }
            catch (Exception exception)
            {
                SetFeedback(entry.PackageName + " status refresh: " + exception.Message, FeedbackKind.Warning);
            }
        }
    }

    /// <summary>
    /// Throws when the profile has dropped out of the cache, for example after removal, so callers
    /// stop before sending requests for it.
    /// </summary>
    private ServerProfile GetTileProfile(ServerCardEntry entry) =>
        _serverProfiles.GetValueOrDefault(entry.ProfileId)
        ?? throw new InvalidOperationException("The selected game profile is no longer available.");

    /// <summary>
    /// Under the editor selection gate, it saves pending edits only when they belong to this tile's
    /// profile. If that profile has edits but is not the one open in the editor, it throws instead
    /// of saving. The gate is released in finally, so a throw does not leave later callers waiting.
    /// </summary>
    private async Task FlushTileSettingsAsync(ServerCardEntry entry)
    {
        await _profileEditorSelectionGate.WaitAsync();
        try
        {
            if (_dirtyProfileId != entry.ProfileId)
            {
                return;
            }
            if (_profileId != entry.ProfileId)
            {
                throw new InvalidOperationException("Save this game's pending settings before requesting another operation.");
            }
            await FlushPendingServerSettingsAsync(flushSettings: true);
        }
        finally
        {
            _profileEditorSelectionGate.Release();
        }
    }

    private async Task InstallTilePackageAsync(ServerCardEntry entry)
    {
        var profileId = entry.ProfileId;
        // Pending edits are saved first, so the install sees the current settings.
        await FlushTileSettingsAsync(entry);
        SetFeedback(entry.PackageName + ": installing or updating the verified game package…",
            FeedbackKind.Warning);
        var status = await _client.SendAsync<InstallGamePackagePayload, GamePackageInstallationResult>(
            PipeOperation.InstallGamePackage, new InstallGamePackagePayload(profileId));
        // The status is cached per profile, but it is drawn in the detail view only when this
        // profile is the one selected.
        _installationStatuses[profileId] = status.Status;
        if (_profileId == profileId)
            RenderInstallationStatus(status.Status);
        SetFeedback(entry.PackageName + ": " + status.Status.Message,
            status.Status.State == GamePackageInstallationState.Failed ? FeedbackKind.Error : FeedbackKind.Success);
    }
    private async void TilePauseInstallButton_Click(object sender, System.Windows.RoutedEventArgs e) =>
        await RunTileActionAsync(sender, e, PauseTilePackageAsync);

    private async Task PauseTilePackageAsync(ServerCardEntry entry)
    {
        var profileId = entry.ProfileId;
        // Pausing sends the cancel-installation request. The warning text below is shown whatever
        // state comes back.
        var status = await _client.SendAsync<ServerIdPayload, GamePackageInstallationResult>(
            PipeOperation.CancelGamePackageInstallation, new ServerIdPayload(profileId));
        _installationStatuses[profileId] = status.Status;
        if (_profileId == profileId)
            RenderInstallationStatus(status.Status);
        SetFeedback(entry.PackageName + ": pausing the install. Choose Resume Install to continue the download.", FeedbackKind.Warning);
    }

    private async Task ImportTileWorldAsync(ServerCardEntry entry)
    {
        var profile = GetTileProfile(entry);
        var management = await _client.SendAsync<ServerIdPayload, ServerManagementDetailsResult>(
            PipeOperation.GetServerManagementDetails, new ServerIdPayload(entry.ProfileId));
        // A null Capabilities compares as not true, so missing capability data is treated as
        // unsupported.
        if (management.Capabilities?.SupportsWorldImport != true)
            throw new NotSupportedException("World import is unavailable for " + entry.PackageName + ".");
        if (!CanModifyGame(management.Status.State))
            throw new InvalidOperationException("Stop " + entry.PackageName + " before importing world data.");
        var window = new WorldImportWindow(entry.ProfileId, _client, _paths, profile.Package.PackageId,
            entry.PackageName, management.SavePresentation)
        {
            Owner = this
        };
        // The modal dialog blocks here. A null ResultMessage means the dialog closed without a
        // result and falls back to the default text.
        window.ShowDialog();
        SetFeedback(entry.PackageName + ": " + (window.ResultMessage ?? "world import closed."), FeedbackKind.Info);
    }

    private async Task BackupTileWorldAsync(ServerCardEntry entry)
    {
        var profile = GetTileProfile(entry);
        var management = await _client.SendAsync<ServerIdPayload, ServerManagementDetailsResult>(
            PipeOperation.GetServerManagementDetails, new ServerIdPayload(entry.ProfileId));
        if (management.Capabilities?.SupportsBackupRestore != true)
            throw new NotSupportedException("Backup and restore is unavailable for " + entry.PackageName + ".");
        var window = new BackupRestoreWindow(entry.ProfileId, _client, profile.Package.PackageId,
            entry.PackageName, management.SavePresentation)
        {
            Owner = this
        };
        window.ShowDialog();
        SetFeedback(entry.PackageName + ": " + (window.ResultMessage ?? "backup and restore closed."),
            FeedbackKind.Info);
    }

    /// <summary>
    /// Finds the directory that holds the profile's server executable, resolved against the root
    /// path. The call is synchronous but returns a completed task so it fits the
    /// Func&lt;ServerCardEntry, Task&gt; shape that RunTileActionAsync expects.
    /// </summary>
    private Task OpenTileFolderAsync(ServerCardEntry entry)
    {
        var folder = Path.GetDirectoryName(_paths.ResolveRootRelative(
            GetTileProfile(entry).Launch.ExecutableRelativePath));
        // GetDirectoryName returns null for a path with no directory part, so both that case and a
        // missing folder raise an error that the wrapper reports.
        if (folder == null || !Directory.Exists(folder))
            throw new DirectoryNotFoundException(entry.PackageName + "'s server folder is unavailable.");
        Process.Start(new ProcessStartInfo { FileName = "explorer.exe", ArgumentList = { folder }, UseShellExecute = true });
        return Task.CompletedTask;
    }

    private async Task RemoveTileGameAsync(ServerCardEntry entry)
    {
        var profile = GetTileProfile(entry);
        var management = await _client.SendAsync<ServerIdPayload, ServerManagementDetailsResult>(
            PipeOperation.GetServerManagementDetails, new ServerIdPayload(entry.ProfileId));
        // Removal is refused with the rule's own reason when the profile and management details do
        // not allow it. The server must also be in a state where it can be modified.
        var permission = NativePresentationRules.PermanentRemoval(profile, management);
        if (!permission.Allowed)
            throw new NotSupportedException(permission.Reason);
        if (!CanModifyGame(management.Status.State))
            throw new InvalidOperationException("Stop " + entry.PackageName + " before removing the game.");
        // TryGetValue leaves firewall null when no status is cached, and the flag below is then
        // false.
        _serverFirewallStatuses.TryGetValue(entry.ProfileId, out var firewall);
        var window = new RemoveGameWindow(
            entry.PackageName,
            profile.Package.DisplayName,
            firewall is { IsNecessary: true } or { AnyRulePresent: true } || firewall?.Programs is { Count: > 0 },
            permission.Allowed,
            permission.Reason)
        {
            Owner = this
        };
        // Only an explicit confirmation continues. Closing or cancelling returns with nothing
        // removed.
        if (window.ShowDialog() != true)
            return;

        var result = await _client.SendAsync<RemoveGamePayload, RemoveGameResult>(
            PipeOperation.RemoveGame,
            new RemoveGamePayload(entry.ProfileId, window.ConfirmationText));
        // Cached profile data is dropped only after the removal request returns. If the removed
        // profile was selected, the selection is cleared and the editor reloads.
        _serverProfiles.Remove(entry.ProfileId);
        _serverManagementDetails.Remove(entry.ProfileId);
        if (_profileId == entry.ProfileId)
        {
            _profileId = null;
            _activeProfile = null;
            await LoadProfileAsync();
        }
        // N0 groups thousands with no decimals, so 1234 paths shows as 1,234 in an en-US culture.
        SetFeedback($"{result.DisplayName} was removed ({result.DeletedPathCount:N0} managed paths).",
            FeedbackKind.Success);
    }

    private async Task TestTileConnectionAsync(ServerCardEntry entry)
    {
        var result = await _client.SendAsync<ServerIdPayload, ConnectionTestResult>(
            PipeOperation.TestConnection, new ServerIdPayload(entry.ProfileId));
        // The summary and the router note are joined into one line. A result not ready for LAN
        // shows as a warning.
        SetFeedback($"{entry.PackageName}: {result.Summary} {result.RouterLimitation}",
            result.ReadyForLan ? FeedbackKind.Success : FeedbackKind.Warning);
    }

    /// <summary>
    /// Static handler that finds the main window through the application. It runs nothing while
    /// that window is not loaded or is shutting down.
    /// </summary>
    private static void OnNativeButtonClick(object sender, System.Windows.RoutedEventArgs e)
    {
        if (System.Windows.Application.Current?.MainWindow is not MainWindow window ||
            !window.IsLoaded || window._shutdownRequested)
        {
            return;
        }
        // The non-short-circuit | makes both collections clear their visible completions, even
        // when the first already returns true. The feedback is redrawn if either one changed.
        if (window._successfulInstallationFeedback.ClearVisibleCompletions() |
            window._externalPortCompletionFeedback.ClearVisibleCompletions())
        {
            window.RefreshSuccessfulInstallationFeedback();
        }
    }

    /// <summary>
    /// Update uses the same install request as the Install button.
    /// </summary>
    private async void TileUpdateButton_Click(object sender, System.Windows.RoutedEventArgs e) =>
        await RunTileActionAsync(sender, e, InstallTilePackageAsync);

    private async void TilePackageUpdateButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_busy || sender is not System.Windows.FrameworkElement { DataContext: ServerCardEntry entry })
        {
            return;
        }
        // The id and name are captured before the async work, and the lambda uses these copies.
        var profileId = entry.ProfileId;
        var packageName = entry.PackageName;
        await RunProfileUiOperationAsync(entry, async () =>
        {
            await FlushTileSettingsAsync(entry);
            var confirmed = DsmDialogWindow.Confirm(
                this,
                "Signed package update",
                "Update the " + packageName + " package?",
                "This updates the signed adapter, not game server files. Legacy servers must be stopped first; Peldedex preserves their settings, ports, world locations and original profile while converting to the verified signed adapter. Compatible signed profiles can be updated while running. Changes to the live process, ports or launch require a stopped server. Native game-configuration changes apply on the next start.",
                "Continue",
                DsmDialogKind.Warning,
                "Cancel",
                isDestructive: false);
            // Cancelling returns normally, which RunProfileUiOperationAsync treats as a success.
            if (!confirmed)
            {
                return;
            }
            SetFeedback("Checking the signed package for " + packageName + "…", FeedbackKind.Warning);
            var result = await _client.SendAsync<ServerIdPayload, ServerAdapterPackageUpdateResult>(
                PipeOperation.ApplyServerAdapterPackageUpdate,
                new ServerIdPayload(profileId));
            // After the adapter update, the cached profile and details for this id are dropped.
            // The last-check time and the available-version map are reset, and the profile is
            // fetched again so the card reflects the converted configuration.
            _serverProfiles.Remove(profileId);
            _serverManagementDetails.Remove(profileId);
            _lastAdapterPackageCheckUtc = DateTimeOffset.MinValue;
            _availableAdapterPackageVersions = new Dictionary<string, string>();
            _serverProfiles[profileId] = await _client.SendAsync<ServerIdPayload, ServerProfile>(
                PipeOperation.GetServerConfig,
                new ServerIdPayload(profileId));
            await RefreshServerCardsAsync();
            SetFeedback(packageName + ": " + result.Message, FeedbackKind.Success);
        });
    }

    private async void TileStartButton_Click(object sender, System.Windows.RoutedEventArgs e) =>
        await RunProfileLifecycleAsync(sender, "start");

    private async void TileStopButton_Click(object sender, System.Windows.RoutedEventArgs e) =>
        await RunProfileLifecycleAsync(sender, "stop");

    private async void TileRestartButton_Click(object sender, System.Windows.RoutedEventArgs e) =>
        await RunProfileLifecycleAsync(sender, "restart");

    /// <summary>
    /// Handles start, stop and restart from the action string. Stop skips the install and firewall
    /// checks. Failures are reported as Lifecycle errors, so they also appear on the tile.
    /// </summary>
    private async Task RunProfileLifecycleAsync(object sender, string action)
    {
        if (_shutdownRequested || _busy || sender is not System.Windows.FrameworkElement { DataContext: ServerCardEntry entry })
            return;
        var profileId = entry.ProfileId;
        var displayName = entry.PackageName;
        await RunProfileUiOperationAsync(entry, async () =>
        {
            await FlushTileSettingsAsync(entry);
            var profile = GetTileProfile(entry);
            if (action != "stop")
            {
                // Start and restart need a cached Installed state. A missing status counts as not
                // installed.
                if (_installationStatuses.GetValueOrDefault(profileId)?.State != GamePackageInstallationState.Installed)
                    throw new InvalidOperationException("Wait for " + displayName + "'s verified package installation to complete.");
                var management = await _client.SendAsync<ServerIdPayload, ServerManagementDetailsResult>(
                    PipeOperation.GetServerManagementDetails,
                    new ServerIdPayload(profileId));
                // When the game supports Windows Firewall and the rules check returns false, the
                // action ends quietly without contacting the server.
                if (management.Capabilities?.SupportsWindowsFirewall == true &&
                    !await EnsureFirewallRulesBeforeLifecycleAsync(profile, management.Status.State))
                {
                    return;
                }
            }
            entry.ReportFeedback(displayName + ": " + action + " in progress…", (System.Windows.Media.Brush)FindResource("WarningBrush"));
            SetFeedback(displayName + ": " + action + " in progress…", FeedbackKind.Warning);
            // A non-null satellite message means the action was handled there, so the pipe request
            // is skipped and that message is shown instead.
            var satellite = await TrySatelliteLifecycleAsync(profileId, action);
            if (satellite == null)
            {
                if (action == "start")
                    await _client.SendAsync<StartServerPayload, ServerStatus>(PipeOperation.StartServer, new StartServerPayload(profileId));
                else if (action == "restart")
                    await _client.SendAsync<RestartServerPayload, ServerStatus>(PipeOperation.RestartServer, new RestartServerPayload(profileId));
                else
                    await _client.SendAsync<ServerIdPayload, ServerStatus>(PipeOperation.StopServer, new ServerIdPayload(profileId));
            }
            var message = satellite ?? displayName + ": " + action + " completed.";
            entry.ReportFeedback(message, (System.Windows.Media.Brush)FindResource("GoodBrush"));
            SetFeedback(message, FeedbackKind.Success);
        }, ServerTileActionErrorKind.Lifecycle);
    }

    private async void TileCopyGameIdButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is not System.Windows.FrameworkElement { DataContext: ServerCardEntry entry } || !entry.CanCopyGameId)
        {
            return;
        }
        // A false result means the clipboard could not be set, and the user is asked to retry.
        if (await NativeClipboard.TrySetTextAsync(entry.GameIdValue))
        {
            var message = $"Copied {entry.PackageName} {entry.GameIdLabel} to the clipboard.";
            entry.ReportFeedback(message, System.Windows.Media.Brushes.LightGreen);
            SetFeedback(message, FeedbackKind.Success);
            ShowCopyConfirmation(entry.GameIdLabel + " copied to clipboard.");
        }
        else
        {
            entry.ReportFeedback("The Windows clipboard is busy. Try Copy to Clipboard again.", System.Windows.Media.Brushes.Gold);
            SetFeedback("The Windows clipboard is busy. Try Copy to Clipboard again.", FeedbackKind.Warning);
        }
    }

    /// <summary>
    /// Works as a toggle. If any managed rule is already present, the rules are revoked. Otherwise
    /// they are applied, once the package reports a state that allows it.
    /// </summary>
    private async void TileOpenPortsButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_busy || sender is not System.Windows.FrameworkElement { DataContext: ServerCardEntry entry })
        {
            return;
        }
        if (_serverFirewallStatuses.GetValueOrDefault(entry.ProfileId) is { AnyRulePresent: true } firewallStatus)
        {
            // When the server is running, severing only Windows permits can abruptly
            // disconnect direct players. Confirm explicitly and say that router forwarding was unchanged.
            var runningConfirmation = firewallStatus.ServerRunning
                ? DsmDialogWindow.Confirm(
                    this,
                    "Close " + entry.PackageName + " Windows access — Peldedex",
                    "Remove the managed Windows Firewall rules while the server is running?",
                    "Direct clients may disconnect immediately and new direct connections will fail until the rules are opened again. This removes only Peldedex's exact declared rules; it does not stop the server or change router forwarding.",
                    "Close Windows Access",
                    DsmDialogKind.Warning,
                    "Cancel",
                    isDestructive: false)
                : true;
            // The confirmation is asked only while the server runs. Declining leaves the rules
            // unchanged.
            if (!runningConfirmation)
            {
                return;
            }

            await RunProfileUiOperationAsync(entry, async () =>
            {
                SetFeedback(
                    "Closing the managed Windows access for " + entry.PackageName + "…",
                    FeedbackKind.Warning,
                    entry.PackageName + " Windows Firewall");
                var status = await _client.SendAsync<ServerIdPayload, ServerFirewallStatusResult>(
                    PipeOperation.RevokeServerFirewallRules,
                    new ServerIdPayload(entry.ProfileId));
                // The new firewall status is cached, and the server list is fetched again so every
                // card redraws from current data.
                _serverFirewallStatuses[entry.ProfileId] = status;
                var profiles = await _client.SendAsync<IReadOnlyList<ServerListItem>>(PipeOperation.ListServers);
                UpdateServerCards(profiles);
                SetFeedback(status.Summary, FeedbackKind.Success, entry.PackageName + " Windows Firewall");
            });
            return;
        }
        if (!NativePresentationRules.CanApplyFirewallRules(_installationStatuses.GetValueOrDefault(entry.ProfileId)?.State))
        {
            entry.ReportFeedback("Wait for the package tile to report Installed before changing Windows Access.", (System.Windows.Media.Brush)FindResource("WarningBrush"));
            SetFeedback("Wait for the package tile to report Installed before changing Windows Access.", FeedbackKind.Warning, entry.PackageName + " Windows Firewall");
            return;
        }
        await RunProfileUiOperationAsync(entry, async () =>
        {
            SetFeedback(
                "Preparing " + entry.PackageName + "'s exact Windows Firewall rules…",
                FeedbackKind.Warning,
                entry.PackageName + " Windows Firewall");
            // A null result means the user cancelled the scope question, and nothing is cached or
            // sent.
            var allProfiles = ConfirmFirewallProfileScope(entry.PackageName);
            if (allProfiles is null)
            {
                return;
            }
            // The chosen scope is cached before the apply request, so it is recorded even if that
            // request fails.
            CacheFirewallConsent(entry.ProfileId, allProfiles.Value);
            SetFeedback(
                "The Windows profile scope is confirmed. Waiting for Windows authorization to apply " +
                    entry.PackageName + "'s exact fixed-port and/or application-access rules…",
                FeedbackKind.Warning,
                entry.PackageName + " Windows Firewall");
            var status = await _client.SendAsync<ApplyServerFirewallRulesPayload, ServerFirewallStatusResult>(
                PipeOperation.ApplyServerFirewallRules,
                new ApplyServerFirewallRulesPayload(entry.ProfileId, allProfiles));
            _serverFirewallStatuses[entry.ProfileId] = status;
            var profiles = await _client.SendAsync<IReadOnlyList<ServerListItem>>(PipeOperation.ListServers);
            UpdateServerCards(profiles);
            // A partial result, where not every rule is present, is reported as a warning instead
            // of a success.
            SetFeedback(status.Summary, status.AllRulesPresent ? FeedbackKind.Success : FeedbackKind.Warning,
                entry.PackageName + " Windows Firewall");
        });
    }

    /// <summary>
    /// Import goes through RunTileActionAsync, so its capability and stopped-server checks surface
    /// as tile errors and a dialog.
    /// </summary>
    private async void TileImportButton_Click(object sender, System.Windows.RoutedEventArgs e) =>
        await RunTileActionAsync(sender, e, ImportTileWorldAsync);
}
