/*
 * Runs PeldedexCaPortTestClient against a loopback HTTP listener that plays the port tester, so
 * the client's request shape, signing and failure mapping are checked end to end. Serve builds
 * that listener in one of two modes, and each test disposes it when done. A counting signer shows
 * how often requests get signed, and a signer factory returning null leaves the client with
 * nothing to sign with.
 */
using System.Text;
using System.Text.Json;
using Peldedex.Core.Licensing;
using Peldedex.Service.RemotePortal;

namespace Peldedex.Tests.Service;

public sealed class PeldedexCaPortTestClientTests
{
    private sealed class Signer : IPeldedexCaRequestSigner
    {
        /// <summary>
        /// Incremented on every SignAsync call; the licensed probe expects exactly one signature
        /// for a request carrying two checks.
        /// </summary>
        public int Signed;
        public Task<bool> SignAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Signed++;
            return Task.FromResult(true);
        }

        /// <summary>
        /// Always false, so no refusal body is treated as retryable.
        /// </summary>
        public bool ShouldRetry(string refusalBody) => false;
    }

    /// <summary>
    /// A port tester stand-in on 127.0.0.1: echoes every check's nonce as its reply, or answers
    /// 429 with Retry-After when told to.
    /// </summary>
    private static (LoopbackHttpStandIn Listener, Uri Endpoint) Serve(bool busy)
    {
        var listener = new LoopbackHttpStandIn(async context =>
        {
            // The request body must be JSON with a checks array; each check's protocol, port and
            // nonce are read back from it.
            using var request = JsonDocument.Parse(context.Request.InputStream);
            string body = "";
            // In busy mode the body stays empty and only the 429 status and the Retry-After header
            // of 120 are sent.
            if (busy)
            {
                context.Response.StatusCode = 429;
                context.Response.Headers["Retry-After"] = "120";
            }
            else
            {
                // Each reply repeats its check's nonce, which is how the test matches the replies
                // n1 and n2 to its two checks in order, along with a fixed 12 ms latency.
                var results = request.RootElement.GetProperty("checks").EnumerateArray().Select(check => new
                {
                    protocol = check.GetProperty("protocol").GetString(),
                    port = check.GetProperty("port").GetInt32(),
                    reply = check.GetProperty("nonce").GetString(),
                    latencyMs = 12,
                });
                body = JsonSerializer.Serialize(new { observedIpv4 = "127.0.0.1", results });
            }
            var bytes = Encoding.UTF8.GetBytes(body);
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        });
        return (listener, new Uri(listener.BaseAddress, "port-test"));
    }

    [Fact]
    public async Task LicensedProbeReturnsTheTestersReplies()
    {
        var (listener, endpoint) = Serve(busy: false);
        using var _ = listener;
        var signer = new Signer();
        var client = new PeldedexCaPortTestClient(() => signer, endpoint: endpoint);

        var answer = await client.ProbeAsync([new PeldedexCaPortCheck("udp", 27015, "n1"), new PeldedexCaPortCheck("tcp", 8080, "n2")], CancellationToken.None);

        Assert.Equal(1, signer.Signed);
        Assert.Equal("127.0.0.1", answer.ObservedIpv4);
        Assert.Equal(["n1", "n2"], answer.Results.Select(result => result.Reply));
    }

    [Fact]
    public async Task RateLimitAndMissingLicenceAreNamedFailures()
    {
        var (listener, endpoint) = Serve(busy: true);
        using var _ = listener;

        var limited = await Assert.ThrowsAsync<PeldedexCaProbeException>(() =>
            new PeldedexCaPortTestClient(() => new Signer(), endpoint: endpoint).ProbeAsync([new PeldedexCaPortCheck("tcp", 1, "n")], CancellationToken.None));
        // A factory that returns null instead of a signer yields the Disabled failure, while the
        // 429 above yields RateLimited with Retry-After read as 120 seconds.
        var unlicensed = await Assert.ThrowsAsync<PeldedexCaProbeException>(() =>
            new PeldedexCaPortTestClient(() => null, endpoint: endpoint).ProbeAsync([new PeldedexCaPortCheck("tcp", 1, "n")], CancellationToken.None));

        Assert.Equal(PeldedexCaProbeFailure.RateLimited, limited.Failure);
        Assert.Equal(TimeSpan.FromSeconds(120), limited.RetryAfter);
        Assert.Equal(PeldedexCaProbeFailure.Disabled, unlicensed.Failure);
    }
}
