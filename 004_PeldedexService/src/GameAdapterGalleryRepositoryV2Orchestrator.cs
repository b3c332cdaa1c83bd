/*
 * Checks a signed game package repository for updates and applies a checked update to the active
 * Gallery, running every operation behind one semaphore. CheckAsync loads the active snapshot and
 * Gallery, then fetches and stages a candidate. It validates each staged package against its
 * catalog entry and the injected activation check, then counts differences from the current listed
 * active packages. A nonzero count stores a pending candidate keyed by the catalog digest token,
 * which ApplyAsync requires back before it activates and reloads the Gallery. The check state,
 * status message and pending candidate persist between calls and feed every result.
 */
using Peldedex.Core.Packages;

namespace Peldedex.Service;

internal sealed class GameAdapterGalleryRepositoryV2Orchestrator
{
    /// <summary>
    /// Fixed status texts. The load and apply failure texts replace the underlying exception
    /// messages, so callers see only these.
    /// </summary>
    private const string NotCheckedMessage = "The signed game package repository has not been checked.";
    private const string FailedMessage = "The signed game package repository check failed. The active Gallery was not changed.";
    private const string UpToDateMessage = "All packages are up to date.";
    private const string LoadFailureMessage = "The active signed game package Gallery could not be loaded.";
    private const string ApplyFailureMessage = "The checked signed game package update could not be applied.";

    /// <summary>
    /// Injected stages: fetch and stage a candidate, load the active repository snapshot, activate
    /// a staged candidate under a catalog token, load the Gallery, and validate a verified package
    /// for activation.
    /// </summary>
    private readonly Func<CancellationToken, Task<GameAdapterRepositoryV2StageResult>> _fetchAndStage;
    private readonly Func<CancellationToken, Task<GameAdapterRepositoryV2ActiveSnapshot>> _loadActive;
    private readonly Func<GameAdapterRepositoryV2StageResult, string, CancellationToken, Task<GameAdapterRepositoryV2ActiveSnapshot>> _activate;
    private readonly Func<CancellationToken, Task<ActiveGameAdapterPackageGallerySnapshot>> _loadGallery;
    private readonly Action<VerifiedGameAdapterPackageV2> _validateForActivation;
    /// <summary>
    /// Admits one operation at a time, so _pending, _state and _statusMessage are never read or
    /// written by two callers at once.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Non-null only after a check found at least one change; a failed check clears it, and
    /// ApplyAsync consumes it.
    /// </summary>
    private PendingCandidate? _pending;
    private GamePackageRepositoryCheckState _state = GamePackageRepositoryCheckState.NotChecked;
    private string _statusMessage = NotCheckedMessage;

    internal GameAdapterGalleryRepositoryV2Orchestrator(
        Func<CancellationToken, Task<GameAdapterRepositoryV2StageResult>> fetchAndStage,
        Func<CancellationToken, Task<GameAdapterRepositoryV2ActiveSnapshot>> loadActive,
        Func<GameAdapterRepositoryV2StageResult, string, CancellationToken, Task<GameAdapterRepositoryV2ActiveSnapshot>> activate,
        Func<CancellationToken, Task<ActiveGameAdapterPackageGallerySnapshot>> loadGallery,
        Action<VerifiedGameAdapterPackageV2> validateForActivation)
    {
        // Every dependency is required; a null one fails construction rather than the first call.
        _fetchAndStage = fetchAndStage ?? throw new ArgumentNullException(nameof(fetchAndStage));
        _loadActive = loadActive ?? throw new ArgumentNullException(nameof(loadActive));
        _activate = activate ?? throw new ArgumentNullException(nameof(activate));
        _loadGallery = loadGallery ?? throw new ArgumentNullException(nameof(loadGallery));
        _validateForActivation = validateForActivation ?? throw new ArgumentNullException(nameof(validateForActivation));
    }

