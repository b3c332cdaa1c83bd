/*
 * Backs the server page for one selected game-server profile: it keeps the selection, tracks
 * unsaved settings edits, and passes rendering work to the view and host. An edit from the page
 * editor raises EditGeneration and schedules a debounced auto-save. The save copies the selected
 * tile's settings, sends them over the shell's pipe client and reads the profile back. It applies
 * the result to the page only if neither the selection nor the edit generation moved in the
 * meantime. A semaphore serialises tile activation and tile flushes, and one tracked save task
 * lets overlapping callers await the same save. The lifecycle, install, import, backup, removal
 * and firewall commands run through owner.RunUiOperationAsync and read and update the caches held
 * by GameServersViewModel.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.Runtime;
using System.Diagnostics;
using System.IO;
namespace Peldedex.Desktop;

/// <summary>
/// View model for one server page. The four constructor parameters are kept in fields so every
/// method works on the same shell, server caches, host and view.
/// </summary>
internal sealed class ServerPageViewModel(IDesktopShell shell, GameServersViewModel servers, IServerPageHost host, IServerPageView view) : ViewModelBase
{
    /// <summary>
    /// The shell supplies the pipe client, dialogs, confirmation prompts, the busy, online and
    /// shutdown flags, and the UI-operation wrapper used by the page commands.
    /// </summary>
    private readonly IDesktopShell owner = shell;
    private readonly GameServersViewModel servers = servers;
    private readonly IServerPageHost host = host;
    private readonly IServerPageView view = view;
    /// <summary>
    /// Count of one, so ActivateTileAsync and FlushTileSettingsAsync never run their bodies at the
    /// same time. The flush started by a tile switch cannot interleave with another selection
    /// change.
    /// </summary>
    private readonly SemaphoreSlim _selectionGate = new(1, 1);
    /// <summary>
    /// The save task currently running, or null. RunTrackedServerSettingsSaveAsync hands back this
    /// task while it is unfinished, so overlapping callers share one save instead of sending two.
    /// Only the save that set it clears it.
    /// </summary>
    private Task<ProfileSaveResult>? _trackedSettingsSave;

    /// <summary>
    /// Null means nothing is selected, and EnsureProfileLoaded then throws for every page command.
    /// </summary>
    public Guid? ProfileId { get; set; }
    public ServerProfile? ActiveProfile { get; set; }
    public GamePackageCapabilities Capabilities { get; set; } = new();
    public ServerManagementDetailsResult? ManagementDetails { get; set; }
    public ServerState LastServerState { get; set; }
    public bool AllowPublicFirewallProfile { get; set; }
    /// <summary>
    /// Profile that owns the unsaved edits. RecordEdit sets it. It is cleared by a save that is
    /// still current, by a cancelled world-name change, and when the selection switches to another
    /// tile.
    /// </summary>
    public Guid? DirtyProfileId { get; set; }
    /// <summary>
    /// Rises by one per recorded edit. PersistedEditGeneration keeps the highest generation whose
    /// save finished, raised with Math.Max. Example: three edits give 3; a save that copied
    /// generation 2 sets PersistedEditGeneration to 2, so edit 3 still counts as pending.
    /// </summary>
    public long EditGeneration { get; set; }
    public long PersistedEditGeneration { get; set; }
    /// <summary>
    /// Only the latest edit's name and value are kept for feedback and the save result. The values
    /// of earlier edits are already held in the tile's settings and go into the full snapshot that
    /// is saved.
    /// </summary>
    public string PendingSettingName { get; set; } = "Server settings";
    public string PendingSettingValue { get; set; } = string.Empty;
    public bool AutoSaveInProgress { get; private set; }
    /// <summary>
    /// MinValue lets the 20-second throttle in RefreshManagementDetailsBestEffortAsync pass on the
    /// first call. ActivateTileCoreAsync resets the field to MinValue so a newly selected tile is
    /// fetched again.
    /// </summary>
    public DateTimeOffset LastManagementRefreshUtc { get; set; } = DateTimeOffset.MinValue;
    /// <summary>
    /// Ordinal comparison, so only the exact package id "core-keeper" counts.
    /// </summary>
    public bool IsActiveCoreKeeper =>
        string.Equals(ActiveProfile?.Package.PackageId, "core-keeper", StringComparison.Ordinal);
    public string ActiveDisplayName => ActiveProfile?.DisplayName ?? "selected server";
    /// <summary>
    /// The pending-edit decision is delegated to NativePresentationRules, using the dirty profile,
    /// the selected profile and both generation counters.
    /// </summary>
    public bool HasPendingEdits => NativePresentationRules.HasPendingProfileEdits(
        DirtyProfileId, ProfileId, EditGeneration, PersistedEditGeneration);
    /// <summary>
    /// Tells an auto-save tick that had to skip whether to reschedule itself. It requires pending
    /// edits, an online service, a selected profile and a server state in which the game may be
    /// modified.
    /// </summary>
    public bool ShouldResumeAutoSave =>
        HasPendingEdits && owner.ServiceOnline && ProfileId.HasValue &&
        GameServersViewModel.CanModifyGame(LastServerState);

    /// <summary>
    /// Raises the generation before it marks the profile dirty, then asks the view for a debounced
    /// auto-save. Example: EditGeneration 4 becomes 5 and DirtyProfileId becomes profileId.
    /// </summary>
    public void RecordEdit(Guid profileId, string settingName, string settingValue)
    {
        PendingSettingName = settingName;
        PendingSettingValue = settingValue;
        EditGeneration++;
        DirtyProfileId = profileId;
        view.ScheduleAutoSave();
    }
    public void ScheduleAutoSave() => view.ScheduleAutoSave();
    public void SyncBackingInputs(ServerCardViewModel entry) =>
        view.SyncBackingInputsFromTile(entry);
    /// <summary>
    /// Capabilities come from the profile together with any cached management details for it.
    /// GetValueOrDefault passes null when nothing is cached for that profile.
    /// </summary>
    public void PopulateProfile(ServerProfile profile)
    {
        ActiveProfile = profile;
        Capabilities = NativePresentationRules.ResolveCapabilities(
            profile,
            servers.ManagementDetails.GetValueOrDefault(profile.Id));
        AllowPublicFirewallProfile = profile.AllowPublicFirewallProfile;
        view.PopulateProfile(profile);
    }
    /// <summary>
    /// Details for any profile are passed to the view. Capabilities are recalculated only when the
    /// details belong to the active profile, so late details for another profile cannot change
    /// them.
    /// </summary>
    public void RenderManagementDetails(ServerManagementDetailsResult details)
    {
        if (ActiveProfile is { } current && current.Id == details.ProfileId)
        {
            Capabilities = NativePresentationRules.ResolveCapabilities(current, details);
        }
        view.RenderManagementDetails(details);
    }
    /// <summary>
    /// LastServerState is set first, so later CanModifyGame checks in this class see the state that
    /// was just rendered.
    /// </summary>
    public void RenderStatus(ServerStatus status)
    {
        LastServerState = status.State;
        view.RenderStatus(status);
        host.RefreshActionButtons();
    }
    /// <summary>
    /// Installation updates for any profile other than the selected one are dropped.
    /// </summary>
    public void RenderInstallationStatus(GamePackageInstallationStatus status)
    {
        if (ProfileId != status.ProfileId)
        {
            return;
        }
        view.RenderInstallationStatus(status);
        host.RefreshActionButtons();
    }
    /// <summary>
    /// Unlike RenderManagementDetails, this also stores the details as the page's own
    /// ManagementDetails.
    /// </summary>
    public void RenderSelectedManagementDetails(ServerManagementDetailsResult details)
    {
        ManagementDetails = details;
        RenderManagementDetails(details);
    }
    /// <summary>
    /// Precondition for every page command and for the settings save.
    /// </summary>
    public void EnsureProfileLoaded()
    {
        if (!ProfileId.HasValue)
        {
            throw new InvalidOperationException("No dedicated game server profile is currently selected.");
        }
    }
    /// <summary>
    /// Serialised through _selectionGate; the gate is released even when activation throws.
    /// </summary>
    public async Task<bool> ActivateTileAsync(ServerCardViewModel entry)
    {
        await _selectionGate.WaitAsync();
        try { return await ActivateTileCoreAsync(entry); }
        finally { _selectionGate.Release(); }
    }
    private async Task<bool> ActivateTileCoreAsync(ServerCardViewModel entry)
    {
        // An unknown profile returns false and changes no state.
        if (!servers.Profiles.TryGetValue(entry.ProfileId, out var profile))
        {
            return false;
        }

        // Pending edits of the previous profile are flushed before ProfileId changes, because the
        // save copies ProfileId when it starts. If the flush throws, the exception propagates and
        // the selection stays on the previous profile.
        if (ProfileId != entry.ProfileId)
        {
            await FlushPendingServerSettingsAsync(force: false);
            ProfileId = entry.ProfileId;
            // Any dirty mark left from the old profile must not count as an edit of the new one.
            DirtyProfileId = null;
        }
        ManagementDetails = servers.ManagementDetails.GetValueOrDefault(entry.ProfileId);
        // Resetting to MinValue lets the next non-forced refresh fetch the new profile's details.
        LastManagementRefreshUtc = DateTimeOffset.MinValue;
        PopulateProfile(profile);
        // Set after PopulateProfile, so the tile's last known state applies until cached details
        // supply a status.
        LastServerState = entry.State;
        // Cached details, when present, are rendered, and their status replaces the tile state
        // through RenderStatus.
        if (ManagementDetails is not null)
        {
            RenderManagementDetails(ManagementDetails);
            RenderStatus(ManagementDetails.Status);
        }
        view.SyncBackingInputsFromTile(entry);
        return true;
    }
    /// <summary>
    /// Returns quietly when this tile owns no edits. If the tile owns edits but is not selected, it
    /// throws, because the save always reads the selected profile. force: true runs at least one
    /// save.
    /// </summary>
    public async Task FlushTileSettingsAsync(ServerCardViewModel entry)
    {
        await _selectionGate.WaitAsync();
        try
        {
            if (DirtyProfileId != entry.ProfileId)
            {
                return;
            }
            if (ProfileId != entry.ProfileId)
            {
                throw new InvalidOperationException("Save this game's pending settings before requesting another operation.");
            }
            await FlushPendingServerSettingsAsync(force: true);
        }
        finally { _selectionGate.Release(); }
    }
    /// <summary>
    /// The timer is stopped first so the tick cannot fire again while a save is running. A tick
    /// that has to skip reschedules only when ShouldResumeAutoSave holds.
    /// </summary>
    public async Task AutoSaveTickAsync()
    {
        view.StopAutoSave();
        if (owner.IsBusy || AutoSaveInProgress || !owner.ServiceOnline ||
            !ProfileId.HasValue || DirtyProfileId != ProfileId ||
            !GameServersViewModel.CanModifyGame(LastServerState))
        {
            if (ShouldResumeAutoSave)
            {
                view.ScheduleAutoSave();
            }
            return;
        }

        // Profile, generation and setting name are copied before the await, so the error handling
        // can tell whether newer edits arrived during the save.
        var requestedProfileId = ProfileId.Value;
        var requestedGeneration = EditGeneration;
        var requestedSettingName = PendingSettingName;
        try
        {
            // There are three outcomes: the world-name change was cancelled, the save is current,
            // or newer edits replaced it.
            var result = await RunTrackedServerSettingsSaveAsync();
            if (result.WasCancelled)
            {
                host.Feedback("Valheim World name change cancelled; the imported world filename remains selected.", FeedbackKind.Info);
            }
            else if (result.IsCurrent)
            {
                host.Feedback($"Server setting — {result.SettingName} saved as {result.SettingValue}.", FeedbackKind.Success);
                view.ShowSavedIndicator(result.SettingName);
                servers.ShowTileSaved(requestedProfileId, result.SettingName, result.SettingValue);
            }
            else
            {
                // The save was not current, so a newer edit is still pending and another auto-save
                // is scheduled for it.
                host.Feedback("An earlier edit was saved; newer server-setting changes are still pending…", FeedbackKind.Warning);
                view.ScheduleAutoSave();
            }
        }
        catch (Exception exception)
        {
            // With no newer edit, the failure concerns the value on screen, so the input and the
            // card are marked with the error. Otherwise a newer edit may already correct it, and
            // the tick only warns and reschedules.
            if (EditGeneration == requestedGeneration)
            {
                view.MarkInvalidInput(requestedSettingName);
                servers.Cards.FirstOrDefault(card => card.ProfileId == requestedProfileId)?
                    .MarkDirty("Setting not saved — " + exception.Message, servers.Host.FindBrush("BadBrush"), isError: true);
                host.Feedback("Setting not saved — " + exception.Message, FeedbackKind.Error);
            }
            else
            {
                host.Feedback("An earlier setting could not be saved (" + exception.Message + "); validating newer edits…", FeedbackKind.Warning);
                view.ScheduleAutoSave();
            }
        }
    }
    /// <summary>
    /// Awaits the tracked save, if any. A failure from that save propagates to the caller.
    /// </summary>
    private async Task WaitForAutoSaveCompletionAsync()
    {
        if (_trackedSettingsSave is { } save)
        {
            await save;
        }
    }
    /// <summary>
    /// IsCurrent is false when the selection or the generation moved during the save. WasCancelled
    /// is set only by the world-name confirmation path in SaveServerSettingsFromTileAsync.
    /// </summary>
    internal sealed record ProfileSaveResult(bool IsCurrent, string SettingName, string SettingValue, bool WasCancelled = false);
    private async Task<ProfileSaveResult> RunTrackedServerSettingsSaveAsync()
    {
        // A save already in flight is joined rather than started a second time.
        if (_trackedSettingsSave is { IsCompleted: false } active)
        {
            return await active;
        }

        var savingProfileId = ProfileId;
        // ownsProfileBusy is true only when this call's Add returned true, so only the caller that
        // marked the profile busy removes the mark and refreshes the cards.
        var ownsProfileBusy = savingProfileId.HasValue && servers.LifecycleOperations.Add(savingProfileId.Value);
        // SaveServerSettingsFromTileAsync is async, so its validation exceptions are stored in the
        // returned task. They surface at the await inside the try, and the finally still runs its
        // cleanup.
        var startedSave = SaveServerSettingsFromTileAsync();
        _trackedSettingsSave = startedSave;
        AutoSaveInProgress = true;
        try
        {
            if (ownsProfileBusy)
            {
                servers.UpdateServerCards(servers.ManualServerList);
                host.RefreshActionButtons();
            }
            return await startedSave;
        }
        finally
        {
            if (ownsProfileBusy && savingProfileId.HasValue)
            {
                servers.LifecycleOperations.Remove(savingProfileId.Value);
            }
            // The tracked task and the in-progress flag are cleared only if no other save has
            // replaced this one.
            if (ReferenceEquals(_trackedSettingsSave, startedSave))
            {
                _trackedSettingsSave = null;
                AutoSaveInProgress = false;
            }
            // Card and button refreshes are skipped once the shell has requested shutdown.
            if (ownsProfileBusy && !owner.ShutdownRequested)
            {
                servers.UpdateServerCards(servers.ManualServerList);
                host.RefreshActionButtons();
            }
        }
    }
    /// <summary>
    /// Stops the timer and waits for any auto-save. It then keeps saving while edits remain
    /// pending, since edits made during one save need another pass. force runs one save even when
    /// nothing is pending. A failed save throws out of the loop.
    /// </summary>
    public async Task<ProfileSaveResult?> FlushPendingServerSettingsAsync(bool force = false)
    {
        view.StopAutoSave();
        await WaitForAutoSaveCompletionAsync();
        ProfileSaveResult? latest = null;
        var savedPendingSettings = false;
        while (force || HasPendingEdits)
        {
            // Records whether any pass had real pending edits, so a forced save with nothing
            // pending shows no saved indicator.
            savedPendingSettings |= HasPendingEdits;
            force = false;
            latest = await RunTrackedServerSettingsSaveAsync();
            await WaitForAutoSaveCompletionAsync();
        }
        // The saved indicator appears only when the last save was still current and a profile is
        // selected.
        if (savedPendingSettings && latest?.IsCurrent == true && ProfileId is { } savedProfileId)
        {
            view.ShowSavedIndicator(latest.SettingName);
            servers.ShowTileSaved(savedProfileId, latest.SettingName, latest.SettingValue);
        }
        return latest;
    }

    /// <summary>
    /// Clears both caches, then fetches each non-retired server's profile and installation status
    /// one after another. A failed request propagates and leaves the caches partly filled.
    /// </summary>
    public async Task LoadAsync(IReadOnlyList<ServerListItem> list)
    {
        servers.Profiles.Clear();
        servers.InstallationStatuses.Clear();
        foreach (var server in list.Where(server => server.RetiredMessage is null))
        {
            var loadedProfile = await owner.Client.SendAsync<ServerIdPayload, ServerProfile>(
                PipeOperation.GetServerProfile,
                new ServerIdPayload(server.ProfileId), CancellationToken.None);
            servers.Profiles[loadedProfile.Id] = loadedProfile;
            var loadedInstallation = await owner.Client.SendAsync<ServerIdPayload, GamePackageInstallationResult>(
                PipeOperation.GetGamePackageInstallation,
                new ServerIdPayload(loadedProfile.Id), CancellationToken.None);
            servers.InstallationStatuses[loadedProfile.Id] = loadedInstallation.Status;
        }
        // An empty list clears the selection and shows the empty state.
        if (list.Count == 0)
        {
            ProfileId = null;
            ActiveProfile = null;
            Capabilities = new GamePackageCapabilities();
            servers.UpdateServerCards(list);
            view.ShowEmptyState();
            host.RefreshActionButtons();
            return;
        }
        // The current selection is kept if its profile was loaded; otherwise the first non-retired
        // server is chosen.
        if (!ProfileId.HasValue || !servers.Profiles.ContainsKey(ProfileId.Value))
        {
            ProfileId = list.FirstOrDefault(server => server.RetiredMessage is null)?.ProfileId;
        }
        // Every listed server is retired, so there is nothing to select.
        if (!ProfileId.HasValue)
        {
            ActiveProfile = null;
            Capabilities = new GamePackageCapabilities();
            servers.UpdateServerCards(list);
            view.ShowEmptyState();
            host.RefreshActionButtons();
            return;
        }
        var profile = servers.Profiles[ProfileId.Value];
        // With pending edits the view is not repopulated, so values still being typed are not
        // overwritten. Only ActiveProfile is replaced.
        if (!HasPendingEdits)
        {
            PopulateProfile(profile);
        }
        else
        {
            ActiveProfile = profile;
        }
        await host.RefreshDurableActivityAsync();
        host.UpdateRefreshCadence();
        servers.UpdateServerCards(list);
        view.ShowLoadedState();
        // force: true bypasses the 20-second throttle so the selected server's details are fetched
        // right after loading.
        await RefreshManagementDetailsBestEffortAsync(force: true);
    }
    public void ClearSelection()
    {
        ProfileId = null; ActiveProfile = null;
    }
    /// <summary>
    /// Checks run first: a selected profile, dirty edits belonging to that profile, a modifiable
    /// server state, and a loaded tile with settings. Each failed check throws without sending
    /// anything.
    /// </summary>
    private async Task<ProfileSaveResult> SaveServerSettingsFromTileAsync()
    {
        EnsureProfileLoaded();
        var snapshotProfileId = ProfileId!.Value;
        if (DirtyProfileId.HasValue && DirtyProfileId != snapshotProfileId)
        {
            throw new InvalidOperationException("Pending server settings belong to a different profile and were not applied.");
        }
        if (!GameServersViewModel.CanModifyGame(LastServerState))
        {
            throw new InvalidOperationException($"Settings cannot be saved while {ActiveDisplayName} is {LastServerState.ToString().ToLowerInvariant()}.");
        }
        var entry = servers.Cards.FirstOrDefault(card => card.ProfileId == snapshotProfileId) ??
            throw new InvalidOperationException("The selected server tile is not available, so Peldedex did not guess or reconstruct its package settings.");
        if (entry.Settings.Count == 0)
        {
            throw new InvalidOperationException($"{entry.PackageName}'s package-defined settings are not available yet. Wait for the tile to finish loading, then try again.");
        }
        // Generation, name, value and profile are copied before any dialog or await, since edits
        // may arrive while the method waits.
        var requestedGeneration = EditGeneration;
        var pendingName = PendingSettingName;
        var pendingValue = PendingSettingValue;
        var previousProfile = ActiveProfile;
        // Applies only when the package id is "valheim", the pending edit is "World name" and the
        // value differs from the saved "world-name".
        if (string.Equals(previousProfile?.Package.PackageId, "valheim", StringComparison.Ordinal) &&
            string.Equals(pendingName, "World name", StringComparison.Ordinal) &&
            previousProfile!.GameSettings.TryGetValue("world-name", out var previousWorldName) &&
            !string.Equals(previousWorldName, pendingValue, StringComparison.Ordinal))
        {
            if (!owner.Confirm(
                    "Change Valheim World name — Peldedex",
                    "Load or create a different Valheim world?",
                    $"Valheim uses the World name as the exact .db/.fwl filename base. Changing it from '{previousWorldName}' to '{pendingValue}' does not rename the imported world. If matching files do not already exist, Valheim will generate a new empty world.\n\nContinue with the new World name?",
                    "Use New World Name", "Cancel", DsmDialogKind.Warning))
            {
                // On cancel, the tile is reverted and the requested generation is counted as
                // persisted, so HasPendingEdits turns false without a save. The result is current
                // and cancelled.
                GameServersViewModel.TrySetTileSettingValue(entry, "world-name", previousWorldName);
                PersistedEditGeneration = Math.Max(PersistedEditGeneration, requestedGeneration);
                DirtyProfileId = null;
                view.SyncBackingInputsFromTile(entry);
                return new ProfileSaveResult(true, "World name", previousWorldName, WasCancelled: true);
            }
        }
        // The snapshot contains every tile setting, not just the edited one, plus the public
        // firewall consent flag.
        var settings = NativePresentationRules.BuildServerSettingsSnapshot(
            entry.Settings.Select(setting => new KeyValuePair<string, string>(setting.Id, setting.Value)),
            AllowPublicFirewallProfile);
        var saveResult = await owner.Client.SendAsync<SaveServerSettingsPayload, SaveServerSettingsResult>(
            PipeOperation.SaveServerSettings,
            new SaveServerSettingsPayload(snapshotProfileId, settings), CancellationToken.None);
        // The profile is read back after the save so the cached copy matches what the service
        // stored.
        var profile = await owner.Client.SendAsync<ServerIdPayload, ServerProfile>(
            PipeOperation.GetServerProfile,
            new ServerIdPayload(snapshotProfileId), CancellationToken.None);
        // Math.Max keeps a save that finishes late from lowering the counter. Example: persisted
        // 5, this save copied 3, the result stays 5.
        PersistedEditGeneration = Math.Max(PersistedEditGeneration, requestedGeneration);
        // NativePresentationRules compares the copied profile and generation with the current ones
        // to decide whether this result still applies to the page.
        var stillCurrent = NativePresentationRules.ShouldApplyProfileSaveCompletion(
            snapshotProfileId, ProfileId, requestedGeneration, EditGeneration);
        // The caches are updated even when the result is not current, because the service did
        // store these settings.
        servers.Profiles[snapshotProfileId] = profile;
        if (servers.ManagementDetails.TryGetValue(snapshotProfileId, out var details))
        {
            // Only the server-setting section of the cached management details is replaced.
            servers.ManagementDetails[snapshotProfileId] = details with { Settings = saveResult.Settings };
        }
        if (ManagementDetails is not null && ManagementDetails.ProfileId == snapshotProfileId)
        {
            ManagementDetails = ManagementDetails with { Settings = saveResult.Settings };
        }
        // Only a current save replaces the active profile and the tile values. Otherwise newer
        // edits on the tile would be overwritten with older saved values.
        if (stillCurrent)
        {
            DirtyProfileId = null;
            ActiveProfile = profile;
            AllowPublicFirewallProfile = profile.AllowPublicFirewallProfile;
            foreach (var tileSetting in entry.Settings)
            {
                // Settings are matched by ordinal id. Tile settings missing from the save result
                // keep their values.
                var savedSetting = saveResult.Settings.FirstOrDefault(setting =>
                    string.Equals(setting.Id, tileSetting.Id, StringComparison.Ordinal));
                if (savedSetting is not null)
                {
                    tileSetting.Value = savedSetting.Value;
                    tileSetting.AcknowledgeSavedValue(savedSetting.Value);
                }
            }
            view.SyncBackingInputsFromTile(entry);
        }
        return new ProfileSaveResult(stillCurrent, pendingName, pendingValue);
    }
    /// <summary>
    /// Does nothing when no profile is selected. Without force it also does nothing within 20
    /// seconds of the last refresh; for example, a refresh 12 seconds ago returns at once. Failures
    /// are not rethrown.
    /// </summary>
    public async Task RefreshManagementDetailsBestEffortAsync(bool force = false)
    {
        if (!ProfileId.HasValue || (!force &&
            DateTimeOffset.UtcNow - LastManagementRefreshUtc < TimeSpan.FromSeconds(20)))
        {
            return;
        }
        try
        {
            var details = await owner.Client.SendAsync<ServerIdPayload, ServerManagementDetailsResult>(
                PipeOperation.GetServerManagementDetails,
                new ServerIdPayload(ProfileId.Value), CancellationToken.None);
            // The selection may have changed while this request was in flight. Only update the tile being shown.
            if (details.ProfileId != ProfileId)
            {
                return;
            }
            ManagementDetails = details;
            servers.ManagementDetails[details.ProfileId] = details;
            LastManagementRefreshUtc = DateTimeOffset.UtcNow;
            RenderManagementDetails(details);
        }
        catch (Exception exception)
        {
            // For the "core-keeper" package the failure is dropped silently; otherwise the view
            // shows the message.
            if (!IsActiveCoreKeeper)
            {
                view.ShowSettingsUnavailable("WindRose settings are temporarily unavailable; controls remain locked. " + exception.Message);
            }
        }
    }
    /// <summary>
    /// Returns null if the user cancels, true if public rules were approved, and false when the
    /// active firewall profile does not include Public. It never changes the firewall itself.
    /// </summary>
    public bool? ConfirmFirewallProfileScope(string serverDisplayName)
    {
        var activeProfile = host.ActiveFirewallProfile;
        host.ShowFirewallProfile(activeProfile.DisplayName);
        var allowPublic = false;
        if (activeProfile.IncludesPublic)
        {
            if (!owner.Confirm("Confirm Public firewall profile — Peldedex",
                    "Allow this server profile to request Public Windows Firewall rules?",
                    "Windows reports that this computer is currently using the Public firewall profile.\n\n" +
                    "This confirmation records explicit permission for " + serverDisplayName +
                    "'s package-declared inbound rules on Public networks. It does not change Windows " +
                    "Firewall by itself. If you continue, Peldedex Service may show one User Account " +
                    "Control prompt to start or reuse its bounded Windows Firewall authorization broker " +
                    "before applying the exact executable-scoped rules.\n\n" +
                    "Use Public-profile access only on a controlled, trusted network. Router port " +
                    "forwarding remains a separate setting.\n\nAllow this profile to request the Public rules?",
                    "Allow Public Profile", "Cancel", DsmDialogKind.Warning))
            {
                host.Feedback("Windows Access cancelled; Windows Firewall was not changed.", FeedbackKind.Info);
                return null;
            }
            allowPublic = true;
        }
        return allowPublic;
    }
    /// <summary>
    /// Replaces the cached profile with a copy holding the new consent. The page fields change only
    /// when that profile is selected; an uncached profile is ignored.
    /// </summary>
    public void CacheFirewallConsent(Guid profileId, bool allowPublicFirewallProfile)
    {
        if (servers.Profiles.TryGetValue(profileId, out var profile))
        {
            var updated = profile with { AllowPublicFirewallProfile = allowPublicFirewallProfile };
            servers.Profiles[profileId] = updated;
            if (ProfileId == profileId)
            {
                ActiveProfile = updated;
                AllowPublicFirewallProfile = allowPublicFirewallProfile;
            }
        }
    }
    /// <summary>
    /// capturedProfile and capturedState let a caller pass values taken earlier instead of the
    /// current page state. Returns false only when the user cancels the public consent; a failure
    /// to confirm the rules throws.
    /// </summary>
    public async Task<bool> EnsureFirewallRulesBeforeLifecycleAsync(
        ServerProfile? capturedProfile = null, ServerState? capturedState = null)
    {
        var profile = capturedProfile ?? ActiveProfile ?? throw new InvalidOperationException("No game profile is selected.");
        var profileId = profile.Id;
        var displayName = profile.Package.DisplayName;
        var allowPublic = profile.AllowPublicFirewallProfile;
        var serverState = capturedState ?? LastServerState;
        var status = await owner.Client.SendAsync<ServerIdPayload, ServerFirewallStatusResult>(
            PipeOperation.GetServerFirewallStatus, new ServerIdPayload(profileId), CancellationToken.None);
        servers.FirewallStatuses[profileId] = status;
        // When the mode needs no rules, any leftover managed rules are removed and checked again
        // before the method continues.
        if (!status.IsNecessary)
        {
            if (status.AnyRulePresent)
            {
                host.Feedback("Waiting for Windows authorization to remove " + displayName +
                    "'s obsolete Peldedex-managed firewall rules…", FeedbackKind.Warning);
                status = await owner.Client.SendAsync<ServerIdPayload, ServerFirewallStatusResult>(
                    PipeOperation.RemoveServerFirewallRules, new ServerIdPayload(profileId), CancellationToken.None);
                servers.FirewallStatuses[profileId] = status;
                if (status.AnyRulePresent)
                {
                    throw new InvalidOperationException("Windows still reports an obsolete Peldedex-managed firewall rule for " +
                        displayName + ". Peldedex did not start the server. Close Windows Access and try again. " +
                        status.Summary);
                }
            }
            host.Feedback(displayName + "'s active connection mode does not require Peldedex-managed Windows access rules, and no obsolete Peldedex rules remain; continuing…",
                FeedbackKind.Success);
            return true;
        }
        // All rules already present: nothing to apply.
        if (status.AllRulesPresent)
        {
            host.Feedback("Every exact " + displayName + " Windows Firewall rule is ready; continuing…", FeedbackKind.Success);
            return true;
        }
        var selection = host.ActiveFirewallProfile;
        // When the saved state does not allow modification and public consent is missing, the
        // method refuses instead of prompting, leaving both the server and the firewall untouched.
        if (selection.IncludesPublic && !allowPublic && !GameServersViewModel.CanModifyGame(serverState))
        {
            throw new InvalidOperationException("Windows is currently using the Public firewall profile, but " +
                "this running server has not been authorized for Public-profile rules. Stop " + displayName +
                ", choose Windows Access Closed, explicitly approve Public-profile access, and then " +
                "Start or Restart the server. Peldedex did not stop the server or change Windows Firewall.");
        }
        if (selection.IncludesPublic && !allowPublic)
        {
            var confirmation = ConfirmFirewallProfileScope(displayName);
            if (confirmation is null) { return false; }
            // Consent is cached before the apply request, so the local profile shows the approval
            // even if applying fails.
            CacheFirewallConsent(profileId, confirmation.Value);
            allowPublic = confirmation.Value;
        }
        host.Feedback("Waiting for Windows authorization to apply " + displayName +
            "'s exact fixed-port and/or executable application-access rules…", FeedbackKind.Warning);
        status = await owner.Client.SendAsync<ApplyServerFirewallRulesPayload, ServerFirewallStatusResult>(
            PipeOperation.ApplyServerFirewallRules,
            new ApplyServerFirewallRulesPayload(profileId, allowPublic), CancellationToken.None);
        servers.FirewallStatuses[profileId] = status;
        // The status returned by the apply request is checked again; missing rules throw with the
        // service's summary.
        if (!status.AllRulesPresent)
        {
            throw new InvalidOperationException("Windows did not report every exact " + displayName + " access rule as ready after authorization. " + status.Summary);
        }
        host.Feedback("Every exact " + displayName + " Windows Firewall access rule is ready; continuing…", FeedbackKind.Success);
        return true;
    }
    /// <summary>
    /// Throws unless the selected profile's cached installation state is Installed, with a message
    /// chosen by the actual state. A missing cache entry also throws.
    /// </summary>
    public void EnsurePackageReadyForStart()
    {
        if (!ProfileId.HasValue ||
            !servers.InstallationStatuses.TryGetValue(ProfileId.Value, out var status))
        {
            throw new InvalidOperationException("Peldedex could not verify the " + ActiveDisplayName + " package installation state.");
        }
        if (status.State == GamePackageInstallationState.Installed)
        {
            return;
        }
        throw new InvalidOperationException(status.State switch
        {
            GamePackageInstallationState.Installing => "Peldedex is still installing and validating " +
                                                      ActiveDisplayName + ". Start Server will be enabled after the trusted executable is ready.",
            GamePackageInstallationState.Failed => $"The {ActiveDisplayName} package installation failed: {status.Message} Choose Retry Install after addressing the message.",
            _ => "Install " + ActiveDisplayName + " before starting it. Add normally queues installation automatically through the verified package provider; choose Retry Install only to recover an incomplete installation."
        });
    }

    /// <summary>
    /// Starts the install request, then wakes at least once a second to refresh durable activity
    /// until the request finishes.
    /// </summary>
    public Task InstallPackageAsync() =>
        owner.RunUiOperationAsync(async () =>
        {
            EnsureProfileLoaded();
            var displayName = ActiveDisplayName;
            host.Feedback("Peldedex is backing up " + displayName + ", then it will stop, update, validate and conditionally restart the server…", FeedbackKind.Warning, displayName + " package update");
            var updateTask = owner.Client.SendAsync<InstallGamePackagePayload, GamePackageInstallationResult>(
                PipeOperation.InstallGamePackage,
                new InstallGamePackagePayload(ProfileId!.Value),
                CancellationToken.None);
            while (!updateTask.IsCompleted)
            {
                // WhenAny with a one-second delay never throws; a failure of updateTask surfaces
                // at the await that follows the loop.
                await Task.WhenAny(updateTask, Task.Delay(TimeSpan.FromSeconds(1)));
                await host.RefreshDurableActivityAsync();
            }
            GamePackageInstallationResult result = await updateTask;
            servers.InstallationStatuses[ProfileId.Value] = result.Status;
            RenderInstallationStatus(result.Status);
            await host.RefreshServerCardsAsync();
            // Installing keeps a background-install message, any other state shows the service's
            // message, and only Failed is reported as an error.
            host.Feedback(result.Status.State == GamePackageInstallationState.Installing
                ? "Peldedex is using the verified package provider to install and validate " + displayName + " in the background. Start Server will become available after the trusted game executable is ready."
                : result.Status.Message,
                result.Status.State == GamePackageInstallationState.Failed
                    ? FeedbackKind.Error
                    : FeedbackKind.Success,
                displayName + " package update");
        });

    /// <summary>
    /// The folder is taken from the view's executable path; a missing or absent directory throws
    /// instead of opening Explorer.
    /// </summary>
    public Task OpenRuntimeFolderAsync() =>
        owner.RunUiOperationAsync(() =>
        {
            EnsureProfileLoaded();
            var directory = Path.GetDirectoryName(view.ExecutablePath);
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            {
                throw new DirectoryNotFoundException(
                    "The " + ActiveDisplayName + " server folder does not exist yet: " + (directory ?? "(path unavailable)"));
            }
            Process.Start(new ProcessStartInfo { FileName = "explorer.exe", UseShellExecute = true, ArgumentList = { directory } });
            host.Feedback("Opened the " + ActiveDisplayName + " server folder: " + directory, FeedbackKind.Info);
            return Task.CompletedTask;
        });

    /// <summary>
    /// Status is fetched fresh instead of using LastServerState, so the stopped-state check uses
    /// the service's current value.
    /// </summary>
    public Task ImportWorldsAsync() =>
        owner.RunUiOperationAsync(async () =>
        {
            EnsureProfileLoaded();
            if (!Capabilities.SupportsWorldImport)
            {
                throw new InvalidOperationException(
                    "World import is not available for " + ActiveDisplayName + " in this revision.");
            }
            var status = await owner.Client.SendAsync<ServerIdPayload, ServerStatus>(
                PipeOperation.GetServerStatus,
                new ServerIdPayload(ProfileId!.Value), CancellationToken.None);
            RenderStatus(status);
            if (!GameServersViewModel.CanModifyGame(status.State))
            {
                throw new InvalidOperationException("Stop " + ActiveDisplayName + " before importing world data.");
            }
            // The import window receives the package id and any cached save presentation; only a
            // dialog result of true counts as an import and triggers a refresh.
            var import = new WorldImportWindow(
                ProfileId!.Value, owner.Client, owner.Paths, ActiveProfile!.Package.PackageId,
                ActiveDisplayName,
                ManagementDetails?.SavePresentation);
            if (owner.ShowDialog(import) == true)
            {
                host.Feedback(import.ResultMessage ?? ActiveDisplayName + " worlds imported.", FeedbackKind.Success);
                await host.RefreshAsync();
            }
            else
            {
                host.Feedback("World import closed; no additional files were changed.", FeedbackKind.Info);
            }
        });

    /// <summary>
    /// Needs a cached firewall status with something to act on: rules needed, a rule present, or at
    /// least one program. Otherwise it throws with the status summary, or with a not-loaded message
    /// when there is no status.
    /// </summary>
    public Task OpenPortsAsync() =>
        owner.RunUiOperationAsync(async () =>
        {
            EnsureProfileLoaded();
            var selectedProfile = ActiveProfile ?? throw new InvalidOperationException("No dedicated game server profile is currently selected.");
            var firewallRequest = servers.FirewallStatuses.GetValueOrDefault(selectedProfile.Id);
            if (firewallRequest is null || (!firewallRequest.IsNecessary &&
                !firewallRequest.AnyRulePresent && !(firewallRequest.Programs?.Count > 0)))
            {
                throw new InvalidOperationException(firewallRequest?.Summary ??
                    "Peldedex has not loaded " + ActiveDisplayName +
                    "'s exact Windows Firewall access policy yet.");
            }
            // Rules are applied only once NativePresentationRules accepts the cached installation
            // state.
            if (!NativePresentationRules.CanApplyFirewallRules(servers.InstallationStatuses.GetValueOrDefault(selectedProfile.Id)?.State))
            {
                throw new InvalidOperationException("Wait for " + ActiveDisplayName +
                    " to report Installed before changing Windows Access.");
            }
            host.Feedback("Preparing the local Windows Firewall rules…", FeedbackKind.Warning);
            // Cancelling the consent prompt ends the command before anything is cached or sent.
            var allowPublicFirewallProfile = ConfirmFirewallProfileScope(ActiveDisplayName);
            if (allowPublicFirewallProfile is null)
            {
                return;
            }
            CacheFirewallConsent(selectedProfile.Id, allowPublicFirewallProfile.Value);
            host.ShowWebAuthorizationPending();
            host.Feedback("Waiting for the Peldedex Service Windows Firewall authorization broker. Approve Windows authorization if this is the first firewall change in the current broker session…", FeedbackKind.Warning);
            var firewallStatus = await owner.Client.SendAsync<ApplyServerFirewallRulesPayload, ServerFirewallStatusResult>(
                PipeOperation.ApplyServerFirewallRules,
                new ApplyServerFirewallRulesPayload(ProfileId!.Value, allowPublicFirewallProfile.Value), CancellationToken.None);
            servers.FirewallStatuses[ProfileId.Value] = firewallStatus;
            await host.RefreshWebReadinessAsync();
            host.Feedback(firewallStatus.Summary, FeedbackKind.Success);
        });

    public Task StartServerAsync() => RunPageLifecycleAsync("start");
    public Task RestartServerAsync() => RunPageLifecycleAsync("restart");
    /// <summary>
    /// Order matters. The package check runs first, so a failed check leaves edits unsaved. Pending
    /// settings are then flushed, and firewall rules are confirmed before the start or restart
    /// request is sent.
    /// </summary>
    private Task RunPageLifecycleAsync(string action) => owner.RunUiOperationAsync(async () =>
    {
        EnsureProfileLoaded();
        EnsurePackageReadyForStart();
        // Operational writes are accepted only after the debounced settings editor is current.
        await FlushPendingServerSettingsAsync();
        // A false result means the user cancelled the public consent, so the command ends quietly.
        if (Capabilities.SupportsWindowsFirewall &&
            !await EnsureFirewallRulesBeforeLifecycleAsync())
        {
            return;
        }
        var restarting = action == "restart";
        host.Feedback(ActiveDisplayName + " is " + (restarting ? "restarting" : "starting") + "…", FeedbackKind.Info);
        // A provisional Starting status is shown before the request; the status the service
        // returns replaces it.
        RenderStatus(new ServerStatus
        {
            ProfileId = ProfileId!.Value,
            State = ServerState.Starting,
            DesiredState = DesiredServerState.Running,
            UpdatedAtUtc = DateTimeOffset.UtcNow
        });
        var status = restarting
            ? await owner.Client.SendAsync<RestartServerPayload, ServerStatus>(
                PipeOperation.RestartServer,
                new RestartServerPayload(ProfileId!.Value), CancellationToken.None)
            : await owner.Client.SendAsync<StartServerPayload, ServerStatus>(
                PipeOperation.StartServer,
                new StartServerPayload(ProfileId!.Value), CancellationToken.None);
        RenderStatus(status);
        await host.RefreshLogAsync();
        host.Feedback(ActiveDisplayName + " accepted the " + action + " request and is ready for status monitoring.",
            FeedbackKind.Success);
    });

    /// <summary>
    /// Shows a provisional Stopping status, then renders the service's reply. Unlike start, pending
    /// settings are not flushed first.
    /// </summary>
    public Task StopServerAsync() =>
        owner.RunUiOperationAsync(async () =>
        {
            EnsureProfileLoaded();
            host.Feedback(ActiveDisplayName + " is stopping…", FeedbackKind.Info);
            RenderStatus(new ServerStatus
            {
                ProfileId = ProfileId!.Value,
                State = ServerState.Stopping,
                DesiredState = DesiredServerState.Stopped,
                UpdatedAtUtc = DateTimeOffset.UtcNow
            });
            var status = await owner.Client.SendAsync<ServerIdPayload, ServerStatus>(
                PipeOperation.StopServer,
                new ServerIdPayload(ProfileId!.Value), CancellationToken.None);
            RenderStatus(status);
            await host.RefreshLogAsync();
            host.Feedback(ActiveDisplayName + " stopped.", FeedbackKind.Success);
        });

    public Task BackupRestoreAsync() =>
        owner.RunUiOperationAsync(async () =>
        {
            EnsureProfileLoaded();
            if (!Capabilities.SupportsBackupRestore)
            {
                throw new InvalidOperationException(
                    "Backup and restore is not available for " + ActiveDisplayName + " in this revision.");
            }
            // Fresh status is rendered before the dialog opens. The dialog result is ignored: the
            // feedback depends only on ResultMessage, and the page is refreshed either way.
            var status = await owner.Client.SendAsync<ServerIdPayload, ServerStatus>(
                PipeOperation.GetServerStatus,
                new ServerIdPayload(ProfileId!.Value), CancellationToken.None);
            RenderStatus(status);
            var backup = new BackupRestoreWindow(
                ProfileId!.Value, owner.Client, ActiveProfile!.Package.PackageId, ActiveDisplayName,
                ManagementDetails?.SavePresentation);
            owner.ShowDialog(backup);
            host.Feedback(
                backup.ResultMessage ?? "Backup and restore closed; no additional files were changed.",
                backup.ResultMessage is null ? FeedbackKind.Info : FeedbackKind.Success);
            await host.RefreshAsync();
        });

    /// <summary>
    /// Eligibility is checked before the dialog and again after it, since the profile or details
    /// may change while the dialog is open.
    /// </summary>
    public Task RemoveGameAsync() =>
        owner.RunUiOperationAsync(async () =>
        {
            EnsureProfileLoaded();
            var eligibility = NativePresentationRules.PermanentRemoval(ActiveProfile, ManagementDetails);
            if (!eligibility.Available)
            {
                throw new NotSupportedException(eligibility.Reason);
            }
            if (!GameServersViewModel.CanModifyGame(LastServerState))
            {
                throw new InvalidOperationException("Stop " + ActiveDisplayName + " before removing the game.");
            }
            var firewallStatus = servers.FirewallStatuses.GetValueOrDefault(ProfileId!.Value);
            // The dialog mentions firewall cleanup when rules are needed, present, or programs are
            // listed.
            var includesFirewallCleanup = firewallStatus?.IsNecessary == true ||
                firewallStatus?.AnyRulePresent == true ||
                firewallStatus?.Programs?.Count > 0;
            var confirmation = new RemoveGameWindow(
                ActiveDisplayName, ActiveProfile?.Package.DisplayName ?? ActiveDisplayName,
                includesFirewallCleanup, eligibility.Available, eligibility.Reason);
            if (owner.ShowDialog(confirmation) != true)
            {
                host.Feedback("Remove Game cancelled; no files or firewall rules were changed.", FeedbackKind.Info);
                return;
            }
            var profileId = ProfileId!.Value;
            // Captured before removal, so the success message reflects rules that existed when
            // removal began.
            var firewallWasRemoved = firewallStatus?.AnyRulePresent == true;
            RemoveGameResult result;
            try
            {
                var latestEligibility = NativePresentationRules.PermanentRemoval(ActiveProfile, ManagementDetails);
                if (!latestEligibility.Available)
                {
                    throw new NotSupportedException(latestEligibility.Reason);
                }
                result = await owner.Client.SendAsync<RemoveGamePayload, RemoveGameResult>(
                    PipeOperation.RemoveGame,
                    new RemoveGamePayload(profileId, confirmation.ConfirmationText,
                        confirmation.DeleteOffsiteCopies),
                    CancellationToken.None);
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException(
                    "Game removal did not complete. Review its current tile and Windows Access status before " +
                    "retrying. If firewall cleanup already completed, re-open Windows Access before using " +
                    "this game again. " + exception.Message, exception);
            }
            // A queued removal keeps the selection and only reports that it was queued.
            if (result.Queued)
            {
                host.Feedback(
                    GameServersViewModel.QueuedRemovalFeedback(result.DisplayName) +
                    (confirmation.DeleteOffsiteCopies ? " " +
                    RemovalRules.QueuedDeleteFeedback(result.DisplayName) : string.Empty),
                    FeedbackKind.Info);
                return;
            }
            // The selection is cleared before the host reloads, so the removed profile is no
            // longer selected.
            ClearSelection();
            await host.LoadProfileAsync();
            host.Feedback(
                "Permanently deleted " + result.DisplayName + ", its managed files and local profile" +
                (firewallWasRemoved ? ", including its Peldedex-managed Windows Firewall access rules" : string.Empty) +
                $" ({result.DeletedPathCount:N0} managed paths removed).",
                FeedbackKind.Success);
            // Offsite copies are deleted only after local removal completed and only when the user
            // ticked that option.
            if (confirmation.DeleteOffsiteCopies)
            {
                OffsiteCopiesRemoval.Delete(
                    owner, owner.Client, profileId, result.DisplayName);
            }
        });
    /// <summary>
    /// Returns true only when the user chose to update first. Pending edits are flushed before the
    /// gallery opens.
    /// </summary>
    public async Task<bool> OpenAddGameServerGalleryAsync()
    {
        var requestedPeldedexUpdates = false;
        await owner.RunUiOperationAsync(async () =>
        {
            await FlushPendingServerSettingsAsync();
            var add = new AddGameServerWindow(owner.Client)
            {
                ExistingServers = [.. servers.Profiles.Values]
            };
            owner.ShowDialog(add);
            if (add.RequestedPeldedexUpdates)
            {
                requestedPeldedexUpdates = true;
                host.NavigateToSection("Updates");
                host.Feedback("Update Peldedex first, then reopen the Game Gallery. No package or server was changed.", FeedbackKind.Info);
                return;
            }
            if (add.AddedProfile is null)
            {
                host.Feedback("Package gallery closed; no server profile was added.", FeedbackKind.Info);
                return;
            }
            // ProfileId is set before the reload; LoadAsync keeps an existing ProfileId when its
            // profile is loaded, so the new server stays selected.
            ProfileId = add.AddedProfile.Id;
            servers.InvalidateAdapterPackageCheck();
            await host.LoadProfileAsync();
            await host.RefreshAsync();
            if (add.AddedMessage is { } preserved)
            {
                host.Feedback(preserved, FeedbackKind.Success);
            }
            else
            {
                // The message and its kind depend on whether the new profile's cached installation
                // is still Installing.
                var addedInstallation = servers.InstallationStatuses.GetValueOrDefault(add.AddedProfile.Id);
                host.Feedback(addedInstallation?.State == GamePackageInstallationState.Installing
                    ? "Added " + add.AddedProfile.DisplayName + ". Peldedex is preparing the verified package provider, then installing and validating the package in the background."
                    : "Added " + add.AddedProfile.DisplayName + ". Its package-specific dashboard controls are ready.",
                    addedInstallation?.State == GamePackageInstallationState.Installing
                        ? FeedbackKind.Warning
                        : FeedbackKind.Success);
            }
        });
        // true tells the caller the user chose to update Peldedex instead of adding a game.
        return requestedPeldedexUpdates;
    }

    /// <summary>
    /// Pending edits are flushed first; the host reloads and refreshes only when at least one
    /// server was restored.
    /// </summary>
    public Task OpenRestoreFromOffsiteAsync() =>
        owner.RunUiOperationAsync(async () =>
        {
            await FlushPendingServerSettingsAsync();
            var window = new RestoreFromOffsiteWindow(owner.Client);
            owner.ShowDialog(window);
            if (!window.RestoredAny)
            {
                host.Feedback("Restore from offsite closed; no server was added.", FeedbackKind.Info);
                return;
            }
            await host.LoadProfileAsync();
            await host.RefreshAsync();
            host.Feedback("Servers restored from offsite are on the dashboard. They stay stopped until you start them.", FeedbackKind.Success);
        });
    /// <summary>
    /// Handles only the "core-keeper" and "windrose" text boxes listed here. Returns false with no
    /// selection, for any other input, or when the server state disallows edits; otherwise it
    /// writes the tile and records the edit.
    /// </summary>
    public bool EditorInputChanged(string inputName, string text)
    {
        if (ProfileId is not { } profileId)
        {
            return false;
        }

        // && binds tighter than ||, so the check below rejects an input matching neither package,
        // or any input while the game cannot be modified.
        var isCoreKeeper = IsActiveCoreKeeper &&
            inputName is "WorldNameTextBox" or "MaxPlayersTextBox" or "PortTextBox";
        var isWindRose = string.Equals(ActiveProfile?.Package.PackageId, "windrose", StringComparison.Ordinal) &&
            inputName is "WindRoseServerNameTextBox" or "WindRoseMaxPlayersTextBox";
        if (!isCoreKeeper && !isWindRose ||
            !GameServersViewModel.CanModifyGame(LastServerState))
        {
            return false;
        }
        var entry = servers.Cards.FirstOrDefault(card => card.ProfileId == ProfileId.Value);
        // The port id comes from the tile and is null when the tile has no single port setting or
        // no tile exists.
        var settingId = inputName switch
        {
            "WorldNameTextBox" => "world-name",
            "MaxPlayersTextBox" => "max-players",
            "PortTextBox" => entry is null ? null : GameServersViewModel.SinglePortSettingId(entry),
            "WindRoseServerNameTextBox" => "server-name",
            "WindRoseMaxPlayersTextBox" => "max-players",
            _ => null
        };
        // Nothing is recorded when no setting id is found, the tile is missing, or the tile
        // rejects the value.
        if (settingId is null || entry is null || !GameServersViewModel.TrySetTileSettingValue(entry, settingId, text))
        {
            return false;
        }

        var settingName = inputName switch
        {
            "WorldNameTextBox" => "World name",
            "MaxPlayersTextBox" => "Maximum players",
            "PortTextBox" => "Direct-connect port",
            "WindRoseServerNameTextBox" => "Server name",
            "WindRoseMaxPlayersTextBox" => "Maximum players",
            _ => "Server setting"
        };
        // RecordEdit schedules the debounced save, which is why the feedback says the save waits
        // until typing pauses.
        RecordEdit(ProfileId!.Value, settingName, text);
        host.Feedback($"Server setting — {PendingSettingName} changed to {PendingSettingValue}; saving after you pause typing…", FeedbackKind.Warning);
        return true;
    }
}
