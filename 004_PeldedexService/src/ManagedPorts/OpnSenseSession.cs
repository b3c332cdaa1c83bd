using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service.ManagedPorts;

internal sealed class OpnSenseSession : IDisposable
{
    /// <summary>
    /// The session takes ownership of the passed HttpClient; disposing the session disposes it.
    /// </summary>
    public OpnSenseSession(HttpClient http, Uri origin)
    {
        Http = http;
        Origin = origin;
    }

    internal HttpClient Http { get; }

    internal Uri Origin { get; }

    public void Dispose() => Http.Dispose();
}

// One row of the OPNsense destination-NAT list.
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
    // A tcp/udp row maps to one record per protocol; anything other than udp
    // or tcp/udp is read as TCP.
    internal IReadOnlyList<ManagedPortRule> ToManagedRules()
    {
        // An empty description falls back to the start port, so 8080 gives "Port 8080".
        var application = Description.Length == 0 ? $"Port {DestinationStartPort}" : Description;
        ManagedPortRule Rule(NetworkProtocol protocol) => new(
            application, DestinationStartPort, DestinationEndPort,
            protocol, TargetIp, Enabled);

        // Matching is exact and case-sensitive, so "UDP" or "udp/tcp" read as TCP. Both rules of a
        // tcp/udp row share the same ports, target and enabled flag.
        return Protocol switch
        {
            "udp" => [Rule(NetworkProtocol.Udp)],
            "tcp/udp" => [Rule(NetworkProtocol.Tcp), Rule(NetworkProtocol.Udp)],
            _ => [Rule(NetworkProtocol.Tcp)]
        };
    }
}
