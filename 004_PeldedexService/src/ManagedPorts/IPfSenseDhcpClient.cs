/*
 * Contract for pfSense DHCP work over a PfSenseSession. It reads DHCP interfaces and active
 * leases, adds or deletes static mappings on a named interface, and applies DHCP changes one
 * interface at a time.
 */
namespace Peldedex.Service.ManagedPorts;

using Peldedex.Core.ManagedPorts;
using System.Diagnostics.CodeAnalysis;

/// <summary>Bounded typed pfSense DHCP selectors. Delete is the only mutation exposed.</summary>
internal interface IPfSenseDhcpClient
{
    Task<IReadOnlyList<PfSenseDhcpInterface>> ReadDhcpInterfacesAsync(PfSenseSession session, CancellationToken cancellationToken);
    Task<IReadOnlyList<ManagedPortsDhcpLease>> ReadActiveLeasesAsync(PfSenseSession session, CancellationToken cancellationToken);
    /// <summary>
    /// hostname may be null, but the signature requires a description.
    /// </summary>
    Task AddStaticMappingAsync(PfSenseSession session, string interfaceName, string hardwareAddress, string ipv4, string? hostname, string description, CancellationToken cancellationToken);
    /// <summary>
    /// A static mapping is addressed by interface name plus an integer index, not by hardware
    /// address.
    /// </summary>
    Task DeleteStaticMappingAsync(PfSenseSession session, string interfaceName, int index, CancellationToken cancellationToken);
    Task ApplyDhcpAsync(PfSenseSession session, string interfaceName, CancellationToken cancellationToken);
}
