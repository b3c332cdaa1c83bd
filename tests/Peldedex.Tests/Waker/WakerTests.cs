using System.Net;
using System.Net.Sockets;
using System.Text;
using Peldedex.Core.Power;
using Peldedex.Waker;

namespace Peldedex.Tests.Waker;

public sealed class WakerTests
{
    /// <summary>
    /// The pairing key the endpoint hands out; every request the Waker makes must carry it back in
    /// its key header.
    /// </summary>
    private const string Key = "0123456789abcdefghijKLMN";

    [Fact]
    public async Task WakeRequestIsAnsweredOnceWithAMagicPacket()
    {
        using var portal = new PortalStandIn(wake: true);
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var target = (IPEndPoint)udp.Client.LocalEndPoint!;
        // The pairing string comes from PortalStandIn and is known to parse, so the result is not
        // checked and pairing is used with !.
        WakePairing.TryParse(portal.PairingString(), out var pairing);
        using var http = new HttpClient();
        // Sending to the local UDP socket, rather than the network, lets the test read the exact
        // packet.
        var cycle = new WakeCycle(http, pairing!, mac => MagicPacket.Send(mac, target), "tester");

        var first = await cycle.RunOnceAsync(CancellationToken.None);
        var second = await cycle.RunOnceAsync(CancellationToken.None);

        Assert.Equal(WakeOutcome.Sent, first.Wake);
        // The endpoint answers wake with the same requestId r1 both times, and the second run
        // reports None, so one request is answered once.
        Assert.Equal(WakeOutcome.None, second.Wake);
        var packet = (await udp.ReceiveAsync()).Buffer;
        // A magic packet is 6 bytes of 0xFF followed by the MAC sixteen times: 6 + 16 × 6 = 102.
        // Bytes 96 to 101 are the last copy, which must be the pairing's aa-bb-cc-dd-ee-ff.
        Assert.Equal(102, packet.Length);
        Assert.All(packet[..6], value => Assert.Equal(0xFF, value));
        Assert.Equal(new byte[] { 0xAA, 0xBB, 0xCC, 0xDD, 0xEE, 0xFF }, packet[96..]);
        // The Waker posts reports back to the same endpoint, one saying the request was received
        // and one saying the packet was sent.
        Assert.Contains(portal.Reports, report => report.Contains("\"received\":true"));
        Assert.Contains(portal.Reports, report => report.Contains("\"sent\":true"));
        Assert.All(portal.Keys, key => Assert.Equal(Key, key));
    }

    [Fact]
    public async Task PairingIsRefusedAcceptedAndRemoved()
    {
        using var portal = new PortalStandIn(wake: false);
        var folder = Path.Combine(Path.GetTempPath(), "waker-" + Guid.NewGuid().ToString("N"));
        var store = new PairingStore(folder);
        using var service = new WakerService(store, new WakerLog(folder));

        // "hello" lacks the pairing prefix, while the prefix followed by "!!!" is recognised but
        // cannot be decoded, so the two get different problems.
        Assert.Equal(WakerText.ProblemNotAPairingString, service.Pair("hello"));
        Assert.Equal(WakerText.ProblemDamaged, service.Pair(WakePairingString.Prefix + "!!!"));
        Assert.False(service.IsPaired);

        Assert.Null(service.Pair(portal.PairingString()));
        Assert.True(service.IsPaired);
        Assert.Equal("Test PC", service.PcName);
        Assert.Equal(portal.PairingString(), store.Load());
        // The watching status is set after pairing, not by Pair itself, so the test polls every 50
        // ms for up to ten seconds.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (service.Status != string.Format(WakerText.StatusWatching, "Test PC") && DateTime.UtcNow < deadline)
        {
            await Task.Delay(50);
        }
        Assert.Equal(string.Format(WakerText.StatusWatching, "Test PC"), service.Status);

        // Unpairing clears the stored string and resets the status at once, with no waiting.
        service.Unpair();
        Assert.False(service.IsPaired);
        Assert.Null(store.Load());
        Assert.Equal(WakerText.StatusNotPaired, service.Status);
    }

    // The Remote Portal's wake endpoint, served on 127.0.0.1: GET answers whether to wake,
    // POST takes the Waker's reports.
    private sealed class PortalStandIn : IDisposable
    {
        private readonly HttpListener listener = new();
        private readonly bool wake;
        private readonly string prefix;

        public PortalStandIn(bool wake)
        {
            this.wake = wake;
            // HttpListener needs an explicit port in its prefix, so a TcpListener on port 0 picks
            // a free one and is stopped before the HTTP listener takes it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            prefix = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(prefix);
            listener.Start();
            // Serving runs on a background task; the constructor returns as soon as the listener
            // has started.
            _ = Task.Run(ServeAsync);
        }

        public List<string> Reports { get; } = [];

        public List<string?> Keys { get; } = [];

        public string PairingString() => WakePairingString.Encode(new WakePairingString.Content(
            prefix + "api/presence.php?peldedex-wake=abc", Key, "aa-bb-cc-dd-ee-ff", "Test PC"));

        /// <summary>
        /// Requests are handled one at a time until the listener is closed.
        /// </summary>
        private async Task ServeAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                // Keys and Reports are filled on the serving task while the test reads them, so
                // additions happen under a lock.
                lock (Keys)
                {
                    // The key header is recorded for every request, GET or POST, so the test can
                    // check all of them.
                    Keys.Add(context.Request.Headers[WakeCycle.KeyHeader]);
                }
                var body = "{}";
                // A POST is a report: its body is stored and the answer is an empty JSON object.
                if (context.Request.HttpMethod == "POST")
                {
                    using var reader = new StreamReader(context.Request.InputStream);
                    var report = await reader.ReadToEndAsync();
                    lock (Reports)
                    {
                        Reports.Add(report);
                    }
                }
                else
                {
                    // A GET answers the wake poll: a 2-second poll interval, the wake flag given
                    // at construction, requestId r1, and an expiry five minutes ahead in
                    // round-trip format.
                    body = $"{{\"pollSeconds\":2,\"hostAsleep\":false,\"wake\":{(wake ? "true" : "false")},\"requestId\":\"r1\",\"expiresUtc\":\"{DateTimeOffset.UtcNow.AddMinutes(5):O}\"}}";
                }
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        }

        public void Dispose() => listener.Close();
    }
}
