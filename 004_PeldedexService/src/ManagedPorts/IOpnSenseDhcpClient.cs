/*
 * DHCP calls on an OpnSense session for two backends, dnsmasq hosts and Kea reservations. State is
 * read once as an OpnSenseDhcpState. Each add returns a string and each delete takes a uuid
 * string; Kea adds also need a subnet uuid. ReconfigureAsync takes the service and is a separate
 * step.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service.ManagedPorts;

internal interface IOpnSenseDhcpClient
{
    Task<OpnSenseDhcpState> ReadDhcpStateAsync(
        OpnSenseSession session, CancellationToken cancellationToken);

    Task<string> AddDnsmasqHostAsync(
        OpnSenseSession session,
        string host,
        string ipv4,
        string hardwareAddress,
        string description,
        CancellationToken cancellationToken);

    Task DeleteDnsmasqHostAsync(
        OpnSenseSession session, string uuid, CancellationToken cancellationToken);

    Task<string> AddKeaReservationAsync(
        OpnSenseSession session,
        string subnetUuid,
        string ipv4,
        string hardwareAddress,
        string hostname,
        string description,
        CancellationToken cancellationToken);

    Task DeleteKeaReservationAsync(
        OpnSenseSession session, string uuid, CancellationToken cancellationToken);

    Task ReconfigureAsync(
        OpnSenseSession session, OpnSenseDhcpService service, CancellationToken cancellationToken);
}
