/*
 * Checks a game server's Windows Firewall rules before it starts or before it is deleted. Schema-2
 * profiles are resolved through the adapter runtime resolver, and other profiles are validated
 * directly. Either form yields the active rule plans and the owned rule IDs. The start check
 * counts the rules as ready only when every exact rule exists and no owned rule outside the active
 * set remains. The removal check passes only when no owned rule remains. Both classes run the
 * elevated helper to change rules, then re-probe to verify the result. A poisoned mutation gate
 * blocks both checks before any work.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.Paths;
using Peldedex.Core.Runtime;

namespace Peldedex.Service;

/// <summary>
/// Ensures a server's exact firewall rules exist before it is started. Headless
/// requests are denied when the rules are not complete; desktop requests run the
/// elevated helper to apply them and then verify the result.
/// </summary>
internal sealed class ServerStartFirewallPrerequisite : IServerStartFirewallPrerequisite
{
    private readonly PeldedexPaths paths;
    private readonly ILocalConnectionProbe probe;
    private readonly IElevatedFirewallHelperRunner elevationRunner;
    private readonly ServerFirewallMutationGate mutationGate;
    private readonly GameAdapterRuntimeProfileResolver? runtimeProfileResolver;

    public ServerStartFirewallPrerequisite(
        PeldedexPaths paths,
        ILocalConnectionProbe probe,
        IElevatedFirewallHelperRunner elevationRunner,
        ServerFirewallMutationGate mutationGate,
        GameAdapterRuntimeProfileResolver? runtimeProfileResolver = null)
    {
        this.paths = paths;
        this.probe = probe;
        this.elevationRunner = elevationRunner;
        this.mutationGate = mutationGate;
        this.runtimeProfileResolver = runtimeProfileResolver;
    }

    public async Task EnsureReadyAsync(
        ServerProfile profile, bool allowDesktopMutation, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // The poisoned check runs first, so no probing or elevation happens after an earlier
        // helper run whose end was never confirmed.
        mutationGate.ThrowIfPoisoned();

        // A schema-2 profile without a resolver throws here. For other schema versions the
        // resolver is never consulted.
        ResolvedGameAdapterRuntimeProfile? resolved = profile.SchemaVersion == 2
            ? await (runtimeProfileResolver ?? throw new InvalidOperationException(
                "Schema-v2 firewall preparation requires the signed adapter runtime resolver.")).ResolveAsync(profile, cancellationToken).ConfigureAwait(false)
            : null;
        if (resolved == null) TrustedServerProfile.Validate(profile);
        var plans = (resolved == null ? TrustedFirewallRulePlanner.GetActiveRules(profile, paths) : TrustedFirewallRulePlanner.GetActiveRules(resolved, paths))
            .Select(rule => rule.ToFirewallPlan(profile.Id, paths, profile.AllowPublicFirewallProfile))
            .ToArray();
        var expectedNames = plans.Select(plan => plan.Name).ToHashSet(StringComparer.Ordinal);
        // An owned rule is obsolete when its name is not among the active plans but an inbound
        // rule with that name still exists, for example a rule for a port no longer in use. Any
        // such rule makes the profile not ready.
        var obsoleteOwnedRuleExists = ((resolved == null ? TrustedFirewallRulePlanner.GetOwnedRuleIds(profile) :
                TrustedFirewallRulePlanner.GetOwnedRuleIds(resolved))
            .Select(requirementId => FirewallCommand.GetRuleName(profile.Id, requirementId))
            .Except(expectedNames, StringComparer.Ordinal)
            .Any(probe.HasInboundRuleNamed));
        var ready = !obsoleteOwnedRuleExists && plans.All(probe.HasExactInboundAllowRule);
        if (!allowDesktopMutation)
        {
            if (!ready)
            {
                // A headless host is not a consent surface. Invalid or missing
                // ownership requires desktop Repair; never repair here, because
                // that can create a UAC prompt from a server process.
                throw new InvalidOperationException(
                    "This server's exact Windows Firewall application/port rules are not ready. "
                    + "Open Peldedex Desktop and choose Windows Ports before starting it from Web or Remote Portal.");
            }
            return;
        }

        // A desktop request with rules already in place returns without elevating.
        if (ready) return;

        // The lease is per profile ID and is held through the helper run and the verification. It
        // is released when the method exits.
        await using var lease = await mutationGate.AcquireAsync(
                profile.Id, cancellationToken)
            .ConfigureAwait(false);
        try
        {
            await elevationRunner.RunAsync(
                    FirewallMode.ApplyGame, profile.Id, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // A helper failure may poison the lease. The exception is rethrown either way, so the
            // start never goes ahead.
            lease.PoisonIfHelperTerminationUnconfirmed(exception);
            throw;
        }
        finally
        {
            // The cached snapshot is dropped even when the helper fails, so later probes read the
            // live firewall state.
            probe.InvalidatePresentationSnapshot();
        }
        // The plans are computed again from the same resolved or validated profile, and every
        // exact rule is checked again. Both checks must pass because the helper returning normally
        // does not prove the rules match.
        plans = (resolved == null ? TrustedFirewallRulePlanner.GetActiveRules(profile, paths) : TrustedFirewallRulePlanner.GetActiveRules(resolved, paths))
            .Select(rule => rule.ToFirewallPlan(profile.Id, paths, profile.AllowPublicFirewallProfile))
            .ToArray();
        expectedNames = plans.Select(plan => plan.Name).ToHashSet(StringComparer.Ordinal);
        if ((resolved == null ? TrustedFirewallRulePlanner.GetOwnedRuleIds(profile) :
                TrustedFirewallRulePlanner.GetOwnedRuleIds(resolved))
            .Select(requirementId => FirewallCommand.GetRuleName(profile.Id, requirementId))
            .Except(expectedNames, StringComparer.Ordinal)
            .Any(probe.HasInboundRuleNamed) ||
            plans.Any(plan => !probe.HasExactInboundAllowRule(plan)))
        {
            throw new InvalidOperationException(
                "Windows authorization completed, but Peldedex could not verify every exact game firewall rule. "
                + "The server was not started.");
        }
    }
}

/// <summary>
/// Removes a server's owned firewall rules before the game is deleted and
/// verifies that none of them remain.
/// </summary>
internal sealed class ServerFirewallRemovalPrerequisite : IServerFirewallRemovalPrerequisite
{
    private readonly ILocalConnectionProbe probe;
    private readonly IElevatedFirewallHelperRunner elevationRunner;
    private readonly GameAdapterRuntimeProfileResolver? runtimeProfileResolver;
    private readonly ServerFirewallMutationGate _mutationGate;

    public ServerFirewallRemovalPrerequisite(
        ILocalConnectionProbe probe,
        IElevatedFirewallHelperRunner elevationRunner,
        ServerFirewallMutationGate? mutationGate = null,
        GameAdapterRuntimeProfileResolver? runtimeProfileResolver = null)
    {
        this.probe = probe;
        this.elevationRunner = elevationRunner;
        this.runtimeProfileResolver = runtimeProfileResolver;
        // Without an injected gate, the process-wide gate is used, so removal shares poisoning
        // state with other users of that instance.
        _mutationGate = mutationGate ?? ServerFirewallMutationGate.ProcessWide;
    }

    public async Task EnsureRemovedAsync(ServerProfile profile, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // As with starts, removal does no work once the gate is poisoned.
        _mutationGate.ThrowIfPoisoned();

        ResolvedGameAdapterRuntimeProfile? resolved = profile.SchemaVersion == 2
            ? await (runtimeProfileResolver ?? throw new InvalidOperationException(
                "Schema-v2 firewall removal requires the signed adapter runtime resolver.")).ResolveAsync(profile, cancellationToken).ConfigureAwait(false)
            : null;
        if (resolved == null) TrustedServerProfile.Validate(profile);
        var ownedRuleNames = (resolved == null ? TrustedFirewallRulePlanner.GetOwnedRuleIds(profile) :
                TrustedFirewallRulePlanner.GetOwnedRuleIds(resolved))
            .Select(requirementId => FirewallCommand.GetRuleName(profile.Id, requirementId))
            .ToArray();
        // If no owned rule exists, no elevated helper runs and no prompt is shown.
        if (!ownedRuleNames.Any(probe.HasInboundRuleNamed))
        {
            return;
        }

        try
        {
            await elevationRunner.RunAsync(
                    FirewallMode.RemoveGame, profile.Id, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Unlike the start path, no per-profile lease is taken. A failure may poison the gate
            // itself, and then every later check that uses this gate throws.
            _mutationGate.PoisonIfHelperTerminationUnconfirmed(exception);
            throw;
        }
        finally
        {
            probe.InvalidatePresentationSnapshot();
        }

        // Deletion is blocked if any owned rule name still exists after the helper returns.
        if (ownedRuleNames.Any(probe.HasInboundRuleNamed))
        {
            throw new InvalidOperationException(
                "Peldedex could not verify removal of every exact game firewall rule; the game was not deleted.");
        }
    }
}
