using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Peldedex.Core.Backup;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Service;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Packages;
using Peldedex.Tests.Core;

namespace Peldedex.Tests.Service.Jobs;

/// <summary>
/// The package server's side for the world-data jobs: a game package with one portable save root
/// ("Data/Servers/{profile-id}/save") that may be copied while its server runs, signed by a publisher key made here, served from memory
/// through the repository's download transport, and the Service's trust pointed at that key; then
/// staged and activated as the Service does, so AddGameServer can add its server.
/// </summary>
internal sealed class SignedTestGame : IGameAdapterCatalogV2Trust, IGameAdapterPackageV2Trust,
    IGameAdapterPackageV2TrustResolver, IGameAdapterRepositoryV2Endpoint, IGameAdapterRepositoryV2Downloader
{
    internal const string PackageId = "test-game";
    internal const string SaveRoot = "Data/Servers/{profile-id}/save";
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly Dictionary<Uri, byte[]> _published = new();

    public Uri? CatalogUri { get; } = new("https://packages.example/catalog-v2.json");
    public string Id => Convert.ToHexStringLower(SHA256.HashData(_key.ExportSubjectPublicKeyInfo()));
    public string SigningKeyId => Id;
    public string PublisherId => "test-publisher";

    /// <summary>The package's Mods definition, when its servers take mods.</summary>
    internal JsonNode? Mods { get; init; }

    internal static void Use(IServiceCollection services, SignedTestGame game)
    {
        services.AddSingleton<IGameAdapterCatalogV2Trust>(game);
        services.AddSingleton<IGameAdapterPackageV2TrustResolver>(game);
        services.AddSingleton<IGameAdapterRepositoryV2Endpoint>(game);
        services.AddSingleton<IGameAdapterRepositoryV2Downloader>(game);
    }

    /// <summary>Publishes the package and activates it in the Service's repository.</summary>
    internal async Task ActivateAsync(IServiceProvider services)
    {
        Publish();
        var staged = await services.GetRequiredService<GameAdapterRepositoryV2Coordinator>().FetchAndStageAsync(CancellationToken.None);
        await services.GetRequiredService<GameAdapterRepositoryV2ActivationCoordinator>()
            .ActivateAsync(staged, staged.VerifiedCatalog.UnsignedEnvelopeSha256, CancellationToken.None);
    }

    /// <summary>
    /// Adds a server of the package as the registry's signed branch makes it (the factory's profile,
    /// resolved, stored); AddGameServer itself can't run here, its Gallery projection reads the
    /// Windows system directory.
    /// </summary>
    internal static async Task<ServerProfile> AddServerAsync(IServiceProvider services)
    {
        var active = await services.GetRequiredService<GameAdapterRepositoryV2ActivationCoordinator>().LoadActiveAsync(CancellationToken.None);
        var plan = GameAdapterPackageV2Compiler.Compile(active.Packages.Single().VerifiedPackage!);
        var profile = GameAdapterV2ProfileFactory.Create(plan, new AddGameServerPayload(PackageId));
        profile = (await services.GetRequiredService<GameAdapterRuntimeProfileResolver>().ResolveAsync(profile, CancellationToken.None)).Profile;
        await services.GetRequiredService<ServerProfileStore>().SaveAsync(profile);
        return profile;
    }

    /// <summary>
    /// A backup of the server's save root taken by the package's save store, as an earlier
    /// CreateServerBackup on Windows leaves it (the operation itself first asks Windows whether the
    /// game runs).
    /// </summary>
    internal static async Task<string> TakeBackupAsync(IServiceProvider services, Guid profileId)
    {
        var active = await services.GetRequiredService<GameAdapterRepositoryV2ActivationCoordinator>().LoadActiveAsync(CancellationToken.None);
        var manifest = active.Packages.Single().VerifiedPackage!.Manifest;
        var store = new PortableDirectorySaveBackupStore(services.GetRequiredService<PeldedexPaths>(), manifest.PackageId, manifest.SaveData);
        return store.Create(profileId, ServerBackupKind.Manual, CancellationToken.None).Backup.BackupId;
    }

    private void Publish()
    {
        var json = GameAdapterPackageCodecTests.Manifest();
        json["MinimumPeldedexVersion"] = "0.9.250";
        json["Capabilities"] = JsonNode.Parse("""{ "SupportsBackupRestore": true, "SupportsWorldImport": true }""");
        json["SaveData"] = JsonNode.Parse($$"""
            { "SupportsBackup": true, "SupportsRestore": true, "SupportsImport": true, "RequiresStoppedServer": true,
              "RestoreKind": "AtomicDirectorySwap",
              "Roots": [ { "Id": "worlds", "DisplayName": "Worlds", "Provider": "PortableDirectory", "RelativePath": "{{SaveRoot}}",
                "IncludeGlobs": ["**/*"], "ExcludeGlobs": [] } ],
              "LiveRollback": { "Method": "CopyFinishedSave", "SettleSeconds": 0, "IncludeGlobs": ["*.dat"] } }
            """);
        json["Mods"] = Mods?.DeepClone();
        SignedRepositoryStandIn.PublishPackage(_published, CatalogUri!, _key, json, 1);
    }

    public bool Verify(ReadOnlySpan<byte> content, ReadOnlySpan<byte> signature) =>
        _key.VerifyData(content, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);

    public IGameAdapterPackageV2Trust Resolve(string publisherId) => this;

    public Task<byte[]> DownloadAsync(Uri uri, int maximumBytes, CancellationToken cancellationToken) =>
        Task.FromResult(_published[uri]);
}
