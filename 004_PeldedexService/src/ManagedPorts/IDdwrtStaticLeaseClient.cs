using System.Buffers;
using System.Buffers.Binary;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service.ManagedPorts;

/// <summary>
/// The only small CGI/configuration/status request boundary. Implementations treat its token as
/// total across every router-controlled wait, including async WebSocket status frames.
/// </summary>
internal interface IDdwrtStaticLeaseClient
{
    Task<string> GetPageAsync(
        ManagedPortsConfiguration configuration,
        string password,
        string page,
        CancellationToken cancellationToken);

    /// <summary>
    /// fields is an ordered list, not a dictionary, so order is kept and a key may repeat.
    /// </summary>
    Task PostServicesAsync(
        ManagedPortsConfiguration configuration,
        string password,
        string action,
        IReadOnlyList<KeyValuePair<string, string>> fields,
        CancellationToken cancellationToken);
}
