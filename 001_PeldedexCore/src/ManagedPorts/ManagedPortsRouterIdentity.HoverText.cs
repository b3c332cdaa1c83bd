namespace Peldedex.Core.ManagedPorts;

public sealed partial record ManagedPortsRouterIdentity
{
    /// <summary>
    /// The router card's hover line, or null when the router was not identified with confidence.
    /// </summary>
    public string? HoverText { get; init; }
}
