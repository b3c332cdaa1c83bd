/*
 * Records describing a DHCP server's state for Managed Ports: reservations that convert to the
 * public host-reservation shape, active leases, and pools whose range checks compare IPv4
 * addresses as big-endian unsigned numbers.
 */
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service.ManagedPorts;

internal sealed record ManagedPortsDhcpReservation(
    string Id, string Name, string HardwareAddress, string Ipv4, bool IsPeldedexMarked)
{
    /// <summary>
    /// Drops Id, so the public reservation carries only name, hardware address, IPv4 and the
    /// Peldedex marker.
    /// </summary>
    internal ManagedPortsHostReservation ToPublic() =>
        new(Name, HardwareAddress, Ipv4, IsPeldedexMarked);
}

internal sealed record ManagedPortsDhcpLease(string HardwareAddress, string Ipv4);

internal sealed record ManagedPortsDhcpInventory(
    bool ServesHostNetwork,
    IReadOnlyList<ManagedPortsDhcpReservation> Reservations,
    IReadOnlyList<ManagedPortsDhcpLease> ActiveLeases
)
{
    /// <summary>
    /// Defaults to empty, so an inventory that sets nothing reports no refusing pools.
    /// </summary>
    public IReadOnlyList<ManagedPortsDhcpPool> PoolsRefusingReservations { get; init; }
        = Array.Empty<ManagedPortsDhcpPool>();

    public string? UnsupportedServiceDetail { get; init; }
}

internal sealed record ManagedPortsDhcpPool(string Start, string End)
{
    internal bool Contains(string ipv4) =>
        ToNumber(Start) is { } start && ToNumber(End) is { } end
        && ToNumber(ipv4) is { } address && start <= address && address <= end;

    // Only the canonical dotted form is accepted: parsing normalizes
    // "0255.001.0001.0002"-style input, so the re-rendering must match the input.
    internal static uint? ToNumber(string ipv4) =>
        System.Net.IPAddress.TryParse(ipv4, out var address)
        && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
        && address.ToString() == ipv4
            ? System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(address.GetAddressBytes())
            : null;
}
