/*
 * Holds one gateway port mapping with a single external port and turns it into a ManagedPortRule.
 */
using System;
using Peldedex.Core.Configuration;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service.ManagedPorts
{
    /// <summary>
    /// One port mapping with a single external port, convertible to a <see cref="ManagedPortRule"/>.
    /// </summary>
    internal sealed record UpnpPortMapping(int ExternalPort, string Protocol, string InternalClient,
        int InternalPort, bool Enabled, string Description)
    {
        internal ManagedPortRule ToManagedRule()
        {
            // Only a case-insensitive "UDP" gives Udp; any other protocol text, such as "BOTH" or
            // an empty string, becomes Tcp.
            var protocol = Protocol.Equals("UDP", StringComparison.OrdinalIgnoreCase)
                ? NetworkProtocol.Udp
                : NetworkProtocol.Tcp;
            // An empty description becomes a label such as "Port 8080"; ExternalPort is passed
            // twice, and InternalPort is not carried over.
            return new ManagedPortRule(
                Description.Length == 0 ? $"Port {ExternalPort}" : Description,
                ExternalPort, ExternalPort, protocol, InternalClient, Enabled);
        }
    }
}
