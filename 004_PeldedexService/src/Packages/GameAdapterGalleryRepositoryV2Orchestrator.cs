/*
 * Runs every read and change of the installed signed game package set through one gate, and keeps
 * the outcome of the last repository check so a later apply can replay it exactly. A check loads
 * the active snapshot, tries exact restores for unavailable packages, fetches and stages the
 * packages that have a positive server count, and validates each staged package against its
 * catalog entry. When anything differs, it records a pending candidate keyed by the catalog's
 * unsigned-envelope digest. ApplyAsync activates that pending candidate only when the caller
 * passes the same token, while PrepareAsync fetches, validates and activates a single package
 * outside that cycle. Every public method builds its result from a gallery snapshot plus the
 * shared fields _pending, _state, _statusMessage and _refusals.
 */
using Peldedex.Core.Packages;
using Peldedex.Service.Activity;

namespace Peldedex.Service.Packages;

/// <summary>
/// Keeps the signed game Gallery on one transition-at-a-time path. A check may
/// finish slowly without holding a second apply, and every apply still compares
/// the exact reviewed catalog token before it can request activation.
/// </summary>
internal sealed partial class GameAdapterGalleryRepositoryV2Orchestrator
{
    /// <summary>
    /// Paired with the NotChecked state: it is the starting status, it is set while an apply is
    /// running, and it is set again when a prepare makes the pending token stale.
    /// </summary>
    private const string NotCheckedMessage = "The signed game package repository has not been checked.";
    private const string FailedMessage = "The signed game package repository check failed. The active Gallery was not changed.";
    private const string UpToDateMessage = "All packages are up to date.";
    /// <summary>
    /// Used when a check finds no changes but the staged result has no gallery index; it is
    /// internal so other code can recognise this case.
    /// </summary>
    internal const string NoGameListMessage = "The games on this PC are up to date. peldedex.ca gave no game list, so other games cannot be shown right now.";
    private const string LoadFailureMessage = "The active signed game package Gallery could not be loaded.";
    private const string ApplyFailureMessage = "The checked signed game package update could not be applied.";

    /// <summary>
    /// The four labels match the Report calls numbered 1 to 4 in PrepareAsync, so changing their
    /// order or count means changing those calls too.
    /// </summary>
    internal static readonly IReadOnlyList<string> PrepareSteps = new[] { "Asking peldedex.ca", "Downloading game package", "Checking the signature", "Adding to this PC" };

    /// <summary>Title of the scoped step tracker for a Get action.</summary>
    internal const string PrepareTitle = "Getting game package";

    /// <summary>
    /// A count of one lets only one public method run at a time. Each method waits before entering
    /// its try block, so a cancellation during the wait never releases a slot it did not take.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(initialCount: 1, maxCount: 1);
    /// <summary>
    /// Receives the set of package IDs to read. CheckAsync passes every ID with a positive server
    /// count, and PrepareAsync passes a one-ID set.
    /// </summary>
    private readonly Func<IReadOnlySet<string>, CancellationToken, Task<GameAdapterRepositoryV2StageResult>> _fetchAndStage;
    private readonly Func<CancellationToken, Task<GameAdapterRepositoryV2ActiveSnapshot>> _loadActive;
    /// <summary>
    /// Called with the staged result and the catalog token validated from that same result, so the
    /// activated set is the one that was compared.
    /// </summary>
    private readonly Func<GameAdapterRepositoryV2StageResult, string, CancellationToken, Task<GameAdapterRepositoryV2ActiveSnapshot>> _activate;
    private readonly Func<CancellationToken, Task<IReadOnlyDictionary<string, int>>> _serverCountsByPackageId;
    /// <summary>
    /// Called once for each unavailable active package. It reports whether that package was
    /// restored and may return a refusal to show.
    /// </summary>
    private readonly Func<GameAdapterRepositoryV2ActivePackage, CancellationToken, Task<(bool Restored, GamePackageDownloadRefusal? Refusal)>> _restoreExact;
    private readonly Func<CancellationToken, Task> _availabilityChanged;
    private readonly Func<CancellationToken, Task<ActiveGameAdapterPackageGallerySnapshot>> _loadGallery;
    private readonly Action<VerifiedGameAdapterPackageV2> _validateForActivation;
    /// <summary>
    /// Set only by a check that found changes. It is cleared when an apply starts, by a check with
    /// no changes or a failed check, and by a prepare whose catalog token differs.
    /// </summary>
    private PendingCandidate? _pending;
    /// <summary>
    /// These fields, together with _pending, outlive each call and are read by CreateResult, so
    /// LoadAsync still reports the last check's outcome.
    /// </summary>
    private GamePackageRepositoryCheckState _state = GamePackageRepositoryCheckState.NotChecked;
    private string _statusMessage = NotCheckedMessage;
    private IReadOnlyList<GamePackageRefusalNotice> _refusals = Array.Empty<GamePackageRefusalNotice>();

