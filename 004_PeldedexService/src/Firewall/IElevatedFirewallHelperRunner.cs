using Peldedex.Core.Configuration;

namespace Peldedex.Service.Firewall;

/// <summary>
/// ApplyGame is 0, so an unset mode means apply, not remove.
/// </summary>
internal enum FirewallMode
{
    ApplyGame,
    RemoveGame
}

/// <summary>
/// Bits combine: Private | Public is 6, and all three together is 7. There is no 0 member, so an
/// empty mask names no profile.
/// </summary>
[Flags]
internal enum FirewallNetworkProfileMask
{
    Domain = 1,
    Private = 2,
    Public = 4
}

internal interface IElevatedFirewallHelperRunner
{
    Task RunAsync(FirewallMode mode, Guid profileId, CancellationToken cancellationToken);
}

internal interface IWindowsFirewallManager
{
    Task EnsureInboundRuleAsync(FirewallRulePlan plan, CancellationToken cancellationToken);

    Task RemoveRuleAsync(string name, CancellationToken cancellationToken);

    Task<int> RemoveVerifiedTemporaryRulesAsync(
        string executablePath,
        CancellationToken cancellationToken);
}
