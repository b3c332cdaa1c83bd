using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.ManagedPorts;
#pragma warning disable MA0048
namespace Peldedex.Service.ManagedPorts;
/// <summary>
/// An authenticated connection to one MikroTik device.
/// </summary>
/// <param name="http">
/// The connection's only route to the device. Keeping the client here lets a scan reuse one
/// connection and one log-in.
/// </param>
/// <param name="origin">
/// Where the connection points, used to tell whether the connection is HTTPS.
/// </param>
internal sealed class MikroTikSession(HttpClient http, Uri origin) : IDisposable
{
  /// <summary>
  /// Owns the client: disposing the session disposes it, so the client must not be shared with
  /// anything that outlives the session.
  /// </summary>
  internal HttpClient Http { get; } = http;

  internal Uri Origin { get; } = origin;

  /// <summary>
  /// Uri.Scheme is lower case, so an exact comparison with "https" is enough.
  /// </summary>
  internal bool IsEncrypted => Origin.Scheme == Uri.UriSchemeHttps;

  /// <summary>
  /// Ends the log-in along with the connection.
  /// </summary>
  public void Dispose() => Http.Dispose();
}
#pragma warning restore MA0048
