namespace Peldedex.Core.Packages;

/// <summary>
/// Bounded locator/count material from one <c>setup-v2</c> method. No active setting value,
/// destination, raw entry, interface, executable, path, identity, persisted access material,
/// request material, or request/response body is retained.
/// </summary>
public sealed record GameAdapterAuthoringSetupCheck(
    IReadOnlyList<string> ActivePortIds,
    IReadOnlyList<string> ActiveFirewallRuleIds,
    int ArgumentCount);
