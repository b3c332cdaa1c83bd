/*
 * Turns managed port rules into display rows for manual router port forwarding, and builds an http
 * link to a router given as an IPv4 address.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Desktop;

internal static class ManualRouterSetup
{
    /// <summary>
    /// Rows are value-equal records, so Distinct drops rules that share a server, protocol and port
    /// range; port numbers use invariant culture.
    /// </summary>
    internal static IReadOnlyList<Port> Ports(
        IReadOnlyList<ManagedPortRuleStatus> rules) =>
        [.. rules
            .Select(rule => rule.Requirement)
            .Select(requirement =>
                new Port(
                    requirement.ServerName,
                    requirement.Protocol.ToString().ToUpperInvariant(),
                    requirement.StartPort
                        .ToString(CultureInfo.InvariantCulture),
                    requirement.EndPort
                        .ToString(CultureInfo.InvariantCulture)))
            .Distinct()];

    internal static Uri? RouterPage(string routerAddress)
    {
        // Host names and IPv6 addresses yield null.
        if (!IPAddress.TryParse(routerAddress, out var address) ||
            address.AddressFamily != AddressFamily.InterNetwork)
            return null;

        return new UriBuilder(Uri.UriSchemeHttp, address.ToString()).Uri;
    }

    internal sealed record Port(
        string Server,
        string Protocol,
        string StartPort,
        string EndPort);
}
