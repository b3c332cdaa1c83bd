/*
 * Loopback transports for a local game server, plus the state kept per console conversation. The
 * console client opens one TCP connection per question, sends an optional password line and a
 * command, and returns the first reply line; the HTTP client sends one GET through a shared pooled
 * HttpClient. Both cap reply size, decode strictly as UTF-8, and turn timeouts, disconnects, bad
 * encoding and oversize replies into null, while cancellation by the caller still propagates.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;

namespace Peldedex.Service.GameAdapters;

/// <summary>
/// The real loopback console transport: one connection per question, which gets
/// the answer or is discarded. A timeout or a disconnect is "unanswered".
/// </summary>
internal sealed class GameConsoleQueryClient : IGameConsoleQueryClient
{
    /// <summary>
    /// Five seconds, shared by the console deadline and the HTTP connect and overall timeouts.
    /// </summary>
    internal static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    /// <summary>Connects the client to the given port on this PC's loopback address.</summary>
    internal static async Task OpenLoopbackAsync(TcpClient client, int port, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(client);
        // Unlike QueryLineAsync, this connect has no deadline of its own; only the caller's token
        // stops it.
        await client.ConnectAsync(IPAddress.Loopback, port, cancellationToken).ConfigureAwait(false);
    }
    internal const int MaximumReplyBytes = 64 * 1024;

    public async Task<string?> QueryLineAsync(
        int port, string? password, string command, string newline, CancellationToken cancellationToken)
    {
        // The connection gets its own budget for connect-through-disconnect, so
        // it cannot intercept the probe's cancellation.
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // One budget covers connect, write and every read together, not each step.
        deadline.CancelAfter(Timeout);
        try
        {
            using TcpClient client = new(AddressFamily.InterNetwork) { NoDelay = true };
            await client.ConnectAsync(IPAddress.Loopback, port, deadline.Token).ConfigureAwait(false);
            NetworkStream stream = client.GetStream();
            // With password "pw", command "status" and newline "\r\n" the payload is
            // "pw\r\nstatus\r\n"; a null password sends only the command line.
            string payload = (password == null ? string.Empty : password + newline) + command + newline;
            await stream.WriteAsync(Encoding.ASCII.GetBytes(payload), deadline.Token).ConfigureAwait(false);

            byte[] buffer = new byte[4096];
            using MemoryStream reply = new();
            while (true)
            {
                int read = await stream.ReadAsync(buffer, deadline.Token).ConfigureAwait(false);
                // The peer closed before a full line arrived; any partial reply is dropped.
                if (read == 0)
                {
                    return null;
                }

                // Only bytes before the first '\n' in this chunk are kept; anything after it is
                // ignored.
                int newlineIndex = Array.IndexOf(buffer, (byte)'\n', 0, read);
                reply.Write(buffer, 0, newlineIndex < 0 ? read : newlineIndex);
                // Checked after writing, so the reply can pass the limit by up to one 4096-byte
                // chunk before the null return.
                if (reply.Length > MaximumReplyBytes)
                {
                    return null;
                }

                if (newlineIndex >= 0)
                {
                    // Strict decoding throws on invalid UTF-8, which the catch below turns into
                    // null; TrimEnd drops a CRLF's '\r', so "ok\r\n" returns "ok".
                    return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true)
                        .GetString(reply.ToArray()).TrimEnd('\r');
                }
            }
        }
        // No port yet, or it stopped listening: the probe's own job to classify.
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception exception) when (exception is IOException or SocketException
            or DecoderFallbackException or ObjectDisposedException)
        {
            return null;
        }
    }
}

/// <summary>
/// The real loopback HTTP transport, redirects off and responses capped so a
/// hostile server cannot grow a buffer.
/// </summary>
internal sealed class GameHttpQueryClient : IGameHttpQueryClient
{
    /// <summary>One pooled client is the design: a fresh connection per HTTP query
    /// exhausted TIME_WAIT sockets as the queue loop became continuous.</summary>
    private static readonly HttpClient Client = new(
        new SocketsHttpHandler
        {
            UseProxy = false,
            AllowAutoRedirect = false,
            UseCookies = false,
            ConnectTimeout = GameConsoleQueryClient.Timeout,
            PooledConnectionLifetime = TimeSpan.FromMinutes(2)
        })
    {
        // An HttpClient timeout surfaces as a cancellation the caller did not request, so it
        // returns null; a body over 64 KiB fails with HttpRequestException, also caught as null.
        Timeout = GameConsoleQueryClient.Timeout,
        MaxResponseContentBufferSize = 64 * 1024
    };

    public async Task<string?> GetAsync(
        int port, string path, string? userName, string? password, CancellationToken cancellationToken)
    {
        try
        {
            using HttpRequestMessage request = new(HttpMethod.Get,
                new Uri($"http://127.0.0.1:{port}{path}", UriKind.Absolute));
            if (userName != null)
            {
                // Credentials are "user:password" in UTF-8, then Base64; a null password leaves
                // "user:".
                request.Headers.Authorization = new AuthenticationHeaderValue(
                    "Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + password)));
            }

            using HttpResponseMessage response = await Client.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // Redirects are not followed, so a 3xx, like any other non-200 status, yields null.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                return null;
            }

            byte[] bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true)
                .GetString(bytes);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException
            or DecoderFallbackException or ObjectDisposedException)
        {
            return null;
        }
    }
}

/// <summary>
/// One loopback console conversation's memory. The reader is always running;
/// the poller reads what it last heard, never asks and waits.
/// </summary>
internal sealed class GameConsoleQueryState
{
    /// <summary>
    /// Nothing here takes this lock and the properties are plain auto-properties, so code needing a
    /// consistent view of them must hold Gate itself.
    /// </summary>
    internal object Gate { get; } = new object();

    /// <summary>When the last read was started; used to limit the start rate.</summary>
    internal DateTimeOffset? LastStartedAtUtc { get; set; }

    internal Task? InFlight { get; set; }

    /// <summary>
    /// Null until an observation has been stored.
    /// </summary>
    internal GameAdapterV2ProbeObservation? Last { get; set; }

    /// <summary>Whether this conversation has produced at least one answer since
    /// the process was last seen; a live console was silence long before its
    /// first answer, and is never declared down before one.</summary>
    internal bool Answered { get; set; }

    /// <summary>Reads that found no answer since the last one.</summary>
    internal long UnansweredAfterAnswer { get; set; }
}
