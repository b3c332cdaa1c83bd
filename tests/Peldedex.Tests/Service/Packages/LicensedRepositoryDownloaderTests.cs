using System.Net;
using Peldedex.Core.Licensing;
using Peldedex.Service.Packages;

namespace Peldedex.Tests.Service.Packages;

public class LicensedRepositoryDownloaderTests
{
    private static readonly Uri Package = new(PeldedexCaProof.PublicPackageRoot + "alpha/1.zip");

    [Theory]
    [InlineData(true, PeldedexCaProof.PackageRoute + "alpha/1.zip")]
    [InlineData(false, PeldedexCaProof.PublicPackageRoot + "alpha/1.zip")]
    public async Task APackageComesFromItsLicensedRouteOnlyWhenTheRequestIsSigned(bool signs, string expected)
    {
        var server = new Recorder();
        var downloader = new LicensedGameAdapterRepositoryV2Downloader(
            new HttpGameAdapterRepositoryV2Downloader(new HttpClient(server)), new Signer(signs));

        Assert.Equal([1, 2, 3], await downloader.DownloadAsync(Package, 16, CancellationToken.None));

        var request = Assert.Single(server.Requests);
        Assert.Equal(expected, request.Uri.AbsoluteUri);
        Assert.Equal(signs, request.Signed);
    }

    [Fact]
    public async Task ABodyOverTheCapIsRefused()
    {
        var downloader = new HttpGameAdapterRepositoryV2Downloader(new HttpClient(new Recorder()));

        await Assert.ThrowsAsync<InvalidDataException>(() => downloader.DownloadAsync(Package, 2, CancellationToken.None));
    }

    private sealed class Signer(bool signs) : IPeldedexCaRequestSigner
    {
        public Task<bool> SignAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (signs) request.Headers.Add(PeldedexCaProof.HeaderName, "v2.proof");
            return Task.FromResult(signs);
        }

        public bool ShouldRetry(string refusalBody) => false;
    }

    private sealed class Recorder : HttpMessageHandler
    {
        public List<(Uri Uri, bool Signed)> Requests { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add((request.RequestUri!, request.Headers.Contains(PeldedexCaProof.HeaderName)));
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent([1, 2, 3]) });
        }
    }
}
