namespace Peldedex.Service.ManagedPorts;

using System.Diagnostics.CodeAnalysis;
using System.Net;

/// <summary>Bounded UDP exchange seam for RFC 6886/6887 provider adapters.</summary>
internal interface IPortMappingTransport
{
    /// <summary>
    /// Returns the local address used toward the gateway, since PCP requests carry the client
    /// address.
    /// </summary>
    IPAddress? LocalAddressToward(IPAddress gateway);
    Task<byte[]?> ExchangeAsync(IPAddress gateway, byte[] request, Func<byte[], bool> accept, CancellationToken cancellationToken);
}
