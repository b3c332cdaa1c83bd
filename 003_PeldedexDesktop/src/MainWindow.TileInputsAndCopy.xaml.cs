/*
 * Drives the main window's self-update handoff, diagnostic log download, server tile selection,
 * inline tile setting edits, and copying of passwords, ports and IP:port addresses to the
 * clipboard. The edit handlers share one pattern: they ignore events while _busy or when the
 * control lacks keyboard focus, activate the tile's profile under _profileEditorSelectionGate,
 * record the pending setting name and value, increment _editGeneration, set _dirtyProfileId, mark
 * the tile dirty and call ScheduleAutoSave, so saving happens later rather than inside the
 * handler. The copy handlers validate ports through NativePresentationRules.TryGetPortCopyValue
 * and then go through two shared helpers that report success or a busy clipboard on the tile, when
 * there is one, and in the window feedback. The update path asks the service over the pipe client
 * for server states, confirms with the user, has the service prepare and verify the package, then
 * stops timers and launches the updater before shutting down.
 */
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Peldedex.Core.Configuration;
using Peldedex.Core.Diagnostics;
using Peldedex.Core.Ipc;
using Peldedex.Core.Network;
using Peldedex.Core.Operating;
using Peldedex.Core.Packages;
using Peldedex.Core.Runtime;
using Peldedex.Core.Updates;

