/*
 * Checks, before a managed server is deleted, that none of its owned inbound firewall rules
 * remain, starting the elevated helper only when a probe finds one. Rule names are built from the
 * resolved adapter profile and the server id, then probed before and after the helper run. A
 * shared mutation gate can be poisoned by a helper failure and is checked first on each call.
 */
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Games;
using Peldedex.Service.Supervisor;

namespace Peldedex.Service.Firewall;

/// <summary>
/// Proves that all firewall rules owned by a managed server were removed before deletion proceeds.
/// </summary>
internal sealed class ServerFirewallRemovalPrerequisite : IServerFirewallRemovalPrerequisite
{
    private readonly ILocalConnectionProbe _probe;
    private readonly IElevatedFirewallHelperRunner _elevationRunner;
    private readonly GameAdapterRuntimeProfileResolver _runtimeProfileResolver;
    private readonly ServerFirewallMutationGate _mutationGate;

    /// <summary>
    /// Creates a removal gate backed by exact rule probing and helper elevation.
    /// </summary>
    public ServerFirewallRemovalPrerequisite(
        ILocalConnectionProbe probe,
        IElevatedFirewallHelperRunner elevationRunner,
        ServerFirewallMutationGate mutationGate,
        GameAdapterRuntimeProfileResolver runtimeProfileResolver)
    {
        _probe = probe;
        _elevationRunner = elevationRunner;
        _runtimeProfileResolver = runtimeProfileResolver;
        _mutationGate = mutationGate;
    }

    /// <inheritdoc />
    public async Task EnsureRemovedAsync(Core.Configuration.ServerProfile profile, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(profile);
        _mutationGate.ThrowIfPoisoned();
        // The constructor accepts a null resolver, so this is where the method fails, before any
        // probing.
        if (_runtimeProfileResolver is null)
            throw new InvalidOperationException("Schema-v2 firewall removal requires the signed adapter runtime resolver.");
        var resolved = await _runtimeProfileResolver.ResolveAsync(profile, cancellationToken).ConfigureAwait(false);
        var ownedRuleNames = TrustedFirewallRulePlanner.GetOwnedRuleIds(resolved)
            .Select(requirementId => FirewallCommand.GetRuleName(profile.Id, requirementId))
            .ToArray();
        // Any stops at the first name found; an empty rule list also returns here.
        if (!ownedRuleNames.Any(_probe.HasInboundRuleNamed))
        {
            // Ordinary absence is the desired end state and therefore must not trigger helper UAC.
            return;
        }
        try
        {
            // The helper gets only the mode and server id, not the probed names.
            await _elevationRunner.RunAsync(FirewallMode.RemoveGame, profile.Id, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // The gate may be poisoned before rethrowing, so later calls can fail at the poison
            // check.
            _mutationGate.PoisonIfHelperTerminationUnconfirmed(exception);
            throw;
        }
        finally
        {
            // Runs on success and on failure, so cached probe views are dropped either way.
            _probe.InvalidatePresentationSnapshot();
        }

        // A rule still present after a helper run that returned normally blocks deletion.
        if (ownedRuleNames.Any(_probe.HasInboundRuleNamed))
        {
            throw new InvalidOperationException(
                "Peldedex could not verify removal of every exact game firewall rule; the game was not deleted.");
        }
    }
}
