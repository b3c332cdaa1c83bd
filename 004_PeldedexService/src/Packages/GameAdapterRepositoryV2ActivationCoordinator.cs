/*
 * Keeps the durable "active" checkpoint of a signed game adapter repository. It promotes a staged,
 * verified catalog and its package archives into an active state JSON document. It also reloads
 * that document and re-authenticates every package pointer against its cached archive, its
 * publisher trust root and the durable high-water record. Every internal entry point holds one
 * semaphore for its whole run, so activations and loads on one instance run one at a time.
 * Activation reads the high-water record, checks the staged catalog against it, merges new
 * pointers into the previously retained ones, validates the merged state with the same checks used
 * on load, and only then writes it. Loads report missing cached archives as unavailable instead of
 * failing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using Peldedex.Core.Packages;
using Peldedex.Core.ManagedPorts;
using Peldedex.Service.Updates;
namespace Peldedex.Service.Packages;
internal sealed class GameAdapterRepositoryV2ActivationCoordinator
{
    /// <summary>
    /// Size caps. The byte limit bounds the active state file on both read and write, and also
    /// bounds the stored router packages document. The package limit bounds the merged pointer set
    /// during activation and the pointer list accepted by the state validator.
    /// </summary>
    private const int MaximumActiveStateBytes = 1024 * 1024; private const int MaximumActivePackages = 1024;
    private readonly IGameAdapterRepositoryV2Endpoint _endpoint; private readonly IGameAdapterCatalogV2Trust _catalogTrust;
    private readonly IGameAdapterPackageV2TrustResolver _packageTrustResolver; private readonly IGameAdapterPackageV2ActivationValidator _activationValidator;
    private readonly Version _currentPeldedexVersion; private readonly TimeProvider _timeProvider; private readonly GameAdapterRepositoryV2Storage _storage;
    /// <summary>
    /// Single-permit gate taken by every internal method, directly or through the private
    /// ActivateAsync. Private helpers assume it is already held and never take it themselves.
    /// SemaphoreSlim is not reentrant, so calling one of the internal methods from inside a gated
    /// section would wait on itself.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// The storage helper is built here from the paths, so this coordinator owns it. Every
    /// dependency is mandatory.
    /// </summary>
    internal GameAdapterRepositoryV2ActivationCoordinator(IGameAdapterRepositoryV2Endpoint endpoint, IGameAdapterCatalogV2Trust catalogTrust, IGameAdapterPackageV2TrustResolver packageTrustResolver, IGameAdapterPackageV2ActivationValidator activationValidator, Version currentPeldedexVersion, TimeProvider timeProvider, GameAdapterRepositoryV2Paths paths)
    { _endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint)); _catalogTrust = catalogTrust ?? throw new ArgumentNullException(nameof(catalogTrust)); _packageTrustResolver = packageTrustResolver ?? throw new ArgumentNullException(nameof(packageTrustResolver)); _activationValidator = activationValidator ?? throw new ArgumentNullException(nameof(activationValidator)); _currentPeldedexVersion = currentPeldedexVersion ?? throw new ArgumentNullException(nameof(currentPeldedexVersion)); _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider)); _storage = new(paths ?? throw new ArgumentNullException(nameof(paths))); }
    /// <summary>
    /// With no state file, the result is a snapshot with a null state and no packages. Any state
    /// that exists but fails validation throws instead.
    /// </summary>
    internal async Task<GameAdapterRepositoryV2ActiveSnapshot> LoadActiveAsync(CancellationToken cancellationToken)
    { await _gate.WaitAsync(cancellationToken).ConfigureAwait(false); try { return await LoadActiveCoreAsync(cancellationToken).ConfigureAwait(false); } finally { _gate.Release(); } }
    /// <summary>
    /// Resolves one retained pointer and then applies the strict read path. Compatibility is
    /// enforced and the activation validator runs, unlike the metadata variant below.
    /// </summary>
    internal async Task<ActiveGameAdapterPackageV2> LoadExactRetainedPackageAsync(ExactGameAdapterPackageV2Selection selection, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(selection);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var active = await LoadValidatedActiveIndexAsync(cancellationToken).ConfigureAwait(false); if (active is null) { throw new InvalidDataException("The active adapter repository checkpoint is absent."); }
            // Two elements are enough to tell none, exactly one and ambiguous apart without
            // scanning every pointer.
            var matches = active.Value.State.Packages.Where(selection.Matches).Take(2).ToArray();
            if (matches.Length != 1) { throw new InvalidDataException("The exact signed adapter archive is unavailable or ambiguous in the active repository checkpoint."); }
            return await ReadVerifiedActivePackageAsync(matches[0], cancellationToken).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// Same lookup as the package variant, but read with compatibility not enforced and with the
    /// activation validator skipped. A host below the manifest's minimum version is still rejected.
    /// </summary>
    internal async Task<ActiveGameAdapterPackageV2> LoadExactRetainedMetadataAsync(ExactGameAdapterPackageV2Selection selection, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(selection);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var active = await LoadValidatedActiveIndexAsync(cancellationToken).ConfigureAwait(false); if (active is null) { throw new InvalidDataException("The active adapter repository checkpoint is absent."); }
            var matches = active.Value.State.Packages.Where(selection.Matches).Take(2).ToArray();
            if (matches.Length != 1) { throw new InvalidDataException("The exact retained metadata archive is unavailable or ambiguous in the active repository checkpoint."); }
            return await ReadAuthenticatedRetainedMetadataAsync(matches[0], cancellationToken, validateCompatibleForActivation: false).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// Full activation: every signed catalog entry must have a staged package.
    /// </summary>
    internal Task<GameAdapterRepositoryV2ActiveSnapshot> ActivateAsync(GameAdapterRepositoryV2StageResult staged, string expectedCatalogToken, CancellationToken cancellationToken)
        => ActivateAsync(staged, expectedCatalogToken, wantedOnly: false, cancellationToken);
    /// <summary>
    /// Lists pointers, current or retained, whose content-addressed cache file cannot be read. Only
    /// presence is checked here; nothing is hashed. Returns an empty list when no active state
    /// exists.
    /// </summary>
    internal async Task<IReadOnlyList<GameAdapterRepositoryV2ActivePackage>> FindUnavailableAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var active = await LoadValidatedActiveIndexAsync(cancellationToken).ConfigureAwait(false);
            if (active is null) { return Array.Empty<GameAdapterRepositoryV2ActivePackage>(); }
            var unavailable = new List<GameAdapterRepositoryV2ActivePackage>();
            foreach (var package in active.Value.State.Packages)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string cachePath = _storage.Paths.GetCacheArchivePath(package.ArchiveSha256);
                if (await _storage.TryReadArchiveAsync(cachePath, cancellationToken).ConfigureAwait(false) is null) { unavailable.Add(package); }
            }
            return unavailable;
        }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// Partial activation: a subset of catalog entries may be staged. Unstaged entries keep their
    /// existing current pointer, which is relisted with the catalog's visibility and order.
    /// </summary>
    internal Task<GameAdapterRepositoryV2ActiveSnapshot> ActivateWantedAsync(GameAdapterRepositoryV2StageResult staged, string expectedCatalogToken, CancellationToken cancellationToken)
        => ActivateAsync(staged, expectedCatalogToken, wantedOnly: true, cancellationToken);
    private async Task<GameAdapterRepositoryV2ActiveSnapshot> ActivateAsync(GameAdapterRepositoryV2StageResult staged, string expectedCatalogToken, bool wantedOnly, CancellationToken cancellationToken)
    {
        // The token must have the 64-character lower-hex form of the catalog's unsigned-envelope
        // digest. It is checked before the gate is taken, so malformed input fails without
        // waiting.
        ArgumentNullException.ThrowIfNull(staged); RequireLowerHex(expectedCatalogToken, 64, "expected catalog token");
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Uri catalogUri = _endpoint.CatalogUri ?? throw new InvalidDataException("The declarative game adapter repository endpoint is unavailable in trusted local configuration.");
            GameAdapterRepositoryV2UriPolicy.ValidateCatalogUriAndThrow(catalogUri);
            // Unlike a missing active state, a missing high-water record is fatal here. Activation
            // is only allowed for a catalog already durably accepted.
            GameAdapterRepositoryV2HighWaterState? highWater = await _storage.ReadHighWaterAsync(catalogUri, GameAdapterTrustKeys.SigningKeyIds(_catalogTrust), cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidDataException("A staged adapter repository cannot be activated without durable high-water evidence.");
            ValidateStagedCatalogAndThrow(staged, expectedCatalogToken, highWater, catalogUri);
            // Reads the current checkpoint through the full validating load. An invalid existing
            // state throws and blocks activation. Packages whose archives are missing come back in
            // Unavailable rather than failing.
            var existingUnavailable = await LoadActiveCoreAsync(cancellationToken).ConfigureAwait(false);
            // Identity keys of pointers whose archives were missing. Re-staging an identity
            // removes its key, and the keys still present decide how the returned snapshot is
            // split.
            var unavailableKeys = existingUnavailable.Unavailable.Select(ActiveIdentityKey).ToHashSet(StringComparer.Ordinal);
            // Merges every prior pointer, loaded or unavailable, into one map keyed by identity.
            // Each is reset to unlisted, invisible and order 0 while keeping its Current flag, so
            // only entries the new catalog names become listed again. Unavailable entries carry a
            // null verified package.
            var priorByDocument = existingUnavailable.Packages.Concat(existingUnavailable.Unavailable.Select(state => new ActiveGameAdapterPackageV2(state, null, _storage.Paths.GetCacheArchivePath(state.ArchiveSha256)))).ToDictionary(package => ActiveIdentityKey(package.State), package => package with { State = package.State with { Listed = false, Visible = false, Order = 0 } }, StringComparer.Ordinal);
            // Indexing by package ID makes ToDictionary throw if two staged packages share an ID.
            var staleByPackageId = staged.Packages.ToDictionary(package => package.CatalogEntry.PackageId, StringComparer.Ordinal);
            // In full mode the staged count must equal the catalog entry count and every staged ID
            // must appear in the catalog, which together force a one-to-one match. Example:
            // catalog {a, b} with only a staged throws in full mode but passes in wanted mode.
            if (staleByPackageId.Count != staged.Packages.Count || (!wantedOnly && staleByPackageId.Count != staged.VerifiedCatalog.Catalog.Entries.Count) || staleByPackageId.Keys.Any(packageId => !staged.VerifiedCatalog.Catalog.Entries.Any(entry => string.Equals(entry.PackageId, packageId, StringComparison.Ordinal)))) { throw new InvalidDataException("The staged adapter repository package set is incomplete or duplicated."); }
            foreach (var entry in staged.VerifiedCatalog.Catalog.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Only wanted mode reaches the relisting branch. If no current prior pointer
                // exists for the entry, the entry is simply absent from the new state.
                if (!staleByPackageId.TryGetValue(entry.PackageId, out var stale)) {
                    if (!wantedOnly) { throw new InvalidDataException("The staged adapter repository is missing a signed catalog package."); }
                    foreach (string key in priorByDocument.Where(pair => pair.Value.State.Current && string.Equals(pair.Value.State.PackageId, entry.PackageId, StringComparison.Ordinal)).Select(pair => pair.Key).ToArray())
                    { priorByDocument[key] = priorByDocument[key] with { State = priorByDocument[key].State with { Listed = true, Visible = entry.Visible, Order = entry.Order } }; }
                    continue;
                }
                // SingleOrDefault with a predicate throws if two high-water records share the ID,
                // so duplicated evidence fails too.
                var accepted = highWater.Packages.SingleOrDefault(package => string.Equals(package.PackageId, entry.PackageId, StringComparison.Ordinal)) ?? throw new InvalidDataException("A staged adapter package is missing its durable high-water evidence.");
                // Re-reads and re-verifies the staged and cached archives under the gate. A staged
                // result describing files that changed since staging is therefore not trusted
                // as-is.
                var verified = await ReverifyStagedPackageAsync(staged.VerifiedCatalog, stale, accepted, cancellationToken).ConfigureAwait(false);
                _activationValidator.ValidateForActivation(verified);
                // Identity fields come from the signed catalog entry. The signing key and
                // unsigned-envelope digest come from the archive verification.
                var next = new GameAdapterRepositoryV2ActivePackage
                {
                    PackageId = entry.PackageId, PublisherId = entry.PublisherId, SigningKeyId = verified.SigningKeyId, PackageVersion = entry.PackageVersion,
                    Sequence = entry.PackageSequence, UnsignedEnvelopeSha256 = verified.UnsignedEnvelopeSha256, ArchiveSha256 = entry.ArchiveSha256,
                    ArchiveLength = entry.ArchiveLength, Current = true, Listed = true, Visible = entry.Visible, Order = entry.Order
                };
                // Demotes every current pointer for this ID before the new one is inserted. If the
                // new identity already existed, this demotes it too, but the assignment below then
                // replaces it. Reversing these steps would leave the new pointer non-current and
                // fail the one-current-per-ID rule.
                foreach (string key in priorByDocument.Where(pair => pair.Value.State.Current && string.Equals(pair.Value.State.PackageId, entry.PackageId, StringComparison.Ordinal)).Select(pair => pair.Key).ToArray())
                { priorByDocument[key] = priorByDocument[key] with { State = priorByDocument[key].State with { Current = false, Listed = false, Visible = false, Order = 0 } }; }
                // A re-staged identity has just had its cache copy verified, so it is no longer
                // reported as unavailable.
                unavailableKeys.Remove(ActiveIdentityKey(next));
                priorByDocument[ActiveIdentityKey(next)] = new(next, verified, _storage.Paths.GetCacheArchivePath(entry.ArchiveSha256));
            }
            // The merged set includes demoted historical pointers, so it can grow past the catalog
            // size and is bounded separately.
            if (priorByDocument.Count > MaximumActivePackages) { throw new InvalidDataException("The active and historically referenced adapter package set exceeds its safe bound."); }
            // The clock value must pass the same UTC rules that the loader applies to the stored
            // value.
            DateTimeOffset activatedAtUtc = _timeProvider.GetUtcNow(); ValidateSafeUtcTimeAndThrow(activatedAtUtc, "activation time");
            // Pointers are ordered by package ID, then sequence, envelope digest and archive
            // digest. This matches the ordinal order of their identity keys, which the validator
            // requires to be strictly increasing.
            var state = new GameAdapterRepositoryV2ActiveState
            {
                SchemaVersion = 1, Role = "game-adapter-repository-v2-active", CatalogUri = catalogUri.AbsoluteUri, CatalogSigningKeyId = staged.VerifiedCatalog.SigningKeyId,
                CatalogSequence = staged.VerifiedCatalog.Catalog.Sequence, CatalogUnsignedEnvelopeSha256 = staged.VerifiedCatalog.UnsignedEnvelopeSha256,
                ActivatedAtUtc = activatedAtUtc, Packages = priorByDocument.Values.Select(package => package.State).OrderBy(package => package.PackageId, StringComparer.Ordinal).ThenBy(package => package.Sequence).ThenBy(package => package.UnsignedEnvelopeSha256, StringComparer.Ordinal).ThenBy(package => package.ArchiveSha256, StringComparer.Ordinal).ToArray()
            };
            // Validating the freshly built state with the load-time validator means a state the
            // next load would reject is not written.
            ValidateActiveStateAndThrow(state, catalogUri, GameAdapterTrustKeys.SigningKeyIds(_catalogTrust));
            byte[] stateBytes = JsonSerializer.SerializeToUtf8Bytes(state, StateJsonOptions);
            // The write happens only after every package has been re-verified and the state
            // validated. Any earlier throw leaves the stored checkpoint untouched.
            await _storage.WriteStateAsync(_storage.Paths.ActiveStatePath, stateBytes, MaximumActiveStateBytes, cancellationToken).ConfigureAwait(false);
            // The returned snapshot lists only pointers with readable archives, in the same order
            // as the state. Those still missing go to Unavailable. A listing is attached only when
            // staging produced a gallery index.
            return new(state, priorByDocument.Where(pair => !unavailableKeys.Contains(pair.Key)).Select(pair => pair.Value).OrderBy(package => package.State.PackageId, StringComparer.Ordinal).ThenBy(package => package.State.Sequence).ThenBy(package => package.State.UnsignedEnvelopeSha256, StringComparer.Ordinal).ThenBy(package => package.State.ArchiveSha256, StringComparer.Ordinal).ToArray(), _storage.Paths.ActiveStatePath)
            { Listing = staged.GalleryIndex is null ? null : new(staged.VerifiedCatalog, staged.GalleryIndex), Unavailable = priorByDocument.Where(pair => unavailableKeys.Contains(pair.Key)).Select(pair => pair.Value.State).ToArray() };
        }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// Optional gallery listing for the active catalog, read from files keyed by the catalog's
    /// envelope digest. The stored catalog is signature-verified again and must match the state's
    /// sequence and digest. Any mismatch, oversize catalog, read failure or parse failure yields
    /// null instead of failing the load.
    /// </summary>
    private async Task<GameAdapterRepositoryV2Listing?> TryLoadListingAsync(GameAdapterRepositoryV2ActiveState state, Uri catalogUri, CancellationToken cancellationToken)
    {
        try
        {
            byte[]? catalogBytes = await _storage.TryReadListingAsync(_storage.Paths.GetListingCatalogPath(state.CatalogUnsignedEnvelopeSha256), cancellationToken).ConfigureAwait(false);
            byte[]? galleryBytes = await _storage.TryReadListingAsync(_storage.Paths.GetListingGalleryPath(state.CatalogUnsignedEnvelopeSha256), cancellationToken).ConfigureAwait(false);
            if (catalogBytes is null || galleryBytes is null || catalogBytes.Length > 256 * 1024) { return null; }
            var catalog = GameAdapterCatalogV2Codec.VerifyAndParse(catalogBytes, _catalogTrust, catalogUri, _currentPeldedexVersion);
            if (catalog.Catalog.Sequence != state.CatalogSequence || !string.Equals(catalog.UnsignedEnvelopeSha256, state.CatalogUnsignedEnvelopeSha256, StringComparison.Ordinal)) { return null; }
            return new(catalog, GameGalleryIndexV1Codec.VerifyAndParse(galleryBytes, _catalogTrust, catalog));
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException) { return null; }
    }
    /// <summary>
    /// Returns an empty snapshot when no state file exists. Otherwise it builds the full snapshot
    /// from the validated state.
    /// </summary>
    private async Task<GameAdapterRepositoryV2ActiveSnapshot> LoadActiveCoreAsync(CancellationToken cancellationToken)
    {
        var active = await LoadValidatedActiveIndexAsync(cancellationToken).ConfigureAwait(false); if (active is null) { return new GameAdapterRepositoryV2ActiveSnapshot(null, Array.Empty<ActiveGameAdapterPackageV2>(), _storage.Paths.ActiveStatePath); }
        return await LoadActiveCoreAsync(active.Value.State, cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Same pattern as the listing loader, for router definitions. Both files are capped at 256
    /// KiB, and the definitions are verified against the re-verified catalog.
    /// </summary>
    private async Task<VerifiedRouterDefinitionsV1?> TryLoadRouterDefinitionsAsync(GameAdapterRepositoryV2ActiveState state, Uri catalogUri, CancellationToken cancellationToken)
    {
        try
        {
            byte[]? catalogBytes = await _storage.TryReadListingAsync(_storage.Paths.GetListingCatalogPath(state.CatalogUnsignedEnvelopeSha256), cancellationToken).ConfigureAwait(false);
            byte[]? definitionBytes = await _storage.TryReadListingAsync(_storage.Paths.GetListingRouterDefinitionsPath(state.CatalogUnsignedEnvelopeSha256), cancellationToken).ConfigureAwait(false);
            if (catalogBytes is null || definitionBytes is null || catalogBytes.Length > 256 * 1024 || definitionBytes.Length > 256 * 1024) { return null; }
            var catalog = GameAdapterCatalogV2Codec.VerifyAndParse(catalogBytes, _catalogTrust, catalogUri, _currentPeldedexVersion);
            if (catalog.Catalog.Sequence != state.CatalogSequence || !string.Equals(catalog.UnsignedEnvelopeSha256, state.CatalogUnsignedEnvelopeSha256, StringComparison.Ordinal)) { return null; }
            return RouterDefinitionsV1Codec.VerifyAndParse(definitionBytes, _catalogTrust, catalog);
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException) { return null; }
    }
    /// <summary>
    /// Same pattern again, for router packages. This document may be as large as the active state
    /// cap, while the catalog stays capped at 256 KiB.
    /// </summary>
    private async Task<VerifiedRouterPackagesV1?> TryLoadRouterPackagesAsync(GameAdapterRepositoryV2ActiveState state, Uri catalogUri, CancellationToken cancellationToken)
    {
        try
        {
            byte[]? catalogBytes = await _storage.TryReadListingAsync(_storage.Paths.GetListingCatalogPath(state.CatalogUnsignedEnvelopeSha256), cancellationToken).ConfigureAwait(false);
            byte[]? packageBytes = await _storage.TryReadListingAsync(_storage.Paths.GetListingRouterPackagesPath(state.CatalogUnsignedEnvelopeSha256), cancellationToken).ConfigureAwait(false);
            if (catalogBytes is null || packageBytes is null || catalogBytes.Length > 256 * 1024 || packageBytes.Length > MaximumActiveStateBytes) { return null; }
            var catalog = GameAdapterCatalogV2Codec.VerifyAndParse(catalogBytes, _catalogTrust, catalogUri, _currentPeldedexVersion);
            if (catalog.Catalog.Sequence != state.CatalogSequence || !string.Equals(catalog.UnsignedEnvelopeSha256, state.CatalogUnsignedEnvelopeSha256, StringComparison.Ordinal)) { return null; }
            return RouterPackagesV1Codec.VerifyAndParse(packageBytes, _catalogTrust, catalog);
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException) { return null; }
    }
    /// <summary>
    /// Each pointer is authenticated in state order. Only the archive-unavailable error is
    /// absorbed; a length, hash, signature or version failure propagates and fails the whole load.
    /// The listing and router loaders each read and re-verify the stored catalog on their own.
    /// </summary>
    private async Task<GameAdapterRepositoryV2ActiveSnapshot> LoadActiveCoreAsync(GameAdapterRepositoryV2ActiveState state, CancellationToken cancellationToken)
    {
        var packages = new List<ActiveGameAdapterPackageV2>(state.Packages.Count);
        var unavailable = new List<GameAdapterRepositoryV2ActivePackage>();
        foreach (var package in state.Packages)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try { packages.Add(await ReadAuthenticatedRetainedMetadataAsync(package, cancellationToken).ConfigureAwait(false)); }
            catch (InvalidDataException exception) when (PackageArchiveUnavailable.Is(exception)) { unavailable.Add(package); }
        }
        return new GameAdapterRepositoryV2ActiveSnapshot(state, packages, _storage.Paths.ActiveStatePath)
        {
            Unavailable = unavailable,
            Listing = await TryLoadListingAsync(state, _endpoint.CatalogUri, cancellationToken).ConfigureAwait(false),
            RouterDefinitions = await TryLoadRouterDefinitionsAsync(state, _endpoint.CatalogUri, cancellationToken).ConfigureAwait(false),
            RouterPackages = await TryLoadRouterPackagesAsync(state, _endpoint.CatalogUri, cancellationToken).ConfigureAwait(false)
        };
    }
    /// <summary>
    /// Returns null only when the state file is absent; every other problem throws. The state must
    /// pass structural checks, its catalog must not be ahead of or conflict with high-water
    /// evidence, and every pointer must agree with the single high-water record for its ID.
    /// Example: active catalog sequence 5 with high-water 4 throws, while active 3 with high-water
    /// 5 is accepted as an older checkpoint.
    /// </summary>
    private async Task<(GameAdapterRepositoryV2ActiveState State, GameAdapterRepositoryV2HighWaterState HighWater)?> LoadValidatedActiveIndexAsync(CancellationToken cancellationToken)
    {
        Uri catalogUri = _endpoint.CatalogUri ?? throw new InvalidDataException("The declarative game adapter repository endpoint is unavailable in trusted local configuration.");
        GameAdapterRepositoryV2UriPolicy.ValidateCatalogUriAndThrow(catalogUri);
        // The read is bounded by the same cap used when the state is written.
        byte[]? stateBytes = await _storage.TryReadStateAsync(_storage.Paths.ActiveStatePath, MaximumActiveStateBytes, cancellationToken).ConfigureAwait(false);
        if (stateBytes is null) { return null; }
        var state = ParseActiveState(stateBytes);
        ValidateActiveStateAndThrow(state, catalogUri, GameAdapterTrustKeys.SigningKeyIds(_catalogTrust));
        GameAdapterRepositoryV2HighWaterState highWater = await _storage.ReadHighWaterAsync(catalogUri, GameAdapterTrustKeys.SigningKeyIds(_catalogTrust), cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("Active adapter packages have no durable repository high-water evidence.");
        ValidateActiveCatalogAgainstHighWaterAndThrow(state, highWater);
        foreach (var package in state.Packages)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Retained non-current pointers for an ID are checked against the same single
            // high-water record as the current one.
            var accepted = highWater.Packages.SingleOrDefault(candidate => string.Equals(candidate.PackageId, package.PackageId, StringComparison.Ordinal)) ?? throw new InvalidDataException("An active adapter package is missing its durable owner/high-water evidence.");
            var trust = ResolvePackageTrustAndThrow(package.PublisherId, package.SigningKeyId);
            ValidateActivePackageAgainstHighWaterAndThrow(package, accepted, trust);
        }
        return (state, highWater);
    }
    /// <summary>
    /// Archives are read from the content-addressed cache. A missing file raises the unavailable
    /// marker that LoadActiveCoreAsync turns into an Unavailable entry. Length and SHA-256 are
    /// checked before signature verification. Compatibility is not enforced by the codec; only the
    /// minimum host version is enforced here, so an archive above its maximum version can still be
    /// loaded as metadata.
    /// </summary>
    private async Task<ActiveGameAdapterPackageV2> ReadAuthenticatedRetainedMetadataAsync(GameAdapterRepositoryV2ActivePackage package, CancellationToken cancellationToken, bool validateCompatibleForActivation = true)
    {
        string cachePath = _storage.Paths.GetCacheArchivePath(package.ArchiveSha256);
        byte[] archive = await _storage.TryReadArchiveAsync(cachePath, cancellationToken).ConfigureAwait(false) ?? throw PackageArchiveUnavailable.Create();
        VerifyArchiveIdentityAndThrow(package, archive);
        var trust = ResolvePackageTrustAndThrow(package.PublisherId, package.SigningKeyId);
        var verified = GameAdapterPackageV2Codec.VerifyArchive(archive, trust, _currentPeldedexVersion, CreateAcceptance(package), enforceCompatibility: false);
        Version minimum = Version.Parse(verified.Manifest.MinimumPeldedexVersion);
        // Example: host 1.4.0 with a manifest minimum of 1.5.0 throws. The maximum version, when
        // present, only travels inside the exception.
        if (_currentPeldedexVersion < minimum) { throw new GameAdapterHostVersionCompatibilityException(_currentPeldedexVersion, minimum, verified.Manifest.MaximumPeldedexVersion is not null ? Version.Parse(verified.Manifest.MaximumPeldedexVersion) : null, verified.Manifest.PackageId); }
        ValidateVerifiedPackageAgainstActiveStateAndThrow(package, verified);
        // The activation validator runs only for compatible archives, and only when the caller has
        // not disabled it.
        if (verified.IsCompatible && validateCompatibleForActivation) { _activationValidator.ValidateForActivation(verified); }
        return new ActiveGameAdapterPackageV2(package, verified, cachePath)
        {
            ArtworkPngBase64 = GameAdapterArtworkProjection.FromVerifiedArchive(archive, verified)
        };
    }
    /// <summary>
    /// Strict read path: the codec enforces compatibility and the activation validator always runs.
    /// Used for the exact retained package lookup.
    /// </summary>
    private async Task<ActiveGameAdapterPackageV2> ReadVerifiedActivePackageAsync(GameAdapterRepositoryV2ActivePackage package, CancellationToken cancellationToken)
    {
        string cachePath = _storage.Paths.GetCacheArchivePath(package.ArchiveSha256);
        byte[] archive = await _storage.TryReadArchiveAsync(cachePath, cancellationToken).ConfigureAwait(false) ?? throw PackageArchiveUnavailable.Create();
        VerifyArchiveIdentityAndThrow(package, archive);
        var trust = ResolvePackageTrustAndThrow(package.PublisherId, package.SigningKeyId);
        var verified = GameAdapterPackageV2Codec.VerifyArchive(archive, trust, _currentPeldedexVersion, CreateAcceptance(package), enforceCompatibility: true);
        ValidateVerifiedPackageAgainstActiveStateAndThrow(package, verified);
        _activationValidator.ValidateForActivation(verified);
        return new ActiveGameAdapterPackageV2(package, verified, cachePath)
        {
            ArtworkPngBase64 = GameAdapterArtworkProjection.FromVerifiedArchive(archive, verified)
        };
    }
    /// <summary>
    /// The staged result's paths must equal the canonical paths computed here, so it cannot
    /// redirect reads to other files. The staged and cached copies are byte-compared, checked
    /// against the catalog entry's length and hash, and verified with the high-water acceptance
    /// record. The manifest must then match the catalog entry.
    /// </summary>
    private async Task<VerifiedGameAdapterPackageV2> ReverifyStagedPackageAsync(VerifiedGameAdapterCatalogV2 catalog, StagedGameAdapterPackageV2 staged, GameAdapterPackageV2Acceptance accepted, CancellationToken cancellationToken)
    {
        GameAdapterCatalogV2Entry entry = staged.CatalogEntry;
        string expectedCachePath = _storage.Paths.GetCacheArchivePath(entry.ArchiveSha256);
        string expectedStagedPath = _storage.Paths.GetStagedArchivePath(catalog, entry);
        if (!string.Equals(staged.CacheArchivePath, expectedCachePath, StringComparison.Ordinal) || !string.Equals(staged.StagedArchivePath, expectedStagedPath, StringComparison.Ordinal)) { throw new InvalidDataException("A staged adapter package path is not the canonical repository path."); }
        byte[]? stagedBytes = await _storage.TryReadArchiveAsync(expectedStagedPath, cancellationToken).ConfigureAwait(false) ?? throw new InvalidDataException("A staged adapter package archive is absent.");
        byte[]? cacheBytes = await _storage.TryReadArchiveAsync(expectedCachePath, cancellationToken).ConfigureAwait(false) ?? throw new InvalidDataException("A staged adapter package cache archive is absent.");
        // Later loads read only the cache copy, so it must be identical to the staged bytes
        // verified here.
        if (!stagedBytes.AsSpan().SequenceEqual(cacheBytes)) { throw new InvalidDataException("The staged and content-addressed adapter package archives differ."); }
        VerifyCatalogArchiveIdentityAndThrow(entry, stagedBytes);
        // Trust is resolved from the catalog's publisher together with the signing key recorded as
        // accepted in the high-water record.
        var trust = ResolvePackageTrustAndThrow(entry.PublisherId, accepted.SigningKeyId);
        var verified = GameAdapterPackageV2Codec.VerifyArchive(stagedBytes, trust, _currentPeldedexVersion, accepted, enforceCompatibility: true);
        ValidateVerifiedPackageAgainstCatalogAndThrow(entry, verified, accepted);
        return verified;
    }
    /// <summary>
    /// The resolver's answer must name the same publisher and accept the given key. A root
    /// registered under another publisher is rejected.
    /// </summary>
    private IGameAdapterPackageV2Trust ResolvePackageTrustAndThrow(string publisherId, string signingKeyId)
    {
        IGameAdapterPackageV2Trust trust = _packageTrustResolver.Resolve(publisherId) ?? throw new InvalidDataException("An active adapter package publisher has no pinned trust root.");
        if (!string.Equals(trust.PublisherId, publisherId, StringComparison.Ordinal) || !GameAdapterTrustKeys.Accepts(trust, signingKeyId)) { throw new InvalidDataException("The active adapter package trust root does not match its durable owner."); }
        return trust;
    }
    /// <summary>
    /// The staged catalog must be compatible, must carry the expected token, and must be exactly
    /// the catalog recorded as high water: same URI, sequence, envelope digest and signing key.
    /// </summary>
    private static void ValidateStagedCatalogAndThrow(GameAdapterRepositoryV2StageResult staged, string expectedCatalogToken, GameAdapterRepositoryV2HighWaterState highWater, Uri catalogUri)
    {
        var verified = staged.VerifiedCatalog;
        if (!verified.IsCompatible || !string.Equals(expectedCatalogToken, verified.UnsignedEnvelopeSha256, StringComparison.Ordinal) || !string.Equals(highWater.Catalog.CatalogUri, catalogUri.AbsoluteUri, StringComparison.Ordinal) || highWater.Catalog.Sequence != verified.Catalog.Sequence || !string.Equals(highWater.Catalog.UnsignedEnvelopeSha256, verified.UnsignedEnvelopeSha256, StringComparison.Ordinal) || !string.Equals(highWater.Catalog.SigningKeyId, verified.SigningKeyId, StringComparison.Ordinal)) { throw new InvalidDataException("The staged adapter catalog is stale, incompatible, or does not match its expected token and durable high-water evidence."); }
    }
    /// <summary>
    /// An older active catalog is allowed. A newer one, or the same sequence with a different
    /// digest, is rejected.
    /// </summary>
    private static void ValidateActiveCatalogAgainstHighWaterAndThrow(GameAdapterRepositoryV2ActiveState state, GameAdapterRepositoryV2HighWaterState highWater)
    { if (state.CatalogSequence > highWater.Catalog.Sequence || (state.CatalogSequence == highWater.Catalog.Sequence && !string.Equals(state.CatalogUnsignedEnvelopeSha256, highWater.Catalog.UnsignedEnvelopeSha256, StringComparison.Ordinal))) { throw new InvalidDataException("The active adapter catalog is ahead of or equivocates with durable repository high-water evidence."); } }
    /// <summary>
    /// Example: active sequence 7 against high-water 7 with differing digests throws. Active
    /// version 1.2.0 against high-water 1.1.9 throws even at a lower sequence. The publisher must
    /// match, and the trust root must accept both signing keys.
    /// </summary>
    private static void ValidateActivePackageAgainstHighWaterAndThrow(GameAdapterRepositoryV2ActivePackage active, GameAdapterPackageV2Acceptance highWater, IGameAdapterPackageV2Trust trust)
    { if (!string.Equals(active.PackageId, highWater.PackageId, StringComparison.Ordinal) || !string.Equals(active.PublisherId, highWater.PublisherId, StringComparison.Ordinal) || !GameAdapterTrustKeys.Accepts(trust, active.SigningKeyId) || !GameAdapterTrustKeys.Accepts(trust, highWater.SigningKeyId) || active.Sequence > highWater.Sequence || ParseCanonicalVersion(active.PackageVersion) > ParseCanonicalVersion(highWater.PackageVersion) || (active.Sequence == highWater.Sequence && !string.Equals(active.UnsignedEnvelopeSha256, highWater.UnsignedEnvelopeSha256, StringComparison.Ordinal))) { throw new InvalidDataException("An active adapter package is ahead of, changes owner, or equivocates with durable high-water evidence."); } }
    /// <summary>
    /// Beyond the compatible and exact-replay flags, every manifest identity field and the archive
    /// hash must equal the signed catalog entry. The envelope digest must equal the durable
    /// acceptance record.
    /// </summary>
    private static void ValidateVerifiedPackageAgainstCatalogAndThrow(GameAdapterCatalogV2Entry entry, VerifiedGameAdapterPackageV2 verified, GameAdapterPackageV2Acceptance accepted)
    { var manifest = verified.Manifest; if (!verified.IsCompatible || !verified.IsExactReplay || !string.Equals(manifest.PackageId, entry.PackageId, StringComparison.Ordinal) || !string.Equals(manifest.PublisherId, entry.PublisherId, StringComparison.Ordinal) || !string.Equals(manifest.PackageVersion, entry.PackageVersion, StringComparison.Ordinal) || manifest.Sequence != entry.PackageSequence || !string.Equals(verified.ArchiveSha256, entry.ArchiveSha256, StringComparison.Ordinal) || !string.Equals(verified.UnsignedEnvelopeSha256, accepted.UnsignedEnvelopeSha256, StringComparison.Ordinal)) { throw new InvalidDataException("A staged adapter package no longer matches its signed catalog and durable acceptance evidence."); } }
    /// <summary>
    /// Compatibility is not checked here, so this works for both the strict and the metadata read
    /// paths. The signing key and every identity field must equal the stored pointer.
    /// </summary>
    private static void ValidateVerifiedPackageAgainstActiveStateAndThrow(GameAdapterRepositoryV2ActivePackage active, VerifiedGameAdapterPackageV2 verified)
    { var manifest = verified.Manifest; if (!verified.IsExactReplay || !string.Equals(manifest.PackageId, active.PackageId, StringComparison.Ordinal) || !string.Equals(manifest.PublisherId, active.PublisherId, StringComparison.Ordinal) || !string.Equals(verified.SigningKeyId, active.SigningKeyId, StringComparison.Ordinal) || !string.Equals(manifest.PackageVersion, active.PackageVersion, StringComparison.Ordinal) || manifest.Sequence != active.Sequence || !string.Equals(verified.UnsignedEnvelopeSha256, active.UnsignedEnvelopeSha256, StringComparison.Ordinal) || !string.Equals(verified.ArchiveSha256, active.ArchiveSha256, StringComparison.Ordinal)) { throw new InvalidDataException("An active adapter package archive no longer matches its atomic active pointer."); } }
    /// <summary>
    /// The length check is done first because it is cheap and rejects truncated or padded archives
    /// before hashing.
    /// </summary>
    private static void VerifyCatalogArchiveIdentityAndThrow(GameAdapterCatalogV2Entry entry, ReadOnlySpan<byte> archive)
    { if (archive.Length != entry.ArchiveLength) { throw new InvalidDataException("A staged adapter package archive length no longer matches its signed catalog."); } VerifyHashAndThrow(entry.ArchiveSha256, archive); }
    private static void VerifyArchiveIdentityAndThrow(GameAdapterRepositoryV2ActivePackage package, ReadOnlySpan<byte> archive)
    { if (archive.Length != package.ArchiveLength) { throw new InvalidDataException("An active adapter package archive length no longer matches its active pointer."); } VerifyHashAndThrow(package.ArchiveSha256, archive); }
    /// <summary>
    /// The expected hex was already validated as 64 lower-hex characters by callers on the load
    /// path or by the catalog. The comparison runs in constant time.
    /// </summary>
    private static void VerifyHashAndThrow(string expectedSha256, ReadOnlySpan<byte> bytes)
    { byte[] expected = Convert.FromHexString(expectedSha256); byte[] actual = SHA256.HashData(bytes); if (!CryptographicOperations.FixedTimeEquals(expected, actual)) { throw new InvalidDataException("An adapter package archive SHA-256 no longer matches its signed identity."); } }
    /// <summary>
    /// Verification of a retained archive is tied to the pointer's own identity, not to the latest
    /// high-water record. Older retained sequences therefore still verify.
    /// </summary>
    private static GameAdapterPackageV2Acceptance CreateAcceptance(GameAdapterRepositoryV2ActivePackage package)
        => new() { PackageId = package.PackageId, PublisherId = package.PublisherId, SigningKeyId = package.SigningKeyId, PackageVersion = package.PackageVersion, Sequence = package.Sequence, UnsignedEnvelopeSha256 = package.UnsignedEnvelopeSha256 };
    /// <summary>
    /// Parses strictly: no comments, no trailing commas, depth 8. Duplicate property names are
    /// rejected before binding, because by default the serializer would silently keep one of them.
    /// JSON, type, format and overflow errors are all rethrown as InvalidDataException, so callers
    /// handle one exception type.
    /// </summary>
    private static GameAdapterRepositoryV2ActiveState ParseActiveState(byte[] bytes)
    { try { using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Disallow, AllowTrailingCommas = false, MaxDepth = 8 }); EnsureNoDuplicateProperties(document.RootElement); return JsonSerializer.Deserialize<GameAdapterRepositoryV2ActiveState>(document.RootElement, StateJsonOptions) ?? throw new InvalidDataException("The active adapter repository state is absent."); } catch (JsonException exception) { throw new InvalidDataException("The active adapter repository state JSON is invalid.", exception); } catch (Exception exception) when (exception is InvalidOperationException or FormatException or OverflowException) { throw new InvalidDataException("The active adapter repository state contains an invalid value type.", exception); } }
    private static void ValidateActiveStateAndThrow(GameAdapterRepositoryV2ActiveState state, Uri catalogUri, IReadOnlyList<string> acceptedCatalogSigningKeyIds)
    {
        // The accepted catalog key list must hold between 1 and 8 entries.
        if (acceptedCatalogSigningKeyIds is null || acceptedCatalogSigningKeyIds.Count is < 1 or > 8) { throw new InvalidDataException("The accepted catalog signing key list is invalid."); }
        // Header checks: schema 1, the fixed role string, the configured catalog URI, an accepted
        // catalog key, a sequence of at least 1, and a present, bounded package list.
        if (state.SchemaVersion != 1 || !string.Equals(state.Role, "game-adapter-repository-v2-active", StringComparison.Ordinal) || !string.Equals(state.CatalogUri, catalogUri.AbsoluteUri, StringComparison.Ordinal) || state.CatalogSigningKeyId is null || !acceptedCatalogSigningKeyIds.Contains(state.CatalogSigningKeyId, StringComparer.Ordinal) || state.CatalogSequence < 1 || state.Packages is null || state.Packages.Count > MaximumActivePackages)
        {
            throw new InvalidDataException("The active adapter repository state schema, endpoint, key, catalog, or package bound is invalid.");
        }
        RequireLowerHex(state.CatalogSigningKeyId, 64, "catalog signing key ID");
        RequireLowerHex(state.CatalogUnsignedEnvelopeSha256, 64, "catalog unsigned-envelope digest");
        ValidateSafeUtcTimeAndThrow(state.ActivatedAtUtc, "activation time");

        // State for a single pass over the sorted list. It tracks the previous identity key, the
        // package ID of the current run, how many current pointers that run has, and the listing
        // orders already used.
        string? previousKey = null;
        string? currentIdentity = null;
        var orders = new HashSet<int>();
        int currentForIdentity = 0;
        foreach (var package in state.Packages)
        {
            if (package is null) { throw new InvalidDataException("An active adapter package pointer is absent."); }
            RequireIdentifier(package.PackageId, "package ID");
            RequireIdentifier(package.PublisherId, "publisher ID");
            RequireLowerHex(package.SigningKeyId, 64, "package signing key ID");
            RequireLowerHex(package.UnsignedEnvelopeSha256, 64, "package unsigned-envelope digest");
            RequireLowerHex(package.ArchiveSha256, 64, "archive SHA-256");
            ParseCanonicalVersion(package.PackageVersion);
            string key = ActiveIdentityKey(package);
            // Sorting by package ID makes each ID one contiguous run, so checking the current
            // count when a run ends covers every ID. Example: a seq1 non-current, a seq2 current,
            // b seq1 current passes; two current pointers for a throws.
            if (currentIdentity is null || !string.Equals(currentIdentity, package.PackageId, StringComparison.Ordinal))
            {
                if (currentIdentity is not null && currentForIdentity != 1) { throw new InvalidDataException("Each active adapter package ID must retain exactly one current package identity."); }
                currentIdentity = package.PackageId;
                currentForIdentity = 0;
            }
            if (package.Current) { currentForIdentity++; }
            // Rules per pointer: sequence at least 1; archive length from 64 bytes to 1 MiB;
            // identity keys strictly increasing, which rejects both duplicates and unsorted input;
            // only current pointers may be listed; unlisted pointers are invisible with order 0;
            // listed orders fall in 0 to 1,000,000 and are unique across all packages.
            if (package.Sequence < 1 || package.ArchiveLength is < 64 or > 1024 * 1024 || (previousKey is not null && string.CompareOrdinal(previousKey, key) >= 0) || (!package.Current && (package.Listed || package.Visible || package.Order != 0)) || (!package.Listed && (package.Visible || package.Order != 0)) || (package.Listed && package.Current && package.Order is < 0 or > 1_000_000) || (package.Listed && !package.Current) || (package.Listed && !orders.Add(package.Order)))
            { throw new InvalidDataException("The active adapter package pointers are invalid, duplicated, unsorted, or have invalid listing metadata."); }
            previousKey = key;
        }
        // Closes the last run. An empty package list passes because no run was ever opened.
        if (currentIdentity is not null && currentForIdentity != 1) { throw new InvalidDataException("Each active adapter package ID must retain exactly one current package identity."); }
    }
    /// <summary>
    /// NUL separators keep fields from running into each other, and NUL sorts below every
    /// identifier character, so "a" orders before "a-b" just as with ordinal ID sorting. D20 zero
    /// padding makes ordinal order follow numeric order: 9 becomes 00000000000000000009, below
    /// 00000000000000000010.
    /// </summary>
    private static string ActiveIdentityKey(GameAdapterRepositoryV2ActivePackage package)
        => string.Concat(package.PackageId, "\0", package.Sequence.ToString("D20", System.Globalization.CultureInfo.InvariantCulture), "\0", package.UnsignedEnvelopeSha256, "\0", package.ArchiveSha256);
    /// <summary>
    /// The offset must be exactly zero, so the same instant written as +02:00 is rejected. The
    /// upper bound leaves one day below the maximum value.
    /// </summary>
    private static void ValidateSafeUtcTimeAndThrow(DateTimeOffset value, string description)
    { if (value.Offset != TimeSpan.Zero || value < DateTimeOffset.UnixEpoch || value > DateTimeOffset.MaxValue - TimeSpan.FromDays(1)) { throw new InvalidDataException($"The adapter repository {description} is invalid."); } }
    /// <summary>
    /// Exactly three dot-separated components of 1 to 9 ASCII digits, with no leading zero unless
    /// the component is "0". "1.0.3" passes, while "1.02.3" and "1.0" throw. Nine digits always fit
    /// in an int, so parsing cannot overflow.
    /// </summary>
    private static Version ParseCanonicalVersion(string? value)
    { if (string.IsNullOrEmpty(value)) { throw new InvalidDataException("An adapter package version is absent."); } string[] components = value.Split('.'); if (components.Length != 3 || components.Any(component => component.Length is < 1 or > 9 || (component.Length > 1 && component[0] == '0') || component.Any(character => character is < '0' or > '9')) || !int.TryParse(components[0], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int major) || !int.TryParse(components[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int minor) || !int.TryParse(components[2], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int build)) { throw new InvalidDataException("An adapter package version is not canonical."); } return new Version(major, minor, build); }
    /// <summary>
    /// Identifiers are up to 64 characters of lowercase letters, digits and hyphens, starting and
    /// ending with a letter or digit, with no double hyphen. "my-pack" passes; "-a", "a--b" and "A"
    /// throw.
    /// </summary>
    private static void RequireIdentifier(string? value, string description)
    { if (string.IsNullOrEmpty(value) || value.Length is < 1 or > 64 || char.IsAsciiDigit(value[0]) == false && !(value[0] is >= 'a' and <= 'z') || char.IsAsciiDigit(value[^1]) == false && !(value[^1] is >= 'a' and <= 'z') || value.Contains("--", StringComparison.Ordinal) || value.Any(character => character is not ((>= 'a' and <= 'z') or (>= '0' and <= '9') or '-'))) { throw new InvalidDataException($"The adapter repository {description} is not a bounded canonical identifier."); } }
    /// <summary>
    /// Exact length and lowercase only, so an uppercase digest of the right length is rejected.
    /// </summary>
    private static void RequireLowerHex(string? value, int length, string description) { if (value is null || value.Length != length || value.Any(character => character is not (>= 'a' and <= 'f') and not (>= '0' and <= '9'))) { throw new InvalidDataException($"The adapter repository {description} is not canonical lower hexadecimal."); } }
    /// <summary>
    /// Walks objects and arrays recursively. Recursion depth is bounded by the parser's depth limit
    /// of 8.
    /// </summary>
    private static void EnsureNoDuplicateProperties(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject())
            { if (!names.Add(property.Name)) { throw new InvalidDataException("The active adapter repository state contains a duplicate JSON property."); } EnsureNoDuplicateProperties(property.Value); }
        }
        else if (element.ValueKind == JsonValueKind.Array) { foreach (var child in element.EnumerateArray()) { EnsureNoDuplicateProperties(child); } }
    }
    /// <summary>
    /// Web defaults, compact output, unknown properties rejected and depth 8. The same options are
    /// used for writing and for binding on read, so a written state round-trips under the same
    /// rules.
    /// </summary>
    private static JsonSerializerOptions CreateStateJsonOptions() => new(JsonSerializerDefaults.Web) { WriteIndented = false, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, MaxDepth = 8 };
    private static readonly JsonSerializerOptions StateJsonOptions = CreateStateJsonOptions();
}