namespace Peldedex.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Refuses to update while any server is mid-transition or scheduled to stop. Otherwise it asks
    /// for confirmation, has the service prepare the package for applyToken, checks the returned
    /// paths against the root directory, and launches the updater with "--apply" and the request
    /// path. Every refusal and failure is thrown to the caller.
    /// </summary>
    private async Task ApplyPeldedexUpdateAsync(string availableVersion, string applyToken)
    {
        var servers = await _client.SendAsync<IReadOnlyList<ServerListItem>>(PipeOperation.ListServers);
        // Starting, Verifying and Backup all count as transitions in progress. Any one of them
        // blocks the update with a message naming each such server; for example, servers A and B
        // produce "...: A, B.".
        var pendingStarts = servers.
            Where(server => server.State is ServerState.Starting or ServerState.Verifying or ServerState.Backup).
            ToArray();
        if (pendingStarts.Length != 0)
            throw new InvalidOperationException(
                "Wait for the current server transition to finish before updating Peldedex: " +
                string.Join(", ", pendingStarts.Select(server => server.DisplayName)) + ".");

        var runningServers = servers.
            Where(server => server.State == ServerState.Running).
            ToArray();
        // A server that is still running but whose desired state is not Running is about to stop,
        // so it blocks the update just like a transition does.
        var pendingStops = runningServers.Where(server =>
            server.DesiredState != DesiredServerState.Running).ToArray();
        if (pendingStops.Length != 0)
            throw new InvalidOperationException(
                "Wait for servers that are scheduled to stop to finish before updating Peldedex: " +
                string.Join(", ", pendingStops.Select(server => server.DisplayName)) + ".");
        // runningServers is used twice: it is listed in the dialog, and it is later passed to the
        // handoff shutdown.
        string runningText = runningServers.Length == 0
            ? "No game server is currently running."
            : "These running game servers will remain online:\n" +
              string.Join("\n", runningServers.Select(server => "• " + server.DisplayName));

        if (!DsmDialogWindow.Confirm(
                this,
                "Update Peldedex",
                "Install Peldedex " + availableVersion + "?",
                runningText +
                "\n\nPeldedex will verify the signed package, close its Web, Service, and Desktop companions, replace only application/support files, and reopen automatically. Config, Data, Logs, and Runtime are preserved.",
                "Download and update",
                DsmDialogKind.Warning,
                "Cancel",
                isSecondaryDestructive: false))
        {
            // Cancelling returns before the prepare request is sent, so nothing has been
            // downloaded and no shutdown state has been set.
            SetFeedback("Peldedex update cancelled; no files were changed.", FeedbackKind.Info);
            return;
        }

        PeldedexUpdateStatusText.Foreground = (Brush)FindResource("WarningBrush");
        PeldedexUpdateStatusText.Text = "Downloading and verifying Peldedex " + availableVersion + "…";
        PeldedexUpdatePreparationResult prepared = await _client.SendAsync<
            PreparePeldedexUpdatePayload,
            PeldedexUpdatePreparationResult>(
                PipeOperation.PreparePeldedexUpdate,
                new PreparePeldedexUpdatePayload(applyToken));
        // Validation runs before any shutdown flag is set. If it throws, the window carries on
        // normally with its timers still running.
        PeldedexUpdateHandoffPaths.Validate(
            _paths.RootDirectory,
            prepared.UpdaterExecutablePath,
            prepared.ApplyRequestPath);

        // From this point the window commits to closing. The flags mark shutdown and exit,
        // companion starts are gated off, and the autosave and refresh timers stop so neither can
        // fire during the handoff. _terminalRequestWasSent is cleared before the handoff shutdown
        // runs.
        _shutdownRequested = true;
        _exitInProgress = true;
        _companionStartGate.RequestShutdown();
        _autoSaveTimer.Stop();
        _refreshTimer.Stop();
        _terminalRequestWasSent = false;

        // ArgumentList passes the request path as its own argument, so no manual quoting is
        // needed. The working directory falls back to the root directory when GetDirectoryName
        // returns null.
        var updater = Process.Start(new ProcessStartInfo
        {
            FileName = prepared.UpdaterExecutablePath,
            WorkingDirectory = Path.GetDirectoryName(prepared.UpdaterExecutablePath) ?? _paths.RootDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            ArgumentList = { "--apply", prepared.ApplyRequestPath }
        });
        // A null process means no updater is running. The shutdown state set above is undone
        // through ResumeAfterCancelledShutdown before throwing, so the window stays usable.
        if (updater is null)
        {
            ResumeAfterCancelledShutdown();
            throw new InvalidOperationException("Windows did not start the verified Peldedex updater.");
        }

        PeldedexUpdateStatusText.Text =
            "Peldedex " + prepared.Version + " is verified. Closing Peldedex companions before replacement…";
        // The running servers collected earlier are handed to the handoff shutdown; the dialog
        // told the user these would stay online.
        await CompleteUpdateHandoffShutdownAsync(runningServers);
    }

    /// <summary>
    /// The service builds the scrubbed bundle first, and only then does the user choose a
    /// destination. The work runs inside RunUiOperationAsync, so exceptions do not escape this
    /// async void handler.
    /// </summary>
    private async void DownloadLogsButton_Click(object sender, RoutedEventArgs e)
    {
        await RunUiOperationAsync(async () =>
        {
            SetFeedback("Preparing a secret-scrubbed Peldedex diagnostic ZIP…", FeedbackKind.Warning);
            var result = await _client.SendAsync<CreateDiagnosticBundleResult>(
                PipeOperation.CreateDiagnosticBundle);
            FileDownloadDescriptor artifact = result.Download;

            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Download Peldedex logs",
                FileName = artifact.FileName,
                DefaultExt = ".zip",
                Filter = "ZIP diagnostic bundle (*.zip)|*.zip",
                AddExtension = true,
                OverwritePrompt = true
            };
            // ShowDialog returns a nullable bool, so closing the dialog counts as a cancel. The
            // bundle the service produced is left where it is.
            if (dialog.ShowDialog(this) != true)
            {
                SetFeedback("Diagnostic download cancelled; no destination file was created.", FeedbackKind.Info);
                return;
            }

            // The descriptor holds a path relative to the portable root, which is resolved
            // locally. The copy is given the expected size and SHA-256 so it can verify the
            // destination file against them.
            string artifactPath = _paths.ResolveRootRelative(artifact.PortableRelativePath);
            await BackupRestoreWindow.CopyVerifiedDownloadAsync(
                artifactPath,
                dialog.FileName,
                artifact.SizeBytes,
                artifact.Sha256);
            SetFeedback(
                "Diagnostic ZIP downloaded as " + Path.GetFileName(dialog.FileName) + ".",
                FeedbackKind.Success);
        });
    }

    private async void AddGameServerButton_Click(object sender, RoutedEventArgs e)
    {
        await OpenAddGameServerGalleryAsync();
    }

    private async void SelectServerButton_Click(object sender, RoutedEventArgs e)
    {
        // The click is ignored while busy, when the sender is not a Button, when its Tag is not a
        // Guid, or when that profile is already selected. Reselecting the current tile therefore
        // triggers no flush and no repopulation.
        if (_busy ||
            sender is not Button button ||
            button.Tag is not Guid profileId ||
            profileId == _profileId)
        {
            return;
        }
        ServerCardEntry? entry = _serverCards.FirstOrDefault(card => card.ProfileId == profileId);
        // The card list may no longer contain the profile, for example after the list was
        // refreshed; in that case the click does nothing.
        if (entry is null) return;
        try
        {
            // A false result means the profile was missing from _serverProfiles, so no feedback is
            // shown. Exceptions are reported with the package name as a prefix instead of escaping
            // the async void handler.
            if (await ActivateServerTileAsync(entry))
                SetFeedback("Selected " + entry.PackageName + ".", FeedbackKind.Info);
        }
        catch (Exception exception)
        {
            SetFeedback(entry.PackageName + ": " + exception.Message, FeedbackKind.Error);
        }
    }

    /// <summary>
    /// Only one activation runs at a time, because callers wait on _profileEditorSelectionGate. The
    /// gate is released in finally even when activation throws.
    /// </summary>
    private async Task<bool> ActivateServerTileAsync(ServerCardEntry entry)
    {
        await _profileEditorSelectionGate.WaitAsync();
        try { return await ActivateServerTileCoreAsync(entry); }
        finally { _profileEditorSelectionGate.Release(); }
    }

    /// <summary>
    /// Returns false, changing nothing, when the profile is unknown. On a profile switch it flushes
    /// pending settings before _profileId is reassigned; throwOnFailure: false keeps a failed flush
    /// from blocking the switch. It then clears _dirtyProfileId for the newly selected profile.
    /// </summary>
    private async Task<bool> ActivateServerTileCoreAsync(ServerCardEntry entry)
    {
        if (!_serverProfiles.TryGetValue(entry.ProfileId, out ServerProfile? profile))
            return false;
        if (_profileId != entry.ProfileId)
        {
            await FlushPendingServerSettingsAsync(throwOnFailure: false);
            _profileId = entry.ProfileId;
            _dirtyProfileId = null;
        }
        // The details come from the cache and may be null for this profile. In that case the
        // rendering below is skipped.
        _managementDetails = _serverManagementDetails.GetValueOrDefault(entry.ProfileId);
        // MinValue is the earliest possible timestamp, so any elapsed-time comparison against it
        // counts as overdue.
        _lastManagementRefreshUtc = DateTimeOffset.MinValue;
        PopulateProfile(profile);
        _lastServerState = entry.State;
        if (_managementDetails is not null)
        {
            RenderManagementDetails(_managementDetails);
            RenderStatus(_managementDetails.Status);
        }
        // This runs after PopulateProfile so the values shown on the tile override whatever
        // PopulateProfile put into the backing inputs.
        SyncBackingInputsFromTile(entry);
        return true;
    }

    /// <summary>
    /// Copies the tile's values into the hidden backing text boxes. _populatingProfile marks these
    /// writes as population and is reset in finally, even if a setter throws.
    /// </summary>
    private void SyncBackingInputsFromTile(ServerCardEntry entry)
    {
        _populatingProfile = true;
        try
        {
            foreach (TileSettingEntry setting in entry.Settings)
            {
                // Case order matters here. The guarded "max-players" case only fires for Core
                // Keeper visibility. Otherwise "max-players" falls through to the unguarded case
                // and fills the WindRose box. For other games, "game-port" matches no case and is
                // ignored.
                switch (setting.Id)
                {
                    case "world-name":
                        WorldNameTextBox.Text = setting.Value;
                        break;
                    case "max-players" when entry.CoreKeeperVisibility == Visibility.Visible:
                        MaxPlayersTextBox.Text = setting.Value;
                        break;
                    case "game-port" when entry.CoreKeeperVisibility == Visibility.Visible:
                        PortTextBox.Text = setting.Value;
                        break;
                    case "server-name":
                        WindRoseServerNameTextBox.Text = setting.Value;
                        break;
                    case "max-players":
                        WindRoseMaxPlayersTextBox.Text = setting.Value;
                        break;
                }
            }
            // After the loop, the entry's own properties overwrite the same boxes, so for these
            // fields they win over any values found in Settings.
            if (entry.CoreKeeperVisibility == Visibility.Visible)
            {
                WorldNameTextBox.Text = entry.WorldName;
                MaxPlayersTextBox.Text = entry.MaximumPlayers;
                PortTextBox.Text = entry.DirectConnectPort;
            }
            else
            {
                WindRoseServerNameTextBox.Text = entry.WindRoseServerName;
                WindRoseMaxPlayersTextBox.Text = entry.MaximumPlayers;
            }
        }
        finally
        {
            _populatingProfile = false;
        }
    }

    /// <summary>
    /// Looks up the id with an ordinal, case-sensitive comparison and uses the first match. It
    /// returns false, leaving the value unchanged, when the id is unknown or the setting is
    /// read-only.
    /// </summary>
    private static bool TrySetTileSettingValue(ServerCardEntry entry, string settingId, string value)
    {
        TileSettingEntry? setting = entry.Settings.FirstOrDefault(
            candidate => string.Equals(candidate.Id, settingId, StringComparison.Ordinal));
        if (setting is null || setting.IsReadOnly)
            return false;
        setting.Value = value;
        return true;
    }

    private async void TileSettingTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Requiring keyboard focus limits this handler to user typing; text set by bindings or by
        // SyncBackingInputsFromTile does not re-enter it. Read-only tiles and the busy state are
        // skipped as well.
        if (sender is not TextBox {
                    DataContext: ServerCardEntry entry,
                    IsKeyboardFocused: true
                } textBox ||
            entry.SettingsReadOnly ||
            _busy)
        {
            return;
        }
        try
        {
            if (!await ActivateServerTileAsync(entry)) return;
            // The TextBox Tag label is mapped to a setting id; for example, "Maximum players"
            // becomes "max-players". An unknown Tag maps to null, and the change is dropped.
            string? settingId = textBox.Tag switch
            {
                "World name" => "world-name",
                "Maximum players" => "max-players",
                "Direct-connect port" => "game-port",
                "Server name" => "server-name",
                _ => null
            };
            if (settingId is null || !TrySetTileSettingValue(entry, settingId, textBox.Text))
                return;
            // The tile value was updated just above, so this sync pushes the new text into the
            // matching backing input.
            SyncBackingInputsFromTile(entry);
            _pendingSettingName = textBox.Tag as string ?? "Server setting";
            _pendingSettingValue = textBox.Text;
            // The generation increments once for each accepted edit, and the dirty profile is the
            // tile just activated. Saving itself is deferred to ScheduleAutoSave.
            _editGeneration++;
            _dirtyProfileId = entry.ProfileId;
            entry.MarkDirty(
                _pendingSettingName + " changed to " + _pendingSettingValue +
                "; saving after you pause typing…",
                (Brush)FindResource("WarningBrush"),
                isError: false);
            SetFeedback(
                $"Server setting — {_pendingSettingName} changed to {_pendingSettingValue}; saving after you pause typing…",
                FeedbackKind.Warning);
            ScheduleAutoSave();
        }
        catch (Exception exception)
        {
            entry.MarkDirty(
                "Setting not saved — " + exception.Message,
                (Brush)FindResource("BadBrush"),
                isError: true);
            SetFeedback("Setting not saved — " + exception.Message, FeedbackKind.Error);
        }
    }

    /// <summary>
    /// Handles settings bound to a TileSettingEntry, finding the owning card by walking up to an
    /// ancestor whose DataContext is a ServerCardEntry. Unlike the fixed-field handler, it neither
    /// assigns setting.Value nor syncs the backing inputs.
    /// </summary>
    private async void TileGenericSettingTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is not TextBox {
                    DataContext: TileSettingEntry setting,
                    IsKeyboardFocused: true
                } textBox ||
            setting.IsReadOnly ||
            _busy ||
            FindAncestorDataContext<ServerCardEntry>(textBox) is not ServerCardEntry entry)
        {
            return;
        }
        try
        {
            if (!await ActivateServerTileAsync(entry)) return;
            _pendingSettingName = setting.DisplayName;
            // For password settings, "updated" is stored instead of the value, so
            // _pendingSettingValue never holds the secret.
            _pendingSettingValue = setting.IsPassword ? "updated" : setting.Value;
            _editGeneration++;
            _dirtyProfileId = entry.ProfileId;
            entry.MarkDirty(
                setting.DisplayName + " changed; saving after you pause typing…",
                (Brush)FindResource("WarningBrush"));
            SetFeedback(
                "Server setting — " + setting.DisplayName +
                " changed; saving after you pause typing…",
                FeedbackKind.Warning);
            ScheduleAutoSave();
        }
        catch (Exception exception)
        {
            entry.MarkDirty(
                "Setting not saved — " + exception.Message,
                (Brush)FindResource("BadBrush"),
                isError: true);
            SetFeedback("Setting not saved — " + exception.Message, FeedbackKind.Error);
        }
    }

    private async void TileCopyPasswordButton_Click(object sender, RoutedEventArgs e)
    {
        // Only password settings with a non-empty value, inside a card, can be copied; anything
        // else returns silently.
        if (sender is not FrameworkElement { DataContext: TileSettingEntry
                    {
                        IsPassword: true,
                        Value: { Length: > 0 } value
                    } setting } ||
            FindAncestorDataContext<ServerCardEntry>((FrameworkElement)sender) is not { } entry)
        {
            return;
        }
        // A false result from TrySetTextAsync is reported as a busy clipboard on both the tile and
        // the window feedback.
        if (await NativeClipboard.TrySetTextAsync(value))
        {
            string message = setting.DisplayName + " copied to the Windows clipboard.";
            entry.ReportFeedback(message, (Brush)FindResource("GoodBrush"));
            SetFeedback(message, FeedbackKind.Success);
            ShowCopyConfirmation(setting.DisplayName + " copied to clipboard.");
        }
        else
        {
            entry.ReportFeedback(
                "The Windows clipboard is busy. Try Copy again.",
                (Brush)FindResource("WarningBrush"));
            SetFeedback("The Windows clipboard is busy. Try Copy again.", FeedbackKind.Warning);
        }
    }

    private async void TileCopyPortButton_Click(object sender, RoutedEventArgs e)
    {
        // The setting must be a port, and TryGetPortCopyValue must accept its value; otherwise
        // nothing is copied and no message appears.
        if (sender is not FrameworkElement
            {
                DataContext: TileSettingEntry { IsPort: true, Value: var value } setting
            } ||
            !NativePresentationRules.TryGetPortCopyValue(value, out string portToCopy) ||
            FindAncestorDataContext<ServerCardEntry>((FrameworkElement)sender) is not { } entry)
        {
            return;
        }
        await CopyPortToClipboardAsync(portToCopy, setting.DisplayName, entry);
    }

    private async void TileCopyPortAddressButton_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag names the destination ("WEB" or otherwise), and
        // CopyPortAddressToClipboardAsync uses it to choose between the external and LAN
        // addresses.
        if (sender is not FrameworkElement
            {
                Tag: string destination,
                DataContext: TileSettingEntry { IsPort: true, Value: var value } setting
            } ||
            !NativePresentationRules.TryGetPortCopyValue(value, out string port) ||
            FindAncestorDataContext<ServerCardEntry>((FrameworkElement)sender) is not { } entry)
        {
            return;
        }
        await CopyPortAddressToClipboardAsync(port, setting.DisplayName, entry, destination);
    }

    private async void TileCopyDirectConnectPortButton_Click(object sender, RoutedEventArgs e)
    {
        // This variant reads DirectConnectPort straight from the card bound to the button, not
        // from a setting entry.
        if (sender is not FrameworkElement { DataContext: ServerCardEntry entry } ||
            !NativePresentationRules.TryGetPortCopyValue(entry.DirectConnectPort, out string port))
        {
            return;
        }
        await CopyPortToClipboardAsync(port, "Direct-connect port", entry);
    }

    private async void TileCopyDirectConnectPortAddressButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string destination, DataContext: ServerCardEntry entry } ||
            !NativePresentationRules.TryGetPortCopyValue(entry.DirectConnectPort, out string port))
        {
            return;
        }
        await CopyPortAddressToClipboardAsync(port, "Direct-connect port", entry, destination);
    }

    private async void CopySelectedPortButton_Click(object sender, RoutedEventArgs e)
    {
        // Uses the backing PortTextBox of the selected profile. The entry stays null when no
        // profile is selected or its card is gone, and the helper then reports only in the window
        // feedback.
        if (!NativePresentationRules.TryGetPortCopyValue(PortTextBox.Text, out string port))
            return;
        ServerCardEntry? entry = _profileId is { } profileId
            ? _serverCards.FirstOrDefault(card => card.ProfileId == profileId)
            : null;
        await CopyPortToClipboardAsync(port, "Direct-connect port", entry);
    }

    private async void CopySelectedPortAddressButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string destination } ||
            !NativePresentationRules.TryGetPortCopyValue(PortTextBox.Text, out string port))
        {
            return;
        }
        ServerCardEntry? entry = _profileId is { } profileId
            ? _serverCards.FirstOrDefault(card => card.ProfileId == profileId)
            : null;
        await CopyPortAddressToClipboardAsync(port, "Direct-connect port", entry, destination);
    }

    /// <summary>
    /// Shared by the port copy handlers. entry is optional, so tile feedback is skipped when it is
    /// null, while window feedback and the confirmation still appear on success.
    /// </summary>
    private async Task CopyPortToClipboardAsync(
        string port,
        string displayName,
        ServerCardEntry? entry)
    {
        if (await NativeClipboard.TrySetTextAsync(port))
        {
            string message = displayName + " copied to the Windows clipboard.";
            entry?.ReportFeedback(message, (Brush)FindResource("GoodBrush"));
            SetFeedback(message, FeedbackKind.Success);
            ShowCopyConfirmation(displayName + " copied to clipboard.");
        }
        else
        {
            entry?.ReportFeedback(
                "The Windows clipboard is busy. Try Copy again.",
                (Brush)FindResource("WarningBrush"));
            SetFeedback("The Windows clipboard is busy. Try Copy again.", FeedbackKind.Warning);
        }
    }

    private async Task CopyPortAddressToClipboardAsync(
        string port,
        string displayName,
        ServerCardEntry? entry,
        string destination)
    {
        // "WEB" in any letter case selects the external address; every other destination uses the
        // LAN address. For example, Tag "web" copies the external IP.
        bool external = string.Equals(destination, "WEB", StringComparison.OrdinalIgnoreCase);
        string address = external ? _externalIpAddress : _lanIpAddress;
        string addressKind = external ? "external" : "LAN";
        // When the chosen address is empty or whitespace, the bare port is copied instead, with a
        // warning that names the missing address kind.
        if (string.IsNullOrWhiteSpace(address))
        {
            if (await NativeClipboard.TrySetTextAsync(port))
            {
                string message = $"The {addressKind} IP is unavailable; {displayName} port {port} was copied instead.";
                entry?.ReportFeedback(message, (Brush)FindResource("WarningBrush"));
                SetFeedback(message, FeedbackKind.Warning);
                ShowCopyConfirmation(displayName + " port copied to clipboard.");
            }
            else
            {
                entry?.ReportFeedback(
                    "The Windows clipboard is busy. Try Copy again.",
                    (Brush)FindResource("WarningBrush"));
                SetFeedback("The Windows clipboard is busy. Try Copy again.", FeedbackKind.Warning);
            }
            return;
        }

        if (await NativeClipboard.TrySetTextAsync(address + ":" + port))
        {
            string message = addressKind + " address for " + displayName + " copied to the Windows clipboard.";
            entry?.ReportFeedback(message, (Brush)FindResource("GoodBrush"));
            SetFeedback(message, FeedbackKind.Success);
            ShowCopyConfirmation(addressKind + " address copied to clipboard.");
        }
        else
        {
            entry?.ReportFeedback(
                "The Windows clipboard is busy. Try Copy again.",
                (Brush)FindResource("WarningBrush"));
            SetFeedback("The Windows clipboard is busy. Try Copy again.", FeedbackKind.Warning);
        }
    }

    private async void TileGenericChoiceComboBox_SelectionChanged(
        object sender, SelectionChangedEventArgs e)
    {
        // IsKeyboardFocusWithin is checked because a ComboBox's focus sits in its dropdown.
        // Selections set programmatically, without focus, are ignored, as are non-choice,
        // read-only or busy cases.
        if (sender is not ComboBox { DataContext: TileSettingEntry setting } comboBox ||
            !setting.IsChoice ||
            comboBox.SelectedItem is not GameAdapterSettingChoice choice ||
            !comboBox.IsKeyboardFocusWithin ||
            setting.IsReadOnly ||
            _busy ||
            FindAncestorDataContext<ServerCardEntry>(comboBox) is not ServerCardEntry entry)
        {
            return;
        }
        try
        {
            if (!await ActivateServerTileAsync(entry)) return;
            // The choice's Value is stored on the setting, while its Label is kept as the pending
            // value used in messages.
            setting.Value = choice.Value;
            _pendingSettingName = setting.DisplayName;
            _pendingSettingValue = choice.Label;
            _editGeneration++;
            _dirtyProfileId = entry.ProfileId;
            entry.MarkDirty(
                setting.DisplayName + " changed to " + choice.Label + "; saving…",
                (Brush)FindResource("WarningBrush"));
            SetFeedback(
                setting.DisplayName + " changed to " + choice.Label + "; saving…",
                FeedbackKind.Warning);
            ScheduleAutoSave();
        }
        catch (Exception exception)
        {
            entry.MarkDirty(
                "Setting not saved — " + exception.Message,
                (Brush)FindResource("BadBrush"),
                isError: true);
            SetFeedback("Setting not saved — " + exception.Message, FeedbackKind.Error);
        }
    }

    private async void TileGenericBooleanComboBox_SelectionChanged(
        object sender, SelectionChangedEventArgs e)
    {
        // SelectedValue must be a string that bool.TryParse accepts, such as "True" or "false";
        // any other value is ignored.
        if (sender is not ComboBox { DataContext: TileSettingEntry setting } comboBox ||
            !setting.IsBoolean ||
            comboBox.SelectedValue is not string rawValue ||
            !comboBox.IsKeyboardFocusWithin ||
            setting.IsReadOnly ||
            _busy ||
            FindAncestorDataContext<ServerCardEntry>(comboBox) is not ServerCardEntry entry ||
            !bool.TryParse(rawValue, out bool enabled))
        {
            return;
        }
        try
        {
            if (!await ActivateServerTileAsync(entry)) return;
            // The value is stored in lowercase; for example, true becomes "true". Messages show it
            // as On or Off instead.
            setting.Value = enabled.ToString().ToLowerInvariant();
            _pendingSettingName = setting.DisplayName;
            _pendingSettingValue = enabled ? "On" : "Off";
            _editGeneration++;
            _dirtyProfileId = entry.ProfileId;
            entry.MarkDirty(
                setting.DisplayName + " changed to " + _pendingSettingValue +
                "; saving after you pause typing…",
                (Brush)FindResource("WarningBrush"),
                isError: false);
            SetFeedback(
                $"Server setting — {setting.DisplayName} changed to {_pendingSettingValue}; saving after you pause typing…",
                FeedbackKind.Warning);
            ScheduleAutoSave();
        }
        catch (Exception exception)
        {
            entry.MarkDirty(
                "Setting not saved — " + exception.Message,
                (Brush)FindResource("BadBrush"),
                isError: true);
            SetFeedback("Setting not saved — " + exception.Message, FeedbackKind.Error);
        }
    }
}
