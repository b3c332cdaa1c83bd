/*
 * Saves the active profile's tile settings through the pipe client. It first checks that a profile
 * is loaded and that any pending edits belong to that profile. The game state must allow changes,
 * and the tile must have loaded its settings. A world-name change for one package needs user
 * confirmation, and cancelling rolls the tile back. After the save it re-fetches the profile and
 * updates the caches for that profile id. It writes results back into the tile only if the same
 * profile is still shown with no newer edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using System.Windows;
using System.Windows.Controls;
namespace Peldedex.Desktop;

public partial class MainWindow
{
    private async Task<ProfileSaveResult> SaveServerSettingsAsync()
    {
        EnsureProfileLoaded();
        // The id is captured once, so the awaits below keep working on this profile even if the
        // selection changes.
        var snapshotProfileId = _profileId!.Value;
        // A dirty id of null means no pending edits, which passes this check.
        if (_dirtyProfileId is { } dirty && dirty != snapshotProfileId)
            throw new InvalidOperationException("Pending server settings belong to a different profile and were not applied.");
        if (!CanModifyGame(_lastServerState))
            throw new InvalidOperationException($"Settings cannot be saved while {ActiveDisplayName} is {_lastServerState.ToString().ToLowerInvariant()}.");
        var activeTile = _serverCards.FirstOrDefault(card => card.ProfileId == snapshotProfileId);
        if (activeTile is null)
            throw new InvalidOperationException("The selected server tile is not available, so Peldedex did not guess or reconstruct its package settings.");
        var tile = activeTile;
        if (tile.Settings.Count == 0)
            throw new InvalidOperationException($"{tile.PackageName}'s package-defined settings are not available yet. Wait for the tile to finish loading, then try again.");
        // This generation is captured before any await; comparing it with `_editGeneration` later
        // detects edits made while the save was in flight.
        var saveGeneration = _editGeneration;
        var pendingName = _pendingSettingName;
        var pendingValue = _pendingSettingValue;
        // The conditions short-circuit, so the dialog appears only when the package id and the
        // pending setting match and the stored world name differs from the pending value. The
        // branch runs only if the user declines.
        if (string.Equals(_activeProfile?.Package.PackageId, "valheim", StringComparison.Ordinal)
            && string.Equals(pendingName, "World name", StringComparison.Ordinal)
            && _activeProfile.GameSettings.TryGetValue("world-name", out var currentWorldName)
            && !string.Equals(currentWorldName, pendingValue, StringComparison.Ordinal)
            && !DsmDialogWindow.Confirm(
                this,
                "Change Valheim World name — Peldedex",
                "Load or create a different Valheim world?",
                $"Valheim uses the World name as the exact .db/.fwl filename base. Changing it from '{currentWorldName}' to '{pendingValue}' does not rename the imported world. If matching files do not already exist, Valheim will generate a new empty world.\n\nContinue with the new World name?",
                "Use New World Name",
                DsmDialogKind.Warning,
                "Cancel"))
        {
            // Cancel is a complete abort: restore the consumed draft and pin its
            // transition generation so no later settings/acknowledgement pass can
            // revert the value the user refused to lose.
            TrySetTileSettingValue(tile, "world-name", currentWorldName);
            // Math.Max keeps the persisted generation from moving backward; for example, with a
            // persisted generation of 7 and a saveGeneration of 5, it stays 7.
            _persistedEditGeneration = Math.Max(_persistedEditGeneration, saveGeneration);
            _dirtyProfileId = null;
            SyncBackingInputsFromTile(tile);
            return new ProfileSaveResult(true, "World name", currentWorldName, true);
        }
        // The MVP firewall visibility is not generic game-config text and is
        // intentionally submitted through its dedicated backend option.
        var updates = NativePresentationRules.BuildServerSettingsSnapshot(
            tile.Settings.Select(setting => new KeyValuePair<string, string>(setting.Id, setting.Value)),
            _allowPublicFirewallProfile);
        var result = await _client.SendAsync<SaveServerSettingsPayload, SaveServerSettingsResult>(
            PipeOperation.SaveServerSettings,
            new SaveServerSettingsPayload(snapshotProfileId, updates));
        // The deployment write is already durable. A direct post-save detail
        // refresh must never misreport that committed change as unsaved.
        var saved = await _client.SendAsync<ServerIdPayload, ServerProfile>(
            PipeOperation.GetServerProfile, new ServerIdPayload(snapshotProfileId));
        // Marking the generation as persisted happens only after both calls succeed; if either
        // throws, it is not advanced.
        _persistedEditGeneration = Math.Max(_persistedEditGeneration, saveGeneration);

        var targetStillVisible = NativePresentationRules.ShouldApplyProfileSaveCompletion(
            snapshotProfileId, _profileId, saveGeneration, _editGeneration);
        // The cache entries are updated even when the target is no longer visible, so the
        // committed data is not lost.
        _serverProfiles[snapshotProfileId] = saved;
        // An existing management entry is replaced with updated settings, but none is created when
        // absent.
        if (_serverManagementDetails.TryGetValue(snapshotProfileId, out var managementDetails))
            _serverManagementDetails[snapshotProfileId] = managementDetails with
            {
                Settings = result.Settings
            };
        if (_managementDetails?.ProfileId == snapshotProfileId)
            _managementDetails = _managementDetails with { Settings = result.Settings };

        if (targetStillVisible)
        {
            _dirtyProfileId = null;
            _activeProfile = saved;
            _allowPublicFirewallProfile = saved.AllowPublicFirewallProfile;
            // A tile setting with no matching id in the result keeps its current value and its
            // unsaved state.
            foreach (var tileSetting in tile.Settings)
            {
                if (result.Settings.FirstOrDefault(setting => string.Equals(setting.Id, tileSetting.Id, StringComparison.Ordinal)) is { } definition)
                {
                    tileSetting.Value = definition.Value;
                    tileSetting.AcknowledgeSavedValue(definition.Value);
                }
            }
            SyncBackingInputsFromTile(tile);
        }
        // When the target is no longer visible, the false flag tells the caller the completion was
        // not applied to the form.
        return new ProfileSaveResult(targetStillVisible, pendingName, pendingValue, false);
    }
}
