/*
 * Runs the remote portal operations against a loopback HTTPS listener that checks each request's
 * signature with the shared API key. PortalStandIn takes one connection at a time, reads the HTTP
 * head, and either returns an address answer for a request with no body or verifies the body's
 * signature and answers sync or wake-pairing requests. The RemotePortalClient is built with two
 * handlers from ToStandIn, each given the listener's port and certificate, and the adapter and
 * wake readers are replaced with Adapter and WakeArmed. The constructor gives each test its own
 * listener and service, and Dispose releases both.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Peldedex.Core.Ipc;
using Peldedex.Core.Power;
using Peldedex.Core.Persistence;
using Peldedex.Core.RemotePortal;
using Peldedex.Service;
using Peldedex.Service.RemotePortal;
using static Peldedex.Tests.Service.RemotePortalClientTests;

namespace Peldedex.Tests.Service.Jobs;

/// <summary>
/// The portal is a stand-in on 127.0.0.1 (HTTPS with its own certificate, reached
/// through the client's handler); this PC's network adapter is a Windows host and gets a plain
/// stand-in.
/// </summary>
public sealed class RemotePortalJobTests : IDisposable
{
    /// <summary>
    /// The client signs with this key and the listener checks with it, so a test that sends any
    /// other key must get a mismatch.
    /// </summary>
    private const string ApiKey = "portal-api-key-for-the-stand-in-0123456789abcdef";

    private sealed class PortalStandIn : IDisposable
    {
        /// <summary>
        /// Port 0 lets the operating system choose a free loopback port, which Port reads back.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        internal readonly X509Certificate2 Certificate;
        /// <summary>
        /// Each parsed body is added under a lock because the serving loop runs on a pool thread.
        /// </summary>
        internal readonly List<JsonElement> Requests = [];

        public PortalStandIn()
        {
            // The key exists only to sign the self-signed certificate, valid from a day before now
            // until a day after, so the certificate is within its validity period for the whole
            // run.
            using var key = RSA.Create(2048);
            Certificate = new CertificateRequest("CN=portal.test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            _listener.Start();
            // The loop is started and never awaited; it ends when Stop makes the pending accept
            // throw.
            _ = Task.Run(ServeAsync);
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        private async Task ServeAsync()
        {
            while (true)
            {
                TcpClient client;
                // Any accept failure, including the one Stop causes, ends the loop without an
                // error.
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                using (client)
                await using (var tls = new SslStream(client.GetStream()))
                {
                    await tls.AuthenticateAsServerAsync(Certificate);
                    // Only the header map from ReadHeadAsync is used; the first tuple element is
                    // discarded.
                    var (_, headers) = await ReadHeadAsync(tls);
                    string json;
                    // A request without Content-Length is answered as the public address lookup,
                    // with a fixed IPv4 reply and no signature check.
                    if (!headers.TryGetValue("Content-Length", out var length))
                        json = """{"success":true,"ipv4":"81.2.69.142","addressFamily":"IPv4"}""";
                    else
                    {
                        // The body buffer has the declared length, so ReadExactlyAsync waits for
                        // exactly that many bytes.
                        var body = new byte[int.Parse(length)];
                        await tls.ReadExactlyAsync(body);
                        // Clone detaches the element from the JsonDocument so it stays usable in
                        // Requests after parsing.
                        var request = JsonDocument.Parse(body).RootElement.Clone();
                        lock (Requests) Requests.Add(request);
                        // The signature is recomputed with RemotePortalClient's own
                        // ComputeSignature over the timestamp, nonce and raw body using ApiKey, so
                        // a request signed with another key does not match.
                        var signed = RemotePortalClient.ComputeSignature(headers["X-DSM-Timestamp"], headers["X-DSM-Nonce"], body, ApiKey);
                        // A mismatch returns success false; a signed wake-pairing request gets
                        // paired true with its own wakeId echoed back; any other signed request
                        // gets an empty command list.
                        json = signed != headers["X-DSM-Signature"]
                            ? """{"success":false,"message":"The bridge signature did not match."}"""
                            : request.GetProperty("type").GetString() == "wake-pairing"
                                ? $$"""{"success":true,"message":"ok","portalVersion":"1.0.60","paired":true,"wakeId":"{{request.GetProperty("wakeId").GetString()}}"}"""
                                : """{"success":true,"message":"ok","portalVersion":"1.0.60","commands":[]}""";
                    }
                    var reply = Encoding.UTF8.GetBytes(json);
                    // An exact Content-Length and Connection: close let the client read the whole
                    // reply and finish; the using blocks then close the TLS stream and socket
                    // before the next accept.
                    await tls.WriteAsync(Encoding.ASCII.GetBytes(
                        $"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {reply.Length}\r\nConnection: close\r\n\r\n"));
                    await tls.WriteAsync(reply);
                }
            }
        }

        public void Dispose() => _listener.Stop();
    }

    private readonly PortalStandIn _portal = new();
    private readonly ServiceUnderTest _service;

    // The portal address in the settings names the stand-in; the handler connects it to this machine.
    private static readonly RemotePortalConfiguration Configuration = new() { Enabled = true, PortalUrl = "https://portal.test", SiteId = "home-pc" };

    public RemotePortalJobTests()
    {
        _service = new ServiceUnderTest(services =>
        {
            // Both handler arguments route to the same listener with the same certificate.
            services.AddSingleton<IRemotePortalClient>(new RemotePortalClient(
                ToStandIn(_portal.Port, _portal.Certificate), ToStandIn(_portal.Port, _portal.Certificate)));
            services.AddSingleton<IWakeAdapterReader>(new Adapter());
            services.AddSingleton<INetworkWakeReader>(new WakeArmed());
        });
    }

    public void Dispose()
    {
        _service.Dispose();
        _portal.Dispose();
    }

    [Fact]
    public async Task TheSavedBridgeConnectsToThePortalWithItsKey()
    {
        var saved = await _service.CallAsync<RemotePortalStatusResult>(PipeOperation.SaveRemotePortalConfiguration,
            new SaveRemotePortalConfigurationPayload(Configuration, ApiKey));
        var tested = await _service.CallAsync<RemotePortalStatusResult>(PipeOperation.TestRemotePortalConnection,
            new TestRemotePortalConnectionPayload(Configuration));
        // The portal checks signatures only with ApiKey, so a test with another key fails that
        // check and the state is anything but Connected.
        var refused = await _service.CallAsync<RemotePortalStatusResult>(PipeOperation.TestRemotePortalConnection,
            new TestRemotePortalConnectionPayload(Configuration, "another-api-key-that-the-portal-does-not-hold-0123"));

        Assert.True(saved.HasStoredApiKey);
        Assert.Equal(RemotePortalConnectionState.Connected, tested.ConnectionState);
        Assert.Equal("1.0.60", tested.PortalVersion);
        Assert.NotEqual(RemotePortalConnectionState.Connected, refused.ConnectionState);
    }

    [Fact]
    public async Task AWakePairingIsCreatedWithThePortalAndRemoved()
    {
        await _service.CallAsync<RemotePortalStatusResult>(PipeOperation.SaveRemotePortalConfiguration,
            new SaveRemotePortalConfigurationPayload(Configuration, ApiKey));
        // The background sync (a hosted service, not started here) records the portal it reached.
        await _service.Services.GetRequiredService<RemotePortalStateStore>().SaveAsync(
            new RemotePortalPersistentState { PortalVersion = "1.0.60", ConnectionState = RemotePortalConnectionState.Connected }, DateTimeOffset.UtcNow);

        // Pairing is requested as the web client once the saved state shows a connected portal,
        // and it reaches the listener as a signed wake-pairing body.
        var pairing = await _service.CallAsync<WakePairingResult>(PipeOperation.CreateWakePairing, new CreateWakePairingPayload(false), Peldedex.Service.Hosting.PipeClientKind.Web);
        var removed = await _service.CallAsync<WakeRelayStatus>(PipeOperation.RemoveWakePairing);

        // The null-forgiving operator assumes decoding succeeds; the decoded hardware address must
        // be the one the replaced adapter reader reports.
        var content = WakePairingString.TryDecode(pairing.PairingString)!;
        Assert.Equal("00:11:22:33:44:55", content.HardwareAddress);
        Assert.True(pairing.Status.Paired);
        Assert.Contains(_portal.Requests, request => request.GetProperty("type").GetString() == "wake-pairing");
        Assert.False(removed.Paired);
        // The removal is checked both in its own result and in a fresh status read.
        Assert.False((await _service.CallAsync<WakeRelayStatus>(PipeOperation.GetWakeRelayStatus)).Paired);
    }
}
