/*
 * Downloads a signed adapter catalog, checks it against the stored high-water evidence, and then
 * handles each catalog entry in turn. For each entry it takes the archive from the local cache or
 * the network, checks it against the entry's signed length and SHA-256, verifies it with the
 * publisher's pinned trust root, and publishes it to cache and staging paths. A new high-water
 * record is written only after every entry passes, so one failing entry aborts the run with an
 * exception. A single-slot semaphore runs one fetch at a time, and the stored acceptances become
 * the baseline for rollback checks on the next call.
 */
using System.IO;
using System.Security.Cryptography;
using Peldedex.Core.Packages;
using Peldedex.Service.Packages;

namespace Peldedex.Service;

internal sealed class GameAdapterRepositoryV2Coordinator
{
    /// <summary>
    /// Applied through WaitAsync with the injected TimeProvider, so a download still pending after
    /// 20 seconds fails with TimeoutException.
    /// </summary>
    internal static readonly TimeSpan DownloadTimeout = TimeSpan.FromSeconds(20);
    private readonly IGameAdapterRepositoryV2Endpoint _endpoint;
    private readonly IGameAdapterRepositoryV2Downloader _downloader;
    private readonly IGameAdapterCatalogV2Trust _catalogTrust;
    private readonly IGameAdapterPackageV2TrustResolver _packageTrustResolver;
    private readonly Version _currentPeldedexVersion;
    private readonly TimeProvider _timeProvider;
    private readonly GameAdapterRepositoryV2Storage _storage;
    /// <summary>
    /// One slot, so concurrent FetchAndStageAsync calls run one after another over the shared
    /// storage and high-water state.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    internal GameAdapterRepositoryV2Coordinator(
        IGameAdapterRepositoryV2Endpoint endpoint,
        IGameAdapterRepositoryV2Downloader downloader,
        IGameAdapterCatalogV2Trust catalogTrust,
        IGameAdapterPackageV2TrustResolver packageTrustResolver,
        Version currentPeldedexVersion,
        TimeProvider timeProvider,
        GameAdapterRepositoryV2Paths paths)
    {
        _endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
        _downloader = downloader ?? throw new ArgumentNullException(nameof(downloader));
        _catalogTrust = catalogTrust ?? throw new ArgumentNullException(nameof(catalogTrust));
        _packageTrustResolver = packageTrustResolver ?? throw new ArgumentNullException(nameof(packageTrustResolver));
        _currentPeldedexVersion = currentPeldedexVersion ?? throw new ArgumentNullException(nameof(currentPeldedexVersion));
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        _storage = new GameAdapterRepositoryV2Storage(paths ?? throw new ArgumentNullException(nameof(paths)));
    }

    internal async Task<GameAdapterRepositoryV2StageResult> FetchAndStageAsync(CancellationToken cancellationToken)
    {
        // Acquired before the try block: if waiting is cancelled the finally never runs, so
        // Release is only called for a slot actually held.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Uri catalogUri = _endpoint.CatalogUri
                ?? throw new InvalidDataException("The declarative game adapter repository endpoint is unavailable in trusted local configuration.");
            GameAdapterRepositoryV2UriPolicy.ValidateCatalogUriAndThrow(catalogUri);
            // Null when nothing is stored yet; otherwise it is the baseline passed to catalog
            // verification and to the per-package prior checks below.
            GameAdapterRepositoryV2HighWaterState? highWater = await _storage
                .ReadHighWaterAsync(catalogUri, GameAdapterTrustKeys.SigningKeyIds(_catalogTrust), cancellationToken)
                .ConfigureAwait(false);
            // The download is capped at 262144 bytes, and the range check below also rejects
            // anything under 64 bytes.
            byte[] catalogBytes = await DownloadOwnedAsync(catalogUri, 262144, cancellationToken).ConfigureAwait(false);
            if (catalogBytes.Length is < 64 or > 262144)
            {
                throw new InvalidDataException("The signed adapter catalog byte length is invalid.");
            }
            VerifiedGameAdapterCatalogV2 catalog = GameAdapterCatalogV2Codec.VerifyAndParse(
                catalogBytes,
                _catalogTrust,
                catalogUri,
                _currentPeldedexVersion,
                highWater?.Catalog,
                true);
            DateTimeOffset observedAt = _timeProvider.GetUtcNow();
            // This time is stored as VerifiedAtUtc, so it must be UTC, not before 1970, and at
            // least one day below DateTimeOffset.MaxValue.
            if (observedAt.Offset != TimeSpan.Zero || observedAt < DateTimeOffset.UnixEpoch || observedAt > DateTimeOffset.MaxValue - TimeSpan.FromDays(1))
            {
                throw new InvalidDataException("The local clock is outside the safe range for repository high-water evidence.");
            }

            // ToDictionary throws if the stored state lists the same package id twice; with no
            // stored state the map is empty and every entry is treated as new.
            Dictionary<string, GameAdapterPackageV2Acceptance> prior = highWater?.Packages
                .ToDictionary(static value => value.PackageId, StringComparer.Ordinal)
                ?? new Dictionary<string, GameAdapterPackageV2Acceptance>(StringComparer.Ordinal);
            var staged = new List<StagedGameAdapterPackageV2>(catalog.Catalog.Entries.Count);
            // Starts as a copy of the prior acceptances, so packages absent from this catalog keep
            // their records in the new state, while listed ones are overwritten below.
            var acceptedByPackage = new Dictionary<string, GameAdapterPackageV2Acceptance>(prior, StringComparer.Ordinal);
            foreach (GameAdapterCatalogV2Entry entry in catalog.Catalog.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                prior.TryGetValue(entry.PackageId, out GameAdapterPackageV2Acceptance? priorPackage);
                ValidateEntryAgainstPriorAndThrow(entry, priorPackage);
                // The cache path is keyed by the signed digest, so a cached file is reused only
                // for an entry naming the same SHA-256, and it is still re-checked below.
                string archivePath = _storage.Paths.GetCacheArchivePath(entry.ArchiveSha256);
                byte[]? archive = await _storage.TryReadArchiveAsync(archivePath, cancellationToken).ConfigureAwait(false);
                bool archiveWasCached = archive is not null;
                // Downloaded only when no cached copy exists, with a cap of 1048576 bytes.
                archive ??= await DownloadOwnedAsync(
                    new Uri(entry.PackageUri, UriKind.Absolute),
                    1048576,
                    cancellationToken).ConfigureAwait(false);
                VerifyCatalogArchiveBindingAndThrow(entry, archive);
                IGameAdapterPackageV2Trust packageTrust = _packageTrustResolver.Resolve(entry.PublisherId)
                    ?? throw new InvalidDataException("The catalog entry publisher has no pinned package trust root.");
                if (!string.Equals(packageTrust.PublisherId, entry.PublisherId, StringComparison.Ordinal))
                {
                    throw new InvalidDataException("The resolved package trust root does not match the catalog publisher owner.");
                }
                VerifiedGameAdapterPackageV2 package = GameAdapterPackageV2Codec.VerifyArchive(
                    archive,
                    packageTrust,
                    _currentPeldedexVersion,
                    priorPackage,
                    enforceCompatibility: true);
                ValidatePackageCatalogBindingAndThrow(entry, package);
                // Cached archives already sit at this path, so only freshly downloaded ones are
                // written, and only after every check above has passed.
                if (!archiveWasCached)
                {
                    await _storage.PublishImmutableAsync(archivePath, archive, cancellationToken).ConfigureAwait(false);
                }
                string stagedPath = _storage.Paths.GetStagedArchivePath(catalog, entry);
                await _storage.PublishImmutableAsync(stagedPath, archive, cancellationToken).ConfigureAwait(false);
                staged.Add(new StagedGameAdapterPackageV2(entry, package, archivePath, stagedPath));
                // Replaces any earlier acceptance for this id, so the next run compares against
                // this package's sequence and version.
                acceptedByPackage[entry.PackageId] = GameAdapterPackageV2Codec.CreateAcceptance(package);
            }

            // Packages are sorted by ordinal id so the written record has a stable order
            // regardless of dictionary enumeration.
            var nextHighWater = new GameAdapterRepositoryV2HighWaterState
            {
                SchemaVersion = 1,
                Role = "game-adapter-repository-v2-high-water",
                CatalogUri = catalogUri.AbsoluteUri,
                CatalogSigningKeyId = catalog.SigningKeyId,
                Catalog = GameAdapterCatalogV2Codec.CreateAcceptance(catalog, catalogUri),
                Packages = acceptedByPackage.Values.OrderBy(static value => value.PackageId, StringComparer.Ordinal).ToArray(),
                VerifiedAtUtc = observedAt,
            };
            // Written last, so any exception above leaves the old high-water record unchanged,
            // though archives already published for earlier entries stay on disk.
            await _storage.WriteHighWaterAsync(nextHighWater, cancellationToken).ConfigureAwait(false);
            return new GameAdapterRepositoryV2StageResult(
                catalog,
                staged,
                observedAt,
                _storage.Paths.HighWaterStatePath);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Adds the time limit, turns a null result into InvalidDataException, and uses ToArray to
    /// return a copy separate from the array the downloader handed back.
    /// </summary>
    private async Task<byte[]> DownloadOwnedAsync(Uri uri, int maximumBytes, CancellationToken cancellationToken)
    {
        byte[] rented = await _downloader.DownloadAsync(uri, maximumBytes, cancellationToken)
            .WaitAsync(DownloadTimeout, _timeProvider, cancellationToken)
            .ConfigureAwait(false)
            ?? throw new InvalidDataException("The repository downloader returned no byte buffer.");
        return rented.ToArray();
    }

    private static void VerifyCatalogArchiveBindingAndThrow(
        GameAdapterCatalogV2Entry entry,
        ReadOnlySpan<byte> archiveBytes)
    {
        // The length must equal the signed value and must also stay within the 1048576-byte
        // archive cap, even if the catalog states a larger length.
        if (archiveBytes.Length != entry.ArchiveLength || archiveBytes.Length > 1048576)
        {
            throw new InvalidDataException("The downloaded adapter archive length does not match the signed catalog.");
        }
        // FromHexString throws FormatException on non-hex text, and FixedTimeEquals returns false
        // when the lengths differ, so a digest of the wrong size also fails.
        byte[] signedDigest = Convert.FromHexString(entry.ArchiveSha256);
        byte[] observedDigest = SHA256.HashData(archiveBytes);
        if (!CryptographicOperations.FixedTimeEquals(signedDigest, observedDigest))
        {
            throw new InvalidDataException("The downloaded adapter archive SHA-256 does not match the signed catalog.");
        }
    }

    /// <summary>
    /// Requires the verified manifest's id, publisher, version and sequence, plus the package's
    /// archive digest, to repeat the catalog entry exactly using ordinal comparison, and requires
    /// the codec to have marked the package compatible.
    /// </summary>
    private static void ValidatePackageCatalogBindingAndThrow(
        GameAdapterCatalogV2Entry entry,
        VerifiedGameAdapterPackageV2 package)
    {
        GameAdapterPackageV2Manifest manifest = package.Manifest;
        if (!string.Equals(manifest.PackageId, entry.PackageId, StringComparison.Ordinal)
            || !string.Equals(manifest.PublisherId, entry.PublisherId, StringComparison.Ordinal)
            || !string.Equals(manifest.PackageVersion, entry.PackageVersion, StringComparison.Ordinal)
            || manifest.Sequence != entry.PackageSequence
            || !string.Equals(package.ArchiveSha256, entry.ArchiveSha256, StringComparison.Ordinal)
            || !package.IsCompatible)
        {
            throw new InvalidDataException("The verified adapter package identity, owner, version, sequence, archive, or compatibility does not match the signed catalog entry.");
        }
    }

    /// <summary>
    /// With no prior acceptance anything passes; otherwise id and publisher must match, and neither
    /// sequence nor version may go down, though equal values are allowed. Example: prior 1.10.0
    /// with entry 1.9.0 fails because versions compare numerically, not as text.
    /// </summary>
    private static void ValidateEntryAgainstPriorAndThrow(
        GameAdapterCatalogV2Entry entry,
        GameAdapterPackageV2Acceptance? prior)
    {
        if (prior is null)
        {
            return;
        }
        if (!string.Equals(prior.PackageId, entry.PackageId, StringComparison.Ordinal)
            || !string.Equals(prior.PublisherId, entry.PublisherId, StringComparison.Ordinal)
            || entry.PackageSequence < prior.Sequence
            || ParseCanonicalVersion(entry.PackageVersion) < ParseCanonicalVersion(prior.PackageVersion))
        {
            throw new InvalidDataException("The catalog entry attempts to change package ownership or roll back accepted package evidence.");
        }
    }

    private static Version ParseCanonicalVersion(string value)
    {
        string[] parts = value.Split('.');
        if (parts.Length != 3 || parts.Any(static component => component.Length is < 1 or > 9
            || component.Length > 1 && component[0] == '0'
            || component.Any(static character => character is < '0' or > '9'))
            || !int.TryParse(parts[0], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int major)
            || !int.TryParse(parts[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int minor)
            || !int.TryParse(parts[2], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int patch))
        {
            throw new InvalidDataException("A package high-water version is not canonical.");
        }
        return new Version(major, minor, patch);
    }
}
