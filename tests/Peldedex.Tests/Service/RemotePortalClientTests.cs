using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Peldedex.Core.RemotePortal;
using Peldedex.Service;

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

        public PortalStandIn()
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=portal.test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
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
                using (client)
                await using (var tls = new SslStream(client.GetStream()))
                {
                    await tls.AuthenticateAsServerAsync(Certificate);
                    var head = new StringBuilder();
                    var one = new byte[1];
                    while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal) && await tls.ReadAsync(one) == 1)
                        head.Append((char)one[0]);
                    var headers = head.ToString().Split("\r\n").Skip(1).Where(line => line.Contains(':'))
                        .ToDictionary(line => line[..line.IndexOf(':')].Trim(), line => line[(line.IndexOf(':') + 1)..].Trim(), StringComparer.OrdinalIgnoreCase);
                    var body = new byte[int.Parse(headers["Content-Length"])];
                    await tls.ReadExactlyAsync(body);
                    Sites.Add(headers["X-DSM-Site"]);
                    var signed = RemotePortalClient.ComputeSignature(headers["X-DSM-Timestamp"], headers["X-DSM-Nonce"], body, ApiKey);
                    var (status, json) = signed == headers["X-DSM-Signature"]
                        ? ("200 OK", """{"success":true,"message":"ok","portalVersion":"1.0.60","commands":[]}""")
                        : ("401 Unauthorized", """{"success":false,"message":"The bridge signature did not match."}""");
                    var reply = Encoding.UTF8.GetBytes(json);
                    await tls.WriteAsync(Encoding.ASCII.GetBytes(
                        $"HTTP/1.1 {status}\r\nContent-Type: application/json\r\nContent-Length: {reply.Length}\r\nConnection: close\r\n\r\n"));
                    await tls.WriteAsync(reply);
                }
            }
        }

        public void Dispose() => _listener.Stop();
    }

    private const string ApiKey = "portal-api-key-for-the-stand-in-0123456789abcdef";
    private readonly PortalStandIn _portal = new();
    private readonly RemotePortalClient _client;

    // The portal address in the settings names the stand-in; the handler connects it to this machine.
    private static readonly RemotePortalConfiguration Configuration = new() { Enabled = true, PortalUrl = "https://portal.test", SiteId = "home-pc" };

    private static readonly RemotePortalBridgeRequest Ping = new() { Type = "ping", ManagerVersion = "1.0.0", BridgeVersion = "1" };

    public RemotePortalClientTests()
    {
        var handler = new SocketsHttpHandler
        {
            ConnectCallback = async (_, cancellationToken) =>
            {
                var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
                await socket.ConnectAsync(IPAddress.Loopback, _portal.Port, cancellationToken);
                return new NetworkStream(socket, ownsSocket: true);
            },
            SslOptions = { RemoteCertificateValidationCallback = (_, certificate, _, _) => certificate?.GetCertHashString() == _portal.Certificate.GetCertHashString() },
        };
        _client = new RemotePortalClient(handler, handler);
    }

    public void Dispose()
    {
        _client.Dispose();
        _portal.Dispose();
    }

    [Fact]
    public async Task ASignedPingReachesThePortalBridge()
    {
        RemotePortalBridgeResponse response = await _client.PostAsync(Configuration, ApiKey, Ping, CancellationToken.None);

        Assert.Equal("1.0.60", response.PortalVersion);
        Assert.True(response.SerializedRequestBytes > 0);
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