    /// <summary>
    /// The six required delegates throw ArgumentNullException when null. Without restoreExact,
    /// nothing is ever restored, and without availabilityChanged, nothing is notified.
    /// </summary>
    internal GameAdapterGalleryRepositoryV2Orchestrator(
        Func<IReadOnlySet<string>, CancellationToken, Task<GameAdapterRepositoryV2StageResult>> fetchAndStage,
        Func<CancellationToken, Task<GameAdapterRepositoryV2ActiveSnapshot>> loadActive,
        Func<GameAdapterRepositoryV2StageResult, string, CancellationToken, Task<GameAdapterRepositoryV2ActiveSnapshot>> activate,
        Func<CancellationToken, Task<ActiveGameAdapterPackageGallerySnapshot>> loadGallery,
        Action<VerifiedGameAdapterPackageV2> validateForActivation,
        Func<CancellationToken, Task<IReadOnlyDictionary<string, int>>> serverCountsByPackageId,
        Func<GameAdapterRepositoryV2ActivePackage, CancellationToken, Task<(bool Restored, GamePackageDownloadRefusal? Refusal)>>? restoreExact = null,
        Func<CancellationToken, Task>? availabilityChanged = null)
    {
        _availabilityChanged = availabilityChanged ?? (_ => Task.CompletedTask);
        _restoreExact = restoreExact ?? ((_, _) => Task.FromResult((false, (GamePackageDownloadRefusal?)null)));
        _serverCountsByPackageId = serverCountsByPackageId
            ?? throw new ArgumentNullException(nameof(serverCountsByPackageId));
        _fetchAndStage = fetchAndStage ?? throw new ArgumentNullException(nameof(fetchAndStage));
        _loadActive = loadActive ?? throw new ArgumentNullException(nameof(loadActive));
        _activate = activate ?? throw new ArgumentNullException(nameof(activate));
        _loadGallery = loadGallery ?? throw new ArgumentNullException(nameof(loadGallery));
        _validateForActivation = validateForActivation ?? throw new ArgumentNullException(nameof(validateForActivation));
    }

