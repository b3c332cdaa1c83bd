/*
 * Streams a SteamCMD ZIP into a caller-supplied stream, but only from an approved HTTPS address.
 * It refuses redirects, non-ZIP media types, and bodies that lack a declared length, exceed a byte
 * cap or stop short. Each DownloadAsync call checks its arguments and sends one GET. It then
 * validates the status, the response URI, the media type and Content-Length before reading any
 * body bytes. Finally it copies the body in 64 KiB chunks, counting bytes and throttling progress
 * callbacks.
 */
using System.Net;
using System.Net.Http.Headers;
using Peldedex.Service.SteamCmd;

namespace Peldedex.Service;

/// <summary>
/// Downloads only Peldedex's reviewed HTTPS SteamCMD ZIP and forbids redirects.
/// </summary>
internal sealed class SystemSteamCmdArchiveDownloader : ISteamCmdArchiveDownloader, IDisposable
{
    private readonly HttpClient _client;

    public SystemSteamCmdArchiveDownloader()
        : this(CreateHandler())
    {
    }

    /// <summary>
    /// Lets a caller supply its own handler; the client takes ownership and disposes it along with
    /// itself.
    /// </summary>
    internal SystemSteamCmdArchiveDownloader(HttpMessageHandler handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        // No overall timeout is set, so a slow download ends only through the cancellation token
        // or, with the default handler, a 30-second connect limit.
        _client = new HttpClient(handler, disposeHandler: true)
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
    }

    public async Task DownloadAsync(
        Uri source,
        Stream destination,
        long maximumBytes,
        Func<long, long?, CancellationToken, Task>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(destination);
        // The address is checked before any traffic, and again on the response's request URI
        // below.
        if (!SteamCmdBootstrapper.IsOfficialArchiveUri(source))
            throw new InvalidOperationException(
                "SteamCMD may only be downloaded from Peldedex's reviewed Valve HTTPS URL.");
        if (!destination.CanWrite)
            throw new ArgumentException("The SteamCMD archive destination must be writable.", nameof(destination));
        if (maximumBytes <= 0)
            throw new ArgumentOutOfRangeException(nameof(maximumBytes));

        using HttpRequestMessage request = new(HttpMethod.Get, source)
        {
            Version = HttpVersion.Version20,
            VersionPolicy = HttpVersionPolicy.RequestVersionOrLower
        };
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/zip"));
        using HttpResponseMessage response = await _client
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        // The default handler does not follow redirects, so any 3xx response reaches this check
        // and is rejected.
        if (response.StatusCode is >= HttpStatusCode.MultipleChoices and <= (HttpStatusCode)399)
            throw new IOException("Valve's SteamCMD download returned a redirect. Peldedex refused to follow it.");
        if (response.StatusCode != HttpStatusCode.OK)
            throw new IOException($"Valve's SteamCMD download returned HTTP {(int)response.StatusCode}.");
        // Covers a supplied handler that follows redirects itself: the URI recorded on the
        // response must still be an approved address.
        Uri? finalUri = response.RequestMessage?.RequestUri;
        if (finalUri is null || !SteamCmdBootstrapper.IsOfficialArchiveUri(finalUri))
            throw new IOException(
                "The SteamCMD response did not come from Peldedex's reviewed Valve HTTPS URL.");
        string? mediaType = response.Content.Headers.ContentType?.MediaType;
        if (!string.Equals(mediaType, "application/zip", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(mediaType, "application/octet-stream", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "Valve's SteamCMD response did not identify itself as a ZIP archive.");
        }
        // A missing Content-Length passes here because comparisons with null are false. It then
        // fails the final length check, since total never equals null.
        long? declaredLength = response.Content.Headers.ContentLength;
        if (declaredLength <= 0 || declaredLength > maximumBytes)
            throw new InvalidDataException("Valve's SteamCMD archive had an invalid or oversized declared length.");

        await using Stream sourceStream = await response.Content.ReadAsStreamAsync(cancellationToken)
            .ConfigureAwait(false);
        byte[] buffer = new byte[64 * 1024];
        long total = 0;
        long lastReported = 0;
        while (true)
        {
            int read = await sourceStream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read == 0) break;
            // checked raises OverflowException rather than letting the running total wrap below
            // the cap.
            total = checked(total + read);
            if (total > maximumBytes)
                throw new InvalidDataException("Valve's SteamCMD archive exceeded Peldedex's download limit.");
            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            // Report coarse byte-count changes.
            if (progress is not null &&
                (total - lastReported >= 256 * 1024 || total == declaredLength))
            {
                // If every read returns a full 64 KiB and 1,000,000 bytes are declared, progress
                // reports come at 262,144, 524,288 and 786,432 bytes, and then at 1,000,000.
                lastReported = total;
                await progress(total, declaredLength, cancellationToken).ConfigureAwait(false);
            }
        }
        // Rejects a body that ended before its declared length, and any response that declared
        // none.
        if (total == 0 || total != declaredLength)
            throw new InvalidDataException("Valve's SteamCMD archive was empty or incomplete.");
    }

    public void Dispose() => _client.Dispose();

    /// <summary>
    /// Auto-redirect is off so 3xx responses surface to the status check. Decompression is off so
    /// the counted bytes are the encoded body that Content-Length describes.
    /// </summary>
    private static SocketsHttpHandler CreateHandler() =>
        new()
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None,
            ConnectTimeout = TimeSpan.FromSeconds(30),
            UseCookies = false
        };
}
