/*
 * Tests RemotePortalClient and WakeRelayCoordinator against an HTTPS responder on loopback.
 * PortalStandIn takes one request per TLS connection, records each request's site header and
 * presence bodies, and answers 401 when the signature recomputed with ApiKey differs. ToStandIn
 * gives the client a handler that dials the responder whatever host the configured URL names, and
 * accepts only its certificate. The pairing test saves configuration, connected state and the API
 * key in a temporary home before asking for a pairing. It then decodes the pairing string and
 * checks it against the notice the responder recorded.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.Power;
using Peldedex.Core.RemotePortal;
using Peldedex.Service;
using Peldedex.Service.RemotePortal;

namespace Peldedex.Tests.Service;

public sealed class RemotePortalClientTests : IDisposable
{
    /// <summary>
    /// A Remote Portal stand-in on 127.0.0.1: HTTPS with its own certificate, one request per
    /// connection; the bridge answers only a request signed with its API key.
    /// </summary>
    private sealed class PortalStandIn : IDisposable
    {
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        internal readonly X509Certificate2 Certificate;
        internal readonly List<string> Sites = [];
        internal readonly List<JsonElement> Notices = [];

        public PortalStandIn()
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=portal.test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // A self-signed certificate valid from a day ago to a day ahead; the client accepts it
            // by hash in ToStandIn, so its name and chain never have to validate.
            Certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            _listener.Start();
            _ = Task.Run(ServeAsync);
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        private async Task ServeAsync()
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                // Each accepted connection is handled inline and closed after its single reply, so
                // requests are served strictly one at a time.
                using (client)
                await using (var tls = new SslStream(client.GetStream()))
                {
                    await tls.AuthenticateAsServerAsync(Certificate);
                    var (head, headers) = await ReadHeadAsync(tls);
                    // The body is read at exactly the declared Content-Length, and ReadHeadAsync
                    // leaves those bytes unread on the stream.
                    var body = new byte[int.Parse(headers["Content-Length"])];
                    await tls.ReadExactlyAsync(body);
                    Sites.Add(headers["X-DSM-Site"]);
                    // The signature is recomputed over the timestamp and nonce headers and the raw
                    // body bytes with the known ApiKey, then compared with X-DSM-Signature as a
                    // string.
                    var signed = RemotePortalClient.ComputeSignature(headers["X-DSM-Timestamp"], headers["X-DSM-Nonce"], body, ApiKey);
                    var presence = head.StartsWith("POST /api/presence.php ", StringComparison.Ordinal);
                    // Presence bodies are recorded before the signature is judged, so even a
                    // refused notice lands in Notices.
                    if (presence)
                        Notices.Add(JsonDocument.Parse(body).RootElement.Clone());
                    // A signature mismatch gives 401 with the message the refusal test looks for.
                    // A signed presence post reports paired, with the wake id of the latest
                    // wake-pairing notice, which can be the one just recorded. PairedWakeId
                    // returns null when no such notice exists, because LastOrDefault then yields
                    // an Undefined element. Any other signed post gets an empty command list.
                    var (status, json) = signed != headers["X-DSM-Signature"]
                        ? ("401 Unauthorized", """{"success":false,"message":"The bridge signature did not match."}""")
                        : presence
                        ? ("200 OK", $$"""{"success":true,"message":"ok","portalVersion":"1.0.60","paired":true,"wakeId":"{{PairedWakeId()}}"}""")
                        : ("200 OK", """{"success":true,"message":"ok","portalVersion":"1.0.60","commands":[]}""");
                    var reply = Encoding.UTF8.GetBytes(json);
                    // Connection: close tells the client not to reuse this connection, which
                    // matches the one-request-per-connection loop.
                    await tls.WriteAsync(Encoding.ASCII.GetBytes(
                        $"HTTP/1.1 {status}\r\nContent-Type: application/json\r\nContent-Length: {reply.Length}\r\nConnection: close\r\n\r\n"));
                    await tls.WriteAsync(reply);
                }
            }
        }

        /// <summary>The wake id of the last pairing the Portal was told of.</summary>
        private string? PairedWakeId() => Notices.LastOrDefault(notice =>
            notice.TryGetProperty("type", out var type) && type.GetString() == "wake-pairing") is { ValueKind: JsonValueKind.Object } pairing
            ? pairing.GetProperty("wakeId").GetString()
            : null;

        public void Dispose() => _listener.Stop();
    }

    /// <summary>Reads a request's head from the stream: the whole head, and its headers by name.</summary>
    internal static async Task<(string Head, Dictionary<string, string> Headers)> ReadHeadAsync(Stream stream)
    {
        var head = new StringBuilder();
        var one = new byte[1];
        // Reads one byte at a time so nothing past the blank line is consumed, leaving the body
        // for the caller; the loop also stops if the stream ends first.
        while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal) && await stream.ReadAsync(one) == 1)
            head.Append((char)one[0]);
        // The request line is skipped. Each remaining line with a colon splits at its first colon,
        // so values keep any later colons, and names match case-insensitively.
        return (head.ToString(), head.ToString().Split("\r\n").Skip(1).Where(line => line.Contains(':'))
            .ToDictionary(line => line[..line.IndexOf(':')].Trim(), line => line[(line.IndexOf(':') + 1)..].Trim(), StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A handler for the client that connects every call to the stand-in's port on this machine and
    /// trusts only the stand-in's certificate.
    /// </summary>
    internal static SocketsHttpHandler ToStandIn(int port, X509Certificate2 certificate) => new()
    {
        ConnectCallback = async (_, cancellationToken) =>
        {
            // The requested host and port are ignored: every connection goes to the given loopback
            // port. The SSL options below accept only a presented certificate whose hash equals
            // the responder's, whatever policy errors are reported.
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
            await socket.ConnectAsync(IPAddress.Loopback, port, cancellationToken);
            return new NetworkStream(socket, ownsSocket: true);
        },
        SslOptions = { RemoteCertificateValidationCallback = (_, presented, _, _) => presented?.GetCertHashString() == certificate.GetCertHashString() },
    };

    internal sealed class Adapter : IWakeAdapterReader
    {
        /// <summary>
        /// A fixed wired adapter whose hardware address the pairing test expects to find in the
        /// decoded pairing string.
        /// </summary>
        public (string Name, string Description, string HardwareAddress, bool IsWireless)? Read() =>
            ("Ethernet", "Wired adapter", "00:11:22:33:44:55", false);
    }

    internal sealed class WakeArmed : INetworkWakeReader
    {
        /// <summary>
        /// Reports wake as Allowed for any adapter.
        /// </summary>
        public Task<NetworkWakeState> ReadAsync(string adapterDescription, CancellationToken cancellationToken) =>
            Task.FromResult(NetworkWakeState.Allowed);
    }

    /// <summary>
    /// The key the responder verifies signatures with and the client signs with; the refusal test
    /// signs with a different one.
    /// </summary>
    private const string ApiKey = "portal-api-key-for-the-stand-in-0123456789abcdef";
    private readonly PortalStandIn _portal = new();
    private readonly RemotePortalClient _client;

    // The portal address in the settings names the stand-in; the handler connects it to this machine.
    private static readonly RemotePortalConfiguration Configuration = new() { Enabled = true, PortalUrl = "https://portal.test", SiteId = "home-pc" };

    private static readonly RemotePortalBridgeRequest Ping = new() { Type = "ping", ManagerVersion = "1.0.0", BridgeVersion = "1" };

    public RemotePortalClientTests()
    {
        var handler = ToStandIn(_portal.Port, _portal.Certificate);
        // The same handler is passed for both of the client's handler parameters.
        _client = new RemotePortalClient(handler, handler);
    }

    public void Dispose()
    {
        _client.Dispose();
        _portal.Dispose();
        // Only the pairing test creates this home, hence the existence check.
        if (Directory.Exists(_home)) Directory.Delete(_home, recursive: true);
    }

    private readonly string _home = Path.Combine(Path.GetTempPath(), "peldedex-wake-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public async Task AWakePairingIsToldToThePortalAndItsStringCarriesTheKeyThePortalHolds()
    {
        PeldedexPaths paths = PeldedexPaths.Discover(AppContext.BaseDirectory, _home);
        paths.EnsureDirectories();
        var configuration = new RemotePortalConfigurationStore(paths);
        await configuration.SaveAsync(Configuration);
        var state = new RemotePortalStateStore(paths);
        // The stored state says the portal is connected at version 1.0.60 before the coordinator
        // runs.
        await state.SaveAsync(new RemotePortalPersistentState { PortalVersion = "1.0.60", ConnectionState = RemotePortalConnectionState.Connected }, DateTimeOffset.UtcNow);
        var secrets = new RemotePortalSecretStore(paths, new WindowsCurrentUserRemotePortalSecretProtector());
        await secrets.SetApiKeyAsync(ApiKey);
        var relay = new WakeRelayCoordinator(paths, configuration, state, secrets, _client, new Adapter(), new WakeArmed(),
            TimeProvider.System, NullLogger<WakeRelayCoordinator>.Instance);

        WakePairingResult result = await relay.CreatePairingAsync(false, CancellationToken.None);

        WakePairingString.Content content = WakePairingString.TryDecode(result.PairingString)!;
        JsonElement notice = Assert.Single(_portal.Notices, notice => notice.GetProperty("type").GetString() == "wake-pairing");
        Assert.Equal(WakePairingString.WakeUrl("https://portal.test", notice.GetProperty("wakeId").GetString()!), content.Url);
        // The notice's keyHash must equal the lowercase hex SHA-256 of the ASCII key decoded from
        // the pairing string, which ties the string to what the portal was sent.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(content.Key))).ToLowerInvariant(),
            notice.GetProperty("keyHash").GetString());
        Assert.Equal("00:11:22:33:44:55", content.HardwareAddress);
        // Both flags are expected true after the responder answered the presence notice with
        // paired and the new wake id.
        Assert.True(result.Status.Paired);
        Assert.True(result.Status.PortalHasPairing);
    }

    [Fact]
    public async Task ASignedPingReachesThePortalBridge()
    {
        RemotePortalBridgeResponse response = await _client.PostAsync(Configuration, ApiKey, Ping, CancellationToken.None);

        Assert.Equal("1.0.60", response.PortalVersion);
        Assert.True(response.SerializedRequestBytes > 0);
        // The site header carries the configured SiteId, and only one request was made.
        Assert.Equal(["home-pc"], _portal.Sites);
    }

    [Fact]
    public async Task APortalRefusingTheSignatureFailsWithItsMessage()
    {
        var failure = await Assert.ThrowsAsync<InvalidOperationException>(
            () => _client.PostAsync(Configuration, "another-api-key-that-the-portal-does-not-hold-0123", Ping, CancellationToken.None));

        Assert.Contains("signature did not match", failure.Message);
    }
}
