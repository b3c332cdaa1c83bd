/*
 * DHCP calls on a MikroTik session. They list DHCP servers, interface addresses and leases, add a
 * lease from an address, MAC, server and comment, and delete a lease by id. AddLeaseAsync returns
 * a string.
 */
using System.Text.Json;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service.ManagedPorts;

internal interface IMikroTikDhcpClient
{
    Task<IReadOnlyList<MikroTikDhcpServer>> ListDhcpServersAsync(
        MikroTikSession session,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<MikroTikInterfaceAddress>> ListAddressesAsync(
        MikroTikSession session,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<MikroTikDhcpLease>> ListLeasesAsync(
        MikroTikSession session, CancellationToken cancellationToken);

    Task<string> AddLeaseAsync(
        MikroTikSession session,
        string address,
        string macAddress,
        string server,
        string comment,
        CancellationToken cancellationToken);

    Task DeleteLeaseAsync(
        MikroTikSession session, string id, CancellationToken cancellationToken);
}
