/*
 * Publishes a signed catalog and package into the _published dictionary, then fetches and stages
 * them with GameAdapterRepositoryV2Coordinator. It activates the staged result with
 * GameAdapterRepositoryV2ActivationCoordinator and resolves a profile built from the active
 * package. Stager and Activation are built fresh for each step over the same paths, so everything
 * they share goes through the folder. Both read the catalog from the same Endpoint, and Downloader
 * serves only what Publish wrote. One Key signs and verifies both the catalog and the package, so
 * trust always resolves to the test key.
 */
using System.Security.Cryptography;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Service;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Packages;
using Peldedex.Tests.Core;
using Peldedex.Tests.Service.Jobs;
using Xunit;

namespace Peldedex.Tests.Service;

/// <summary>A package fetched, staged and activated in a folder made by the test, then read back for a server.</summary>
public sealed class GameAdapterRepositoryActivationTests : IDisposable
{
    private static readonly Uri CatalogUri = new("https://packages.example/catalog-v2.json");
    /// <summary>
    /// The host version passed to both coordinators.
    /// </summary>
    private static readonly Version Host = new(1, 0, 0);
    private readonly string _home = Directory.CreateTempSubdirectory("peldedex-repository-").FullName;
    private readonly Key _key = new();
    private readonly Dictionary<Uri, byte[]> _published = new();

    public void Dispose() => Directory.Delete(_home, recursive: true);

    [Fact]
    public async Task A_staged_package_activates_and_resolves_after_a_restart()
    {
        var paths = new GameAdapterRepositoryV2Paths(PeldedexPaths.Discover(_home, _home), PackageStoreProtection.ThisPc);
        Publish(sequence: 1);

        var staged = await Stager(paths).FetchAndStageAsync(CancellationToken.None);
        // Activation must be given the envelope hash of the catalog the stager verified, which
        // here is taken straight from the staged result.
        var active = await Activation(paths).ActivateAsync(staged, staged.VerifiedCatalog.UnsignedEnvelopeSha256, CancellationToken.None);

        Assert.Equal("test-game", Assert.Single(active.Packages).State.PackageId);
        // A new activation coordinator over the same paths stands for a restart, so the active
        // package has to be read back from disk.
        var reloaded = Activation(paths);
        var package = Assert.Single((await reloaded.LoadActiveAsync(CancellationToken.None)).Packages);
        // Compiles the reloaded verified package and materializes a default profile from it, then
        // resolves that profile against the reloaded repository.
        var saved = GameAdapterProfileV2Materializer.Materialize(GameAdapterPackageV2Compiler.Compile(package.VerifiedPackage!), new GameAdapterProfileSetupV2());
        var resolved = await new GameAdapterRuntimeProfileResolver(reloaded).ResolveAsync(saved, CancellationToken.None);
        Assert.Equal(package.State.ArchiveSha256, resolved.CompiledPackageV2.ArchiveSha256);
    }

    [Fact]
    public async Task Only_the_catalog_last_accepted_activates_and_an_older_one_is_refused()
    {
        var paths = new GameAdapterRepositoryV2Paths(PeldedexPaths.Discover(_home, _home), PackageStoreProtection.ThisPc);
        Publish(sequence: 2);
        var current = await Stager(paths).FetchAndStageAsync(CancellationToken.None);

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            Activation(paths).ActivateAsync(current, new string('0', 64), CancellationToken.None));

        // The catalog with sequence 2 was already accepted, so fetching a catalog with sequence 1
        // is refused as older.
        Publish(sequence: 1);
        await Assert.ThrowsAsync<InvalidDataException>(() => Stager(paths).FetchAndStageAsync(CancellationToken.None));
    }

    /// <summary>
    /// SignedRepositoryStandIn.PublishPackage writes the catalog and package bytes under CatalogUri
    /// into _published, signed with the test key, at the given sequence.
    /// </summary>
    private void Publish(long sequence) =>
        SignedRepositoryStandIn.PublishPackage(_published, CatalogUri, _key.Ecdsa, GameAdapterPackageCodecTests.Manifest(), sequence);

    private GameAdapterRepositoryV2Coordinator Stager(GameAdapterRepositoryV2Paths paths) =>
        new(new Endpoint(), new Downloader(_published), _key, new Resolver(_key), Host, TimeProvider.System, paths);

    private GameAdapterRepositoryV2ActivationCoordinator Activation(GameAdapterRepositoryV2Paths paths) =>
        new(new Endpoint(), _key, new Resolver(_key), new CompilingGameAdapterPackageV2ActivationValidator(), Host, TimeProvider.System, paths);

    private sealed class Endpoint : IGameAdapterRepositoryV2Endpoint
    {
        public Uri? CatalogUri => GameAdapterRepositoryActivationTests.CatalogUri;
    }

    private sealed class Downloader(Dictionary<Uri, byte[]> published) : IGameAdapterRepositoryV2Downloader
    {
        /// <summary>
        /// maximumBytes is ignored, and a URI that was never published throws KeyNotFoundException
        /// from the dictionary indexer.
        /// </summary>
        public Task<byte[]> DownloadAsync(Uri uri, int maximumBytes, CancellationToken cancellationToken) =>
            Task.FromResult(published[uri]);
    }

    private sealed class Resolver(Key key) : IGameAdapterPackageV2TrustResolver
    {
        /// <summary>
        /// Any publisher id resolves to the same test key.
        /// </summary>
        public IGameAdapterPackageV2Trust Resolve(string publisherId) => key;
    }

    /// <summary>One ECDSA P-256 key made for the test, trusted for the catalog and for the test publisher.</summary>
    private sealed class Key : IGameAdapterCatalogV2Trust, IGameAdapterPackageV2Trust
    {
        internal readonly ECDsa Ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        /// <summary>
        /// The key id is the lowercase hex SHA-256 of the public key's SubjectPublicKeyInfo, so it
        /// stays the same for the key's lifetime.
        /// </summary>
        public string SigningKeyId => Convert.ToHexStringLower(SHA256.HashData(Ecdsa.ExportSubjectPublicKeyInfo()));
        public string PublisherId => "test-publisher";

        /// <summary>
        /// Checks a SHA-256 ECDSA signature in DER sequence form over the content.
        /// </summary>
        public bool Verify(ReadOnlySpan<byte> content, ReadOnlySpan<byte> signature) =>
            Ecdsa.VerifyData(content, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
    }
}
