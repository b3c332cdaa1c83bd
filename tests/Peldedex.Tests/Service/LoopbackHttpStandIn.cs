using System.Net;
using System.Net.Sockets;

namespace Peldedex.Tests.Service;

/// <summary>
/// The HTTP side of a stand-in on 127.0.0.1: a listener on a free port that hands each request to
/// the stand-in's answer until it is disposed.
/// </summary>
internal sealed class LoopbackHttpStandIn : IDisposable
{
    private readonly HttpListener _listener = new();

    public LoopbackHttpStandIn(Func<HttpListenerContext, Task> answer)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseAddress = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(BaseAddress.ToString());
        _listener.Start();
        _ = ServeAsync(answer);
    }

    public Uri BaseAddress { get; }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync(Func<HttpListenerContext, Task> answer)
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            await answer(context);
        }
    }
}
