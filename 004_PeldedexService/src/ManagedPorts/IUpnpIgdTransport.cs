/*
 * Contract for a UPnP Internet Gateway Device. DiscoverAsync finds a UpnpIgdDevice from
 * configuration, and that device is then passed to the list, add and delete mapping calls. A
 * mapping is deleted by its external port plus a protocol string.
 */
namespace Peldedex.Service.ManagedPorts;

using Peldedex.Core.ManagedPorts;
using System.Diagnostics.CodeAnalysis;

/// <summary>Bounded local SSDP/UPnP IGD HTTP transport seam.</summary>
internal interface IUpnpIgdTransport
{
    Task<UpnpIgdDevice> DiscoverAsync(ManagedPortsConfiguration configuration, CancellationToken cancellationToken);
    Task<IReadOnlyList<UpnpPortMapping>> ListMappingsAsync(UpnpIgdDevice device, CancellationToken cancellationToken);
    Task AddMappingAsync(UpnpIgdDevice device, UpnpPortMapping mapping, CancellationToken cancellationToken);
    Task DeleteMappingAsync(UpnpIgdDevice device, int externalPort, string protocol, CancellationToken cancellationToken);
}
