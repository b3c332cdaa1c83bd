/*
 * Shows the selected profile's management details and keeps its server tiles up to date. It also
 * makes sure the Windows Firewall rules are in place before a server lifecycle action, asking the
 * service over the pipe client. RefreshAsync fetches the selected profile's status, then refreshes
 * management details, server cards and telemetry, in that order. RefreshServerCardsAsync drops
 * every per-profile cache entry whose profile has left the inventory, then refreshes at most four
 * cards at a time. Each card fills the shared dictionaries keyed by profile id, and firewall
 * status and connection tests are fetched only on ten-second cycles. The firewall path asks for
 * status, removes obsolete rules or gets Public-profile consent, applies the rules, and then
 * checks that every rule is present.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.Runtime;

namespace Peldedex.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Text fields are always written from the given details, but capabilities and the package
    /// accent change only when the details belong to the active profile.
    /// </summary>
    private void RenderManagementDetails(ServerManagementDetailsResult details)
    {
        // Reads the field once so the id check and the calls below use the same profile object.
        var activeProfile = _activeProfile;
        if (activeProfile?.Id == details.ProfileId)
        {
            _activeCapabilities = NativePresentationRules.ResolveCapabilities(activeProfile, details);
            ApplySelectedPackageAccent(activeProfile);
        }

        PackageVersionText.Text = EmptyAsDash(details.Package.PackageVersion);
        DetailsDesiredStateText.Text = details.Status.DesiredState.ToString();
        DetailsPidText.Text = details.Status.ProcessId?.ToString() ?? "—";
        UpdateProviderText.Text = EmptyAsDash(details.Package.UpdateProvider);
        SteamAppText.Text = details.Package.SteamAppId?.ToString() ?? "Not applicable";
        GameVersionText.Text = EmptyAsDash(details.Package.GameVersion);
        // The format gives local time on a 12-hour clock with an AM/PM designator.
        LastUpdateCheckText.Text = details.Package.LastUpdateCheckUtc is { } checkedAt
            ? checkedAt.ToLocalTime().ToString("yyyy-MM-dd h:mm:ss tt")
            : "Not checked yet";
        // With state "Idle" and a blank detail the result is "Idle". With a blank state and detail
        // "x" it is "— · x".
        var maintenance = string.IsNullOrWhiteSpace(details.Package.MaintenanceDetail)
            ? EmptyAsDash(details.Package.MaintenanceState)
            : $"{EmptyAsDash(details.Package.MaintenanceState)} · {details.Package.MaintenanceDetail}";
        MaintenanceText.Text = maintenance;
        // The WindRose settings boxes are filled only when the active profile is not Core Keeper.
        if (!IsActiveCoreKeeper)
        {
            PopulateWindRoseSettings(details.Settings);
        }
    }

    /// <summary>
    /// Returns without touching the boxes when the profile has edits that are not yet persisted, so
    /// a periodic refresh never overwrites what the user is typing.
    /// </summary>
    private void PopulateWindRoseSettings(IReadOnlyList<EditableServerSetting> settings)
    {
        if (NativePresentationRules.HasPendingProfileEdits(
                _dirtyProfileId,
                _profileId,
                _editGeneration,
                _persistedEditGeneration))
        {
            return;
        }

        // The flag is true only while these controls are written by code, and the finally block
        // clears it even if a step below throws.
        _populatingProfile = true;
        try
        {
            // SingleOrDefault throws if two settings share an id. A missing id gives null, which
            // leaves the box empty and falls back to the default tooltip.
            var name = settings.SingleOrDefault(setting => string.Equals(setting.Id, "server-name", StringComparison.Ordinal));
            var maxPlayers = settings.SingleOrDefault(setting => string.Equals(setting.Id, "max-players", StringComparison.Ordinal));
            WindRoseServerNameTextBox.Text = name?.Value ?? string.Empty;
            WindRoseMaxPlayersTextBox.Text = maxPlayers?.Value ?? string.Empty;
            WindRoseServerNameTextBox.ToolTip = name?.HelpText ?? "The non-secret ServerName property from WindRose's R5/ServerDescription.json.";
            WindRoseMaxPlayersTextBox.ToolTip = maxPlayers?.HelpText ?? "The non-secret MaxPlayerCount property from WindRose's R5/ServerDescription.json.";
            // An empty list means the settings file has not been produced yet, so a
            // start-then-stop hint is shown instead of the loaded message.
            WindRoseSettingsSourceText.Text = settings.Count == 0
                ? "This WindRose build has not produced R5/ServerDescription.json yet. Start then stop it once; Peldedex will read its non-secret settings without replacing unknown JSON fields."
                : "Loaded from R5/ServerDescription.json. Peldedex preserves unrelated and unknown JSON properties when these stopped-only values are saved.";
            WindRoseSettingsSourceText.Foreground = (Brush)FindResource("MutedBrush");
            ResetInputAppearance();
        }
        finally
        {
            _populatingProfile = false;
        }
    }

    /// <summary>
    /// Null, empty or whitespace-only input becomes an em dash. Any other value is returned as it
    /// is, without trimming.
    /// </summary>
    private static string EmptyAsDash(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "—" : value!;

    /// <summary>
    /// Returns null if the user cancels, false when the active firewall profile does not include
    /// Public (no prompt is shown), and true after an explicit approval. It always updates the
    /// network-profile label first.
    /// </summary>
    private bool? ConfirmFirewallProfileScope(string serverDisplayName)
    {
        var firewallProfile = GetActiveFirewallProfile();
        FirewallProfileText.Text = $"Network profile: {firewallProfile.DisplayName}";
        var includePublic = false;
        if (firewallProfile.IncludesPublic)
        {
            if (!DsmDialogWindow.Confirm(
                    owner: this,
                    title: "Confirm Public firewall profile — Peldedex",
                    heading: "Allow this server profile to request Public Windows Firewall rules?",
                    message: $"Windows reports that this computer is currently using the Public firewall profile.\n\nThis confirmation records explicit permission for {serverDisplayName}'s package-declared inbound rules on Public networks. It does not change Windows Firewall by itself. If you continue, Peldedex Service may show one User Account Control prompt to start or reuse its bounded Windows Firewall authorization broker before applying the exact executable-scoped rules.\n\nUse Public-profile access only on a controlled, trusted network. Router/DD-WRT forwarding remains a separate setting.\n\nAllow this profile to request the Public rules?",
                    acceptButtonText: "Allow Public Profile",
                    kind: DsmDialogKind.Warning,
                    cancelButtonText: "Cancel",
                    showCancelButton: true))
            {
                // Cancelling reports that Windows Firewall was not changed, and the null return
                // makes the caller stop.
                SetFeedback("Windows Access cancelled; Windows Firewall was not changed.", FeedbackKind.Info);
                return null;
            }
            includePublic = true;
        }
        return includePublic;
    }

    /// <summary>
    /// Does nothing for a profile that is not cached. Otherwise it replaces the cached record
    /// through a with-expression and, if that profile is selected, updates the active profile and
    /// consent field too.
    /// </summary>
    private void CacheFirewallConsent(Guid profileId, bool allowPublicFirewallProfile)
    {
        if (_serverProfiles.TryGetValue(profileId, out var cachedProfile))
        {
            var updatedCachedProfile = cachedProfile with { AllowPublicFirewallProfile = allowPublicFirewallProfile };
            _serverProfiles[profileId] = updatedCachedProfile;
            if (_profileId == profileId)
            {
                _activeProfile = updatedCachedProfile;
                _allowPublicFirewallProfile = allowPublicFirewallProfile;
            }
        }
    }

    /// <summary>
    /// Returns true when the lifecycle action may go on and false when the user cancelled Public
    /// consent. It throws when the rules cannot be confirmed. Callers can pass a profile and state
    /// captured earlier, so the check uses those rather than whatever is selected after an await.
    /// </summary>
    private async Task<bool> EnsureFirewallRulesBeforeLifecycleAsync(
        ServerProfile? capturedProfile = null,
        ServerState? capturedState = null)
    {
        // Throws before any pipe call when neither a captured nor an active profile exists.
        var trustedProfile = capturedProfile ?? _activeProfile ?? throw new InvalidOperationException("No game profile is selected.");
        var profileId = trustedProfile.Id;
        var displayName = trustedProfile.Package.DisplayName;
        var allowPublic = trustedProfile.AllowPublicFirewallProfile;
        var firewallState = capturedState ?? _lastServerState;
        var status = await _client.SendAsync<ServerIdPayload, ServerFirewallStatusResult>(
            PipeOperation.GetServerFirewallStatus,
            new ServerIdPayload(profileId));
        // Caches each status result so tiles show the newest firewall state even if this method
        // throws later.
        _serverFirewallStatuses[profileId] = status;
        // When the mode needs no managed rules, any leftover Peldedex rule must be removed first.
        // A rule that is still present after removal stops the start with an exception.
        if (!status.IsNecessary)
        {
            if (status.AnyRulePresent)
            {
                SetFeedback($"Waiting for Windows authorization to remove {displayName}'s obsolete Peldedex-managed firewall rules…", FeedbackKind.Warning);
                status = await _client.SendAsync<ServerIdPayload, ServerFirewallStatusResult>(
                    PipeOperation.RemoveServerFirewallRules,
                    new ServerIdPayload(profileId));
                _serverFirewallStatuses[profileId] = status;
                if (status.AnyRulePresent)
                {
                    throw new InvalidOperationException($"Windows still reports an obsolete Peldedex-managed firewall rule for {displayName}. Peldedex did not start the server. Close Windows Access and try again. {status.Summary}");
                }
            }
            SetFeedback($"{displayName}'s active connection mode does not require Peldedex-managed Windows access rules, and no obsolete Peldedex rules remain; continuing…", FeedbackKind.Success);
            return true;
        }

        // Skips authorization entirely when every rule already exists.
        if (status.AllRulesPresent)
        {
            SetFeedback($"Every exact {displayName} Windows Firewall rule is ready; continuing…", FeedbackKind.Success);
            return true;
        }

        // If Public consent is missing and the captured state does not allow changes to the game,
        // this throws rather than prompting. The message tells the user to stop the server first.
        var firewallProfile = GetActiveFirewallProfile();
        if (firewallProfile.IncludesPublic
            && !allowPublic
            && !CanModifyGame(firewallState))
        {
            throw new InvalidOperationException($"Windows is currently using the Public firewall profile, but this running server has not been authorized for Public-profile rules. Stop {displayName}, choose Windows Access Closed, explicitly approve Public-profile access, and then Start or Restart the server. Peldedex did not stop the server or change Windows Firewall.");
        }
        // Prompts only when Public is in use and no consent is stored. A stored consent skips the
        // dialog.
        if (firewallProfile.IncludesPublic && !allowPublic)
        {
            var consent = ConfirmFirewallProfileScope(displayName);
            if (consent is null)
            {
                return false;
            }
            // Records the consent locally before applying, so the cached and active profile match
            // what is sent in the apply payload.
            CacheFirewallConsent(profileId, consent.Value);
            allowPublic = consent.Value;
        }

        SetFeedback($"Waiting for Windows authorization to apply {displayName}'s exact fixed-port and/or executable application-access rules…", FeedbackKind.Warning);
        status = await _client.SendAsync<ApplyServerFirewallRulesPayload, ServerFirewallStatusResult>(
            PipeOperation.ApplyServerFirewallRules,
            new ApplyServerFirewallRulesPayload(profileId, allowPublic));
        _serverFirewallStatuses[profileId] = status;
        // The apply call counts as success only if the service then reports every rule present. A
        // partial result throws with the service summary.
        if (!status.AllRulesPresent)
        {
            throw new InvalidOperationException($"Windows did not report every exact {displayName} access rule as ready after authorization. {status.Summary}");
        }

        SetFeedback($"Every exact {displayName} Windows Firewall access rule is ready; continuing…", FeedbackKind.Success);
        return true;
    }

    /// <summary>
    /// The status call runs first, so a failure there propagates before the service is marked
    /// online. The later steps run one after another, in order.
    /// </summary>
    private async Task RefreshAsync()
    {
        EnsureProfileLoaded();
        var status = await _client.SendAsync<ServerIdPayload, ServerStatus>(
            PipeOperation.GetServerStatus,
            new ServerIdPayload(_profileId!.Value));
        _serviceOnline = true;
        SetServiceState(ReadinessState.Ready, "Peldedex engine Ready");
        RenderStatus(status);
        await RefreshManagementDetailsBestEffortAsync();
        await RefreshServerCardsAsync();
        await RefreshTelemetryBestEffortAsync();
    }

    /// <summary>
    /// The busy flag and timestamp are set before the await, so the ten-minute gate in
    /// RefreshServerCardsAsync will not start a second check. A failed check therefore waits ten
    /// minutes before it is retried.
    /// </summary>
    private async Task CheckAdapterPackageVersionsAsync()
    {
        _adapterPackageCheckBusy = true;
        _lastAdapterPackageCheckUtc = DateTimeOffset.UtcNow;
        try
        {
            var catalog = await _client.SendAsync<GamePackageCatalogResult>(PipeOperation.RefreshGamePackageCatalog);
            _availableAdapterPackageVersions = catalog.AvailablePackageVersions;
        }
        catch
        {
            // Passive adapter checks never interrupt server management.
            _availableAdapterPackageVersions = new Dictionary<string, string>();
        }
        finally
        {
            _adapterPackageCheckBusy = false;
        }
    }

    private async Task RefreshServerCardsAsync()
    {
        // Starts a background catalog check only when startup inventory has finished loading, no
        // check is running, the service is online, and at least ten minutes have passed since the
        // last attempt.
        if (!_startupInventoryLoading
            && !_adapterPackageCheckBusy
            && _serviceOnline
            && DateTimeOffset.UtcNow - _lastAdapterPackageCheckUtc >= TimeSpan.FromMinutes(10))
        {
            // Not awaited, so card refresh does not wait for it. The method catches its own
            // errors.
            _ = CheckAdapterPackageVersionsAsync();
        }
        _satelliteRuntimeStatus = await GetSatelliteRuntimeStatusBestEffortAsync();

        var servers = await ReadServerInventoryAsync();
        var currentIds = servers.Select(server => server.ProfileId).ToHashSet();
        // Keys are copied with ToArray because removing entries while enumerating the live key
        // collection would throw.
        foreach (var removedId in _serverProfiles.Keys.Where(id => !currentIds.Contains(id)).ToArray())
        {
            _serverProfiles.Remove(removedId);
            _installationStatuses.Remove(removedId);
            _serverCardRuntime.Remove(removedId);
            _serverManagementDetails.Remove(removedId);
            _installationEthernetSamples.Remove(removedId);
            _installationEthernetAttemptStarts.Remove(removedId);
            _lastInstallationEthernetSampleAtUtc.Remove(removedId);
            _connectionTests.Remove(removedId);
            _serverFirewallStatuses.Remove(removedId);
            _serverLogs.Remove(removedId);
        }

        // Computed once before the fan-out so every card in this pass agrees on whether to run the
        // slower firewall and connection checks.
        var refreshConnectionTests = DateTimeOffset.UtcNow - _lastConnectionTestRefreshUtc >= TimeSpan.FromSeconds(10);
        // The semaphore keeps at most four card refreshes in flight. The using block disposes it
        // only after WhenAll has finished.
        using (var overviewGate = new SemaphoreSlim(4))
        {
            await Task.WhenAll(servers.Select(async server =>
            {
                await overviewGate.WaitAsync();
                try
                {
                    await RefreshServerCardBestEffortAsync(server, refreshConnectionTests);
                }
                finally
                {
                    overviewGate.Release();
                }
            }));
        }
        // Only details whose profile is still cached and whose ProfileId matches their key supply
        // accent colours.
        ExternalAccessSection.SetProjectedPackageAccents(_serverManagementDetails
            .Where(pair => _serverProfiles.ContainsKey(pair.Key) && pair.Value.ProfileId == pair.Key)
            .ToDictionary(pair => pair.Key, pair => pair.Value.Package.AccentColor));
        if (refreshConnectionTests)
        {
            // The timestamp is set after the pass, so the ten-second interval is counted from when
            // the tests finished.
            _lastConnectionTestRefreshUtc = DateTimeOffset.UtcNow;
        }
        await RefreshDurablePeldedexActivityBestEffortAsync();
        UpdateServerCards(servers);
        // Re-renders the selected profile's installation status from the cache this pass has just
        // filled.
        if (_profileId is { } selectedProfileId && _installationStatuses.TryGetValue(selectedProfileId, out var status))
        {
            RenderInstallationStatus(status);
        }
    }

    /// <summary>
    /// Each step catches its own failures, so one unreachable profile never fails the whole
    /// inventory refresh.
    /// </summary>
    private async Task RefreshServerCardBestEffortAsync(ServerListItem server, bool refreshConnectionTests)
    {
        // The profile is fetched only once and then kept in the cache. If that fetch fails, the
        // card is skipped for this pass.
        if (!_serverProfiles.ContainsKey(server.ProfileId))
        {
            try
            {
                _serverProfiles[server.ProfileId] = await _client.SendAsync<ServerIdPayload, ServerProfile>(
                    PipeOperation.GetServerProfile,
                    new ServerIdPayload(server.ProfileId));
            }
            catch
            {
                return;
            }
        }

        // The previous status is kept before it is overwritten, so changes in update time and
        // state can be detected below.
        var prior = _installationStatuses.GetValueOrDefault(server.ProfileId);
        GamePackageInstallationResult result;
        try
        {
            result = await _client.SendAsync<ServerIdPayload, GamePackageInstallationResult>(
                PipeOperation.GetPackageInstallationStatus,
                new ServerIdPayload(server.ProfileId));
        }
        catch
        {
            return;
        }
        _installationStatuses[server.ProfileId] = result.Status;
        RecordInstallationEthernetSample(result.Status);
        try
        {
            _serverCardRuntime[server.ProfileId] = await _client.SendAsync<ServerIdPayload, ServerTelemetryResult>(
                PipeOperation.GetServerTelemetry,
                new ServerIdPayload(server.ProfileId));
        }
        catch
        {
            // A failed telemetry call removes the old entry instead of showing stale numbers.
            _serverCardRuntime.Remove(server.ProfileId);
        }

        // Details are fetched again when none are cached, when the installation status's update
        // time changed, or when the server state differs from the cached details' state.
        if (!_serverManagementDetails.TryGetValue(server.ProfileId, out var managementDetails)
            || prior?.UpdatedAtUtc != result.Status.UpdatedAtUtc
            || managementDetails.Status.State != server.State)
        {
            try
            {
                var details = await _client.SendAsync<ServerIdPayload, ServerManagementDetailsResult>(
                    PipeOperation.GetServerManagementDetails,
                    new ServerIdPayload(server.ProfileId));
                _serverManagementDetails[server.ProfileId] = details;
                // Only the selected profile's details are also stored as the current details and
                // rendered.
                if (_profileId == server.ProfileId)
                {
                    _managementDetails = details;
                    RenderManagementDetails(details);
                }
            }
            catch
            {
                // The normal tile still renders from trusted inventory/status.
            }
        }

        // The log is fetched only for a tile whose details section is expanded.
        var expandedTile = _serverCards.FirstOrDefault(card => card.ProfileId == server.ProfileId);
        if (expandedTile?.IsDetailsExpanded == true)
        {
            await RefreshTileLogBestEffortAsync(server.ProfileId);
        }

        // Details may be null here if they were never fetched, and ResolveCapabilities receives
        // that null.
        var capabilities = NativePresentationRules.ResolveCapabilities(
            _serverProfiles[server.ProfileId],
            _serverManagementDetails.GetValueOrDefault(server.ProfileId));

        // Firewall status is only refreshed on ten-second passes. On failure the cached entry is
        // removed rather than kept stale.
        if (refreshConnectionTests)
        {
            try
            {
                _serverFirewallStatuses[server.ProfileId] = await _client.SendAsync<ServerIdPayload, ServerFirewallStatusResult>(
                    PipeOperation.GetServerFirewallStatus,
                    new ServerIdPayload(server.ProfileId));
            }
            catch
            {
                _serverFirewallStatuses.Remove(server.ProfileId);
            }
        }

        // Connection tests also need the capability, so packages without connection-test support
        // are never probed.
        if (refreshConnectionTests && capabilities.SupportsConnectionTest)
        {
            try
            {
                _connectionTests[server.ProfileId] = await _client.SendAsync<ServerIdPayload, ConnectionTestResult>(
                    PipeOperation.TestConnection,
                    new ServerIdPayload(server.ProfileId));
            }
            catch
            {
                _connectionTests.Remove(server.ProfileId);
            }
        }

        var displayName = _serverProfiles[server.ProfileId].DisplayName;
        // Checks whether any shown activity still follows this package's installation. That answer
        // feeds into whether the result is reported.
        var hasActiveInstallationActivity = _activities.Any(activity => NativePresentationRules
            .ShouldReconcilePackageInstallationActivity(
                activity.Title,
                activity.Status,
                displayName,
                result.Status.State));
        // Reports a result only when the rules judge the change from the prior state worth
        // reporting. Installed gives success, paused gives a warning with a resume hint, and
        // anything else is an error with the service message.
        if (NativePresentationRules.ShouldReportPackageInstallationResult(
                prior?.State,
                result.Status.State,
                hasActiveInstallationActivity))
        {
            // The card's own feedback is cleared before the window-level message is set, tagged
            // with the package name.
            _serverCards.FirstOrDefault(card => card.ProfileId == server.ProfileId)?.ClearFeedback();
            var paused = NativePresentationRules.IsInstallationPaused(result.Status);
            SetFeedback(
                result.Status.State == GamePackageInstallationState.Installed
                    ? $"Package installation and validation completed for {displayName}. Start Server is now available."
                    : paused
                        ? $"Install paused for {displayName}. Choose Resume Install to continue the download."
                        : $"Package installation failed for {displayName}: {result.Status.Message}",
                result.Status.State == GamePackageInstallationState.Installed
                    ? FeedbackKind.Success
                    : paused ? FeedbackKind.Warning : FeedbackKind.Error,
                $"{displayName} package");
        }
    }

    /// <summary>
    /// Returns null on any failure, and also when the response or its status is null, so inventory
    /// refresh always goes on.
    /// </summary>
    private async Task<SatelliteRuntimeStatus?> GetSatelliteRuntimeStatusBestEffortAsync()
    {
        try
        {
            return (await _webClient.GetFromJsonAsync<SatelliteRuntimeResponse>(LocalSatelliteStatusUri))?.Status;
        }
        catch
        {
            // Satellite status must never block the server inventory.
            return null;
        }
    }
}
