/*
 * Async start-time firewall check for a profile; a flag says whether desktop changes are allowed.
 */
using Peldedex.Core.Configuration;

namespace Peldedex.Service.Firewall;

internal interface IServerStartFirewallPrerequisite
{
    Task EnsureReadyAsync(ServerProfile profile, bool allowDesktopMutation, CancellationToken cancellationToken);
}
