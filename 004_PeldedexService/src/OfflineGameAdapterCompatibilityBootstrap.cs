/*
 * Repairs schema-2 server profiles whose installed adapter expired because the host version moved
 * past the package's declared maximum, using a signed catalog and archives shipped beside the
 * service instead of a network download. RepairAsync collects the affected profiles and opens an
 * OfflineCompatibilityBundle, which verifies the catalog and pins every archive by length and
 * SHA-256. The bundle then acts as the downloader for the normal repository staging path. Each
 * staged package is verified again and compiled, and every expired profile must accept its
 * candidate before anything is activated. Profiles are rebound only after activation, and the run
 * fails unless every target was rebound and still resolves.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Microsoft.Extensions.DependencyInjection;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Firewall;
using Peldedex.Service.Packages;
using Peldedex.Service.Supervisor;
using Peldedex.Service.Updates;
namespace Peldedex.Service;

/// <summary>
/// Holds the services one repair run needs; RunAsync builds it from the container, while the
/// constructor also accepts explicit application roots.
/// </summary>
internal sealed class OfflineGameAdapterCompatibilityBootstrap
{
    private readonly PeldedexPaths paths;
    private readonly ServerProfileStore profiles;
    private readonly GameAdapterRuntimeProfileResolver resolver;
    private readonly GameAdapterRepositoryV2ActivationCoordinator activation;
    private readonly GameAdapterProfileV2Updater updater;
    private readonly GameServerSupervisor lifecycle;
    private readonly IGameAdapterRepositoryV2Endpoint endpoint;
    private readonly IGameAdapterCatalogV2Trust catalogTrust;
    private readonly IGameAdapterPackageV2TrustResolver packageTrust;
    private readonly Version hostVersion;
    private readonly TimeProvider clock;
    /// <summary>
    /// Used only when serviceApplicationDirectory is null; if both are null, paths.RootDirectory is
    /// used instead.
    /// </summary>
    private readonly string? applicationRoot;
    private readonly string? serviceApplicationDirectory;

    public OfflineGameAdapterCompatibilityBootstrap(
        PeldedexPaths paths,
        ServerProfileStore profiles,
        GameAdapterRuntimeProfileResolver resolver,
        GameAdapterRepositoryV2ActivationCoordinator activation,
        GameAdapterProfileV2Updater updater,
        GameServerSupervisor lifecycle,
        IGameAdapterRepositoryV2Endpoint endpoint,
        IGameAdapterCatalogV2Trust catalogTrust,
        IGameAdapterPackageV2TrustResolver packageTrust,
        Version hostVersion,
        TimeProvider clock,
        string? applicationRoot = null,
        string? serviceApplicationDirectory = null)
    {
        this.paths = paths;
        this.profiles = profiles;
        this.resolver = resolver;
        this.activation = activation;
        this.updater = updater;
        this.lifecycle = lifecycle;
        this.endpoint = endpoint;
        this.catalogTrust = catalogTrust;
        this.packageTrust = packageTrust;
        this.hostVersion = hostVersion;
        this.clock = clock;
        this.applicationRoot = applicationRoot;
        this.serviceApplicationDirectory = serviceApplicationDirectory;
    }

    /// <summary>
    /// Passes a null applicationRoot and AppContext.BaseDirectory, so the bundle root is always
    /// derived from the service's base directory; the repaired count is discarded.
    /// </summary>
    internal static async Task RunAsync(IServiceProvider services, CancellationToken token)
    {
        var bootstrap = new OfflineGameAdapterCompatibilityBootstrap(
            services.GetRequiredService<PeldedexPaths>(),
            services.GetRequiredService<ServerProfileStore>(),
            services.GetRequiredService<GameAdapterRuntimeProfileResolver>(),
            services.GetRequiredService<GameAdapterRepositoryV2ActivationCoordinator>(),
            services.GetRequiredService<GameAdapterProfileV2Updater>(),
            services.GetRequiredService<GameServerSupervisor>(),
            services.GetRequiredService<IGameAdapterRepositoryV2Endpoint>(),
            services.GetRequiredService<IGameAdapterCatalogV2Trust>(),
            services.GetRequiredService<IGameAdapterPackageV2TrustResolver>(),
            services.GetRequiredService<ICurrentPeldedexVersion>().Version,
            services.GetRequiredService<TimeProvider>(), null, AppContext.BaseDirectory);
        await bootstrap.RepairAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the number of profiles rebound, or 0 when no profile needs repair, in which case the
    /// bundle is never opened.
    /// </summary>
    internal async Task<int> RepairAsync(CancellationToken token)
    {
        var expired = new List<(ServerProfile Profile, VerifiedGameAdapterPackageV2 Verified)>();
        foreach (var profile in await profiles.ListAsync(token).ConfigureAwait(false))
        {
            // Profiles with any other schema version are skipped without validation.
            if (profile.SchemaVersion != 2) continue;
            ServerProfileValidator.ValidateAndThrow(profile);
            var identity = profile.AdapterPackageV2 ?? throw new InvalidDataException("The installed adapter identity is absent.");
            var verified = await resolver.ResolveRetainedPackageMetadataAsync(profile.Package.PackageId, profile.Package.PackageVersion, identity, token).ConfigureAwait(false);
            if (verified.IsCompatible) continue;
            var maximum = verified.Manifest.MaximumPeldedexVersion;
            // A profile is eligible only if its manifest declares a maximum, the host is strictly
            // above it, and the host is still at or above the minimum. With minimum 1.0 and
            // maximum 2.0, host 2.1 qualifies, while host 2.0 throws. One ineligible incompatible
            // profile aborts the whole run before anything changes.
            if (maximum is null || hostVersion <= Version.Parse(maximum) || hostVersion < Version.Parse(verified.Manifest.MinimumPeldedexVersion))
                throw new InvalidDataException("The installed adapter is not eligible for upper-bound compatibility repair.");
            expired.Add((profile, verified));
        }
        if (expired.Count == 0) return 0;
        // The catalog URI is needed even offline, because the bundle keys the catalog bytes by it
        // and catalog verification is bound to it.
        var catalogUri = endpoint.CatalogUri
            ?? throw new InvalidDataException("Compatibility repair requires the configured signed catalog endpoint.");
        var selectedApplicationRoot = serviceApplicationDirectory is null
            ? applicationRoot ?? paths.RootDirectory
            : OfficialEndpointOptionsLoader.ResolveServiceApplicationPortableRoot(serviceApplicationDirectory);
        // A relative root would depend on the current directory, so it is rejected.
        if (!Path.IsPathFullyQualified(selectedApplicationRoot))
            throw new InvalidDataException("The compatibility application root must be absolute.");
        var root = Path.Combine(selectedApplicationRoot, "App", "Service", "Compatibility");
        // Opening reads and checks the catalog and every archive it lists before any staging
        // starts.
        var downloader = await OfflineCompatibilityBundle
            .OpenAsync(selectedApplicationRoot, root, catalogUri, catalogTrust, hostVersion, token)
            .ConfigureAwait(false);
        var repositoryPaths = new GameAdapterRepositoryV2Paths(paths);
        var staging = new GameAdapterRepositoryV2Coordinator(
            endpoint, downloader, catalogTrust, packageTrust, hostVersion, clock, repositoryPaths);
        // Staging fetches through the bundle, so it can only receive the exact bytes the bundle
        // verified.
        var staged = await staging.FetchAndStageAsync(token).ConfigureAwait(false);
        // Reads the acceptance record that staging stored for this catalog URI and signing key
        // set; without it, no package can be verified below.
        var highWater = await new GameAdapterRepositoryV2Storage(repositoryPaths)
            .ReadHighWaterAsync(catalogUri, GameAdapterTrustKeys.SigningKeyIds(catalogTrust), token).ConfigureAwait(false)
            ?? throw new InvalidDataException("The staged compatibility acceptance is absent.");
        var candidates = new Dictionary<string, CompiledGameAdapterPackageV2>(StringComparer.Ordinal);
        foreach (var package in staged.Packages)
        {
            // Single throws if the acceptance record has no entry, or more than one entry, for the
            // package.
            var acceptance = highWater.Packages.Single(value => value.PackageId == package.CatalogEntry.PackageId);
            var trust = packageTrust.Resolve(package.CatalogEntry.PublisherId)
                ?? throw new InvalidDataException("The compatibility package publisher is untrusted.");
            // The limit here is 1,048,576 bytes, so a bundled archive larger than that throws,
            // even though the bundle accepted archives up to 4,194,304 bytes.
            var bytes = await downloader.DownloadAsync(new Uri(package.CatalogEntry.PackageUri), 1048576, token).ConfigureAwait(false);
            // Compatibility is enforced here, so every candidate must support the current host
            // version.
            var verified = GameAdapterPackageV2Codec.VerifyArchive(bytes, trust, hostVersion, acceptance, enforceCompatibility: true);
            // Add throws if two staged packages share a package id.
            candidates.Add(verified.Manifest.PackageId, GameAdapterPackageV2Compiler.Compile(verified));
        }
        // Every expired profile is checked before activation, so a single unmatched profile throws
        // while the installed repository is still untouched.
        foreach (var (profile, seed) in expired)
        {
            // A missing candidate yields null and takes the throwing branch.
            var candidate = candidates.GetValueOrDefault(profile.Package.PackageId);
            if (candidate is null ||
                !GameAdapterProfileV2Updater.TryMaterializeCompatibleUpdate(profile, candidate, out var materialized) ||
                !GameAdapterProfileV2Updater.CanApplyCatalogMetadataUpdate(profile, materialized, seed, candidate))
                throw new InvalidDataException("The bundled adapter cannot preserve the installed profile's native authority, settings and ports.");
            var selected = ResolvedGameAdapterRuntimeProfile.PackageV2(materialized, candidate);
            await lifecycle.RequireSettledPublicationsForVerifiedCandidateAsync(selected, token).ConfigureAwait(false);
        }
        // Activation precedes rebinding, so the updater sees the staged packages as current.
        await activation.ActivateAsync(staged, staged.VerifiedCatalog.UnsignedEnvelopeSha256, token).ConfigureAwait(false);
        // The id set limits the updater to the expired profiles; the count check below compares
        // against it.
        var targetIds = expired.Select(value => value.Profile.Id).ToHashSet();
        var count = await updater.ApplyCompatibleCurrentPackagesAsync(candidates, token, lifecycle, targetIds).ConfigureAwait(false);
        if (count != targetIds.Count)
            throw new InvalidDataException("Compatibility repair did not rebind every eligible profile; original native data was retained.");
        // Each repaired profile is re-read and resolved again, so a stored result that no longer
        // resolves makes the run throw.
        foreach (var item in expired)
        {
            var stored = await profiles.GetAsync(item.Profile.Id, token).ConfigureAwait(false)
                ?? throw new InvalidDataException("A compatibility-repaired profile is absent.");
            await resolver.ResolveAsync(stored, token).ConfigureAwait(false);
        }
        return count;
    }
}
/// <summary>
/// Serves repository downloads from memory, limited to the catalog and the archives that catalog
/// lists.
/// </summary>
internal sealed class OfflineCompatibilityBundle : IGameAdapterRepositoryV2Downloader
{
    /// <summary>
    /// Keys are the catalog's absolute URI and each entry's PackageUri; values are bytes already
    /// checked against the catalog.
    /// </summary>
    private readonly IReadOnlyDictionary<string, byte[]> _contents;

    private OfflineCompatibilityBundle(IReadOnlyDictionary<string, byte[]> contents) => _contents = contents;

    internal static async Task<OfflineCompatibilityBundle> OpenAsync(
        string portableRoot, string bundleRoot, Uri catalogUri,
        IGameAdapterCatalogV2Trust catalogTrust, Version hostVersion, CancellationToken token)
    {
        // The catalog file is capped at 262,144 bytes and is verified before any archive is read.
        var catalogBytes = await ReadBoundedAsync(portableRoot, Path.Combine(bundleRoot, "catalog-v2.json"), 262144, token).ConfigureAwait(false);
        var catalog = GameAdapterCatalogV2Codec.VerifyAndParse(catalogBytes, catalogTrust, catalogUri, hostVersion, null, true);
        var contents = new Dictionary<string, byte[]>(StringComparer.Ordinal) { [catalogUri.AbsoluteUri] = catalogBytes };
        // The total includes the catalog bytes and is a long, so summing archive lengths cannot
        // overflow.
        var total = (long)catalogBytes.Length;
        foreach (var entry in catalog.Catalog.Entries)
        {
            // Each archive may be at most 4,194,304 bytes, and all files together at most
            // 33,554,432. Eight archives of 4,194,304 bytes reach 33,554,432, so adding any
            // non-empty catalog exceeds the limit.
            if (entry.ArchiveLength > 4194304L ||
                (total += entry.ArchiveLength) > 33554432L)
                throw new InvalidDataException("The offline compatibility closure exceeds its metadata-only resource budget.");
            // Archives are located by their catalog hash, so the file name itself is the content
            // pin.
            var bytes = await ReadBoundedAsync(
                portableRoot, Path.Combine(bundleRoot, "archives", entry.ArchiveSha256 + ".peldedex-game"),
                4194304, token).ConfigureAwait(false);
            // The hash is compared as lowercase hex with ordinal equality, so a pin written in
            // uppercase never matches.
            if (bytes.Length != entry.ArchiveLength ||
                Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes)) != entry.ArchiveSha256)
                throw new InvalidDataException("A bundled compatibility archive differs from its signed catalog pin.");
            // Lookups use Uri.AbsoluteUri, so an entry is found only when its PackageUri string
            // equals that form; a duplicate PackageUri makes Add throw.
            contents.Add(entry.PackageUri, bytes);
        }
        return new OfflineCompatibilityBundle(contents);
    }

    public Task<byte[]> DownloadAsync(Uri uri, int maximumBytes, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // An unknown URI, or a stored file larger than the caller's limit, throws instead of
        // falling back to the network.
        if (!_contents.TryGetValue(uri.AbsoluteUri, out var bytes) || bytes.Length > maximumBytes)
            throw new InvalidDataException("The offline compatibility request is outside the exact signed bundle closure.");
        // Returns a copy, so callers cannot alter the bytes held for later requests.
        return Task.FromResult(bytes.ToArray());
    }

    /// <summary>
    /// Reads one whole file under a size limit; a missing file makes FileStream throw because the
    /// mode is Open.
    /// </summary>
    private static async Task<byte[]> ReadBoundedAsync(string root, string path, int maximum, CancellationToken token)
    {
        FirewallCommand.EnsureNoReparsePointTraversal(root, path);
        await using var stream = new FileStream(path, new FileStreamOptions
        {
            Access = FileAccess.Read, Share = FileShare.Read, BufferSize = 65536,
            Mode = FileMode.Open, Options = FileOptions.Asynchronous | FileOptions.SequentialScan
        });
        // Empty files are rejected as well as oversized ones.
        if (stream.Length is < 1 or > int.MaxValue || stream.Length > maximum)
            throw new InvalidDataException("A compatibility bundle file is absent or oversized.");
        var bytes = new byte[(int)stream.Length];
        await stream.ReadExactlyAsync(bytes, token).ConfigureAwait(false);
        // One more readable byte after the exact read means the file grew after its length was
        // taken.
        if (stream.ReadByte() != -1)
            throw new InvalidDataException("A compatibility bundle file grew during verification.");
        return bytes;
    }
}
