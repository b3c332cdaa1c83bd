/*
 * Reports and changes the Windows Firewall rules a server profile needs. It joins three inputs: a
 * profile and status snapshot from the supervisor, a rule plan from TrustedFirewallRulePlanner,
 * and live rule queries from the connection probe. GetAsync only reads. ApplyAsync and RemoveAsync
 * run inside the supervisor's firewall maintenance callback, hold a per-profile lease from the
 * mutation gate, run the elevated helper, invalidate the probe's presentation snapshot, and then
 * rebuild status from a fresh query. CreateStatusAsync is the shared step that turns the plan and
 * the probe's answers into a ServerFirewallStatusResult.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.Runtime;

namespace Peldedex.Service;

internal sealed class ServerFirewallCoordinator
{
    private PeldedexPaths _paths;

    private CoreKeeperSupervisor _supervisor;

    private ILocalConnectionProbe _probe;

    private IElevatedFirewallHelperRunner _elevationRunner;

    /// <summary>
    /// Optional, but CreateStatusAsync throws InvalidOperationException for any schema version 2
    /// profile when this is null; other schema versions never use it.
    /// </summary>
    private GameAdapterRuntimeProfileResolver? _runtimeProfileResolver;
    private readonly ServerFirewallMutationGate _mutationGate;
    private readonly GamePackageInstallationStatusStore _installationStore;
    private readonly ServerProfileStore _profileStore;

    public ServerFirewallCoordinator(
        PeldedexPaths paths,
        CoreKeeperSupervisor supervisor,
        ILocalConnectionProbe probe,
        IElevatedFirewallHelperRunner elevationRunner,
        ServerFirewallMutationGate? mutationGate = null,
        GamePackageInstallationStatusStore? installationStore = null,
        ServerProfileStore? profileStore = null,
        GameAdapterRuntimeProfileResolver? runtimeProfileResolver = null)
    {
        _paths = paths;
        _supervisor = supervisor;
        _probe = probe;
        _elevationRunner = elevationRunner;
        _runtimeProfileResolver = runtimeProfileResolver;
        // Without an injected gate, every coordinator shares ProcessWide, so leases and the
        // poisoned state apply across instances in the process.
        _mutationGate = mutationGate ?? ServerFirewallMutationGate.ProcessWide;
        _installationStore = installationStore ?? new GamePackageInstallationStatusStore(paths);
        _profileStore = profileStore ?? new ServerProfileStore(paths);
    }

    /// <summary>
    /// Takes the profile and status through the lifecycle path with a callback that only returns
    /// them, then builds status on the thread pool. It uses the probe's presentation view, which
    /// the mutation paths invalidate after each helper run.
    /// </summary>
    public async Task<ServerFirewallStatusResult> GetAsync(
        Guid profileId,
        CancellationToken cancellationToken)
    {
        var snapshot = await _supervisor
            .ExecuteProfileLifecycleAsync(
                profileId,
                    (profile, status, _) => Task.FromResult((profile, status)),
                    cancellationToken)
                .ConfigureAwait(false);

        return await Task.Run(
            () => CreateStatusAsync(
                snapshot.profile,
                snapshot.status,
                _probe.ForPresentation(),
                cancellationToken),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Every status build first checks the gate's poisoned state, so a poisoned gate makes reads
    /// throw as well. The probe is a parameter because GetAsync passes the presentation view while
    /// mutations pass the live probe.
    /// </summary>
    private async Task<ServerFirewallStatusResult> CreateStatusAsync(
        ServerProfile profile,
        ServerStatus status,
        ILocalConnectionProbe probe,
        CancellationToken cancellationToken)
    {
        _mutationGate.ThrowIfPoisoned();
        // Schema version 2 profiles get their rules from the resolved runtime profile. Any other
        // version yields null here and falls back to validating and planning from the stored
        // profile itself.
        var runtimeProfile = profile.SchemaVersion == 2
            ? await (_runtimeProfileResolver ?? throw new InvalidOperationException(
                "Schema-v2 firewall status requires the signed adapter runtime resolver.")).ResolveAsync(profile, cancellationToken).ConfigureAwait(false)
            : null;
        if (runtimeProfile is null)
        {
            TrustedServerProfile.Validate(profile);
        }
        // These are the names of every rule id the profile may own, including other server modes.
        // Comparing them with the current plan's names later finds leftover rules from a different
        // mode.
        var ownedRuleNames = (
            runtimeProfile is null
                ? TrustedFirewallRulePlanner.GetOwnedRuleIds(profile)
                : TrustedFirewallRulePlanner.GetOwnedRuleIds(runtimeProfile))
            .Select(requirementId => FirewallCommand.GetRuleName(
                profile.Id,
                requirementId))
            .ToHashSet(StringComparer.Ordinal);
        // Only the rules active for the profile's current mode, which is a subset of the owned ids
        // above.
        var requirements = runtimeProfile is null
            ? TrustedFirewallRulePlanner.GetActiveRules(
                profile,
                _paths)
            : TrustedFirewallRulePlanner.GetActiveRules(
                runtimeProfile,
                _paths);
        // Each rule is paired once with its concrete plan, so later checks reuse the same plan.
        // AllowPublicFirewallProfile is part of the plan, so changing consent changes what counts
        // as an exact match.
        var plannedRows = requirements
            .Select(rule => (Rule: rule, Plan: rule.ToFirewallPlan(
                profile.Id,
                _paths,
                profile.AllowPublicFirewallProfile)))
            .ToArray();
        var endpoints = new List<FirewallEndpointDeclaration>();
        // Fixed-port rules sharing a LogicalId form one endpoint, and its protocol and port range
        // come from the group's first rule. The endpoint counts as present only when every plan
        // with that LogicalId matches exactly. Length > 0 stops All from reporting true on an
        // empty set.
        foreach (var group in requirements
            .Where(rule => rule.HasFixedPorts)
            .GroupBy(rule => rule.LogicalId, StringComparer.Ordinal))
        {
            var requirement = group.First();
            var plans = plannedRows
                .Where(row => string.Equals(
                    row.Rule.LogicalId,
                    requirement.LogicalId,
                    StringComparison.Ordinal))
                .Select(row => row.Plan)
                .ToArray();
            endpoints.Add(new FirewallEndpointDeclaration(
                requirement.LogicalId,
                requirement.Protocol,
                requirement.StartPort!.Value,
                requirement.EndPort!.Value,
                plans.Length > 0
                    && plans.All(probe.HasExactInboundAllowRule)));
        }

        // Rules without fixed ports are reported per rule, with the executable shown by file name
        // only. Each one is checked against its own single plan.
        var programs = plannedRows
            .Where(row => !row.Rule.HasFixedPorts)
            .Select(row => new FirewallProgramDeclaration(
                row.Rule.RuleId,
                row.Rule.Protocol,
                Path.GetFileName(row.Rule.ExecutableRelativePath),
                probe.HasExactInboundAllowRule(row.Plan)))
            .ToArray();
        // With no endpoints and no programs, ready stays false, and the message reports that
        // firewall access is not necessary.
        var hasFirewallRequirements = endpoints.Count > 0 || programs.Length > 0;
        var ready = hasFirewallRequirements
            && endpoints.All(value => value.RulePresent)
            && programs.All(value => value.RulePresent);
        var managedNames = plannedRows
            .Select(row => row.Plan.Name)
            .ToHashSet(StringComparer.Ordinal);
        // An owned name outside the current plan that still exists on the machine, under any rule
        // shape, is reported as obsolete.
        var obsoletePeldedexRulePresent = ownedRuleNames
            .Except(managedNames, StringComparer.Ordinal)
            .Any(probe.HasInboundRuleNamed);
        var anyExactRulePresent = plannedRows
            .Any(row => probe.HasExactInboundAllowRule(row.Plan));
        // A rule is stale when its planned name exists but the exact allow-rule query fails, such
        // as a rule with the right name and a different port or scope.
        var stalePeldedexRulePresent = plannedRows
            .Any(row => probe.HasInboundRuleNamed(row.Plan.Name)
                && !probe.HasExactInboundAllowRule(row.Plan));
        // Repair, meaning reapply or remove, is offered when anything Peldedex-managed is already
        // present in any form, not only when rules are missing.
        var repairAvailable = anyExactRulePresent
            || obsoletePeldedexRulePresent
            || stalePeldedexRulePresent;
        // Messages are chosen by precedence: obsolete, then stale, then not necessary, then ready,
        // then partial, then not ready. So a profile whose exact rules are all ready still gets
        // the obsolete message while a rule from another mode remains.
        var message = obsoletePeldedexRulePresent
            ? "An obsolete Peldedex-managed Windows firewall rule from another server mode is still present; close Windows Ports to remove it."
            : stalePeldedexRulePresent
                ? "A Peldedex-managed Windows firewall rule exists but no longer matches the exact package endpoint; reapply or close Windows Ports."
            : !hasFirewallRequirements
                ? "Windows Firewall application access is not necessary for this server mode."
            : ready
                ? "Every exact Peldedex-managed Windows Firewall rule is ready."
                : repairAvailable
                    ? "Only some exact Peldedex-managed Windows Firewall rules are ready."
                    : "The exact Peldedex-managed Windows Firewall rules are not ready.";
        // Each port in each endpoint range gets one probe declaration. A range of 7000 to 7002
        // gives 7002 - 7000 + 1 = 3 probes, for 7000, 7001 and 7002.
        var remoteProbes = endpoints
            .SelectMany(endpoint => Enumerable.Range(
                    endpoint.StartPort,
                    endpoint.EndPort - endpoint.StartPort + 1)
                .Select(port => new TemporaryEndpointProbeDeclaration(
                    endpoint.Protocol == NetworkProtocol.Udp
                        ? "peldedex-udp-echo"
                        : "peldedex-tcp-echo",
                    endpoint.Protocol,
                    port,
                    RouterPathProbeAvailability.RequiresActiveServer,
                    true,
                    true,
                    true,
                    "No compatible Remote Portal capability is currently confirmed. When a compatible portal requests this test, Peldedex binds the exact IPv4 port exclusively for a short authenticated nonce lease while the game is stopped, then closes it before launch; success means only that router forwarding reached Peldedex on that port.")))
            .ToArray();

        // The active flag is true only for Starting or Running, matching the probes'
        // RequiresActiveServer availability.
        return new ServerFirewallStatusResult(
            profile.Id,
            hasFirewallRequirements,
            ready,
            repairAvailable,
            endpoints,
            message,
            status.State is ServerState.Starting
                or ServerState.Running,
            remoteProbes,
            programs);
    }

    /// <summary>
    /// Removes the profile's managed rules through the elevated helper and returns a status rebuilt
    /// afterward. An exception from the helper propagates after the gate and snapshot bookkeeping.
    /// </summary>
    public async Task<ServerFirewallStatusResult> RemoveAsync(
        Guid profileId,
        CancellationToken cancellationToken)
    {
        return await _supervisor.ExecuteProfileFirewallMaintenanceAsync(
            profileId,
            async (profile, status, releaseLifecycle, token) =>
            {
                // The lease is taken before any query, so no other mutation of this profile's
                // rules can run between the snapshot, the helper run and the final query.
                var lease = await _mutationGate
                    .AcquireAsync(profile.Id, token)
                    .ConfigureAwait(false);
                try
                {
                    // Snapshot is diagnostic only. Always attempt the
                    // removal and let success be determined by the
                    // subsequent exact query.
                    _ = await CreateStatusAsync(profile, status, _probe, token).ConfigureAwait(false);
                    try
                    {
                        // When the maintenance call asks for the lifecycle gate to be released,
                        // the helper runs without it, and the status returned from that path
                        // replaces the earlier snapshot. Otherwise the original status is reused
                        // for the final result.
                        if (releaseLifecycle)
                        {
                            status = await _supervisor.WithoutLifecycleGateForFirewallAsync(
                                profile,
                                () => _elevationRunner.RunAsync(
                                    FirewallMode.RemoveGame,
                                    profile.Id,
                                    token),
                                token).ConfigureAwait(false);
                        }
                        else
                        {
                            await _elevationRunner.RunAsync(
                                    FirewallMode.RemoveGame,
                                    profile.Id,
                                    token)
                                .ConfigureAwait(false);
                        }
                    }
                    catch (Exception exception)
                    {
                        // The lease decides from the exception whether to poison the gate, and the
                        // exception is rethrown unchanged either way.
                        lease.PoisonIfHelperTerminationUnconfirmed(exception);
                        throw;
                    }
                    finally
                    {
                        // This runs whether the helper succeeded or failed, so the next
                        // presentation read cannot come from a snapshot taken before the change.
                        _probe.InvalidatePresentationSnapshot();
                    }

                    // The result comes from a fresh exact query, not from the helper's outcome.
                    return await CreateStatusAsync(profile, status, _probe, token).ConfigureAwait(false);
                }
                finally
                {
                    if (lease is not null)
                    {
                        await lease.DisposeAsync();
                    }
                }
            },
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Passing null consent leaves the stored AllowPublicFirewallProfile untouched.
    /// </summary>
    public Task<ServerFirewallStatusResult> ApplyAsync(
        Guid profileId,
        CancellationToken cancellationToken)
        => ApplyAsync(profileId, null, cancellationToken);

    public async Task<ServerFirewallStatusResult> ApplyAsync(
        Guid profileId,
        bool? requestedPublicProfileConsent,
        CancellationToken cancellationToken)
    {
        return await _supervisor.ExecuteProfileFirewallMaintenanceAsync(
            profileId,
            async (profile, status, releaseLifecycle, token) =>
            {
                // The package installation is confirmed before the lease is taken and before any
                // live rule is inspected, so apply fails early when the package is not ready.
                await FirewallPackageReadiness.EnsureInstalledForApplyAsync(
                        _installationStore,
                        _paths,
                        profile,
                        _runtimeProfileResolver,
                        token)
                    .ConfigureAwait(false);
                var lease = await _mutationGate
                    .AcquireAsync(profile.Id, token)
                    .ConfigureAwait(false);
                try
                {
                    // Existing live rules are inspected only after the
                    // installation identity has been confirmed.
                    var currentStatus = await CreateStatusAsync(
                            profile,
                            status,
                            _probe,
                            token)
                        .ConfigureAwait(false);
                    // When the mode needs no firewall rules, the helper never runs and any
                    // requested consent change is not saved.
                    if (!currentStatus.IsNecessary)
                    {
                        return currentStatus;
                    }

                    // Consent is persisted only when it is supplied and differs from the stored
                    // value. For example, a stored false with a requested true saves a copy with
                    // true, while a requested null or false skips this block. The copied profile
                    // is validated before saving, and status is rebuilt against the new plan.
                    if (requestedPublicProfileConsent is { } requestedConsent
                        && profile.AllowPublicFirewallProfile != requestedConsent)
                    {
                        profile = profile with
                        {
                            AllowPublicFirewallProfile = requestedConsent
                        };
                        ServerProfileValidator.ValidateAndThrow(profile);
                        await _profileStore.SaveAsync(profile, token).ConfigureAwait(false);
                        currentStatus = await CreateStatusAsync(
                                profile,
                                status,
                                _probe,
                                token)
                            .ConfigureAwait(false);
                    }

                    try
                    {
                        // This mirrors RemoveAsync: with the lifecycle released, the helper's
                        // wrapped call supplies the updated status, and otherwise the earlier
                        // status is kept.
                        if (releaseLifecycle)
                        {
                            status = await _supervisor.WithoutLifecycleGateForFirewallAsync(
                                profile,
                                () => _elevationRunner.RunAsync(
                                    FirewallMode.ApplyGame,
                                    profile.Id,
                                    token),
                                token).ConfigureAwait(false);
                        }
                        else
                        {
                            await _elevationRunner.RunAsync(FirewallMode.ApplyGame, profile.Id, token)
                                .ConfigureAwait(false);
                        }
                    }
                    catch (Exception exception)
                    {
                        // A failed apply may leave the gate poisoned, after which every later
                        // CreateStatusAsync for any profile on this gate throws.
                        lease.PoisonIfHelperTerminationUnconfirmed(exception);
                        throw;
                    }
                    finally
                    {
                        _probe.InvalidatePresentationSnapshot();
                    }

                    // Reconcile the installation again and require the
                    // external query to prove this exact package target.
                    await FirewallPackageReadiness.EnsureInstalledForApplyAsync(
                            _installationStore,
                            _paths,
                            profile,
                            _runtimeProfileResolver,
                            token)
                        .ConfigureAwait(false);
                    // The reported readiness comes from the fresh query after the second
                    // installation check, so a rule the helper wrote for a different package
                    // target is not reported as ready.
                    return await CreateStatusAsync(profile, status, _probe, token)
                        .ConfigureAwait(false);
                }
                finally
                {
                    if (lease is not null)
                    {
                        await lease.DisposeAsync();
                    }
                }
            },
            cancellationToken).ConfigureAwait(false);
    }
}
