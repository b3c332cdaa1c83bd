/*
 * DHCP calls on an OpenWrt LuCI session. They read a named config as JSON, add a DHCP host from
 * key-value pairs and return a string, delete a section, and read leases as JSON. Commit is a
 * separate call.
 */
using System.Text.Json;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service.ManagedPorts;

internal interface IOpenWrtLuciDhcpTransport
{
    Task<JsonElement> GetConfigAsync(
        OpenWrtLuciSession session, string config, CancellationToken cancellationToken);

    Task<string> AddDhcpHostAsync(
        OpenWrtLuciSession session,
        IReadOnlyDictionary<string, string> values,
        CancellationToken cancellationToken);

    Task DeleteDhcpSectionAsync(
        OpenWrtLuciSession session,
        string section,
        CancellationToken cancellationToken);

    Task CommitDhcpAsync(OpenWrtLuciSession session, CancellationToken cancellationToken);

    Task<JsonElement> GetDhcpLeasesAsync(
        OpenWrtLuciSession session, CancellationToken cancellationToken);
}
