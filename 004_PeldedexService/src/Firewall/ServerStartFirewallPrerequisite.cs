/*
 * Checks before a server starts that the exact inbound firewall rules for its signed schema-v2
 * adapter are present and that no stale rule owned by the adapter remains. When desktop mutation
 * is allowed and the check fails, it runs an elevated helper under a per-profile lease from the
 * mutation gate, then plans and verifies again. When mutation is not allowed, a failed check
 * throws without changing anything.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.IO;
using Peldedex.Core.Paths;
using Peldedex.Service.Games;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Supervisor;

namespace Peldedex.Service.Firewall;

internal sealed class ServerStartFirewallPrerequisite:IServerStartFirewallPrerequisite
{
    private readonly PeldedexPaths paths;
    private readonly ILocalConnectionProbe probe;
    private readonly IElevatedFirewallHelperRunner elevationRunner;
    private readonly ServerFirewallMutationGate mutationGate;
    /// <summary>
    /// The resolver is optional in the constructor, but EnsureReadyAsync throws without it.
    /// </summary>
    private readonly GameAdapterRuntimeProfileResolver? runtimeProfileResolver;

    public ServerStartFirewallPrerequisite(PeldedexPaths paths,ILocalConnectionProbe probe,
        IElevatedFirewallHelperRunner elevationRunner,
        ServerFirewallMutationGate mutationGate,
        GameAdapterRuntimeProfileResolver? runtimeProfileResolver=null)
    {this.paths=paths;this.probe=probe;this.elevationRunner=elevationRunner;this.mutationGate=mutationGate;this.runtimeProfileResolver=runtimeProfileResolver;}

    public async Task EnsureReadyAsync(ServerProfile profile,bool allowDesktopMutation,CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // A poisoned gate stops the call before any resolution or probing.
        mutationGate.ThrowIfPoisoned();
        // Signed schema-v2 firewall metadata is resolved from the exact active
        // package and its profile-specific port role. No hard-coded executable
        // is used as a fallback mutation authority.
        var resolver=runtimeProfileResolver??throw new InvalidOperationException(
            "Schema-v2 firewall preparation requires the signed adapter runtime resolver.");
        var requirementResolved=await resolver.ResolveAsync(profile,cancellationToken)
            .ConfigureAwait(false);
        // Each planned rule becomes a named firewall plan tied to this profile id and its
        // public-profile consent.
        var requirements=TrustedFirewallRulePlanner.GetActiveRules(
            requirementResolved,paths).Select(rule=>rule.ToFirewallPlan(profile.Id,paths,
                profile.AllowPublicFirewallProfile))
            .ToArray();
        // After an update removes an inactive rule, every remaining active rule
        // must still be exact before the profile can start. Extra Peldedex-owned
        // rules are deliberately not counted as ready.
        var activeRuleNames=requirements.Select(plan=>plan.Name).ToHashSet(StringComparer.Ordinal);
        // Ready means two things: no owned rule name outside the active set is present, and every
        // active plan has an exact matching inbound allow rule; for example, if owned ids are A
        // and B and only A is active, a lingering rule named for B makes this false.
        bool rulesReady()=>!TrustedFirewallRulePlanner.GetOwnedRuleIds(requirementResolved)
            .Select(requirementId=>FirewallCommand.GetRuleName(profile.Id,requirementId))
            .Except(activeRuleNames,StringComparer.Ordinal)
            .Any(probe.HasInboundRuleNamed)&&
            requirements.All(probe.HasExactInboundAllowRule);

        if(!allowDesktopMutation)
        {
            if(!rulesReady())throw new InvalidOperationException(
                "This server's exact Windows Firewall application/port rules are not ready. Open Peldedex Desktop and choose Windows Ports before starting it from Web or Remote Portal.");
            return;
        }

        if(rulesReady())return;
        // The lease is taken only after a failed check and is disposed when the method ends, so
        // rules are mutated only while the lease is held.
        await using var lease=await mutationGate.AcquireAsync(profile.Id,cancellationToken).ConfigureAwait(false);
        try
        {
            await elevationRunner.RunAsync(FirewallMode.ApplyGame,profile.Id,cancellationToken).ConfigureAwait(false);
        }
        catch(Exception exception)
        {
            // Never ignore failure to confirm that the helper tree ended.
            lease.PoisonIfHelperTerminationUnconfirmed(exception);
            throw;
        }
        finally{probe.InvalidatePresentationSnapshot();}

        // Recomputed from the same resolved profile after the helper ran; the profile is not
        // resolved again.
        requirements=TrustedFirewallRulePlanner.GetActiveRules(
            requirementResolved,paths).Select(rule=>rule.ToFirewallPlan(profile.Id,paths,
                profile.AllowPublicFirewallProfile))
            .ToArray();
        activeRuleNames=requirements.Select(plan=>plan.Name).ToHashSet(StringComparer.Ordinal);
        // A second failure throws even though the helper succeeded, so the server is not started
        // on unverified rules.
        if(!rulesReady())
            throw new InvalidOperationException("Windows authorization completed, but Peldedex could not verify every exact game firewall rule. The server was not started.");
    }
}
