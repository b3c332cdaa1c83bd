using System.Net;
using System.Text;
using Peldedex.Core.Licensing;

namespace Peldedex.Service.Packages;

/// <summary>
/// Asks the game package repository with this PC's licence proof on every request, so the
/// repository decides which games this PC may download. A PC that cannot sign asks without the
/// proof and gets what the repository allows an unlicensed PC. A 401 the signer asks to retry is
/// sent once more, signed afresh; any other refusal fails the download with the repository's own
/// status.
/// </summary>
internal sealed class LicensedGameAdapterRepositoryV2Downloader(
    HttpGameAdapterRepositoryV2Downloader http,
    IPeldedexCaRequestSigner signer) : IGameAdapterRepositoryV2Downloader
{
    public async Task<byte[]> DownloadAsync(Uri uri, int maximumBytes, CancellationToken cancellationToken)
    {
        for (var attempt = 0; ; attempt++)
        {
            var (status, body) = await http.SendAsync(
                uri,
                maximumBytes,
                async (request, token) => await signer.SignAsync(request, token).ConfigureAwait(false),
                cancellationToken).ConfigureAwait(false);
            if (status == HttpStatusCode.OK)
                return body;
            if (status == HttpStatusCode.Unauthorized && attempt == 0 && signer.ShouldRetry(Encoding.UTF8.GetString(body)))
                continue;
            throw new InvalidDataException(status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                ? "peldedex.ca did not let this PC download that game package."
                : $"The game package repository answered HTTP {(int)status}.");
        }
    }
}
