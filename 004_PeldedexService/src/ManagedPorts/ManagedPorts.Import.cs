/*
 * Immutable records for imported DHCP data: each interface carries its address pools and its
 * static host mappings.
 */
using System.Collections.Generic;

namespace Peldedex.Service.ManagedPorts;

/// <summary>
/// Only the hardware address is non-nullable; the address, hostname and description may be null.
/// </summary>
internal sealed record PfSenseStaticMapping(
    int Index,
    string HardwareAddress,
    string? Ipv4,
    string? Hostname,
    string? Description);
internal sealed record PfSenseDhcpInterface(
    string Name,
    bool Enabled,
    string Subnet,
    IReadOnlyList<ManagedPortsDhcpPool> Pools,
    IReadOnlyList<PfSenseStaticMapping> Mappings);
