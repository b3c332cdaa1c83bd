using System.Net.Http.Json;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service;

// The state of an OPNsense session: an authenticated HTTP client and the
// origin it talks to.
internal sealed class OpnSenseSession : IDisposable
{
    public OpnSenseSession(HttpClient http, Uri origin)
    {
        Http = http;
        Origin = origin;
    }

    internal HttpClient Http { get; }
    internal Uri Origin { get; }

    /// <summary>
    /// The session owns its HttpClient, so disposing the session ends the client.
    /// </summary>
    public void Dispose()
    {
        Http.Dispose();
    }
}

// One OPNsense port forward (DNAT) record. Destination ports are a range;
// Peldedex models a single port or a range, which round-trips.
internal sealed record OpnSenseDnatRule(
    string Uuid,
    string Protocol,
    int DestinationStartPort,
    int DestinationEndPort,
    string TargetIp,
    int LocalPort,
    string Description,
    bool Enabled)
{
    internal IReadOnlyList<ManagedPortRule> ToManagedRules()
    {
        // An empty description is replaced by "Port N", built from the start port.
        var application = Description.Length == 0 ? $"Port {DestinationStartPort}" : Description;
        ManagedPortRule Rule(NetworkProtocol protocol) => new(
            application,
            DestinationStartPort,
            DestinationEndPort,
            protocol,
            TargetIp,
            Enabled);
        // "tcp/udp" becomes two rules with the same ports. Any protocol other than "udp" or
        // "tcp/udp" is treated as TCP.
        return Protocol switch
        {
            "udp" => [Rule(NetworkProtocol.Udp)],
            "tcp/udp" => [Rule(NetworkProtocol.Tcp), Rule(NetworkProtocol.Udp)],
            _ => [Rule(NetworkProtocol.Tcp)],
        };
    }
}
