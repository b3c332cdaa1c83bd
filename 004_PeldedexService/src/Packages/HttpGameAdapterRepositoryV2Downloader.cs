using System.Net;

namespace Peldedex.Service.Packages;

/// <summary>
/// Downloads a repository file over HTTPS into memory, refusing a body larger than the caller's
/// cap before or while it is read. Redirects are not followed and no cookies are kept.
/// </summary>
internal sealed class HttpGameAdapterRepositoryV2Downloader : IGameAdapterRepositoryV2Downloader
{
    private readonly HttpClient _http;

    public HttpGameAdapterRepositoryV2Downloader()
        : this(new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            AutomaticDecompression = DecompressionMethods.None
        }))
    {
    }

    internal HttpGameAdapterRepositoryV2Downloader(HttpClient http) => _http = http;

    public async Task<byte[]> DownloadAsync(Uri uri, int maximumBytes, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        using var response = await SendAsync(request, cancellationToken).ConfigureAwait(false);
        return await ReadAsync(response, maximumBytes, cancellationToken).ConfigureAwait(false);
    }

    internal Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
        _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

    /// <summary>The body of a successful answer, at most maximumBytes long.</summary>
    internal static async Task<byte[]> ReadAsync(HttpResponseMessage response, int maximumBytes, CancellationToken cancellationToken)
    {
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(
                $"The game package repository answered {(int)response.StatusCode}.", null, response.StatusCode);
        if (response.Content.Headers.ContentLength > maximumBytes)
            throw new InvalidDataException("The game package repository file is larger than allowed.");

        await using var body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await body.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
        {
            if (buffer.Length + read > maximumBytes)
                throw new InvalidDataException("The game package repository file is larger than allowed.");
            buffer.Write(chunk, 0, read);
        }

        return buffer.ToArray();
    }
}
