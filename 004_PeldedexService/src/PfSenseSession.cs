/*
 * Holds the logged-in HTTP client and origin for one pfSense session. It also defines the
 * port-forward record and its conversion into managed rules, which splits a combined TCP/UDP
 * forward into one rule per protocol.
 */
using System.Net.Http;
using Peldedex.Core.Configuration;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service;

internal sealed class PfSenseSession : IDisposable
{
    public PfSenseSession(HttpClient http, Uri origin)
    {
        Http = http;
        Origin = origin;
    }

    internal HttpClient Http { get; }

    internal Uri Origin { get; }

    public void Dispose()
    {
        // Disposing the session disposes its HttpClient, so the session cannot be used afterwards.
        Http.Dispose();
    }
}

internal sealed record PfSensePortForward(
    int Id,
    string Protocol,
    int ExternalStartPort,
    int ExternalEndPort,
    string TargetIp,
    int InternalStartPort,
    int InternalEndPort,
    string Description,
    bool Enabled)
{
    internal IReadOnlyList<ManagedPortRule> ToManagedRules()
    {
        // An empty description becomes a name from the start port, for example "Port 8080".
        string application = Description.Length == 0 ? $"Port {ExternalStartPort}" : Description;

        ManagedPortRule Rule(NetworkProtocol protocol) => new(
            application,
            ExternalStartPort,
            ExternalEndPort,
            protocol,
            TargetIp,
            Enabled);

        // The protocol is matched case-insensitively. "tcp/udp" or "tcp+udp" gives two rules and
        // "udp" gives one UDP rule; any other value, including unknown ones, gives TCP.
        return Protocol.ToLowerInvariant() switch
        {
            "udp" => new[] { Rule(NetworkProtocol.Udp) },
            "tcp/udp" or "tcp+udp" => new[] { Rule(NetworkProtocol.Tcp), Rule(NetworkProtocol.Udp) },
            _ => new[] { Rule(NetworkProtocol.Tcp) },
        };
    }
}
