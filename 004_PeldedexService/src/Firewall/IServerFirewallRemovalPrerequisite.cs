/*
 * Async, cancellable step that ensures a server profile's firewall entry is removed.
 */
using Peldedex.Core.Configuration;

namespace Peldedex.Service.Firewall;

internal interface IServerFirewallRemovalPrerequisite
{
    Task EnsureRemovedAsync(ServerProfile profile, CancellationToken cancellationToken);
}
