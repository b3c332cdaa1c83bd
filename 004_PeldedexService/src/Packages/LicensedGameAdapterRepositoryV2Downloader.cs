using System.Net;
using Peldedex.Core.Licensing;

namespace Peldedex.Service.Packages;

/// <summary>
/// Fetches a package under the public package root from its licensed route, signed with this
/// installation's proof; the licence server decides what it serves. A request this installation
/// cannot sign, and any file outside the package root, goes to the public address unchanged.
/// </summary>
internal sealed class LicensedGameAdapterRepositoryV2Downloader : IGameAdapterRepositoryV2Downloader
{
    private readonly HttpGameAdapterRepositoryV2Downloader _http;
    private readonly IPeldedexCaRequestSigner _signer;

    public LicensedGameAdapterRepositoryV2Downloader(HttpGameAdapterRepositoryV2Downloader http, IPeldedexCaRequestSigner signer)
    {
        _http = http;
        _signer = signer;
    }

    public async Task<byte[]> DownloadAsync(Uri uri, int maximumBytes, CancellationToken cancellationToken)
    {
        if (PeldedexCaProof.LicensedRouteFor(uri) is not { } licensed)
            return await _http.DownloadAsync(uri, maximumBytes, cancellationToken).ConfigureAwait(false);

        for (var attempt = 0; ; attempt++)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, licensed);
            if (!await _signer.SignAsync(request, cancellationToken).ConfigureAwait(false))
                return await _http.DownloadAsync(uri, maximumBytes, cancellationToken).ConfigureAwait(false);

            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // One more try when the refusal says a fresh proof can pass (a corrected clock or a
            // forgotten registration).
            if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0
                && _signer.ShouldRetry(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false)))
                continue;
            return await HttpGameAdapterRepositoryV2Downloader.ReadAsync(response, maximumBytes, cancellationToken).ConfigureAwait(false);
        }
    }
}
