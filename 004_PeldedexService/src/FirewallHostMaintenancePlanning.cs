using System.Runtime.InteropServices;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Runtime;

namespace Peldedex.Service;

/// <summary>
/// Runs the firewall change for one profile in an elevated helper.
/// </summary>
internal interface IElevatedFirewallHelperRunner
{
    Task RunAsync(FirewallMode mode, Guid profileId, CancellationToken cancellationToken);
}

internal enum FirewallMode
{
    ApplyGame = 0,
    RemoveGame = 1,
}

internal interface IServerFirewallRemovalPrerequisite
{
    Task EnsureRemovedAsync(ServerProfile profile, CancellationToken cancellationToken);
}

/// <summary>
/// Flags may be combined; for example Domain plus Public gives 5.
/// </summary>
[Flags]
internal enum FirewallNetworkProfileMask
{
    None = 0,
    Domain = 1,
    Private = 2,
    Public = 4,
}
