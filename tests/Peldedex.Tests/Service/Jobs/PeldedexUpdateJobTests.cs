/*
 * Checks that an update manifest whose signature comes from no trusted key is neither offered nor
 * accepted for preparing. UnsignedFeed answers every HTTP request with the same manifest and
 * records each requested URI, and a PeldedexUpdateChecker built over it replaces the service's
 * checker. The test runs the check, a prepare and the activity report in that order, then confirms
 * that the feed was asked only once.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Peldedex.Core.Activity;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Licensing;
using Peldedex.Core.Paths;
using Peldedex.Core.Updates;
using Peldedex.Service.Edition;
using Peldedex.Service.Updates;

namespace Peldedex.Tests.Service.Jobs;

/// <summary>
/// Peldedex updates through the pipe. The setting points the update feed at this machine, where a stand-in
/// answers with a manifest the pinned publisher key did not sign.
/// </summary>
public sealed class PeldedexUpdateJobTests
{
    /// <summary>
    /// The manifest URI and the package base are both built from this prefix, so the requested URI
    /// can be compared exactly.
    /// </summary>
    private const string Feed = "https://127.0.0.1/peldedex/updates/";

    /// <summary>Stand-in update feed: a manifest of a newer release with a signature of no trusted key.</summary>
    private sealed class UnsignedFeed : HttpMessageHandler
    {
        internal List<Uri> Requests { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Each request is recorded before the answer, so a second fetch would appear as a
            // second entry.
            Requests.Add(request.RequestUri!);
            // In a raw string with two dollar signs, single braces stay literal JSON and double
            // braces interpolate; version 99.0.0 makes the release newer than the checker's 1.0.0.
            var manifest = $$"""
                {"schemaVersion":1,"version":"99.0.0","packageUri":"{{Feed}}Peldedex-99.0.0.exe",
                 "packageSha256":"{{new string('a', 64)}}","signature":"AAAA","publisherKeyId":"{{new string('b', 64)}}"}
                """;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                RequestMessage = request,
                Content = new StringContent(manifest, Encoding.UTF8, "application/json")
            });
        }
    }

    [Fact]
    public async Task AnUnsignedReleaseIsNotOfferedAndCannotBePrepared()
    {
        var feed = new UnsignedFeed();
        using var service = new ServiceUnderTest(services =>
        {
            services.AddSingleton(new OfficialEndpointOptions { PeldedexUpdateManifestUri = Feed + "manifest-v1.json", PeldedexUpdatePackageBaseUri = Feed });
            // The factory resolves the endpoint, paths, signer and edition coordinator from the
            // container, so the checker uses the options registered on the line above and reads
            // whether the current edition is the demo.
            services.AddSingleton<IPeldedexUpdateChecker>(provider => new PeldedexUpdateChecker(
                new HttpClient(feed), TimeProvider.System, "1.0.0",
                endpoint: provider.GetRequiredService<IPeldedexUpdateEndpoint>().Value,
                paths: provider.GetRequiredService<PeldedexPaths>(),
                licenceProof: provider.GetRequiredService<IPeldedexCaRequestSigner>(),
                hasLicence: () => !provider.GetRequiredService<PeldedexEditionCoordinator>().Current.IsDemo));
        });

        var check = await service.CallAsync<PeldedexUpdateCheckResult>(PipeOperation.CheckForPeldedexUpdate);

        // Only the manifest was fetched; the package it names was never requested.
        Assert.Equal(Feed + "manifest-v1.json", Assert.Single(feed.Requests).AbsoluteUri);
        // Comparing tuples checks all three fields in one assert: unavailable, not appliable and
        // no apply token.
        Assert.Equal((PeldedexUpdateAvailability.Unavailable, false, null), (check.Availability, check.CanApply, check.ApplyToken));
        Assert.StartsWith("The Peldedex update manifest could not be safely validated.", check.Summary);
        // The failed check issued no token, so preparing with any token is refused with the
        // expired-or-changed message.
        var prepare = await service.SendAsync(PipeOperation.PreparePeldedexUpdate, new PreparePeldedexUpdatePayload(new string('0', 64)));
        Assert.Equal("The checked Peldedex update expired or changed. Check for updates again.", prepare.Error!.Message);
        // The failed check leaves exactly one activity row, marked as an update and Failed.
        var row = Assert.Single((await service.CallAsync<PeldedexActivityReportResult>(PipeOperation.GetPeldedexActivity)).Activities);
        Assert.Equal((PeldedexActivityOperation.PeldedexUpdate, PeldedexActivityStatus.Failed), (row.Operation, row.Status));
        // Repeated after the prepare and the activity read, this shows that neither of them
        // fetched the feed again.
        Assert.Single(feed.Requests);
    }
}
