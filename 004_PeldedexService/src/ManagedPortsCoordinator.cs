/*
 * Reads and changes a router's port-forwarding table so that the inbound ports needed by installed
 * game server profiles are forwarded to the right host. Requirements are rebuilt from server
 * profiles on each call. Router rules are read through a driver resolved from the registry, or
 * through a fixed DdwrtManagedPortsRouterDriver fallback when no registry is composed. Each
 * requirement is then classified against the rules to build a status with per-requirement rows,
 * extra rows, conflicts and a verification summary. Read results are cached as evidence for ten
 * minutes, and a status gate serializes refreshes. Save, preference, apply, retarget, take-over
 * and delete calls each run under a separate mutation gate and return a status built from a fresh
 * router read.
 */
using System.Net.Sockets;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.ManagedPorts;
using Peldedex.Core.Networking;
using Peldedex.Core.Persistence;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service;

/// <summary>Serializes router-table access and refreshes evidence after every observed router mutation.</summary>
internal sealed class ManagedPortsCoordinator
{
    private readonly IManagedPortsConfigurationStore configurationStore;
    private readonly ManagedPortsSecretStore secretStore;
    private readonly ServerProfileStore profileStore;
    private readonly IDdwrtPortForwardingClient client;
    private readonly GameAdapterRuntimeProfileResolver? runtimeProfileResolver;
    private readonly ManagedPortsRouterDriverRegistry? routerDrivers;
    private readonly ILogger<ManagedPortsCoordinator>? logger;
    /// <summary>
    /// Serializes evidence refreshes. When several status callers find stale evidence at once, one
    /// of them reads the router and the others reuse its result after they get the gate.
    /// </summary>
    private readonly SemaphoreSlim statusGate = new(1, 1);
    /// <summary>
    /// Kept separate from statusGate because every mutation ends by calling GetStatusAsync, which
    /// takes statusGate while mutationGate is still held. A single gate would block that call.
    /// Plain status reads never take this gate, so they can run while a mutation is in progress.
    /// </summary>
    private readonly SemaphoreSlim mutationGate = new(1, 1);
    /// <summary>
    /// Read without a lock on the GetStatusAsync fast path and written by refreshes and mutations,
    /// so it is volatile. Null forces the next status call to read the router.
    /// </summary>
    private volatile RouterEvidence? cachedEvidence;
    /// <summary>
    /// Holds the last progress value reported by any driver resolution through DetectionSink. It is
    /// never reset, so after the first detection its candidates take precedence over the registry
    /// defaults.
    /// </summary>
    private volatile ManagedPortsRouterDetectionProgress? detectionProgress;

    /// <summary>
    /// Evidence is reused only while its age is strictly below this. Evidence checked 9 minutes ago
    /// is reused; evidence checked 10 minutes ago or earlier is read again.
    /// </summary>
    private static readonly TimeSpan StatusRefreshInterval = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Without routerDrivers, reads and writes use DdwrtManagedPortsRouterDriver over client.
    /// Without runtimeProfileResolver, any managed profile with SchemaVersion 2 makes requirement
    /// building throw, which fails every status and mutation call.
    /// </summary>
    public ManagedPortsCoordinator(
        IManagedPortsConfigurationStore configurationStore,
        ManagedPortsSecretStore secretStore,
        ServerProfileStore profileStore,
        IDdwrtPortForwardingClient client,
        GameAdapterRuntimeProfileResolver? runtimeProfileResolver = null,
        ManagedPortsRouterDriverRegistry? routerDrivers = null,
        ILogger<ManagedPortsCoordinator>? logger = null)
    {
        this.configurationStore = configurationStore;
        this.secretStore = secretStore;
        this.profileStore = profileStore;
        this.client = client;
        this.runtimeProfileResolver = runtimeProfileResolver;
        this.routerDrivers = routerDrivers;
        this.logger = logger;
    }

    /// <summary>
    /// Builds a new sink on each access. Its Report writes straight into detectionProgress, so
    /// progress from the latest resolve call replaces earlier values whichever operation started
    /// it.
    /// </summary>
    private IProgress<ManagedPortsRouterDetectionProgress> DetectionSink => new DetectionProgressSink(store => detectionProgress = store);

    /// <summary>
    /// Returns the latest reported progress when there is one. Otherwise it builds a snapshot
    /// stamped with the current time whose candidates come from the cached evidence if it lists
    /// any, else from the registry's supported candidates for the last matched driver, else from an
    /// empty list.
    /// </summary>
    public ManagedPortsRouterDetectionProgress GetRouterDetectionProgress() =>
        detectionProgress ?? new ManagedPortsRouterDetectionProgress(false, DateTimeOffset.UtcNow,
            cachedEvidence?.Status.RouterCandidates is { Count: > 0 } evidenceCandidates ? evidenceCandidates
            : routerDrivers?.SupportedCandidates(cachedEvidence?.Status.Configuration.LastMatchedRouterDriverId) ?? []);

    /// <summary>
    /// Uses the candidates from the last detection progress. It falls back to the registry list
    /// when there is no progress or its Candidates is null, and to an empty list when there is no
    /// registry.
    /// </summary>
    private IReadOnlyList<ManagedPortsRouterCandidate> CurrentCandidates(ManagedPortsConfiguration configuration) => detectionProgress?.Candidates
        ?? routerDrivers?.SupportedCandidates(configuration.LastMatchedRouterDriverId) ?? [];

    /// <summary>
    /// Builds the desired endpoint list, refreshing router evidence only when stale, forced, or for a different
    /// saved configuration or password state.
    /// </summary>
    public async Task<ManagedPortsStatus> GetStatusAsync(CancellationToken cancellationToken = default, bool force = false)
    {
        // Configuration, password presence and requirements are read on every call, even when
        // cached evidence is reused. Profile changes therefore show up at once; only the router
        // table is cached.
        var configuration = await configurationStore.GetAsync(cancellationToken).ConfigureAwait(false);
        var hasPassword = await secretStore.HasPasswordAsync(cancellationToken).ConfigureAwait(false);
        var requirements = await GetRequirementsAsync(cancellationToken).ConfigureAwait(false);
        // force skips the cache entirely, so a forced call always reads the router even when the
        // evidence is fresh.
        var evidence = force ? null : cachedEvidence;
        if (evidence is null || !IsFresh(evidence, configuration, hasPassword))
        {
            // Checks again after taking the gate, because a caller that held it may have just
            // stored fresh evidence, and a second router read would be wasted.
            await statusGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                evidence = force ? null : cachedEvidence;
                if (evidence is null || !IsFresh(evidence, configuration, hasPassword))
                {
                    var captured = await ReadRouterEvidenceAsync(configuration, hasPassword, cancellationToken).ConfigureAwait(false);
                    // CheckedAtUtc is stamped once the read completes, so the ten-minute window
                    // counts from the end of the read. Failure results are stamped and cached the
                    // same way. They are reused until they age out, the configuration or password
                    // state changes, or a caller forces a read.
                    var current = captured with { Status = captured.Status with { CheckedAtUtc = DateTimeOffset.UtcNow } };
                    cachedEvidence = current;
                    evidence = current;
                }
            }
            finally
            {
                statusGate.Release();
            }
        }

