using System.Net;
using System.Net.Http.Headers;

namespace Peldedex.Service.Packages;

/// <summary>
/// Downloads one file of the signed game adapter repository over HTTPS: no redirects, no caches,
/// and a body bounded by the caller's limit. What the file is worth is decided by its signature,
/// not by this transport.
/// </summary>
internal sealed class HttpGameAdapterRepositoryV2Downloader : IGameAdapterRepositoryV2Downloader, IDisposable
{
    /// <summary>The most of a refusal body kept to explain it.</summary>
    internal const int MaximumRefusalBytes = 16 * 1024;
    private readonly HttpClient _client;

    public HttpGameAdapterRepositoryV2Downloader()
        : this(new HttpClientHandler { AllowAutoRedirect = false })
    {
    }

    internal HttpGameAdapterRepositoryV2Downloader(HttpMessageHandler handler)
    {
        _client = new HttpClient(handler, disposeHandler: true) { Timeout = TimeSpan.FromMinutes(10) };
    }

    public async Task<byte[]> DownloadAsync(Uri uri, int maximumBytes, CancellationToken cancellationToken)
    {
        var (status, body) = await SendAsync(uri, maximumBytes, null, cancellationToken).ConfigureAwait(false);
        return status == HttpStatusCode.OK
            ? body
            : throw new InvalidDataException($"The game package repository answered HTTP {(int)status}.");
    }

    /// <summary>
    /// Sends one GET, letting the caller prepare the request (to sign it), and answers the status
    /// with the body: the whole body for 200, at most <see cref="MaximumRefusalBytes"/> otherwise.
    /// A redirect, a moved request or an empty 200 body fails.
    /// </summary>
    internal async Task<(HttpStatusCode Status, byte[] Body)> SendAsync(
        Uri uri,
        int maximumBytes,
        Func<HttpRequestMessage, CancellationToken, Task>? prepare,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(uri);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumBytes);
        if (uri.Scheme != Uri.UriSchemeHttps)
            throw new InvalidDataException("The game package repository must be reached over HTTPS.");
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true, MaxAge = TimeSpan.Zero };
        if (prepare is not null)
            await prepare(request, cancellationToken).ConfigureAwait(false);
        using var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        if ((int)response.StatusCode is >= 300 and < 400
            || !string.Equals(response.RequestMessage?.RequestUri?.AbsoluteUri, uri.AbsoluteUri, StringComparison.Ordinal))
            throw new InvalidDataException("The game package repository redirected the request; redirects are not accepted.");

        var limit = response.StatusCode == HttpStatusCode.OK ? maximumBytes : MaximumRefusalBytes;
        if (response.StatusCode == HttpStatusCode.OK && response.Content.Headers.ContentLength is { } length && length > limit)
            throw new InvalidDataException("The game package repository response exceeds its byte limit.");
        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var output = new MemoryStream(Math.Min(limit, 64 * 1024));
        var buffer = new byte[16 * 1024];
        int read;
        while ((read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) != 0)
        {
            if (output.Length + read > limit)
            {
                if (response.StatusCode == HttpStatusCode.OK)
                    throw new InvalidDataException("The game package repository response exceeds its byte limit.");
                output.Write(buffer, 0, (int)(limit - output.Length));
                break;
            }
            output.Write(buffer, 0, read);
        }

        if (response.StatusCode == HttpStatusCode.OK && output.Length == 0)
            throw new InvalidDataException("The game package repository returned an empty response.");
        return (response.StatusCode, output.ToArray());
    }

    public void Dispose() => _client.Dispose();
}