    /// <summary>
    /// Reads the current gallery without changing any check state. A load failure surfaces as
    /// InvalidDataException carrying the generic load message.
    /// </summary>
    internal async Task<GameAdapterGalleryRepositoryV2Result> LoadAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var gallery = await LoadGalleryContainedAsync(cancellationToken).ConfigureAwait(false);
            return CreateResult(gallery);
        }
        finally
        {
            _gate.Release();
        }
    }

    internal async Task<GameAdapterGalleryRepositoryV2Result> CheckAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // This load sits outside the inner try, so its failure propagates to the caller
            // instead of recording a Failed state.
            var active = await LoadActiveContainedAsync(cancellationToken).ConfigureAwait(false);
            List<GamePackageDownloadRefusal> restoreRefusals = new();
            // The restore pass only runs when the active snapshot lists unavailable packages.
            if (active.Unavailable.Count > 0)
            {
                // A newly approved, exact retained previous can restore a held
                // package. Its nested archive still opens before activation;
                // without one, only the existing catalog-key compatibility path
                // remains and the package waits for the next update check.
                bool restored = false;
                foreach (var package in active.Unavailable)
                {
                    // Checked between restores so a long list of held packages can still be
                    // cancelled promptly.
                    cancellationToken.ThrowIfCancellationRequested();
                    var result = await _restoreExact(package, cancellationToken).ConfigureAwait(false);
                    restored |= result.Restored;
                    // A second refusal for the same package ID is dropped, which keeps one refusal
                    // per package from this pass.
                    if (result.Refusal is { } refusal
                        && restoreRefusals.All(known => known.PackageId != refusal.PackageId))
                        restoreRefusals.Add(refusal);
                }

                // The active snapshot is reloaded only after a real restore, so the projection
                // below sees restored packages as current. Availability listeners are notified
                // after that reload.
                if (restored)
                {
                    active = await LoadActiveContainedAsync(cancellationToken).ConfigureAwait(false);
                    await _availabilityChanged(cancellationToken).ConfigureAwait(false);
                }
            }

            // With no state and no packages there is nothing to load, so an empty gallery is used
            // instead of calling the gallery loader.
            var gallery = active.State is null && active.Packages.Count == 0
                ? CreateEmptyGallery()
                : await LoadGalleryContainedAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Only packages that have servers are requested, so a catalog entry with no server
                // count is never staged or compared.
                var wanted = await WantedPackageIdsAsync(cancellationToken).ConfigureAwait(false);
                var staged = await _fetchAndStage(wanted, cancellationToken).ConfigureAwait(false)
                    ?? throw new InvalidDataException("The signed game package repository returned no staged candidate.");
                // Any mismatch between the staged packages and the catalog throws here and is
                // caught below as a Failed check.
                var candidate = ValidateAndProjectCandidate(staged, wanted, cancellationToken);
                var currentPackages = ProjectCurrent(active);
                // Example: if the current set is {a, b} and the candidate set is {a unchanged, b
                // with a new version}, the count is 1.
                var changeCount = CountChanges(currentPackages, candidate.PackagesById);
                // When nothing differs per package but the catalog digest changed, or a gallery
                // index arrived while the active snapshot has no listing, the candidate is
                // activated at once. In that case no pending update is offered to the caller.
                if (changeCount == 0 && NeedsQuietActivation(active, staged))
                {
                    // Unlike the contained loaders, these calls sit inside the try, so their
                    // failures become a Failed check rather than propagating.
                    _ = await _activate(staged, candidate.CatalogToken, cancellationToken).ConfigureAwait(false)
                        ?? throw new InvalidDataException("The signed game package activator returned no active snapshot.");
                    gallery = await _loadGallery(cancellationToken).ConfigureAwait(false)
                        ?? throw new InvalidDataException("The signed game package Gallery reload returned no snapshot.");
                }
                // Refusals from this read and from the restore attempts above
                // become per-package notices; a package refused by both is
                // described once.
                _refusals = DescribeRefusals(
                    staged with
                    {
                        Refusals = staged.Refusals
                            .Concat(restoreRefusals.Where(restore => staged.Refusals.All(
                                known => known.PackageId != restore.PackageId)))
                            .ToArray()
                    },
                    gallery);
                // The staged result is kept whole, so an apply activates exactly what was compared
                // here and does not re-read the repository.
                _pending = changeCount == 0
                    ? null
                    : new PendingCandidate(staged, candidate.CatalogToken, changeCount);
                _state = changeCount == 0
                    ? GamePackageRepositoryCheckState.UpToDate
                    : GamePackageRepositoryCheckState.UpdateAvailable;
                // Example: a count of 1 gives "1 signed game package change is available.", and a
                // count of 3 gives "3 signed game package changes are available."
                _statusMessage = changeCount == 0
                    ? staged.GalleryIndex is null
                        ? NoGameListMessage
                        : UpToDateMessage
                    : $"{changeCount} signed game package change{(changeCount == 1 ? " is" : "s are")} available.";
                return CreateResult(gallery);
            }
            catch (GameAdapterHostVersionCompatibilityException ex)
            {
                _pending = null;
                _state = GamePackageRepositoryCheckState.Failed;
                _statusMessage = ex.Message;
                return CreateResult(gallery);
            }
            catch (OperationCanceledException)
            {
                // Cancellation passes through unchanged and leaves the previous state and pending
                // candidate as they were.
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

    /// <summary>
    /// Activates the candidate recorded by the last check, but only if the caller holds that
    /// check's catalog token. A mismatch or a missing candidate throws InvalidOperationException,
    /// asking for a new check.
    /// </summary>
    internal async Task<GameAdapterGalleryRepositoryV2Result> ApplyAsync(
        string expectedUpdateToken,
        CancellationToken cancellationToken)
    {
        // Validated before waiting on the gate, so a malformed token fails at once with
        // InvalidDataException.
        RequireLowerHexToken(expectedUpdateToken);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var pending = _pending ?? throw new InvalidOperationException(
                "The checked signed game package update is no longer available. Check the repository again.");
            // A newer check that read a different catalog has replaced _pending, so an older token
            // fails this ordinal comparison.
            if (!string.Equals(expectedUpdateToken, pending.CatalogToken, StringComparison.Ordinal))
                throw new InvalidOperationException(
                    "The checked signed game package update changed before it was applied. Check the repository again.");

            // The candidate is consumed before activation, so a failed or cancelled activation
            // cannot be retried against it. A new check is needed, and a cancellation leaves the
            // state at NotChecked.
            _pending = null;
            _state = GamePackageRepositoryCheckState.NotChecked;
            _statusMessage = NotCheckedMessage;
            try
            {
                _ = await _activate(pending.Staged, pending.CatalogToken, cancellationToken).ConfigureAwait(false)
                    ?? throw new InvalidDataException("The signed game package activator returned no active snapshot.");
                var gallery = await _loadGallery(cancellationToken).ConfigureAwait(false)
                    ?? throw new InvalidDataException("The signed game package Gallery reload returned no snapshot.");
                _state = GamePackageRepositoryCheckState.UpToDate;
                _statusMessage = UpToDateMessage;
                return CreateResult(gallery);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                // The state becomes Failed for later results, and the caller receives a new
                // InvalidDataException with the generic apply message instead of the inner
                // exception.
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
    /// Gets one listed package the resident deliberately did not auto-fetch: a
    /// single targeted repository read for just that package, then the same
    /// full compatibility and signature validation path an update check uses
    /// before the target state dir swap. peldedex.ca's signature is trusted
    /// about what game a package is; nothing about bytes peldedex.ca merely
    /// delivered is. An already-held target is a no-op, reported as the
    /// current snapshot.
    /// </summary>
    internal async Task<GameAdapterGalleryRepositoryV2Result> PrepareAsync(
        string packageId,
        CancellationToken cancellationToken,
        IOperationSteps? steps = null)
    {
        // Null, empty and whitespace IDs are rejected before the gate is taken.
        ArgumentException.ThrowIfNullOrWhiteSpace(packageId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The held snapshot decides whether a failed or empty refresh can fall back to the
            // package that is already installed.
            var held = await LoadGalleryIfActiveAsync(cancellationToken).ConfigureAwait(false);
            var alreadyHeld = held.GalleryPlansByPackageId.ContainsKey(packageId);

            steps?.Report(1, "Asking peldedex.ca…");
            // This set also serves as the wanted set for validation, so the staged result must
            // contain exactly this package unless it was refused.
            var only = new HashSet<string>(StringComparer.Ordinal) { packageId };
            GameAdapterRepositoryV2StageResult staged;
            try
            {
                steps?.Report(2, "Downloading game package…");
                staged = await _fetchAndStage(only, cancellationToken).ConfigureAwait(false)
                    ?? throw new InvalidDataException("The signed game package repository returned no staged candidate.");
            }
            catch (Exception ex) when (alreadyHeld && ex is not OperationCanceledException)
            {
                // The held copy is already trusted: a targeted refresh that
                // fails keeps it. The Gallery still shows the failure as a
                // notice; this action's own result stays the held snapshot.
                return CreateResult(held);
            }
            catch (GameAdapterHostVersionCompatibilityException ex)
            {
                // Only a package that is not yet held reaches this branch, where the compatibility
                // message is passed through unchanged.
                throw new InvalidOperationException(ex.Message);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                throw new InvalidOperationException(
                    "peldedex.ca could not be reached, or its game list could not be checked, so the game was not downloaded. Nothing was changed.");
            }

            // The refresh did not return the held package, so the held copy stays and no
            // activation happens.
            if (alreadyHeld && staged.Packages.All(package => package.CatalogEntry.PackageId != packageId))
                return CreateResult(held);

            // A refusal is reported as an exception whose text names the package from the held
            // gallery, then the gallery index, and otherwise the ID.
            var refusal = staged.Refusals.FirstOrDefault(r => r.PackageId == packageId);
            if (refusal is not null)
            {
                var names = held.DisplayNamesByPackageId;
                throw new InvalidOperationException(GamePackageRefusalText.Describe(
                    refusal,
                    id => NameOf(id, names, staged)));
            }
            if (staged.Packages.All(package => package.CatalogEntry.PackageId != packageId))
                throw new InvalidOperationException(
                    "That game is not in peldedex.ca's game list any more. Check packages and try again.");

            steps?.Report(3, "Checking the signature…");
            // This is the same binding and activation validation that a check runs, applied here
            // to the one-ID set.
            var candidate = ValidateAndProjectCandidate(staged, only, cancellationToken);

            steps?.Report(4, "Adding to this PC…");
            try
            {
                _ = await _activate(staged, candidate.CatalogToken, cancellationToken).ConfigureAwait(false)
                    ?? throw new InvalidDataException("The signed game package activator returned no active snapshot.");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any activation failure other than cancellation is reported with one fixed
                // message.
                throw new InvalidOperationException("The downloaded game package could not be added. Nothing was changed.");
            }

            if (_pending is not null && !string.Equals(_pending.CatalogToken, candidate.CatalogToken, StringComparison.Ordinal))
            {
                // A prior check's token is now stale relative to this read.
                _pending = null;
                _state = GamePackageRepositoryCheckState.NotChecked;
                _statusMessage = NotCheckedMessage;
            }

            // The gallery is reloaded after activation. Apart from a stale-token reset, a prepare
            // leaves _state and _statusMessage unchanged.
            held = await LoadGalleryContainedAsync(cancellationToken).ConfigureAwait(false);
            return CreateResult(held);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Shares the empty-snapshot shortcut used by CheckAsync, so an installation with nothing
    /// active needs no gallery load.
    /// </summary>
    private async Task<ActiveGameAdapterPackageGallerySnapshot> LoadGalleryIfActiveAsync(
        CancellationToken cancellationToken)
    {
        var active = await LoadActiveContainedAsync(cancellationToken).ConfigureAwait(false);
        return active.State is null && active.Packages.Count == 0
            ? CreateEmptyGallery()
            : await LoadGalleryContainedAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Example: counts {a: 2, b: 0} give the wanted set {a}. Negative counts are dropped as well.
    /// </summary>
    private async Task<IReadOnlySet<string>> WantedPackageIdsAsync(CancellationToken cancellationToken)
    {
        var counts = await _serverCountsByPackageId(cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("The game server counts are absent.");
        return counts.Where(static pair => pair.Value > 0).Select(static pair => pair.Key).ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, this is true when the digests differ, or when a
    /// gallery index exists and the active listing is null. A null active state compares as null
    /// against the staged digest, so it always counts as different.
    /// </summary>
    private static bool NeedsQuietActivation(
        GameAdapterRepositoryV2ActiveSnapshot active,
        GameAdapterRepositoryV2StageResult staged) =>
        !string.Equals(active.State?.CatalogUnsignedEnvelopeSha256, staged.VerifiedCatalog.UnsignedEnvelopeSha256, StringComparison.Ordinal)
        || staged.GalleryIndex is not null && active.Listing is null;

    /// <summary>
    /// Turns this read's per-package refusals into owner notices, naming each
    /// package from the held Gallery or, failing that, from the game list.
    /// </summary>
    private static IReadOnlyList<GamePackageRefusalNotice> DescribeRefusals(
        GameAdapterRepositoryV2StageResult staged,
        ActiveGameAdapterPackageGallerySnapshot gallery) =>
        staged.Refusals
            .Select(refusal => new GamePackageRefusalNotice(
                refusal.PackageId,
                NameOf(refusal.PackageId, gallery.DisplayNamesByPackageId, staged),
                GamePackageRefusalText.Describe(refusal, name => NameOf(name, gallery.DisplayNamesByPackageId, staged))))
            .ToArray();

    /// <summary>
    /// The held display name wins, then the staged gallery index entry, and otherwise the raw
    /// package ID is used.
    /// </summary>
    private static string NameOf(
        string packageId,
        IReadOnlyDictionary<string, string> heldNames,
        GameAdapterRepositoryV2StageResult staged) =>
        heldNames.TryGetValue(packageId, out var name)
            ? name
            : staged.GalleryIndex?.EntriesByPackageId.TryGetValue(packageId, out var entry) == true
                ? entry.DisplayName
                : packageId;

    /// <summary>
    /// The catalog token is exposed only in the UpdateAvailable state, and the change count is 0
    /// whenever nothing is pending.
    /// </summary>
    private GameAdapterGalleryRepositoryV2Result CreateResult(ActiveGameAdapterPackageGallerySnapshot gallery) =>
        new(gallery, _state, _pending?.ChangeCount ?? 0,
            _state == GamePackageRepositoryCheckState.UpdateAvailable ? _pending?.CatalogToken : null,
            _statusMessage)
        {
            AvailablePackageVersions = GetAvailablePackageVersions(gallery),
            Refusals = _refusals
        };

    /// <summary>
    /// Example: held {a: 1.0} with pending {a: 1.1, b: 2.0} gives {a: 1.1, b: 2.0}, so pending
    /// versions replace held ones and new IDs are added.
    /// </summary>
    private IReadOnlyDictionary<string, string> GetAvailablePackageVersions(ActiveGameAdapterPackageGallerySnapshot gallery)
    {
        var versions = gallery.GalleryPlansByPackageId.ToDictionary(
            pair => pair.Key, pair => pair.Value.Manifest.PackageVersion, StringComparer.Ordinal);

        if (_pending is null)
            return versions;

        foreach (var staged in _pending.Staged.Packages)
        {
            versions[staged.VerifiedPackage.Manifest.PackageId] =
                staged.VerifiedPackage.Manifest.PackageVersion;
        }
        return versions;
    }

    /// <summary>
    /// The two plan dictionaries are empty, and the one keyed by package ID uses ordinal comparison
    /// to match the lookups elsewhere.
    /// </summary>
    private static ActiveGameAdapterPackageGallerySnapshot CreateEmptyGallery() =>
        new(Array.Empty<GamePackageCatalogItem>(),
            new Dictionary<string, CompiledGameAdapterPackageV2>(StringComparer.Ordinal),
            new Dictionary<ActiveGameAdapterPackagePlanIdentity, CompiledGameAdapterPackageV2>());

    /// <summary>
    /// Any failure except cancellation is replaced by one InvalidDataException with the generic
    /// load message, so inner details do not reach the caller.
    /// </summary>
    private async Task<GameAdapterRepositoryV2ActiveSnapshot> LoadActiveContainedAsync(
        CancellationToken cancellationToken)
    {
        try
        {
            return await _loadActive(cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidDataException("The active signed game package repository returned no snapshot.");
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
    /// Follows the same containment rule as the active-snapshot loader, applied to the gallery
    /// delegate.
    /// </summary>
    private async Task<ActiveGameAdapterPackageGallerySnapshot> LoadGalleryContainedAsync(
        CancellationToken cancellationToken)
    {
        try
        {
            return await _loadGallery(cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidDataException("The active signed game package Gallery returned no snapshot.");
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
    /// Checks that the staged packages are exactly the wanted, unrefused catalog entries, that each
    /// one matches its entry, and that each one passes activation validation. It returns the
    /// catalog token and the comparable form of each package.
    /// </summary>
    private CandidateProjection ValidateAndProjectCandidate(
        GameAdapterRepositoryV2StageResult staged,
        IReadOnlySet<string> wanted,
        CancellationToken cancellationToken)
    {
        if (staged.VerifiedCatalog is null
            || staged.VerifiedCatalog.Catalog is null
            || staged.Packages is null)
        {
            throw new InvalidDataException("The staged signed game package repository is incomplete.");
        }
        // The catalog digest becomes the update token, so it must follow the same format that
        // ApplyAsync requires.
        RequireLowerHexToken(staged.VerifiedCatalog.UnsignedEnvelopeSha256);

        var staged2 = staged.Packages.ToDictionary(
            package => package.CatalogEntry.PackageId,
            StringComparer.Ordinal);
        // Refused packages are expected to be absent from the staged set, so they are removed from
        // the catalog side before counting.
        var refused = (staged.Refusals ?? [])
            .Select(refusal => refusal.PackageId)
            .ToHashSet(StringComparer.Ordinal);
        var catalogPackages = staged.VerifiedCatalog.Catalog.Entries
            .Where(entry => wanted.Contains(entry.PackageId)
                && !refused.Contains(entry.PackageId))
            .ToArray();
        // Example: wanted {a, b}, catalog entries {a, b, c} and a refusal for b leave [a], so the
        // staged set must hold exactly one package.
        if (staged2.Count != staged.Packages.Count || staged2.Count != catalogPackages.Length)
            throw new InvalidDataException("The staged signed game package repository set is incomplete or duplicated.");

        Dictionary<string, ComparablePackage> packagesById = new(StringComparer.Ordinal);
        foreach (var entry in catalogPackages)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The counts already match, so a miss here means the staged set holds some other
            // package ID.
            if (!staged2.TryGetValue(entry.PackageId, out var staged3) || staged3?.VerifiedPackage is null)
                throw new InvalidDataException(
                    "The staged signed game package repository is missing a catalog package.");
            // The identity binding is checked before the activation validator, so the validator
            // only sees packages that match their catalog entry.
            ValidateCatalogPackageBindingAndThrow(entry, staged3.VerifiedPackage);
            _validateForActivation(staged3.VerifiedPackage);
            var comparable = ComparablePackage.From(entry, staged3.VerifiedPackage);
            // A catalog that lists the same package ID twice is rejected here.
            if (!packagesById.TryAdd(entry.PackageId, comparable))
                throw new InvalidDataException("The staged signed game package repository contains a duplicate package ID.");
        }
        return new CandidateProjection(staged.VerifiedCatalog.UnsignedEnvelopeSha256, packagesById);
    }

    private static IReadOnlyDictionary<string, ComparablePackage> ProjectCurrent(
        GameAdapterRepositoryV2ActiveSnapshot active)
    {
        if (active.Packages is null)
            throw new InvalidDataException("The active signed game package repository package set is absent.");
        Dictionary<string, ComparablePackage> result = new(StringComparer.Ordinal);
        foreach (var package in active.Packages)
        {
            // Null packages and packages not marked current are skipped, so only current packages
            // count as installed for comparison.
            if (package?.State is not { Current: true } state)
                continue;
            if (!result.TryAdd(state.PackageId, ComparablePackage.From(state)))
                throw new InvalidDataException("The active signed game package repository contains duplicate current packages.");
        }
        return result;
    }

    /// <summary>
    /// Counts candidate packages that are new or differ in any compared field. Example: active {a,
    /// b} and candidate {a unchanged, c} give 1, because b is not counted.
    /// </summary>
    private static int CountChanges(
        IReadOnlyDictionary<string, ComparablePackage> active,
        IReadOnlyDictionary<string, ComparablePackage> candidate)
    {
        var changes = 0;
        foreach (var (packageId, package) in candidate)
        {
            if (!active.TryGetValue(packageId, out var current) || current != package)
                changes++;
        }
        return changes;
    }

    /// <summary>
    /// Binds a staged package to its catalog entry by ID, publisher, version, sequence and archive
    /// digest, and requires that it reports itself compatible. Each digest and key ID must then be
    /// 64 lowercase hex characters.
    /// </summary>
    private static void ValidateCatalogPackageBindingAndThrow(
        GameAdapterCatalogV2Entry entry,
        VerifiedGameAdapterPackageV2 package)
    {
        var manifest = package.Manifest;
        if (manifest is null
            || !package.IsCompatible
            || !string.Equals(entry.PackageId, manifest.PackageId, StringComparison.Ordinal)
            || !string.Equals(entry.PublisherId, manifest.PublisherId, StringComparison.Ordinal)
            || !string.Equals(entry.PackageVersion, manifest.PackageVersion, StringComparison.Ordinal)
            || entry.PackageSequence != manifest.Sequence
            || !string.Equals(entry.ArchiveSha256, package.ArchiveSha256, StringComparison.Ordinal))
            throw new InvalidDataException("A staged signed game package does not match its catalog identity.");
        RequireLowerHex(package.SigningKeyId, "package signing key ID");
        RequireLowerHex(package.UnsignedEnvelopeSha256, "package unsigned-envelope digest");
        RequireLowerHex(package.ArchiveSha256, "package archive digest");
    }

    /// <summary>
    /// Requires exactly 64 characters from 0-9 and a-f. Uppercase hex or a shorter string fails.
    /// </summary>
    private static void RequireLowerHexToken(string value)
    {
        if (value is null || value.Length != 64 || value.Any(
                static character => character is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))))
            throw new InvalidDataException("The expected signed game package catalog token is invalid.");
    }

    /// <summary>
    /// Applies the same format rule as the token check, with the failing field named in the
    /// message.
    /// </summary>
    private static void RequireLowerHex(string value, string description)
    {
        if (value is null || value.Length != 64 || value.Any(
                static character => character is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))))
            throw new InvalidDataException($"The staged signed game package {description} is invalid.");
    }

    /// <summary>
    /// Holds the whole staged result together with its token and change count, which is what
    /// ApplyAsync later needs.
    /// </summary>
    private sealed record PendingCandidate(
        GameAdapterRepositoryV2StageResult Staged,
        string CatalogToken,
        int ChangeCount);

    private sealed record CandidateProjection(
        string CatalogToken,
        IReadOnlyDictionary<string, ComparablePackage> PackagesById);

    /// <summary>
    /// As a record struct it compares all eight fields by value, which is the != test CountChanges
    /// relies on.
    /// </summary>
    private readonly record struct ComparablePackage(
        string PackageId,
        string PublisherId,
        string SigningKeyId,
        string PackageVersion,
        long Sequence,
        string UnsignedEnvelopeSha256,
        string ArchiveSha256,
        long ArchiveLength)
    {
        /// <summary>
        /// The signing key ID and the envelope digest come from the verified package, and the other
        /// fields come from the catalog entry.
        /// </summary>
        internal static ComparablePackage From(
            GameAdapterCatalogV2Entry entry,
            VerifiedGameAdapterPackageV2 package) => new(
                entry.PackageId,
                entry.PublisherId,
                package.SigningKeyId,
                entry.PackageVersion,
                entry.PackageSequence,
                package.UnsignedEnvelopeSha256,
                entry.ArchiveSha256,
                entry.ArchiveLength);

        /// <summary>
        /// Builds the same shape from an installed package's state, so active and candidate
        /// packages compare field by field.
        /// </summary>
        internal static ComparablePackage From(
            GameAdapterRepositoryV2ActivePackage package) => new(
                package.PackageId,
                package.PublisherId,
                package.SigningKeyId,
                package.PackageVersion,
                package.Sequence,
                package.UnsignedEnvelopeSha256,
                package.ArchiveSha256,
                package.ArchiveLength);
    }
}
