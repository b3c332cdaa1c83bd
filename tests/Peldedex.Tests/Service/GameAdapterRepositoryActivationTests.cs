using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Service;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Packages;
using Peldedex.Tests.Core;
using Xunit;

namespace Peldedex.Tests.Service;

/// <summary>A package fetched, staged and activated in a folder made by the test, then read back for a server.</summary>
public sealed class GameAdapterRepositoryActivationTests : IDisposable
{
    private static readonly Uri CatalogUri = new("https://packages.example/catalog-v2.json");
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
        var active = await Activation(paths).ActivateAsync(staged, staged.VerifiedCatalog.UnsignedEnvelopeSha256, CancellationToken.None);

        Assert.Equal("test-game", Assert.Single(active.Packages).State.PackageId);
        var reloaded = Activation(paths);
        var package = Assert.Single((await reloaded.LoadActiveAsync(CancellationToken.None)).Packages);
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

        Publish(sequence: 1);
        await Assert.ThrowsAsync<InvalidDataException>(() => Stager(paths).FetchAndStageAsync(CancellationToken.None));
    }

    private void Publish(long sequence)
    {
        var manifest = GameAdapterPackageCodecTests.Manifest().Deserialize<GameAdapterPackageV2Manifest>(
            new JsonSerializerOptions { Converters = { new JsonStringEnumConverter(null, false) } })!;
        var unsignedManifest = GameAdapterPackageV2Codec.WriteCanonicalUnsignedEnvelope(manifest, _key.Id);
        var envelope = GameAdapterPackageV2Codec.WriteCanonicalManifestEnvelope(
            manifest, _key.Id, _key.Sign(GameAdapterPackageV2Codec.CreateSignatureInput(unsignedManifest)));
        using var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        using (var entry = archive.CreateEntry("manifest-v2.json").Open())
        {
            entry.Write(envelope);
        }
        var bytes = zip.ToArray();
        var sha = Convert.ToHexStringLower(SHA256.HashData(bytes));
        var packageUri = new Uri($"https://packages.example/games/{manifest.PackageId}/{manifest.PackageVersion}/{sha}.peldedex-game");
        var catalog = new GameAdapterCatalogV2
        {
            Sequence = sequence,
            PublishedAt = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero),
            MinimumPeldedexVersion = "0.9.0",
            Entries = [new GameAdapterCatalogV2Entry
            {
                PackageId = manifest.PackageId, PublisherId = manifest.PublisherId, PackageVersion = manifest.PackageVersion,
                PackageSequence = manifest.Sequence, PackageUri = packageUri.AbsoluteUri, ArchiveLength = bytes.Length,
                ArchiveSha256 = sha, Visible = true, Order = 1
            }]
        };
        var unsignedCatalog = GameAdapterCatalogV2Codec.WriteCanonicalUnsignedEnvelope(catalog, _key.Id);
        _published[CatalogUri] = GameAdapterCatalogV2Codec.WriteCanonicalEnvelope(
            catalog, _key.Id, _key.Sign(GameAdapterCatalogV2Codec.CreateSignatureInput(unsignedCatalog)));
        _published[packageUri] = bytes;
    }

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
        public Task<byte[]> DownloadAsync(Uri uri, int maximumBytes, CancellationToken cancellationToken) =>
            Task.FromResult(published[uri]);
    }

    private sealed class Resolver(Key key) : IGameAdapterPackageV2TrustResolver
    {
        public IGameAdapterPackageV2Trust Resolve(string publisherId) => key;
    }

    /// <summary>One ECDSA P-256 key made for the test, trusted for the catalog and for the test publisher.</summary>
    private sealed class Key : IGameAdapterCatalogV2Trust, IGameAdapterPackageV2Trust
    {
        private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        public string Id => Convert.ToHexStringLower(SHA256.HashData(_key.ExportSubjectPublicKeyInfo()));
        public string SigningKeyId => Id;
        public string PublisherId => "test-publisher";

        public string Sign(byte[] input) =>
            Convert.ToBase64String(_key.SignData(input, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));

        public bool Verify(ReadOnlySpan<byte> content, ReadOnlySpan<byte> signature) =>
            _key.VerifyData(content, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
    }
}
