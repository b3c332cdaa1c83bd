namespace Peldedex.Service;

internal sealed partial record FirewallRulePlan
{
    /// <summary>A rule has fixed ports when it carries both its start and its end port.</summary>
    internal bool HasFixedPorts => StartPort is not null && EndPort is not null;
}
