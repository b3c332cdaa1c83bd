using System.Net.Http;

namespace Peldedex.Service.ManagedPorts;

/// <summary>An open pfSense webConfigurator session: the origin plus its cookie-bearing HTTP client.</summary>
internal sealed class PfSenseSession : IDisposable
{
    /// <summary>
    /// Dispose disposes the given HttpClient, so the session owns it and it must not be shared.
    /// </summary>
    public PfSenseSession(HttpClient http, Uri origin)
    {
        Http = http;
        Origin = origin;
    }

    internal HttpClient Http { get; }

    internal Uri Origin { get; }

    public void Dispose() => Http.Dispose();
}
