/*
 * Declares a UPnP IGD transport in which discovery yields a device that the listing, adding and
 * deleting calls all take.
 */
using System.Net.Sockets;
using Peldedex.Core.Configuration;
using Peldedex.Core.ManagedPorts;
using Peldedex.Core.Runtime;

namespace Peldedex.Service;

internal interface IUpnpIgdTransport
{
    Task<UpnpIgdDevice> DiscoverAsync(ManagedPortsConfiguration configuration, CancellationToken cancellationToken);
    Task<IReadOnlyList<UpnpPortMapping>> ListMappingsAsync(UpnpIgdDevice device, CancellationToken cancellationToken);
    Task AddMappingAsync(UpnpIgdDevice device, UpnpPortMapping mapping, CancellationToken cancellationToken);
    /// <summary>
    /// Deletion is keyed by external port and a protocol string, not by a mapping object.
    /// </summary>
    Task DeleteMappingAsync(UpnpIgdDevice device, int externalPort, string protocol, CancellationToken cancellationToken);
}