        // Projection runs outside the gate and uses the requirements read at the start of this
        // call, not the ones current when the evidence was captured.
        return ProjectRequirements(evidence, requirements);
    }

    /// <summary>
    /// Uses value equality on the configuration record, so any saved change, such as a new router
    /// address or the enabled flag, makes the evidence stale at once. A status without CheckedAtUtc
    /// always counts as stale.
    /// </summary>
    private static bool IsFresh(RouterEvidence evidence, ManagedPortsConfiguration configuration, bool hasPassword) =>
        evidence.Status.Configuration == configuration
        && evidence.Status.HasRouterPassword == hasPassword
        && evidence.Status.CheckedAtUtc is { } at
        && DateTimeOffset.UtcNow - at < StatusRefreshInterval;

    private ManagedPortsStatus ProjectRequirements(RouterEvidence evidence, IReadOnlyList<ManagedPortRequirement> requirements)
    {
        var status = evidence.Status;
        // The host's LAN address is looked up only when the router was read. Classify compares
        // rule targets against it to decide whether an exact rule points at this host.
        var lanIpv4 = status.IsReachable ? LocalLanIpv4Resolver.TryDiscover(status.Configuration.RouterAddress) : null;
        // When the router was not read, every requirement becomes Missing with no rule, and the
        // reason is chosen in order. For example, if management is on and a password is saved but
        // the address is blank, the reason is "Not checked yet."
        var rows = requirements.Select(requirement => status.IsReachable
            ? Classify(requirement, evidence.Rules, lanIpv4)
            : new ManagedPortRuleStatus(
                requirement,
                ManagedPortRuleState.Missing,
                null,
                !status.Configuration.Enabled
                    ? "Management is turned off."
                    : !status.HasRouterPassword || string.IsNullOrWhiteSpace(status.Configuration.RouterAddress)
                        ? "Not checked yet."
                        : "Router could not be checked."))
            .ToArray();
        // Router rows are numbered from 1 in table order. Their flag marks rows whose application
        // name starts with '*', which is the marker this code treats as Peldedex-managed.
        var projected = status with
        {
            Rules = rows,
            PortConflicts = status.IsReachable ? ManagedPortConflictDetector.Find(evidence.Rules) : [],
            AdditionalRules = status.IsReachable ? ProjectAdditionalRules(evidence.Rules, requirements, rows) : [],
            RouterRows = status.IsReachable
                ? evidence.Rules.Select((rule, index) => new ManagedPortRouterRow(index + 1, rule, rule.Application.StartsWith('*'))).ToArray()
                : null,
            RouterRowsSource = status.IsReachable ? DescribeRowsSource(status.RouterIdentity) : null,
            Verification = status.IsReachable ? Verify(rows) : null
        };
        return projected;
    }

    /// <summary>Names the vendor form the router rows were read from.</summary>
    internal static string DescribeRowsSource(ManagedPortsRouterIdentity identity) => identity.DriverId switch
    {
        "dd-wrt" => "DD-WRT Port Range Forwarding form, read over HTTP",
        "openwrt-luci" => "OpenWrt firewall redirect sections, read over ubus",
        "pfsense" => "pfSense Firewall > NAT > Port Forward page, read over HTTPS",
        "opnsense" => "OPNsense Destination NAT rules, read over its REST API",
        "mikrotik-routeros" => "MikroTik RouterOS firewall NAT rules, read over its REST API",
        "upnp-igd" => "the router's UPnP service (IGD port mappings), read over SOAP. The UPnP table can take up to a minute to reflect changes made on the router",
        _ => identity.DisplayName
    };

    /// <summary>
    /// Summarises how many required forwards the router just read is serving correctly for this host.
    /// </summary>
    internal static ManagedPortsVerification Verify(IReadOnlyList<ManagedPortRuleStatus> projected)
    {
        // An empty requirement list counts as verified with zero of zero, so a host with no
        // managed games reports success rather than failure.
        var required = projected.Count;
        if (required == 0)
        {
            return new ManagedPortsVerification(0, 0, true, "No installed game server requires a router forward yet; nothing to verify.");
        }

        var present = projected.Count(rule => rule.State == ManagedPortRuleState.Present);
        // The wording follows the count. One requirement gives "forward is"; two or more give
        // "forwards are".
        if (present == required)
        {
            return new ManagedPortsVerification(required, present, true,
                $"All {required} required forward{(required == 1 ? " is" : "s are")} present on the router, enabled and pointing at this host.");
        }

        var missing = projected.Count(rule => rule.State == ManagedPortRuleState.Missing);
        // Unresolved counts every state other than Present and Missing: ForeignManaged,
        // OwnedLegacy, Conflict and Unsupported. For example, 5 required with 3 present and 1
        // missing gives 1 unresolved and the text "3 of 5 … ; 1 missing, 1 pointing elsewhere or
        // conflicting."
        var unresolved = required - present - missing;
        var parts = new List<string>(2);
        if (missing != 0)
        {
            parts.Add($"{missing} missing");
        }

        if (unresolved != 0)
        {
            parts.Add($"{unresolved} pointing elsewhere or conflicting");
        }

        return new ManagedPortsVerification(required, present, false,
            $"{present} of {required} required forwards are present and pointing at this host; {string.Join(", ", parts)}. See the cards above; Apply sets the missing ones.");
    }

    private async Task<RouterEvidence> ReadRouterEvidenceAsync(ManagedPortsConfiguration configuration, bool hasPassword, CancellationToken cancellationToken)
    {
        // The gateway is found before the early returns, so even a disabled or unconfigured status
        // carries it.
        var gateway = DdwrtPortForwardingClient.DiscoverGatewayIpv4(configuration.RouterAddress);
        // When management is off, the router is never contacted. Candidates still come from the
        // registry so a selection list can be shown.
        if (!configuration.Enabled)
        {
            return new RouterEvidence(
                new ManagedPortsStatus(configuration, gateway, hasPassword, false, "Managed Ports is turned off. Peldedex will not inspect, change, or retarget router forwarding rules.", [])
                {
                    RouterCandidates = routerDrivers?.SupportedCandidates(configuration.LastMatchedRouterDriverId) ?? []
                },
                []);
        }

        // A blank address or a missing password stops the read before any network call. Whitespace
        // counts as blank.
        if (string.IsNullOrWhiteSpace(configuration.RouterAddress) || !hasPassword)
        {
            return new RouterEvidence(
                new ManagedPortsStatus(configuration, gateway, hasPassword, false, "Enter the router address and password, then save to inspect forwarding rules.", [])
                {
                    RouterCandidates = routerDrivers?.SupportedCandidates(configuration.LastMatchedRouterDriverId) ?? []
                },
                []);
        }

        try
        {
            // HasPasswordAsync may report a password that then cannot be loaded. The
            // InvalidOperationException thrown here is caught below and turned into an unreachable
            // status instead of escaping.
            var password = await secretStore.GetPasswordAsync(cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException("The stored router password is unavailable. Enter it again in Peldedex Desktop.");

            IManagedPortsRouterOperations operations;
            ManagedPortsRouterDriverDescriptor driver;
            ManagedPortsRouterInventory inventory;
            if (routerDrivers is not null)
            {
                // Resolution reports progress through DetectionSink. If it is not confident, or
                // the registry has no operations for the chosen driver, a status is returned that
                // records the detection detail and marks the identity as unconfirmed, and the
                // router table is not read.
                var detection = await routerDrivers.ResolveAsync(configuration, password, cancellationToken, DetectionSink).ConfigureAwait(false);
                if (!detection.IsConfident || !routerDrivers.TryGetOperations(detection.Driver.Id, out var detectedOperations) || detectedOperations is null)
                {
                    return new RouterEvidence(new ManagedPortsStatus(configuration, gateway, true, false,
                            $"{detection.Detail} No router rules were changed.", [])
                    { RouterIdentity = new(detection.Driver.Id, detection.Driver.DisplayName, false, false, detection.Detail), RouterCandidates = CurrentCandidates(configuration) }, []);
                }

                operations = detectedOperations;
                driver = detection.Driver;
                // The returned configuration is used from here on, including in the status. If the
                // match was saved, the cached status therefore carries the configuration as
                // returned by the store's save.
                configuration = await RememberMatchAsync(configuration, driver.Id, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                // Fallback when no router driver registry is composed.
                operations = new DdwrtManagedPortsRouterDriver(client);
                driver = DdwrtManagedPortsRouterDriver.DescriptorValue;
            }

            // ValidateInventory throws InvalidDataException when there are more than 512 rows or a
            // rule fails validation. That exception is caught below, so an oversized or malformed
            // table gives an unreachable status rather than partial evidence.
            inventory = await operations.ReadInventoryAsync(configuration, password, cancellationToken).ConfigureAwait(false);
            var rules = inventory.Rules;
            ValidateInventory(rules);
            ManagedPortConflictDetector.Find(rules);
            // The detail mentions the detected gateway only when it exists and differs from the
            // configured address. It states that rules there were not inspected.
            return new RouterEvidence(
                new ManagedPortsStatus(configuration, gateway, true, true,
                    $"{driver.DisplayName} was read on {configuration.RouterAddress}." +
                        (gateway is not null && gateway != configuration.RouterAddress
                            ? $" This differs from the detected gateway {gateway}; rules on that gateway have not been inspected." : string.Empty), [])
                {
                    EmptyRows = inventory.EmptyRows,
                    RouterIdentity = new(driver.Id, driver.DisplayName, true, true, $"Peldedex identified {driver.DisplayName} on {configuration.RouterAddress}."),
                    RouterCandidates = CurrentCandidates(configuration)
                }, rules);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or InvalidOperationException or InvalidDataException)
        {
            // A cancellation requested by the caller is rethrown instead of being cached as a
            // failed read. A TaskCanceledException without caller cancellation, such as an HTTP
            // timeout, is logged and reported as an unreadable router. Exception types not listed
            // in the filter propagate to the caller unchanged.
            cancellationToken.ThrowIfCancellationRequested();
            logger?.LogWarning(
                "Managed Ports could not read the router table at {RouterAddress}: {Reason} ({ExceptionType})",
                configuration.RouterAddress, exception.Message, exception.GetType().Name);
            return new RouterEvidence(
                new ManagedPortsStatus(configuration, gateway, hasPassword, false,
                    "Peldedex could not identify and read a complete supported router forwarding table. Confirm the router address and credentials; no rules were changed.", [])
                {
                    RouterCandidates = CurrentCandidates(configuration)
                }, []);
        }
    }

    private async Task<ManagedPortsConfiguration> RememberMatchAsync(
        ManagedPortsConfiguration configuration, string driverId, CancellationToken cancellationToken)
    {
        // Skipping the save when nothing changed avoids a write on every read. Save failures keep
        // the old configuration, because remembering the match is only a convenience. A stored
        // configuration that changed since this read began is left as it is.
        if (string.Equals(configuration.LastMatchedRouterDriverId, driverId, StringComparison.OrdinalIgnoreCase)) return configuration;
        try
        {
            var stored = await configurationStore.GetAsync(cancellationToken).ConfigureAwait(false);
            if (stored != configuration) return configuration;
            // Driver ids that differ only in case already returned early, so this save runs only
            // for a different driver and only when the store still holds the configuration this
            // read started from.
            return await configurationStore.SaveAsync(configuration with { LastMatchedRouterDriverId = driverId }, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            // Listed storage failures are swallowed and the unsaved configuration is returned. The
            // caller's read still succeeds, and the match is attempted again on the next read.
            return configuration;
        }
    }

    /// <summary>Persists an explicit user choice of router driver.</summary>
    public Task<ManagedPortsStatus> PreferRouterDriverAsync(string driverId, CancellationToken cancellationToken = default) =>
        MutateAsync(() => PreferRouterDriverCoreAsync(driverId, cancellationToken), cancellationToken);

    /// <summary>
    /// Rejects unknown ids, and any id when no registry is composed, before the configuration is
    /// touched. It then requires management to be on.
    /// </summary>
    private async Task<ManagedPortsStatus> PreferRouterDriverCoreAsync(string driverId, CancellationToken cancellationToken)
    {
        if (routerDrivers is null || !routerDrivers.TryGetDescriptor(driverId, out var descriptor) || descriptor is null)
        {
            throw new InvalidDataException("That router driver is not compiled into this Peldedex build.");
        }

        var current = await configurationStore.GetAsync(cancellationToken).ConfigureAwait(false);
        EnsureEnabled(current);
        // Cleared before the save so no evidence from before the change can be served. The
        // configuration change alone would also make the old evidence stale through IsFresh.
        cachedEvidence = null;
        // Stores the registry descriptor's id rather than the caller's text, then forces a fresh
        // read that runs driver resolution again.
        await configurationStore.SaveAsync(current with { LastMatchedRouterDriverId = descriptor.Id }, cancellationToken).ConfigureAwait(false);
        return await RefreshAndCaptureAsync(cancellationToken).ConfigureAwait(false);
    }

    public Task<ManagedPortsStatus> SaveAsync(ManagedPortsSavePayload payload, CancellationToken cancellationToken = default)
    {
        return MutateAsync(() => SaveCoreAsync(payload, cancellationToken), cancellationToken);
    }

    private async Task<ManagedPortsStatus> SaveCoreAsync(ManagedPortsSavePayload payload, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // Asking to clear the password and also supplying a new one is rejected before anything is
        // stored.
        if (payload.ClearRouterPassword && !string.IsNullOrWhiteSpace(payload.RouterPassword))
        {
            throw new ArgumentException("Enter a DD-WRT password or clear it, not both.", nameof(payload));
        }

        cachedEvidence = null;
        var existing = await configurationStore.GetAsync(cancellationToken).ConfigureAwait(false);
        // Addresses are compared after trimming, so a change only in surrounding spaces keeps the
        // remembered driver. Any real address change blanks LastMatchedRouterDriverId so the
        // previous router's match is not reused.
        var configuration = existing.RouterAddress.Trim() == payload.Configuration.RouterAddress.Trim()
            ? payload.Configuration
            : payload.Configuration with { LastMatchedRouterDriverId = string.Empty };
        // The configuration is saved before the password. If the password step fails, the new
        // configuration is already stored. A blank password without the clear flag leaves the
        // stored password as it is.
        await configurationStore.SaveAsync(configuration, cancellationToken).ConfigureAwait(false);
        if (payload.ClearRouterPassword)
        {
            await secretStore.ClearPasswordAsync(cancellationToken).ConfigureAwait(false);
        }
        else if (!string.IsNullOrWhiteSpace(payload.RouterPassword))
        {
            await secretStore.SetPasswordAsync(payload.RouterPassword, cancellationToken).ConfigureAwait(false);
        }

        return await RefreshAndCaptureAsync(cancellationToken).ConfigureAwait(false);
    }

    public Task<ManagedPortsStatus> ApplyAsync(ManagedPortsApplyPayload payload, CancellationToken cancellationToken = default)
    {
        return MutateAsync(() => ApplyCoreAsync(payload, cancellationToken), cancellationToken);
    }

    private async Task<ManagedPortsStatus> ApplyCoreAsync(ManagedPortsApplyPayload payload, CancellationToken cancellationToken)
    {
        // Apply needs management on, a stored password, a confident driver and this host's LAN
        // address, in that order. Each check throws before the router table is read.
        var configuration = await configurationStore.GetAsync(cancellationToken).ConfigureAwait(false);
        EnsureEnabled(configuration);
        var password = await secretStore.GetPasswordAsync(cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Enter the router password before applying managed ports.");
        var (operations, _) = await ResolveOperationsAsync(configuration, password, cancellationToken).ConfigureAwait(false);
        var localAddress = LocalLanIpv4Resolver.TryDiscover(configuration.RouterAddress)
            ?? throw new InvalidOperationException("Peldedex could not determine this host's routed LAN IPv4 address.");
        var requirements = await GetRequirementsAsync(cancellationToken).ConfigureAwait(false);
        var existingRules = await operations.ReadRulesAsync(configuration, password, cancellationToken).ConfigureAwait(false);
        ManagedPortConflictDetector.Find(existingRules);
        // Edits go to a copy. existingRules stays unchanged for classification and for the final
        // no-change comparison.
        var nextRules = existingRules.ToList();

        foreach (var requirement in requirements)
        {
            var status = Classify(requirement, existingRules, localAddress);
            // Only Missing requirements, and OwnedLegacy ones when the payload opts into taking
            // ownership, are written. Rows that are already correct, belong to another host,
            // conflict or overlap unsupported ranges are left alone.
            if (status.State is ManagedPortRuleState.Present or ManagedPortRuleState.ForeignManaged or ManagedPortRuleState.Conflict or ManagedPortRuleState.Unsupported
                || status.State == ManagedPortRuleState.OwnedLegacy && !payload.TakeOwnershipOfLegacyRules)
            {
                continue;
            }

            var managed = new ManagedPortRule(requirement.Application, requirement.StartPort, requirement.EndPort, requirement.Protocol, localAddress, true);
            var selected = status.ExistingRule;
            // A legacy rule that only covers the requirement as part of a wider range is not the
            // same endpoint, so it is skipped even with take-ownership. For example, a 27000-27050
            // rule covering 27015-27015 stays as it is.
            if (selected is not null && !SameEndpoint(selected, managed))
            {
                continue;
            }

            // The first row with the same start, end and protocol is replaced in place, which
            // re-enables a disabled exact row without moving it. Only when no such row exists is
            // the new rule appended at the end.
            var index = nextRules.FindIndex(rule => SameEndpoint(rule, managed));
            if (index >= 0) nextRules[index] = managed;
            else nextRules.Add(managed);
        }

        // When nothing changed, the router is not written. The call still forces a fresh read, so
        // the caller gets current evidence.
        if (nextRules.SequenceEqual(existingRules))
        {
            return await GetStatusAsync(cancellationToken, force: true).ConfigureAwait(false);
        }

        // The whole ordered list is handed to the driver, including the untouched rows, and the
        // result is then read back through a forced refresh.
        await operations.ApplyRulesAsync(configuration, password, nextRules, cancellationToken).ConfigureAwait(false);
        return await RefreshAndCaptureAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Points a Satellite-hosted game's direct-connect forwards at its assigned Satellite without changing any port.
    /// Every forward must match an exact router range.
    /// </summary>
    public Task<ManagedPortsStatus> MoveProfileTargetAsync(Guid profileId, string targetIpv4, CancellationToken cancellationToken = default) =>
        MutateAsync(() => MoveProfileTargetCoreAsync(profileId, targetIpv4, cancellationToken), cancellationToken);

    private async Task<ManagedPortsStatus> MoveProfileTargetCoreAsync(Guid profileId, string targetIpv4, CancellationToken cancellationToken = default)
    {
        // Only a literal IPv4 address is accepted. Host names and IPv6 addresses are rejected
        // before any store or router access.
        if (!System.Net.IPAddress.TryParse(targetIpv4, out var target) || target.AddressFamily != AddressFamily.InterNetwork)
        {
            throw new ArgumentException("A valid IPv4 Satellite target is required.", nameof(targetIpv4));
        }

        var configuration = await configurationStore.GetAsync(cancellationToken).ConfigureAwait(false);
        EnsureEnabled(configuration);
        var password = await secretStore.GetPasswordAsync(cancellationToken).ConfigureAwait(false) ?? throw new InvalidOperationException("Enter the router password before moving a game to a Satellite.");
        var (operations, _) = await ResolveOperationsAsync(configuration, password, cancellationToken).ConfigureAwait(false);
        var profile = await profileStore.GetAsync(profileId, cancellationToken).ConfigureAwait(false) ?? throw new InvalidOperationException("The selected server profile no longer exists.");
        // Only this profile's requirements are retargeted. A profile with none is refused instead
        // of writing an unchanged table.
        var requirements = (await GetRequirementsAsync(cancellationToken).ConfigureAwait(false)).Where(requirement => requirement.ProfileId == profileId).ToArray();
        if (requirements.Length == 0)
        {
            throw new InvalidOperationException($"{profile.DisplayName} has no managed direct-connect router forwards.");
        }

        var existingRules = await operations.ReadRulesAsync(configuration, password, cancellationToken).ConfigureAwait(false);
        var nextRules = existingRules.ToList();
        foreach (var requirement in requirements)
        {
            // Matches on exact start, end and protocol, whatever the row's target or enabled
            // state. Every requirement must be found before anything is written, so a missing
            // range aborts with the router untouched.
            var index = nextRules.FindIndex(rule => rule.StartPort == requirement.StartPort && rule.EndPort == requirement.EndPort && rule.Protocol == requirement.Protocol);
            if (index < 0)
            {
                // Refuse before any write when the exact range is not on the router.
                throw new InvalidOperationException($"DD-WRT has no exact {requirement.Protocol.ToString().ToUpperInvariant()} rule for {profile.DisplayName} port {requirement.StartPort}. Take ownership of the rule before Satellite Transfer.");
            }

            var selected = nextRules[index];
            // Checked against existingRules with the same index, which is valid because nextRules
            // is an ordered copy and edits never insert or remove rows.
            EnsureNoCompetingForward(requirement, existingRules, index);
            // A marked row with any name is accepted. An unmarked row is accepted only if its name
            // equals the profile display name, ignoring case. For example, an unmarked "myserver"
            // is accepted for profile "MyServer", but "Other" is refused.
            if (!selected.Application.StartsWith('*') && !selected.Application.Equals(profile.DisplayName, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"DD-WRT port {requirement.StartPort} is owned by '{selected.Application}', not {profile.DisplayName}. Remove the conflict or take ownership before Satellite Transfer.");
            }

            // Ports and protocol stay as they are. Only the name, the target and the enabled flag
            // change, and all edits are written in the single apply below.
            nextRules[index] = selected with { Application = requirement.Application, TargetIpv4 = target.ToString(), Enabled = true };
        }

        await operations.ApplyRulesAsync(configuration, password, nextRules, cancellationToken).ConfigureAwait(false);
        return await GetStatusAsync(cancellationToken, force: true).ConfigureAwait(false);
    }

    public Task<ManagedPortsStatus> TakeOverProfileAsync(Guid profileId, CancellationToken cancellationToken = default) =>
        MutateAsync(() => TakeOverProfileCoreAsync(profileId, cancellationToken), cancellationToken);

    /// <summary>
    /// Take-over retargets only marked rows to this host and refuses unmarked ones. Changes are
    /// gathered first and applied to a copy at the end, so any refusal leaves the router unchanged.
    /// </summary>
    private async Task<ManagedPortsStatus> TakeOverProfileCoreAsync(Guid profileId, CancellationToken cancellationToken = default)
    {
        var configuration = await configurationStore.GetAsync(cancellationToken).ConfigureAwait(false);
        EnsureEnabled(configuration);
        var password = await secretStore.GetPasswordAsync(cancellationToken).ConfigureAwait(false) ?? throw new InvalidOperationException("Enter the router password before taking over managed ports.");
        var (operations, _) = await ResolveOperationsAsync(configuration, password, cancellationToken).ConfigureAwait(false);
        var localAddress = LocalLanIpv4Resolver.TryDiscover(configuration.RouterAddress) ?? throw new InvalidOperationException("Peldedex could not determine this host's routed LAN IPv4 address.");
        var profile = await profileStore.GetAsync(profileId, cancellationToken).ConfigureAwait(false) ?? throw new InvalidOperationException("The selected server profile no longer exists.");
        var requirements = (await GetRequirementsAsync(cancellationToken).ConfigureAwait(false)).Where(requirement => requirement.ProfileId == profileId).ToArray();
        if (requirements.Length == 0)
        {
            throw new InvalidOperationException($"{profile.DisplayName} has no direct-connect router forwards to take over.");
        }

        var existingRules = await operations.ReadRulesAsync(configuration, password, cancellationToken).ConfigureAwait(false);
        var changes = new List<(int Index, ManagedPortRule Rule)>();
        foreach (var requirement in requirements)
        {
            // Exact start, end and protocol are required. The first such row is used, and any
            // other enabled overlapping row then fails EnsureNoCompetingForward.
            var index = existingRules.ToList().FindIndex(rule => rule.StartPort == requirement.StartPort && rule.EndPort == requirement.EndPort && rule.Protocol == requirement.Protocol);
            if (index < 0)
            {
                throw new InvalidOperationException($"DD-WRT has no exact managed rule for {profile.DisplayName} port {requirement.StartPort}.");
            }

            var rule = existingRules[index];
            EnsureNoCompetingForward(requirement, existingRules, index);
            if (!rule.Application.StartsWith('*'))
            {
                throw new InvalidOperationException($"DD-WRT port {requirement.StartPort} is not marked as Peldedex-managed and cannot be taken over here.");
            }

            // Index and new rule are recorded, so the later pass can write them into an ordered
            // copy without changing any other row's position.
            changes.Add((index, rule with { Application = requirement.Application, TargetIpv4 = localAddress, Enabled = true }));
        }

        var nextRules = existingRules.ToList();
        foreach (var (index, rule) in changes)
        {
            nextRules[index] = rule;
        }
        await operations.ApplyRulesAsync(configuration, password, nextRules, cancellationToken).ConfigureAwait(false);
        return await RefreshAndCaptureAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task<ManagedPortsStatus> MutateAsync(Func<Task<ManagedPortsStatus>> action, CancellationToken token)
    {
        // Lets only one mutation run at a time. Cancellation while waiting throws without running
        // the action, and the gate is released in finally even when the action fails.
        await mutationGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            return await action().ConfigureAwait(false);
        }
        finally
        {
            mutationGate.Release();
        }
    }

    /// <summary>
    /// Deletes exactly one inspected router row: either a rule given as ExpectedRule or an empty row given as
    /// ExpectedEmptyRow.
    /// </summary>
    public Task<ManagedPortsStatus> DeleteOldRuleAsync(DeleteOldManagedPortRulePayload payload, CancellationToken cancellationToken = default) =>
        MutateAsync(() => DeleteOldRuleCoreAsync(payload, cancellationToken), cancellationToken);

    /// <summary>
    /// Deletion proceeds in stages. It checks the payload and the expected router, reads the table,
    /// and requires exactly one equal row that overlaps no requirement. It then checks again that
    /// the configuration, requirements and table have not changed, writes the table without that
    /// row, and reads it back to confirm. Any mismatch before the write throws with nothing
    /// changed.
    /// </summary>
    private async Task<ManagedPortsStatus> DeleteOldRuleCoreAsync(DeleteOldManagedPortRulePayload payload, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(payload);
        if (payload.ExpectedEmptyRow is not null)
        {
            return await DeleteEmptyRowCoreAsync(payload, token).ConfigureAwait(false);
        }

        if (payload.ExpectedRule is null)
        {
            throw new InvalidDataException("Select exactly one inspected router row.");
        }

        ManagedPortRuleValidator.ValidateDeletion(payload.ExpectedRouterAddress, payload.ExpectedRule);
        var configuration = await configurationStore.GetAsync(token).ConfigureAwait(false);
        EnsureEnabled(configuration);
        // Guards against a router address that changed after the caller inspected the row, because
        // the selected row belongs to the table the caller read.
        if (configuration.RouterAddress != payload.ExpectedRouterAddress)
        {
            throw new InvalidOperationException("The configured router changed. Refresh before deleting a selected row.");
        }

        var password = await secretStore.GetPasswordAsync(token).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Enter the router password before deleting a selected row.");
        var (operations, driver) = await ResolveOperationsAsync(configuration, password, token).ConfigureAwait(false);
        var requirements = await GetRequirementsAsync(token).ConfigureAwait(false);
        var existing = (await operations.ReadRulesForDeletionAsync(configuration, password, token).ConfigureAwait(false)).ToArray();
        ValidateInventory(existing);
        // Rows are matched by value equality. Two identical rows give two matches and are refused,
        // because the code cannot tell which one was selected.
        var matches = existing.Select((rule, index) => (rule, index)).Where(item => item.rule == payload.ExpectedRule).ToArray();
        if (matches.Length != 1)
        {
            throw new InvalidOperationException("The selected router row is missing, changed or duplicated. Refresh; no rules were changed.");
        }

        // The overlap test ignores the enabled flag, so even a disabled rule overlapping a current
        // requirement cannot be deleted here.
        if (requirements.Any(requirement => MatchesActiveRange(payload.ExpectedRule, requirement)))
        {
            throw new InvalidOperationException("The selected rule overlaps a current server requirement and cannot be deleted here.");
        }

        // Removes only the matched index and keeps every other row in its original order.
        var next = existing.Where((_, index) => index != matches[0].index).ToArray();
        var currentConfiguration = await configurationStore.GetAsync(token).ConfigureAwait(false);
        var currentRequirements = await GetRequirementsAsync(token).ConfigureAwait(false);
        if (currentConfiguration != configuration || !requirements.SequenceEqual(currentRequirements))
        {
            throw new InvalidOperationException("Router configuration or current server requirements changed. Refresh; no rules were changed.");
        }

        // A final read compared element by element with the first read catches any table change
        // made while the checks above ran.
        var finalRead = await operations.ReadRulesForDeletionAsync(configuration, password, token).ConfigureAwait(false);
        ValidateInventory(finalRead);
        if (!existing.SequenceEqual(finalRead))
        {
            throw new InvalidOperationException("The router table changed during review. Refresh; no rules were changed.");
        }

        currentConfiguration = await configurationStore.GetAsync(token).ConfigureAwait(false);
        if (currentConfiguration != configuration || !currentRequirements.SequenceEqual(await GetRequirementsAsync(token).ConfigureAwait(false)))
        {
            throw new InvalidOperationException("Router configuration or server requirements changed during the final table read. Refresh; no rules were changed.");
        }

        // The cache is cleared before writing, so a failed or unverified write cannot leave
        // evidence from before the deletion in place.
        cachedEvidence = null;
        IReadOnlyList<ManagedPortRule> after;
        try
        {
            // Any exception during the write or the read-back, including cancellation and a
            // read-back that differs from the intended table, becomes one message that warns
            // against retrying, since the row may already be gone.
            await operations.ApplyRulesPreservingSnapshotAsync(configuration, password, existing, next, token).ConfigureAwait(false);
            after = await operations.ReadRulesForDeletionAsync(configuration, password, token).ConfigureAwait(false);
            ValidateInventory(after);
            if (!next.SequenceEqual(after)) throw new InvalidDataException();
        }
        catch (Exception)
        {
            throw new InvalidOperationException("The router update could not be verified and the selected rule may already have been removed. Inspect and refresh the router table; do not retry the selected deletion automatically.");
        }

        // A second read gets the empty-row details. Its rules must equal the verified table,
        // otherwise the table changed after the deletion.
        var refreshedInventory = await operations.ReadInventoryAsync(configuration, password, token).ConfigureAwait(false);
        if (!refreshedInventory.Rules.SequenceEqual(after)) throw new InvalidOperationException("The router table changed after deletion. Refresh before continuing.");
        // The evidence is built and stamped here instead of being re-read through GetStatusAsync.
        // It is cached as fresh and projected against the requirements confirmed during the
        // checks.
        var refreshed = new RouterEvidence(
            new ManagedPortsStatus(configuration, DdwrtPortForwardingClient.DiscoverGatewayIpv4(configuration.RouterAddress), true, true,
                "The selected row was removed and the complete ordered remaining table was verified.", [])
            {
                CheckedAtUtc = DateTimeOffset.UtcNow,
                EmptyRows = refreshedInventory.EmptyRows,
                RouterIdentity = new(driver.Id, driver.DisplayName, true, true, $"Peldedex identified {driver.DisplayName} on {configuration.RouterAddress}."),
                RouterCandidates = CurrentCandidates(configuration)
            },
            after.ToArray());
        cachedEvidence = refreshed;
        return ProjectRequirements(refreshed, currentRequirements);
    }

    /// <summary>
    /// Empty-row deletion goes through the IDdwrtPortForwardingClient directly rather than a driver
    /// resolved from the registry. It requires the inspected row to still appear among the
    /// inventory's empty rows.
    /// </summary>
    private async Task<ManagedPortsStatus> DeleteEmptyRowCoreAsync(DeleteOldManagedPortRulePayload payload, CancellationToken token)
    {
        var row = payload.ExpectedEmptyRow!;
        if (payload.ExpectedRule is not null)
        {
            throw new InvalidDataException("Select one router row, not two.");
        }

        ManagedPortRuleValidator.ValidateEmptyRowDeletion(payload.ExpectedRouterAddress, row);
        var configuration = await configurationStore.GetAsync(token).ConfigureAwait(false);
        EnsureEnabled(configuration);
        if (configuration.RouterAddress != payload.ExpectedRouterAddress)
        {
            throw new InvalidOperationException("The configured router changed. Refresh before deleting a row.");
        }

        var password = await secretStore.GetPasswordAsync(token).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Enter the DD-WRT router password before deleting a row.");
        var inventory = await client.ReadInventoryAsync(configuration, password, token).ConfigureAwait(false);
        if (!inventory.EmptyRows.Contains(row))
        {
            throw new InvalidOperationException("The inspected empty row or table changed. Refresh; nothing was deleted.");
        }

        var currentConfiguration = configuration;
        // Reads the configuration again after the inventory read. currentConfiguration holds the
        // first read, and any difference stops the deletion before the client is called.
        configuration = await configurationStore.GetAsync(token).ConfigureAwait(false);
        if (currentConfiguration != configuration)
        {
            throw new InvalidOperationException("Router configuration changed. Refresh; nothing was deleted.");
        }

        cachedEvidence = null;
        try
        {
            // Any exception from the client, cancellation included, becomes one message that asks
            // for manual inspection. Success is followed by a forced refresh.
            await client.DeleteEmptyRowAsync(configuration, password, row, token).ConfigureAwait(false);
        }
        catch (Exception)
        {
            throw new InvalidOperationException("Empty router row deletion could not be verified. Refresh and inspect the table before retrying; no automatic retry was made.");
        }
        return await RefreshAndCaptureAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    /// Rejects tables over 512 rows, then validates each rule and stops at the first invalid one
    /// with the validator's exception.
    /// </summary>
    private static void ValidateInventory(IReadOnlyList<ManagedPortRule> rules)
    {
        if (rules.Count > 512)
        {
            throw new InvalidDataException("The router table exceeds the supported bound.");
        }

        foreach (var rule in rules)
        {
            ManagedPortRuleValidator.Validate(rule);
        }
    }

    /// <summary>
    /// Inclusive range overlap on the same protocol, ignoring enabled state. A rule 100-200
    /// overlaps a requirement 200-300; a rule 100-199 does not.
    /// </summary>
    private static bool MatchesActiveRange(ManagedPortRule rule, ManagedPortRequirement requirement)
    {
        return rule.Protocol == requirement.Protocol
            && rule.StartPort <= requirement.EndPort
            && requirement.StartPort <= rule.EndPort;
    }

    /// <summary>
    /// Additional rules are every router row not already matched to a requirement. Only a uniquely listed marked row
    /// that overlaps no current requirement may be deleted.
    /// </summary>
    internal static IReadOnlyList<ManagedPortAdditionalRule> ProjectAdditionalRules(
        IReadOnlyList<ManagedPortRule> rules,
        IReadOnlyList<ManagedPortRequirement> requirements,
        IReadOnlyList<ManagedPortRuleStatus> projected)
    {
        // Rules referenced by requirement rows are skipped once each through used. With two
        // identical rows of which one was matched, the first is skipped and the second is listed
        // as additional. Because it is not unique, its deletion is disabled.
        ValidateInventory(rules);
        var typed = projected.Where(item => item.ExistingRule is not null).Select(item => item.ExistingRule!).Distinct().ToHashSet();
        var used = new HashSet<ManagedPortRule>();
        var rows = new List<ManagedPortAdditionalRule>();
        foreach (var rule in rules)
        {
            if (typed.Contains(rule) && used.Add(rule)) continue;
            var marked = rule.Application.StartsWith('*');
            var conflictsCurrent = requirements.Any(requirement => MatchesActiveRange(rule, requirement));
            var exactUnique = rules.Count(other => other == rule) == 1;
            // A row is deletable only if it is marked, overlaps no requirement and appears exactly
            // once. The reason text follows the first check that fails, in that order.
            rows.Add(new ManagedPortAdditionalRule(rule, marked, marked && !conflictsCurrent && exactUnique, !marked
                ? "Other router rule; read-only in Peldedex."
                : conflictsCurrent ? "Marked rule overlaps a current requirement. Deletion is disabled; the marker does not prove ownership."
                : !exactUnique ? "Identical marked rows are ambiguous. Deletion is disabled."
                : "Possible old, other-host or conflicting marked rule; ownership is unconfirmed. Delete only after explicit review."));
        }
        return rows;
    }

    /// <summary>
    /// Forces a router read, so the status returned after a mutation reflects the table as it is
    /// now and replaces the cached evidence.
    /// </summary>
    private Task<ManagedPortsStatus> RefreshAndCaptureAsync(CancellationToken token) => GetStatusAsync(token, force: true);

    private static void EnsureEnabled(ManagedPortsConfiguration configuration)
    {
        if (!configuration.Enabled)
        {
            throw new InvalidOperationException("Managed Ports is turned off. Turn it on and save the router configuration before changing a game forward.");
        }
    }

    /// <summary>
    /// Every mutation calls this before writing. Low-confidence detection and a driver with no
    /// operations both throw with a message saying no rule changed. Without a registry, the
    /// fallback driver is returned without any detection.
    /// </summary>
    private async Task<(IManagedPortsRouterOperations Operations, ManagedPortsRouterDriverDescriptor Driver)> ResolveOperationsAsync(
        ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken)
    {
        if (routerDrivers is null)
        {
            // Fallback when no router driver registry is composed.
            return (new DdwrtManagedPortsRouterDriver(client), DdwrtManagedPortsRouterDriver.DescriptorValue);
        }
        var detection = await routerDrivers.ResolveAsync(configuration, password, cancellationToken, DetectionSink).ConfigureAwait(false);
        if (!detection.IsConfident)
        {
            throw new InvalidOperationException($"{detection.Detail} No router rule was changed.");
        }

        if (!routerDrivers.TryGetOperations(detection.Driver.Id, out var operations) || operations is null)
        {
            throw new InvalidOperationException($"{detection.Driver.DisplayName} cannot manage port forwarding in this Peldedex build. No router rule was changed.");
        }

        return (operations, detection.Driver);
    }

    /// <summary>
    /// Runs outside the mutation gate and needs a registry, with no fallback driver. Detection that
    /// is not confident, and drivers without a self-test, give a failed result instead of an
    /// exception. A disabled configuration or a missing password throws.
    /// </summary>
    public async Task<ManagedPortsRouterSelfTestResult> VerifyRouterWriteAsync(
        int unusedPublicPort, string targetIpv4, CancellationToken cancellationToken = default)
    {
        var configuration = await configurationStore.GetAsync(cancellationToken).ConfigureAwait(false);
        EnsureEnabled(configuration);
        var password = await secretStore.GetPasswordAsync(cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Enter the router password before verifying write access.");
        if (routerDrivers is null)
        {
            throw new InvalidOperationException("No router drivers are composed in this build.");
        }

        var detection = await routerDrivers.ResolveAsync(configuration, password, cancellationToken, DetectionSink).ConfigureAwait(false);
        if (!detection.IsConfident)
        {
            return new ManagedPortsRouterSelfTestResult(false, detection.Detail);
        }

        if (!routerDrivers.TryGetOperations(detection.Driver.Id, out var operations) || operations is not IManagedPortsRouterWriteSelfTest tester)
        {
            return new ManagedPortsRouterSelfTestResult(false, $"{detection.Driver.DisplayName} does not provide a write self-test.");
        }

        // The port, target and result are handled entirely by the driver's self-test. This method
        // adds no check on unusedPublicPort or targetIpv4.
        return await tester.RunWriteSelfTestAsync(configuration, password, unusedPublicPort, targetIpv4, cancellationToken).ConfigureAwait(false);
    }

    private async Task<IReadOnlyList<ManagedPortRequirement>> GetRequirementsAsync(CancellationToken cancellationToken)
    {
        // Requirements keep the order of the profile list and then of each package's firewall
        // requirements. The delete path relies on that order when it compares requirement lists
        // with SequenceEqual.
        var requirements = new List<ManagedPortRequirement>();
        foreach (var profile in await profileStore.ListAsync(cancellationToken).ConfigureAwait(false))
        {
            // Only profiles with ManageWindowsFirewall set contribute router requirements. Other
            // profiles are ignored entirely.
            if (!profile.ManageWindowsFirewall)
            {
                continue;
            }

            var authorized = profile;
            // Schema-version-2 profiles are replaced by the resolver's profile, whose package and
            // network supply the ports. Any listed failure, including a missing resolver, stops
            // the whole call with a single message.
            if (profile.SchemaVersion == 2)
            {
                try
                {
                    authorized = (await (runtimeProfileResolver
                        ?? throw new InvalidOperationException())
                        .ResolveAsync(profile, cancellationToken)
                        .ConfigureAwait(false)).Profile;
                }
                catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException
                    or System.Security.Cryptography.CryptographicException or InvalidOperationException or ArgumentException)
                {
                    throw new InvalidOperationException("Managed Ports could not verify an installed game package. Repair or update the package before inspecting or changing router rules.");
                }
            }

            // Only inbound firewall requirements become forwards. Each one gives one requirement
            // whose range is resolved against the profile's network settings.
            foreach (var firewallRequirement in authorized.Package.FirewallRequirements.Where(item => item.Direction == FirewallDirection.Inbound))
            {
                var range = firewallRequirement.ResolvePortRange(authorized.Network);
                requirements.Add(new ManagedPortRequirement(
                    authorized.Id,
                    authorized.DisplayName,
                    ApplicationName(authorized.DisplayName),
                    range.StartPort,
                    range.EndPort,
                    firewallRequirement.Protocol));
            }
        }

        return requirements;
    }

    /// <summary>
    /// The order of checks decides the state. First comes a conflict among enabled overlapping
    /// rules, then no overlap (Missing), then an exact row, then a wider row at this host, and
    /// finally any other overlap (Unsupported). Tables over 512 rows throw first.
    /// </summary>
    internal static ManagedPortRuleStatus Classify(ManagedPortRequirement requirement, IReadOnlyList<ManagedPortRule> rules, string? localLanIpv4)
    {
        if (rules.Count > 512)
        {
            throw new InvalidDataException("The router forwarding inventory exceeds the supported inspection limit.");
        }

        var matches = rules.Where(rule =>
            rule.Enabled && rule.Protocol == requirement.Protocol && rule.StartPort <= requirement.EndPort && requirement.StartPort <= rule.EndPort).ToArray();
        var conflicts = ManagedPortConflictDetector.Find(matches);
        if (conflicts.Count != 0)
        {
            return new ManagedPortRuleStatus(requirement, ManagedPortRuleState.Conflict, matches[0],
                $"Duplicate forwarding conflict: multiple enabled {requirement.Protocol.ToString().ToUpperInvariant()} rules claim the same external port within this endpoint. Review all matching rules on the configured router; Peldedex will not select a target automatically.");
        }

        var exact = matches.FirstOrDefault(rule => rule.StartPort == requirement.StartPort && rule.EndPort == requirement.EndPort);
        // With no enabled overlap, an exact row with any enabled state is attached. Apply can then
        // replace that row in place instead of appending a second one.
        if (matches.Length == 0)
        {
            // Disabled rows with the exact endpoint are reported so Apply can re-enable them in place.
            var disabled = rules.FirstOrDefault(rule => rule.StartPort == requirement.StartPort && rule.EndPort == requirement.EndPort && rule.Protocol == requirement.Protocol);
            return new ManagedPortRuleStatus(
                requirement,
                ManagedPortRuleState.Missing,
                disabled,
                disabled is null ? "No matching router rule exists." : "The matching router rule is disabled.");
        }

        if (exact is not null)
        {
            // Names are compared after running the router name back through ApplicationName,
            // ignoring case. For example, router "*GameServer01" becomes "*GameServer0", which
            // equals the requirement name built from "Game Server 01". The row must also be
            // marked, enabled and aimed at this host.
            if (ApplicationName(exact.Application.TrimStart('*')).Equals(requirement.Application, StringComparison.OrdinalIgnoreCase)
                && exact.Application.StartsWith('*')
                && exact.TargetIpv4 == localLanIpv4
                && exact.Enabled)
            {
                return new ManagedPortRuleStatus(requirement, ManagedPortRuleState.Present, exact, "Managed by Peldedex.");
            }

            // An exact row that is not Present is ForeignManaged when marked and OwnedLegacy when
            // unmarked. The marker alone decides between the two.
            return new ManagedPortRuleStatus(
                requirement,
                exact.Application.StartsWith('*') ? ManagedPortRuleState.ForeignManaged : ManagedPortRuleState.OwnedLegacy,
                exact,
                exact.Application.StartsWith('*')
                    ? $"Peldedex-managed on {exact.TargetIpv4}; take over to retarget it to this Host."
                    : "A legacy router rule claims this endpoint; take ownership to rename it for Peldedex.");
        }

        // A wider enabled range that targets this host covers the requirement. For example,
        // 27000-27050 at this host covers 27015-27015 and becomes Present if marked or OwnedLegacy
        // if not.
        var broadOwned = matches.FirstOrDefault(rule => rule.Protocol == requirement.Protocol && rule.StartPort <= requirement.StartPort
            && rule.EndPort >= requirement.EndPort && rule.Enabled && string.Equals(rule.TargetIpv4, localLanIpv4, StringComparison.Ordinal));
        if (broadOwned is not null)
        {
            return new ManagedPortRuleStatus(requirement, broadOwned.Application.StartsWith('*') ? ManagedPortRuleState.Present : ManagedPortRuleState.OwnedLegacy,
                broadOwned, broadOwned.Application.StartsWith('*')
                    ? "A Peldedex-managed router range covers this port."
                    : "An enabled legacy router range already covers this port on this Peldedex host. It can remain in place, or be adopted by Peldedex when the shared range is reviewed.");
        }

        var foreign = matches.FirstOrDefault();
        return foreign is null
            ? new ManagedPortRuleStatus(requirement, ManagedPortRuleState.Missing, null, "No matching router rule exists.")
            : new ManagedPortRuleStatus(requirement, ManagedPortRuleState.Unsupported, foreign,
            "A different router range overlaps this endpoint and must be removed manually before Peldedex can manage it.");
    }

    /// <summary>Rejects another enabled forward overlapping the same endpoint; Peldedex never guesses which row should be disabled.</summary>
    private static void EnsureNoCompetingForward(ManagedPortRequirement requirement, IReadOnlyList<ManagedPortRule> rules, int selectedIndex)
    {
        // Every enabled row with the same protocol that overlaps the requirement, other than the
        // selected index, blocks the change. Disabled overlapping rows do not. A table over 512
        // rows is refused the same way.
        if (rules.Count > 512 || rules.Where((_, index) => index != selectedIndex).Any(rule => rule.Enabled && rule.Protocol == requirement.Protocol && rule.StartPort <= requirement.EndPort && requirement.StartPort <= rule.EndPort))
        {
            throw new InvalidOperationException("Duplicate forwarding conflict: remove the competing enabled rule manually before retargeting this endpoint. No router rules were changed.");
        }
    }

    /// <summary>
    /// Compares only start, end and protocol. Name, target and enabled flag are ignored, so a rule
    /// can be rewritten in place.
    /// </summary>
    private static bool SameEndpoint(ManagedPortRule left, ManagedPortRule right) => left.StartPort == right.StartPort && left.EndPort == right.EndPort && left.Protocol == right.Protocol;

    /// <summary>Builds the marked router application name: '*' followed by up to 11 ASCII letters, digits, '-' or '_'.</summary>
    internal static string ApplicationName(string displayName)
    {
        // For example, "My Game: Server #2" filters to "MyGameServer2" (13 characters), which is
        // cut to "MyGameServe", giving "*MyGameServe". A name with no allowed characters gives
        // "*".
        var filtered = new string(displayName.Where(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_').ToArray());
        return "*" + (filtered.Length > 11 ? filtered[..11] : filtered);
    }

    /// <summary>
    /// Pairs a status with the raw rules it was built from. The rules are empty whenever the router
    /// was not read.
    /// </summary>
    private sealed record RouterEvidence(ManagedPortsStatus Status, IReadOnlyList<ManagedPortRule> Rules);

    /// <summary>
    /// Calls store synchronously on the reporting thread. Unlike Progress&lt;T&gt;, nothing is
    /// posted to a captured context, so detectionProgress is updated before Report returns.
    /// </summary>
    private sealed class DetectionProgressSink(Action<ManagedPortsRouterDetectionProgress> store) : IProgress<ManagedPortsRouterDetectionProgress>
    {
        public void Report(ManagedPortsRouterDetectionProgress value) => store(value);
    }
}
