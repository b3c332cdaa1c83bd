using System.Collections.ObjectModel;

namespace Peldedex.Core.Configuration;

/// <summary>Desired inbound firewall rule for one runtime component.</summary>
public sealed record FirewallRequirement
{
    public required string Id { get; init; }
    public required string DisplayName { get; init; }
    public NetworkProtocol Protocol { get; init; }
    public FirewallDirection Direction { get; init; } = FirewallDirection.Inbound;

    /// <summary>Name of the server port the rule's range is based on.</summary>
    public required string PortName { get; init; }
    /// <summary>
    /// Offsets are added to the named port, so the rule covers port+StartOffset through
    /// port+EndOffset inclusive; 0 and 0 give the single named port.
    /// </summary>
    public int StartOffset { get; init; }
    public int EndOffset { get; init; }

    /// <summary>Executable path relative to the installation root.</summary>
    public required string ExecutableRelativePath { get; init; }
    /// <summary>
    /// Defaults to all three profiles, wrapped read-only so the shared default list cannot be
    /// changed through a cast.
    /// </summary>
    public IReadOnlyList<FirewallNetworkProfile> NetworkProfiles { get; init; } =
        new ReadOnlyCollection<FirewallNetworkProfile>([
            FirewallNetworkProfile.Domain,
            FirewallNetworkProfile.Private,
            FirewallNetworkProfile.Public]);

    public PortRange ResolvePortRange(ServerNetworkConfiguration network)
    {
        ArgumentNullException.ThrowIfNull(network);
        var port = network.GetRequiredPort(PortName);
        // Widening to long keeps port plus a large offset from overflowing int before the range
        // check; e.g. 2147483647 + 10 is rejected instead of wrapping negative.
        var start = (long)port + StartOffset;
        var end = (long)port + EndOffset;
        // Both ends must lie in 1..65535 and start must not exceed end; a reversed or out-of-range
        // result throws rather than being clamped.
        if (start is < 1 or > 65535 || end is < 1 or > 65535 || start > end)
            throw new InvalidOperationException($"Firewall requirement '{Id}' resolves to an invalid port range.");
        return new PortRange((int)start, (int)end);
    }
}

/// <summary>Inclusive local-port range for one firewall rule.</summary>
public readonly record struct PortRange(int StartPort, int EndPort);
