/*
 * Holds UPnP gateway and port-mapping records and converts a mapping into a managed port rule.
 */
using System;
using Peldedex.Core.Configuration;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service;

internal sealed record UpnpIgdDevice(Uri ControlUrl, string ServiceType);

internal sealed record UpnpPortMapping(
    int ExternalPort,
    string Protocol,
    string InternalClient,
    int InternalPort,
    bool Enabled,
    string Description)
{
    /// <summary>
    /// An empty description becomes "Port 8080" for port 8080, the external port is passed twice,
    /// and any protocol other than UDP (case-insensitive) maps to TCP.
    /// </summary>
    internal ManagedPortRule ToManagedRule()
        => new(Description.Length == 0 ? $"Port {ExternalPort}" : Description,
            ExternalPort, ExternalPort,
            Protocol.Equals("UDP", StringComparison.OrdinalIgnoreCase)
                ? NetworkProtocol.Udp
                : NetworkProtocol.Tcp, InternalClient, Enabled);
}
