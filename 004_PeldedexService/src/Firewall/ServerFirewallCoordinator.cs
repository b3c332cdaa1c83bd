/*
 * Reports and changes the Windows Firewall rules a game server profile needs, based on the
 * profile's resolved adapter runtime profile. GetAsync takes a profile and status snapshot through
 * the supervisor, then builds the status on the thread pool using the probe's presentation view.
 * ApplyAsync and RemoveAsync run inside the supervisor's firewall maintenance callback, hold a
 * per-profile mutation lease, run the elevated helper, and then rebuild the status with the exact
 * probe. CreateStatusAsync is the shared evaluation: it compares the planned rules with what the
 * probe finds and derives the readiness flags, a message and per-port probe declarations.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.Runtime;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Games;
using Peldedex.Service.Supervisor;

namespace Peldedex.Service.Firewall;

/// <summary>
/// Keeps no state of its own beyond the injected collaborators; firewall changes for a profile are
/// serialized by the mutation gate lease taken inside each mutation callback.
/// </summary>
internal sealed class ServerFirewallCoordinator
{
    /// <summary>
    /// Hands out per-profile leases; once poisoned, every later CreateStatusAsync call throws
    /// before anything is resolved or probed.
    /// </summary>
    private readonly ServerFirewallMutationGate _mutationGate;
    private readonly PeldedexPaths _paths;
    private readonly GameServerSupervisor _supervisor;
    /// <summary>
    /// Used directly during apply and remove; GetAsync reads through ForPresentation(), whose
    /// snapshot is invalidated after every helper run.
    /// </summary>
    private readonly ILocalConnectionProbe _exactLocalProbe;
    private readonly IElevatedFirewallHelperRunner _elevationRunner;
    private readonly GamePackageInstallationStatusStore _installationStore;
    private readonly ServerProfileStore _profileStore;
    /// <summary>
    /// Null-checked in CreateStatusAsync, which throws InvalidOperationException instead of
    /// reporting a status when it is missing.
    /// </summary>
    private readonly GameAdapterRuntimeProfileResolver _runtimeProfileResolver;

    public ServerFirewallCoordinator(
        PeldedexPaths paths,
        GameServerSupervisor supervisor,
        ILocalConnectionProbe probe,
        IElevatedFirewallHelperRunner elevationRunner,
        ServerFirewallMutationGate mutationGate,
        GamePackageInstallationStatusStore installationStore,
        ServerProfileStore profileStore,
        GameAdapterRuntimeProfileResolver runtimeProfileResolver)
    {
        _paths = paths;
        _supervisor = supervisor;
        _exactLocalProbe = probe;
        _elevationRunner = elevationRunner;
        _runtimeProfileResolver = runtimeProfileResolver;
        _mutationGate = mutationGate;
        _installationStore = installationStore;
        _profileStore = profileStore;
    }

    /// <summary>
    /// The supervisor callback only captures the profile and status, so the evaluation that follows
    /// reflects that moment and runs after the lifecycle call has returned.
    /// </summary>
    public async Task<ServerFirewallStatusResult> GetAsync(
        Guid profileId,
        CancellationToken cancellationToken)
    {
        (ServerProfile Profile, ServerStatus Status) snapshot = await _supervisor
            .ExecuteProfileLifecycleAsync(
                profileId,
                (profile, status, _) => Task.FromResult((profile, status)),
                cancellationToken)
            .ConfigureAwait(false);

        // ForPresentation() is evaluated inside the lambda, so both it and the status evaluation
        // run on the thread pool; a token cancelled before the work starts cancels the task.
        return await Task.Run(
                () => CreateStatusAsync(
                    snapshot.Profile,
                    snapshot.Status,
                    _exactLocalProbe.ForPresentation(),
                    cancellationToken),
                cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<ServerFirewallStatusResult> CreateStatusAsync(
        ServerProfile profile,
        ServerStatus status,
        ILocalConnectionProbe probe,
        CancellationToken cancellationToken)
    {
        // Checked first, so no runtime resolution or firewall probing happens after the gate has
        // been poisoned.
        _mutationGate.ThrowIfPoisoned();

        ResolvedGameAdapterRuntimeProfile runtime =
            await (_runtimeProfileResolver
                ?? throw new InvalidOperationException(
                    "Schema-v2 firewall status requires the signed adapter runtime resolver."))
                .ResolveAsync(profile, cancellationToken)
                .ConfigureAwait(false);
        // Covers every rule ID the runtime owns, not only the active ones; subtracting the active
        // names below exposes rules left over from other modes.
        HashSet<string> ownedRuleNames = TrustedFirewallRulePlanner
            .GetOwnedRuleIds(runtime)
            .Select(requirementId => FirewallCommand.GetRuleName(profile.Id, requirementId))
            .ToHashSet(StringComparer.Ordinal);
        IReadOnlyList<TrustedFirewallRulePlanner.PlannedRule> activeRuleRequirements =
            TrustedFirewallRulePlanner.GetActiveRules(runtime, _paths);
        // Plans carry the profile's AllowPublicFirewallProfile, so changing that consent changes
        // the expected plan and turns an existing rule into a non-exact match.
        var activeRulePlans = activeRuleRequirements
            .Select(rule => (
                Requirement: rule,
                Plan: rule.ToFirewallPlan(
                    profile.Id,
                    _paths,
                    profile.AllowPublicFirewallProfile)))
            .ToArray();

        var endpointDeclarations = new List<FirewallEndpointDeclaration>();
        // Fixed-port rules sharing a LogicalId become one endpoint; for example, two active rules
        // with LogicalId "game" produce one declaration whose protocol and ports come only from
        // the first rule in the group.
        foreach (IGrouping<string, TrustedFirewallRulePlanner.PlannedRule> group in activeRuleRequirements
            .Where(rule => rule.HasFixedPorts)
            .GroupBy(rule => rule.LogicalId, StringComparer.Ordinal))
        {
            TrustedFirewallRulePlanner.PlannedRule requirement = group.First();
            // Matches on LogicalId alone, not on HasFixedPorts, so every active plan with that id
            // must have an exact rule for RulePresent to be true.
            FirewallRulePlan[] plans = activeRulePlans
                .Where(row => string.Equals(
                    row.Requirement.LogicalId,
                    requirement.LogicalId,
                    StringComparison.Ordinal))
                .Select(row => row.Plan)
                .ToArray();
            // The ! dereferences depend on HasFixedPorts implying both port values; a null here
            // makes .Value throw InvalidOperationException.
            endpointDeclarations.Add(new FirewallEndpointDeclaration(
                requirement.LogicalId,
                requirement.Protocol,
                requirement.StartPort!.Value,
                requirement.EndPort!.Value,
                plans.Length > 0 && plans.All(probe.HasExactInboundAllowRule)));
        }
        // One declaration per active rule without fixed ports, exposing only the executable's file
        // name rather than its relative path.
        FirewallProgramDeclaration[] programDeclarations = activeRulePlans
            .Where(row => !row.Requirement.HasFixedPorts)
            .Select(row => new FirewallProgramDeclaration(
                row.Requirement.RuleId,
                row.Requirement.Protocol,
                Path.GetFileName(row.Requirement.ExecutableRelativePath),
                probe.HasExactInboundAllowRule(row.Plan)))
            .ToArray();
        // With no active rules both lists are empty, so the mode needs no firewall access and
        // rulesPresent stays false.
        bool isNecessary = (endpointDeclarations.Count > 0 || programDeclarations.Length > 0);
        // All() returns true on an empty sequence, which is why isNecessary guards this.
        bool rulesPresent = isNecessary
            && endpointDeclarations.All(value => value.RulePresent)
            && programDeclarations.All(value => value.RulePresent);
        var activeRuleNames = activeRulePlans
            .Select(row => row.Plan.Name)
            .ToHashSet(StringComparer.Ordinal);
        // A rule counts as obsolete when its owned name is not active in this mode but a rule with
        // that name exists; only the name is checked.
        bool hasObsoleteManagedRulePresent = ownedRuleNames
            .Except(activeRuleNames, StringComparer.Ordinal)
            .Any(probe.HasInboundRuleNamed);
        bool hasAnyActiveExactRulePresent = activeRulePlans.Any(row => probe.HasExactInboundAllowRule(row.Plan));
        // Partial means a rule with the planned name exists but its contents no longer match the
        // exact plan.
        bool hasPartialManagedRulePresent = activeRulePlans.Any(row =>
            probe.HasInboundRuleNamed(row.Plan.Name)
            && !probe.HasExactInboundAllowRule(row.Plan));
        // Also true when every active rule is exact, so it overlaps with rulesPresent; the message
        // below checks rulesPresent before it.
        bool partiallyConfigured = hasAnyActiveExactRulePresent
            || hasObsoleteManagedRulePresent
            || hasPartialManagedRulePresent;
        // Order of precedence: obsolete, then partial, then not necessary, then all ready, then
        // some ready, then none ready; an obsolete rule overrides even a fully ready set.
        string message = hasObsoleteManagedRulePresent
            ? "An obsolete Peldedex-managed Windows firewall rule from another server mode is still present; close Windows Ports to remove it."
            : hasPartialManagedRulePresent
                ? "A Peldedex-managed Windows firewall rule exists but no longer matches the exact package endpoint; reapply or close Windows Ports."
                : !isNecessary ? "Windows Firewall application access is not necessary for this server mode."
                : rulesPresent ? "Every exact Peldedex-managed Windows Firewall rule is ready."
                : partiallyConfigured ? "Only some exact Peldedex-managed Windows Firewall rules are ready."
                : "The exact Peldedex-managed Windows Firewall rules are not ready.";
        // One declaration per port in each endpoint range; for example, UDP 27015 to 27016 gives a
        // count of 27016 - 27015 + 1 = 2 declarations named for the UDP echo. Any non-UDP protocol
        // uses the TCP echo name, and a negative count makes Enumerable.Range throw
        // ArgumentOutOfRangeException.
        TemporaryEndpointProbeDeclaration[] endpointProbeDeclarations = endpointDeclarations
            .SelectMany(endpoint => Enumerable.Range(
                    endpoint.StartPort,
                    endpoint.EndPort - endpoint.StartPort + 1)
                .Select(port => new TemporaryEndpointProbeDeclaration(
                    endpoint.Protocol == NetworkProtocol.Udp ? "peldedex-udp-echo" : "peldedex-tcp-echo",
                    endpoint.Protocol,
                    port,
                    RouterPathProbeAvailability.UnavailableUntilCompatiblePortal,
                    true,
                    true,
                    true,
                    "No compatible Remote Portal capability is currently confirmed. When a compatible portal requests this test, Peldedex binds the exact IPv4 port exclusively for a short authenticated nonce lease while the game is stopped, then closes it before launch; success means only that router forwarding reached Peldedex on that port.")))
            .ToArray();
        // The stopped-or-failed flag comes from the status passed in, which after a
        // lifecycle-released helper run is the status returned by the supervisor.
        return new ServerFirewallStatusResult(
            profile.Id,
            isNecessary,
            rulesPresent,
            partiallyConfigured,
            endpointDeclarations,
            message,
            status.State is ServerState.Stopped or ServerState.Failed,
            endpointProbeDeclarations,
            programDeclarations);
    }

    /// <summary>
    /// Removes the profile's managed rules through the elevated helper, then returns a fresh
    /// status; on any failure the exception propagates and no status is returned.
    /// </summary>
    public async Task<ServerFirewallStatusResult> RemoveAsync(
        Guid profileId,
        CancellationToken cancellationToken)
    {
        return await _supervisor.ExecuteProfileFirewallMaintenanceAsync(
                profileId,
                async (profile, status, releaseLifecycle, token) =>
                {
                    // The lease is disposed only when the callback returns, so it covers the
                    // pre-check, the helper run and the final status read.
                    await using FirewallMutationLease lease = await _mutationGate.AcquireAsync(profile.Id, token)
                        .ConfigureAwait(false);
                    // Raw firewall deletion must never consume an aggregate whose state is unknown.
                    await CreateStatusAsync(
                            profile,
                            status,
                            _exactLocalProbe,
                            token)
                        .ConfigureAwait(false);
                    try
                    {
                        // When the lifecycle is released, the supervisor returns a new status that
                        // the final result uses; otherwise the status passed into the callback is
                        // reused.
                        if (releaseLifecycle)
                        {
                            // Recovery proof runs after every normal lifecycle mutation
                            // has drained and no new lifecycle can enter. C# locks are
                            // unavailable to the elevated helper, so the lease retains
                            // firewall exclusion across read, verify, rollback, and
                            // fresh evidence while the game remains supervisor-stopped.
                            status = await _supervisor.WithoutLifecycleGateForFirewallAsync(
                                    profile,
                                    () => _elevationRunner.RunAsync(
                                        FirewallMode.RemoveGame,
                                        profile.Id,
                                        token),
                                    token)
                                .ConfigureAwait(false);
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
                        // Whether the gate is poisoned depends on the exception; the exception is
                        // always rethrown either way.
                        lease.PoisonIfHelperTerminationUnconfirmed(exception);
                        throw;
                    }
                    finally
                    {
                        // Runs on success and failure alike, so the next GetAsync re-reads the
                        // firewall instead of showing a cached view.
                        _exactLocalProbe.InvalidatePresentationSnapshot();
                    }

                    // Evaluated with the exact probe rather than the presentation view, inside the
                    // lease, after the helper has finished.
                    return await CreateStatusAsync(
                            profile,
                            status,
                            _exactLocalProbe,
                            token)
                        .ConfigureAwait(false);
                },
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// A null consent leaves the stored AllowPublicFirewallProfile unchanged.
    /// </summary>
    public Task<ServerFirewallStatusResult> ApplyAsync(
        Guid profileId,
        CancellationToken cancellationToken)
    {
        return ApplyAsync(
            profileId,
            requestedPublicProfileConsent: null,
            cancellationToken);
    }

    /// <summary>
    /// Applies the managed rules for the profile, optionally first saving a new public-profile
    /// consent, and returns the resulting status.
    /// </summary>
    public async Task<ServerFirewallStatusResult> ApplyAsync(
        Guid profileId,
        bool? requestedPublicProfileConsent,
        CancellationToken cancellationToken)
    {
        return await _supervisor.ExecuteProfileFirewallMaintenanceAsync(
                profileId,
                async (profile, status, releaseLifecycle, token) =>
                {
                    // Runs before the lease is taken, so this readiness check happens without
                    // holding firewall exclusion.
                    await FirewallPackageReadiness
                        .EnsureInstalledForApplyAsync(
                            _installationStore,
                            _paths,
                            profile,
                            _runtimeProfileResolver,
                            token)
                        .ConfigureAwait(false);

                    await using FirewallMutationLease lease = await _mutationGate.AcquireAsync(
                            profile.Id,
                            token)
                        .ConfigureAwait(false);

                    ServerFirewallStatusResult current = await CreateStatusAsync(
                            profile,
                            status,
                            _exactLocalProbe,
                            token)
                        .ConfigureAwait(false);
                    // When nothing is necessary, no consent change is saved and the helper never
                    // runs; the lease is released on return.
                    if (!current.IsNecessary)
                    {
                        return current;
                    }

                    ServerProfile persistedProfile = profile;
                    // Saves only when a consent is given and differs from the stored value; for
                    // example, stored false with requested true saves a candidate, while requested
                    // false saves nothing.
                    if (requestedPublicProfileConsent is { } consent
                        && profile.AllowPublicFirewallProfile != consent)
                    {
                        ServerProfile candidate = profile with
                        {
                            AllowPublicFirewallProfile = consent
                        };
                        // Validation runs before the save, so an invalid candidate is never
                        // persisted.
                        ServerProfileValidator.ValidateAndThrow(candidate);
                        // The save happens before the helper runs, so a helper failure leaves the
                        // new consent stored.
                        await _profileStore.SaveAsync(candidate, token).ConfigureAwait(false);
                        persistedProfile = candidate;
                        // Re-evaluates against the saved profile, which checks the poison state
                        // again and plans the rules with the new consent.
                        current = await CreateStatusAsync(
                                persistedProfile,
                                status,
                                _exactLocalProbe,
                                token)
                            .ConfigureAwait(false);
                    }

                    try
                    {
                        if (releaseLifecycle)
                        {
                            // The supervisor receives the persisted profile, while the helper is
                            // given only the profile id.
                            status = await _supervisor.WithoutLifecycleGateForFirewallAsync(
                                    persistedProfile,
                                    () => _elevationRunner.RunAsync(
                                        FirewallMode.ApplyGame,
                                        profile.Id,
                                        token),
                                    token)
                                .ConfigureAwait(false);
                        }
                        else
                        {
                            await _elevationRunner.RunAsync(
                                    FirewallMode.ApplyGame,
                                    profile.Id,
                                    token)
                                .ConfigureAwait(false);
                        }
                    }
                    catch (Exception exception)
                    {
                        lease.PoisonIfHelperTerminationUnconfirmed(exception);
                        throw;
                    }
                    finally
                    {
                        _exactLocalProbe.InvalidatePresentationSnapshot();
                    }

                    // Readiness is checked again after the helper, against the persisted profile,
                    // before the final status is built.
                    await FirewallPackageReadiness
                        .EnsureInstalledForApplyAsync(
                            _installationStore,
                            _paths,
                            persistedProfile,
                            _runtimeProfileResolver,
                            token)
                        .ConfigureAwait(false);
                    // Built from the persisted profile and the possibly updated status, so the
                    // result reflects the consent that was just saved.
                    return await CreateStatusAsync(
                            persistedProfile,
                            status,
                            _exactLocalProbe,
                            token)
                        .ConfigureAwait(false);
                },
                cancellationToken)
            .ConfigureAwait(false);
    }
}
