/*
 * Fetches the update manifest and package from an unlicensed update endpoint through a dedicated
 * HttpClient. Redirects are off, there is one connection per server and no cookies. The overall
 * timeout is infinite and the connect timeout is ten seconds. SendAsync accepts only a 200 answer
 * for the exact URI asked. ManifestAsync buffers a bounded manifest into memory, while
 * ArchiveAsync streams a bounded package into the caller's file and returns its SHA-256 and
 * length.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Peldedex.Core.Updates;
using Peldedex.Service.Updates;

namespace Peldedex.Service.ConsoleOwner;

/// <summary>
/// Fetches the signed Native manifest and archive of the official update endpoint. Redirects are
/// off and both bodies are bounded; the licensed feed is refused because no licence proof is held here.
/// </summary>
internal sealed class ConsoleOwnerNativeAcquisitionTransport : IDisposable
{
    /// <summary>
    /// With Timeout infinite, a stalled body is ended only through the caller's cancellation token.
    /// </summary>
    private readonly HttpClient client = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        ConnectTimeout = TimeSpan.FromSeconds(10),
        MaxConnectionsPerServer = 1,
        UseCookies = false,
    }) { Timeout = Timeout.InfiniteTimeSpan };

    internal async Task<byte[]> ManifestAsync(PeldedexUpdateEndpoint endpoint, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        RequireUnlicensed(endpoint);
        using var response = await SendAsync(endpoint.ManifestUri, "application/json", token).ConfigureAwait(false);
        // A missing Content-Length passes this check, because a null length matches neither bound;
        // the read loop below still enforces the limit.
        if (response.Content.Headers.ContentLength is < 1 or > PeldedexUpdateManifestCodec.MaximumManifestBytes)
            throw new InvalidDataException("The Native manifest endpoint did not return an approved bounded file.");
        await using var input = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        using var output = new MemoryStream();
        var buffer = new byte[8192];
        int read;
        while ((read = await input.ReadAsync(buffer, token).ConfigureAwait(false)) != 0)
        {
            // The check runs before each write, so the buffer never grows past the maximum.
            if (output.Length + read > PeldedexUpdateManifestCodec.MaximumManifestBytes) throw new InvalidDataException("The Native manifest is too large.");
            output.Write(buffer, 0, read);
        }
        if (output.Length == 0) throw new InvalidDataException("The Native manifest is empty.");
        return output.ToArray();
    }

    /// <summary>Streams the archive into the caller's open file and hashes exactly the bytes written.</summary>
    internal async Task<ConsoleOwnerNativeDownloadFacts> ArchiveAsync(Uri packageUri, FileStream destination, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(packageUri);
        ArgumentNullException.ThrowIfNull(destination);
        using var response = await SendAsync(packageUri, "application/zip", token).ConfigureAwait(false);
        if (response.Content.Headers.ContentLength is < 1 or > ConsoleOwnerPayloadStore.MaximumArchiveBytes)
            throw new InvalidDataException("The Native package endpoint did not return an approved bounded file.");
        await using var input = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[128 * 1024];
        long length = 0;
        int read;
        // Writing starts at offset zero, and each chunk is hashed and then written, so the hash
        // covers exactly the bytes written.
        destination.Position = 0;
        while ((read = await input.ReadAsync(buffer, token).ConfigureAwait(false)) != 0)
        {
            // The checked addition throws on overflow instead of wrapping, though the size limit
            // is reached long before that.
            length = checked(length + read);
            if (length > ConsoleOwnerPayloadStore.MaximumArchiveBytes) throw new InvalidDataException("The Native package is too large.");
            hash.AppendData(buffer, 0, read);
            await destination.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
        }
        // A declared length that differs from the bytes read fails here. A response with no
        // declared length fails too, because the count never equals null.
        if (length != response.Content.Headers.ContentLength) throw new InvalidDataException("The Native package length changed during download.");
        return new ConsoleOwnerNativeDownloadFacts(Convert.ToHexStringLower(hash.GetHashAndReset()), length);
    }

    private async Task<HttpResponseMessage> SendAsync(Uri uri, string accept, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.Accept.ParseAdd(accept);
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
        // The User-Agent carries the running version's first three parts, for example
        // "Peldedex/1.2.3".
        request.Headers.UserAgent.ParseAdd("Peldedex/" + new CurrentPeldedexVersion().Version.ToString(3));
        var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        // The URI must match because redirects are off and the answer has to come from the exact
        // URI asked; a 3xx or any non-200 status is refused.
        if (response.StatusCode != HttpStatusCode.OK ||
            !string.Equals(response.RequestMessage?.RequestUri?.AbsoluteUri, uri.AbsoluteUri, StringComparison.Ordinal))
        {
            // The response is disposed before the throw, because the caller never receives it.
            response.Dispose();
            throw new InvalidDataException("The signed Native endpoint did not return an approved file.");
        }
        return response;
    }

    private static void RequireUnlicensed(PeldedexUpdateEndpoint endpoint)
    {
        if (endpoint.RequiresLicence) throw new InvalidOperationException(PeldedexUpdateChecker.UpdateRefusedMessage);
    }

    public void Dispose() => client.Dispose();
}