    internal async Task<GameAdapterGalleryRepositoryV2Result> LoadAsync(
        CancellationToken cancellationToken)
    {
        // Loading changes no state; it waits on the gate so the result pairs the Gallery with a
        // state that no concurrent check or apply is changing.
        await _gate.WaitAsync(cancellationToken)
            .ConfigureAwait(false);
        try
        {
            var gallery = await LoadGalleryContainedAsync(cancellationToken)
                .ConfigureAwait(false);
            return CreateResult(gallery);
        }
        finally
        {
            _gate.Release();
        }
    }

    internal async Task<GameAdapterGalleryRepositoryV2Result> CheckAsync(
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken)
            .ConfigureAwait(false);
        try
        {
            // A failure loading the active snapshot or Gallery is thrown here, outside the inner
            // try, and leaves the previous check state untouched.
            var active = await LoadActiveContainedAsync(cancellationToken)
                .ConfigureAwait(false);
            // An active snapshot with no state and no packages skips the Gallery loader and
            // reports an empty Gallery instead.
            var gallery = active.State is null && active.Packages.Count == 0
                ? CreateEmptyGallery()
                : await LoadGalleryContainedAsync(cancellationToken).ConfigureAwait(false);
            // From here on, failures become a Failed result carrying the Gallery already loaded,
            // instead of an exception.
            try
            {
                var staged = await _fetchAndStage(cancellationToken).ConfigureAwait(false)
                    ?? throw new InvalidDataException(
                        "The signed game package repository returned no staged candidate.");
                var candidate = ValidateAndProjectCandidate(staged, cancellationToken);
                var activePackages = ProjectCurrentListed(active);
                var changeCount = CountChanges(activePackages, candidate.PackagesById);
                _pending = changeCount == 0
                    ? null
                    : new PendingCandidate(staged, candidate.CatalogToken, changeCount);
                _state = changeCount == 0
                    ? GamePackageRepositoryCheckState.UpdateNotFound
                    : GamePackageRepositoryCheckState.UpdateFound;
                // For example, a count of 1 gives "1 signed game package change is available." and
                // 3 gives "3 signed game package changes are available."
                _statusMessage = changeCount == 0
                    ? UpToDateMessage
                    : $"{changeCount} signed game package change{(changeCount == 1 ? " is" : "s are")} available.";
                return CreateResult(gallery);
            }
            catch (GameAdapterHostVersionCompatibilityException exception)
            {
                _pending = null;
                _state = GamePackageRepositoryCheckState.Failed;
                _statusMessage = exception.Message;
                return CreateResult(gallery);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                _pending = null;
                _state = GamePackageRepositoryCheckState.Failed;
                _statusMessage = FailedMessage;
                return CreateResult(gallery);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    internal async Task<GameAdapterGalleryRepositoryV2Result> ApplyAsync(
        string expectedUpdateToken,
        CancellationToken cancellationToken)
    {
        // The token format is checked before waiting on the gate, so a malformed token fails
        // without queuing behind other operations.
        RequireLowerHexToken(expectedUpdateToken);
        await _gate.WaitAsync(cancellationToken)
            .ConfigureAwait(false);
        try
        {
            // No pending candidate means no check ran, the last check found nothing or failed, or
            // the candidate was already applied.
            var pending = _pending ?? throw new InvalidOperationException(
                "The checked signed game package update is no longer available. Check the repository again.");
            // An ordinal match ensures the candidate activated is the one whose token the caller
            // received from the last check.
            if (!string.Equals(expectedUpdateToken, pending.CatalogToken, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "The checked signed game package update changed before it was applied. Check the repository again.");
            }
            // The candidate is consumed before activation, so a failed or cancelled activation
            // cannot be retried with the same token; a new check is needed.
            _pending = null;
            _state = GamePackageRepositoryCheckState.NotChecked;
            _statusMessage = NotCheckedMessage;
            try
            {
                // The activator's snapshot is discarded; only a null return is treated as failure.
                _ = await _activate(pending.Staged, pending.CatalogToken, cancellationToken)
                    .ConfigureAwait(false) ?? throw new InvalidDataException(
                        "The signed game package activator returned no active snapshot.");
                var gallery = await _loadGallery(cancellationToken).ConfigureAwait(false)
                    ?? throw new InvalidDataException(
                        "The signed game package Gallery reload returned no snapshot.");
                _state = GamePackageRepositoryCheckState.UpdateNotFound;
                _statusMessage = UpToDateMessage;
                return CreateResult(gallery);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                _state = GamePackageRepositoryCheckState.Failed;
                _statusMessage = ApplyFailureMessage;
                throw new InvalidDataException(ApplyFailureMessage);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The change count is 0 whenever nothing is pending, and the token is exposed only while the
    /// state is UpdateFound.
    /// </summary>
    private GameAdapterGalleryRepositoryV2Result CreateResult(
        ActiveGameAdapterPackageGallerySnapshot gallery)
    {
        return new GameAdapterGalleryRepositoryV2Result(
            gallery,
            _state,
            _pending?.ChangeCount ?? 0,
            _state == GamePackageRepositoryCheckState.UpdateFound ? _pending?.CatalogToken : null,
            _statusMessage)
        {
            AvailablePackageVersions = GetAvailablePackageVersions(gallery)
        };
    }

    /// <summary>
    /// Gallery versions are overlaid by staged versions. For example, Gallery {A: 1.0, B: 1.0} with
    /// staged {A: 1.1, C: 2.0} yields {A: 1.1, B: 1.0, C: 2.0}.
    /// </summary>
    private IReadOnlyDictionary<string, string> GetAvailablePackageVersions(
        ActiveGameAdapterPackageGallerySnapshot gallery)
    {
        var versions = gallery.GalleryPlansByPackageId.ToDictionary(
            pair => pair.Key,
            pair => pair.Value.Manifest.PackageVersion,
            StringComparer.Ordinal);
        if (_pending is not null)
        {
            foreach (var staged in _pending.Staged.Packages)
            {
                versions[staged.VerifiedPackage.Manifest.PackageId] =
                    staged.VerifiedPackage.Manifest.PackageVersion;
            }
        }
        return versions;
    }

    /// <summary>
    /// Uses ordinal keys, matching the comparer used for package IDs elsewhere.
    /// </summary>
    private static ActiveGameAdapterPackageGallerySnapshot CreateEmptyGallery()
    {
        return new ActiveGameAdapterPackageGallerySnapshot(
            Array.Empty<GamePackageCatalogItem>(),
            new Dictionary<string, CompiledGameAdapterPackageV2>(StringComparer.Ordinal),
            new Dictionary<ActiveGameAdapterPackagePlanIdentity, CompiledGameAdapterPackageV2>());
    }

    /// <summary>
    /// Any non-cancellation failure, including a null snapshot, becomes InvalidDataException with
    /// LoadFailureMessage; the null-specific message is itself caught and replaced.
    /// </summary>
    private async Task<GameAdapterRepositoryV2ActiveSnapshot> LoadActiveContainedAsync(
        CancellationToken cancellationToken)
    {
        try
        {
            return await _loadActive(cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidDataException(
                    "The active signed game package repository returned no snapshot.");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            throw new InvalidDataException(LoadFailureMessage);
        }
    }

    /// <summary>
    /// Same containment as LoadActiveContainedAsync: a null Gallery or any other non-cancellation
    /// failure surfaces as LoadFailureMessage.
    /// </summary>
    private async Task<ActiveGameAdapterPackageGallerySnapshot> LoadGalleryContainedAsync(
        CancellationToken cancellationToken)
    {
        try
        {
            return await _loadGallery(cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidDataException(
                    "The active signed game package Gallery returned no snapshot.");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            throw new InvalidDataException(LoadFailureMessage);
        }
    }

    /// <summary>
    /// Turns a staged candidate into comparable packages keyed by ID and returns them with the
    /// catalog digest that becomes the update token. Any mismatch throws, and CheckAsync turns that
    /// into a Failed state.
    /// </summary>
    private CandidateProjection ValidateAndProjectCandidate(
        GameAdapterRepositoryV2StageResult staged,
        CancellationToken cancellationToken)
    {
        if (staged.VerifiedCatalog?.Catalog is null || staged.Packages is null)
        {
            throw new InvalidDataException("The staged signed game package repository is incomplete.");
        }
        // The catalog's unsigned-envelope digest must be 64 lowercase hex characters because it is
        // later handed out and matched as the update token.
        RequireLowerHexToken(staged.VerifiedCatalog.UnsignedEnvelopeSha256);
        var packagesById = staged.Packages.ToDictionary(
            package => package.CatalogEntry.PackageId,
            StringComparer.Ordinal);
        // The staged set must be one-to-one with catalog entries; for example, three catalog
        // entries with only two staged packages is rejected here.
        if (packagesById.Count != staged.Packages.Count ||
            packagesById.Count != staged.VerifiedCatalog.Catalog.Entries.Count)
        {
            throw new InvalidDataException(
                "The staged signed game package repository set is incomplete or duplicated.");
        }
        var projected = new Dictionary<string, ComparablePackage>(StringComparer.Ordinal);
        foreach (var entry in staged.VerifiedCatalog.Catalog.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!packagesById.TryGetValue(entry.PackageId, out var stagedPackage) ||
                stagedPackage is null ||
                stagedPackage.VerifiedPackage is null)
            {
                throw new InvalidDataException(
                    "The staged signed game package repository is missing a catalog package.");
            }
            // Each entry is checked for identity binding first, then by the injected activation
            // validator, before it is projected for comparison.
            ValidateCatalogPackageBindingAndThrow(entry, stagedPackage.VerifiedPackage);
            _validateForActivation(stagedPackage.VerifiedPackage);
            var comparable = ComparablePackage.From(entry, stagedPackage.VerifiedPackage);
            if (!projected.TryAdd(entry.PackageId, comparable))
            {
                throw new InvalidDataException(
                    "The staged signed game package repository contains a duplicate package ID.");
            }
        }
        return new CandidateProjection(staged.VerifiedCatalog.UnsignedEnvelopeSha256, projected);
    }

    /// <summary>
    /// Only active packages marked both current and listed take part in the comparison; null
    /// packages or null states are skipped.
    /// </summary>
    private static IReadOnlyDictionary<string, ComparablePackage> ProjectCurrentListed(
        GameAdapterRepositoryV2ActiveSnapshot active)
    {
        if (active.Packages is null)
        {
            throw new InvalidDataException(
                "The active signed game package repository package set is absent.");
        }
        var projected = new Dictionary<string, ComparablePackage>(StringComparer.Ordinal);
        foreach (var package in active.Packages)
        {
            if (package?.State is null || !package.State.Current || !package.State.Listed)
            {
                continue;
            }
            if (!projected.TryAdd(
                package.State.PackageId,
                ComparablePackage.From(package.State)))
            {
                throw new InvalidDataException(
                    "The active signed game package repository contains duplicate current listed packages.");
            }
        }
        return projected;
    }

    /// <summary>
    /// Counts additions, removals and field changes across the union of IDs. For example, active
    /// {A, B} against candidate {B', C}, where B' differs from B, counts A removed, B changed and C
    /// added, giving 3.
    /// </summary>
    private static int CountChanges(
        IReadOnlyDictionary<string, ComparablePackage> active,
        IReadOnlyDictionary<string, ComparablePackage> candidate)
    {
        var changes = 0;
        foreach (var packageId in active.Keys.Union(candidate.Keys, StringComparer.Ordinal))
        {
            if (!active.TryGetValue(packageId, out var currentPackage) ||
                !candidate.TryGetValue(packageId, out var candidatePackage) ||
                currentPackage != candidatePackage)
            {
                changes++;
            }
        }
        return changes;
    }

    /// <summary>
    /// The staged package's manifest must be present, compatible, and agree with its catalog entry
    /// on ID, publisher, version, sequence and archive digest.
    /// </summary>
    private static void ValidateCatalogPackageBindingAndThrow(
        GameAdapterCatalogV2Entry entry,
        VerifiedGameAdapterPackageV2 package)
    {
        var manifest = package.Manifest;
        if (manifest is null ||
            !package.IsCompatible ||
            !string.Equals(entry.PackageId, manifest.PackageId, StringComparison.Ordinal) ||
            !string.Equals(entry.PublisherId, manifest.PublisherId, StringComparison.Ordinal) ||
            !string.Equals(entry.PackageVersion, manifest.PackageVersion, StringComparison.Ordinal) ||
            entry.PackageSequence != manifest.Sequence ||
            !string.Equals(entry.ArchiveSha256, package.ArchiveSha256, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "A staged signed game package does not match its catalog identity.");
        }
        // These digests and the key ID become fields of ComparablePackage, so each must be 64
        // lowercase hex characters before projection.
        RequireLowerHex(package.SigningKeyId, "package signing key ID");
        RequireLowerHex(package.UnsignedEnvelopeSha256, "package unsigned-envelope digest");
        RequireLowerHex(package.ArchiveSha256, "package archive digest");
    }

    /// <summary>
    /// Accepts exactly 64 characters from 0-9 and a-f; uppercase hex or any other length is
    /// rejected.
    /// </summary>
    private static void RequireLowerHexToken(string value)
    {
        if (value is null || value.Length != 64 || value.Any(
            static character => character is not (>= '0' and <= '9' or >= 'a' and <= 'f')))
        {
            throw new InvalidDataException(
                "The expected signed game package catalog token is invalid.");
        }
    }

    /// <summary>
    /// Same rule as RequireLowerHexToken, with the failing field named in the message.
    /// </summary>
    private static void RequireLowerHex(string? value, string description)
    {
        if (value is null || value.Length != 64 || value.Any(
            static character => character is not (>= '0' and <= '9' or >= 'a' and <= 'f')))
        {
            throw new InvalidDataException($"The staged signed game package {description} is invalid.");
        }
    }

    /// <summary>
    /// Holds the staged result for activation together with the token and change count reported by
    /// the check.
    /// </summary>
    private sealed record PendingCandidate(
        GameAdapterRepositoryV2StageResult Staged,
        string CatalogToken,
        int ChangeCount);

    private sealed record CandidateProjection(
        string CatalogToken,
        IReadOnlyDictionary<string, ComparablePackage> PackagesById);

    /// <summary>
    /// Package identity and presentation fields whose value equality decides whether an active and
    /// a candidate package differ.
    /// </summary>
    private readonly record struct ComparablePackage(
        string PackageId,
        string PublisherId,
        string SigningKeyId,
        string PackageVersion,
        long Sequence,
        string UnsignedEnvelopeSha256,
        string ArchiveSha256,
        long ArchiveLength,
        bool Visible,
        int Order)
    {
        /// <summary>
        /// Takes the signing key ID and envelope digest from the verified package and everything
        /// else from the catalog entry. The null-forgiving reads follow the RequireLowerHex checks
        /// in ValidateCatalogPackageBindingAndThrow.
        /// </summary>
        internal static ComparablePackage From(
            GameAdapterCatalogV2Entry entry,
            VerifiedGameAdapterPackageV2 package)
        {
            return new ComparablePackage(
                entry.PackageId,
                entry.PublisherId,
                package.SigningKeyId!,
                entry.PackageVersion,
                entry.PackageSequence,
                package.UnsignedEnvelopeSha256!,
                entry.ArchiveSha256,
                entry.ArchiveLength,
                entry.Visible,
                entry.Order);
        }

        /// <summary>
        /// Projects an active package state onto the same fields, so active and candidate
        /// projections compare field by field.
        /// </summary>
        internal static ComparablePackage From(GameAdapterRepositoryV2ActivePackage package)
        {
            return new ComparablePackage(
                package.PackageId,
                package.PublisherId,
                package.SigningKeyId,
                package.PackageVersion,
                package.Sequence,
                package.UnsignedEnvelopeSha256,
                package.ArchiveSha256,
                package.ArchiveLength,
                package.Visible,
                package.Order);
        }
    }
}
