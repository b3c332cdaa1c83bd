/*
 * Keeps the dedicated server's selected world pointer in ServerDescription.json consistent with
 * exactly one matching WorldDescription.json under SaveProfiles, and switches, renames or replaces
 * that world description under a recovery protocol. Publishing writes a marker holding the profile
 * id and SHA-256 fingerprints of the old and new descriptor. It then writes the descriptor, runs
 * the updater, re-reads and verifies, and deletes the marker only after that succeeds. On failure
 * it writes the original back. Later calls to Validate, Select and Rename first reconcile any
 * leftover marker. An instance made by BindToSignedProfile also checks for running WindRose
 * processes before each disk change.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Games;
using Peldedex.Service.Supervisor;
using Peldedex.Service.Firewall;

namespace Peldedex.Service;

/// <summary>Reads, validates, and atomically changes WindRose world catalog fields.</summary>
/// <remarks>
/// Peldedex treats the selected ServerDescription.json WorldIslandId as authoritative and refuses to
/// guess when multiple readable world descriptions claim it.
/// </remarks>
internal sealed class WindRoseWorldDocumentCoordinator
{
    /// <summary>
    /// Upper bound of 1 MiB (1048576 bytes) for every JSON file read here; a length of zero or
    /// anything larger is rejected before parsing.
    /// </summary>
    private const int MaximumJsonBytes = 1048576;
    /// <summary>
    /// Limits how many directories the breadth-first SaveProfiles walk may dequeue, the root
    /// included; dequeuing the 50001st throws.
    /// </summary>
    private const int MaximumDirectories = 50000;

    private readonly PeldedexPaths _paths;
    private readonly AtomicJsonStore _json;
    private readonly IWindRoseWorldDescriptionUpdater _updater;
    /// <summary>
    /// Null on instances built by the public constructor; set only by BindToSignedProfile. When
    /// set, it replaces the default save root and server document path, and supplies the
    /// declaration fingerprint every marker must carry.
    /// </summary>
    private WindRoseSignedDocumentBinding? _signedBinding;
    /// <summary>
    /// When null, EnsureSignedWriterStopped does nothing, so unbound instances skip the process
    /// checks entirely.
    /// </summary>
    private Action? _signedWriterGuard;
    private readonly IWindRoseProcessQuery _processQuery;
    private readonly IUntrackedGameProcessQuery _signedProcessQuery;

    /// <summary>
    /// Optional collaborators fall back to the system implementations; passing substitutes lets the
    /// updater and process lookups be replaced without touching disk logic.
    /// </summary>
    public WindRoseWorldDocumentCoordinator(
        PeldedexPaths paths,
        IWindRoseWorldDescriptionUpdater? updater = null,
        IWindRoseProcessQuery? processQuery = null,
        IUntrackedGameProcessQuery? signedProcessQuery = null)
    {
        _paths = paths;
        _json = new AtomicJsonStore();
        _updater = updater ?? new SystemWindRoseWorldDescriptionUpdater(_paths);
        _processQuery = processQuery ?? new SystemWindRoseProcessQuery();
        _signedProcessQuery = signedProcessQuery ?? new WindowsUntrackedGameProcessQuery();
    }

    /// <summary>
    /// Returns a new coordinator and leaves this one unbound. Only the system updater is rebound to
    /// the binding; any other updater is reused unchanged. The process queries are shared with the
    /// original instance.
    /// </summary>
    internal WindRoseWorldDocumentCoordinator BindToSignedProfile(
        ResolvedGameAdapterRuntimeProfile resolved)
    {
        var binding = WindRoseSignedDocumentBinding.Create(resolved);
        return new WindRoseWorldDocumentCoordinator(
            _paths,
            _updater is SystemWindRoseWorldDescriptionUpdater bound ? bound.Bind(binding) : _updater,
            _processQuery,
            _signedProcessQuery)
        {
            _signedBinding = binding,
            _signedWriterGuard = binding.CreateWriterGuard(
                _paths,
                _signedProcessQuery)
        };
    }

    /// <summary>
    /// Called right before each file write, updater run and marker delete in this class. It checks
    /// for a running server, runs the binding's guard, then checks again, so a server that appears
    /// while the guard runs is still caught.
    /// </summary>
    private void EnsureSignedWriterStopped()
    {
        if (_signedWriterGuard is null)
        {
            return;
        }

        if (_processQuery.IsAnyServerRunning())
        {
            throw new InvalidOperationException("Stop every WindRose process before signed document mutation.");
        }

        _signedWriterGuard();
        if (_processQuery.IsAnyServerRunning())
        {
            throw new InvalidOperationException("A WindRose writer appeared during signed document inspection.");
        }
    }

    /// <summary>
    /// Re-resolved on every access, so the reparse-point check runs each time and a bound instance
    /// reports its binding's path.
    /// </summary>
    internal string ServerDescriptionPath => ResolveServerDescriptionPath();

    /// <summary>
    /// Returns the marker's profile id without reconciling it. Only the schema version and a
    /// non-empty id are checked here, not the binding or the fingerprints; a missing marker yields
    /// null.
    /// </summary>
    internal async Task<Guid?> ReadPendingRenameProfileIdAsync(CancellationToken cancellationToken)
    {
        string marker = RecoveryMarkerPath;
        FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory, marker);
        if (!HasRecoveryMarker())
        {
            return null;
        }

        var file = new FileInfo(marker);
        if (file.Length is <= 0 or > MaximumJsonBytes)
        {
            throw new InvalidDataException("The WindRose pending rename identity is outside its bound.");
        }

        // A JSON null in the marker deserializes to null and is turned into InvalidDataException,
        // the same as other content problems.
        var pending = await _json.ReadAsync<WindRoseWorldRenameRecoveryMarker>(marker, cancellationToken)
            .ConfigureAwait(false)
            ?? throw new InvalidDataException("The WindRose pending rename identity is absent.");
        if (pending.SchemaVersion != 2 ||
            pending.ProfileId == Guid.Empty)
        {
            throw new InvalidDataException("The WindRose pending rename identity is invalid.");
        }

        return pending.ProfileId;
    }

    /// <summary>
    /// Recovery runs first, so a pending marker must reconcile or throw before validation.
    /// Resolving with required set to true throws when the selected world has zero or several
    /// matching descriptions.
    /// </summary>
    internal async Task ValidateServerDocumentAsync(CancellationToken cancellationToken)
    {
        await RecoverPendingRenameAsync(cancellationToken).ConfigureAwait(false);
        var (root, persistent) = await ReadServerDocumentAsync(cancellationToken).ConfigureAwait(false);
        string worldId = persistent["WorldIslandId"]!.GetValue<string>();
        _ = await ResolveWorldAsync(
            worldId,
            ReadDeploymentVersion(root),
            required: true,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Best-effort lookup that returns null for a missing server document or for the four listed
    /// exception types. It does not run recovery, and other exception types still propagate.
    /// </summary>
    internal async Task<WindRoseWorldSnapshot?> TryReadSelectedAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(ResolveServerDescriptionPath()))
        {
            return null;
        }

        try
        {
            var (root, persistent) = await ReadServerDocumentAsync(cancellationToken).ConfigureAwait(false);
            string worldId = persistent["WorldIslandId"]!.GetValue<string>();
            return await ResolveWorldAsync(
                worldId,
                ReadDeploymentVersion(root),
                required: false,
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (
            exception is InvalidDataException or IOException or
                UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Selection rewrites only the WorldIslandId pointer in ServerDescription.json; world
    /// descriptions are read but never changed, so no recovery marker is written for this path.
    /// </summary>
    internal async Task<WindRoseWorldSnapshot> SelectAsync(
        string worldIslandId,
        CancellationToken cancellationToken)
    {
        await RecoverPendingRenameAsync(cancellationToken).ConfigureAwait(false);
        // Checks the id shape before any server or world file is read, so malformed ids fail
        // without disk access beyond recovery.
        ValidateNativeWorldId(worldIslandId);
        string serverPath = ResolveServerDescriptionPath();
        var (root, persistent) = await ReadServerDocumentAsync(cancellationToken).ConfigureAwait(false);
        // Refuses selection unless exactly one description matches, after narrowing by the
        // deployment version of the current server document.
        var selected = await ResolveWorldAsync(
            worldIslandId,
            ReadDeploymentVersion(root),
            required: true,
            cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("The selected WindRose world description was not found.");

        // The untouched copy is taken before the pointer is changed, because root is the object
        // that gets written and later restored.
        var original = root.DeepClone();
        // Rollback is needed only once WriteAsync has completed; if the write never finished,
        // there is nothing of ours on disk to undo.
        bool published = false;
        try
        {
            // The snapshot id is the caller's validated string, so the stored pointer keeps the
            // caller's letter case.
            persistent["WorldIslandId"] = selected.WorldIslandId;
            EnsureSignedWriterStopped();
            await _json.WriteAsync(serverPath, root, cancellationToken).ConfigureAwait(false);
            published = true;
            // Re-reads from disk instead of trusting the in-memory root, and compares
            // case-insensitively because hex ids are matched that way everywhere else in this
            // class.
            var (_, verified) = await ReadServerDocumentAsync(cancellationToken).ConfigureAwait(false);
            string? verifiedWorldId = verified["WorldIslandId"]?.GetValue<string>();
            if (!string.Equals(
                verifiedWorldId,
                selected.WorldIslandId,
                StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("WindRose's active world could not be verified after the atomic update.");
            }

            return selected;
        }
        catch
        {
            // Restores with CancellationToken.None so a cancellation that caused the failure
            // cannot also stop the rollback; the guard runs again because time passed since the
            // first write.
            if (published)
            {
                EnsureSignedWriterStopped();
                await _json.WriteAsync(serverPath, original, CancellationToken.None).ConfigureAwait(false);
            }
            throw;
        }
    }

    /// <summary>
    /// The profile id is checked before recovery, and recovery is tied to that id, so a marker left
    /// by another profile throws instead of being reconciled here.
    /// </summary>
    internal async Task<WindRoseWorldSnapshot> RenameSelectedAsync(
        Guid profileId,
        string worldName,
        CancellationToken cancellationToken)
    {
        ValidateProfileId(profileId);
        await RecoverPendingRenameAsync(profileId, cancellationToken).ConfigureAwait(false);
        ValidateWorldName(worldName);

        var document = await ReadSelectedTransactionDocumentAsync(cancellationToken).ConfigureAwait(false);
        // Edits go to a deep clone so the on-disk version stays available for hashing and
        // rollback. ValidateWorldDescription returns the child node inside the clone, so setting
        // WorldName on it changes intended.
        var intended = document.Document.DeepClone().AsObject();
        var descriptor = ValidateWorldDescription(intended, document.Snapshot.WorldIslandId);
        // Stores the trimmed name; trimming only shortens the string, so the length check already
        // passed on the untrimmed value still holds when PublishDescriptorAsync checks again.
        descriptor["WorldName"] = worldName.Trim();
        return await PublishDescriptorAsync(
            profileId,
            document.Snapshot,
            document.Document,
            intended,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Resolves the selected world, then reads its full WorldDescription.json a second time, so
    /// callers get both the snapshot and the complete document for fingerprinting or editing.
    /// </summary>
    internal async Task<WindRoseWorldDocumentState> ReadSelectedTransactionDocumentAsync(
        CancellationToken cancellationToken)
    {
        var (root, persistent) = await ReadServerDocumentAsync(cancellationToken).ConfigureAwait(false);
        var selected = await ResolveWorldAsync(
            persistent["WorldIslandId"]!.GetValue<string>(),
            ReadDeploymentVersion(root),
            required: true,
            cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("WindRose's selected world description was not found.");
        var description = await ReadJsonObjectAsync(
            selected.WorldDescriptionPath,
            "WindRose WorldDescription.json",
            cancellationToken).ConfigureAwait(false);
        ValidateWorldDescription(description, selected.WorldIslandId);
        return new WindRoseWorldDocumentState(selected, description);
    }

    /// <summary>
    /// Guards a transaction against the pointer moving: the world selected now must equal the
    /// expected id, ignoring case, or it throws.
    /// </summary>
    internal async Task<WindRoseWorldDocumentState> ReadTransactionWorldDocumentAsync(
        string expectedWorldId,
        CancellationToken cancellationToken)
    {
        ValidateNativeWorldId(expectedWorldId);
        var state = await ReadSelectedTransactionDocumentAsync(cancellationToken).ConfigureAwait(false);
        if (!state.Snapshot.WorldIslandId.Equals(expectedWorldId, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("WindRose's selected world pointer changed during settings recovery.");
        }

        return state;
    }

    /// <summary>
    /// Publishes a caller-built full document for the expected world. The current on-disk document,
    /// read fresh here, becomes the rollback target and the marker's original fingerprint.
    /// </summary>
    internal async Task<WindRoseWorldSnapshot> PublishTransactionWorldDocumentAsync(
        Guid profileId,
        string expectedWorldId,
        JsonObject intendedDocument,
        CancellationToken cancellationToken)
    {
        ValidateProfileId(profileId);
        ArgumentNullException.ThrowIfNull(intendedDocument);
        var currentState = await ReadTransactionWorldDocumentAsync(expectedWorldId, cancellationToken)
            .ConfigureAwait(false);
        ValidateWorldDescription(intendedDocument, expectedWorldId);
        return await PublishDescriptorAsync(
            profileId,
            currentState.Snapshot,
            currentState.Document,
            intendedDocument,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs the marker-protected publication. The marker is written, then the intended document,
    /// then the updater. The result is re-read and must match the intended fingerprint and name
    /// before the marker is deleted. Failures either keep the marker or write the original back and
    /// verify that.
    /// </summary>
    private async Task<WindRoseWorldSnapshot> PublishDescriptorAsync(
        Guid profileId,
        WindRoseWorldSnapshot selected,
        JsonObject originalDocument,
        JsonObject intendedDocument,
        CancellationToken cancellationToken)
    {
        // ValidateWorldDescription has already required WorldName to be a string value, so these
        // reads do not fail on type, and both names pass the length and control-character rule.
        string originalName = ValidateWorldDescription(
            originalDocument,
            selected.WorldIslandId)["WorldName"]!.GetValue<string>();
        string intendedName = ValidateWorldDescription(
            intendedDocument,
            selected.WorldIslandId)["WorldName"]!.GetValue<string>();
        ValidateWorldName(originalName);
        ValidateWorldName(intendedName);

        // Recording both fingerprints and names lets recovery decide which side of the change the
        // disk is on. The id is upper-cased, and SignedDeclarationSha256 is null for unbound
        // instances.
        var marker = new WindRoseWorldRenameRecoveryMarker
        {
            ProfileId = profileId,
            WorldIslandId = selected.WorldIslandId.ToUpperInvariant(),
            OriginalWorldName = originalName,
            IntendedWorldName = intendedName,
            OriginalDescriptorSha256 = HashCanonical(originalDocument),
            IntendedDescriptorSha256 = HashCanonical(intendedDocument),
            SignedDeclarationSha256 = _signedBinding?.DeclarationSha256
        };
        // Also requires SchemaVersion, which this initializer does not set, to equal 2, and the
        // declaration fingerprint to match this instance's binding.
        ValidateRecoveryMarker(marker, profileId);
        // The marker reaches disk before the descriptor is touched, so an interruption at any
        // later step leaves evidence for RecoverPendingRenameAsync.
        await WriteRecoveryMarkerAsync(marker, cancellationToken).ConfigureAwait(false);
        bool published = false;
        try
        {
            EnsureSignedWriterStopped();
            await _json.WriteAsync(
                selected.WorldDescriptionPath,
                intendedDocument,
                cancellationToken).ConfigureAwait(false);
            published = true;
            // Checked again because the write awaited and a process could have started meanwhile.
            EnsureSignedWriterStopped();
            await _updater.ApplyAsync(
                selected.WorldDescriptionPath,
                cancellationToken).ConfigureAwait(false);

            // Verification goes back through the selected pointer, so a pointer change during
            // publication also fails here. The marker is deleted only after both fingerprint and
            // name match.
            var verified = await ReadTransactionWorldDocumentAsync(
                selected.WorldIslandId,
                cancellationToken).ConfigureAwait(false);
            RequireDescriptorState(
                verified,
                expectedHash: marker.IntendedDescriptorSha256,
                expectedName: marker.IntendedWorldName);
            DeleteRecoveryMarker();
            return verified.Snapshot;
        }
        catch (Exception originalFailure)
        {
            // Neither rollback nor marker deletion happens in this case; the marker is
            // deliberately left in place.
            if (originalFailure is WindRoseUpdaterTerminationUnconfirmedException)
            {
                throw new InvalidDataException(
                    "WindRose's world-description updater did not terminate cleanly. " +
                    "Peldedex retained the fail-closed recovery marker and will not restore, retry, or start " +
                    "WindRose while that process may still be mutating game data.",
                    originalFailure);
            }
            // WriteAsync did not complete, so only the marker needs removing. If that removal
            // fails, both failures are wrapped together; otherwise the original exception is
            // rethrown.
            if (!published)
            {
                try
                {
                    DeleteRecoveryMarker();
                }
                catch (Exception cleanupFailure) when (cleanupFailure is IOException or UnauthorizedAccessException)
                {
                    throw new InvalidDataException(
                        "WindRose world-name publication failed before changing the descriptor, but its fail-closed recovery marker could not be cleared.",
                        new AggregateException(originalFailure, cleanupFailure));
                }

                throw;
            }

            // Compensation mirrors the forward path with the original document and uses no
            // cancellation. Because marker deletion is its last step, any earlier failure leaves
            // the marker for later recovery.
            try
            {
                EnsureSignedWriterStopped();
                await _json.WriteAsync(
                    selected.WorldDescriptionPath,
                    originalDocument,
                    CancellationToken.None).ConfigureAwait(false);
                EnsureSignedWriterStopped();
                await _updater.ApplyAsync(
                    selected.WorldDescriptionPath,
                    CancellationToken.None).ConfigureAwait(false);
                var restored = await ReadTransactionWorldDocumentAsync(
                    selected.WorldIslandId,
                    CancellationToken.None).ConfigureAwait(false);
                RequireDescriptorState(
                    restored,
                    expectedHash: marker.OriginalDescriptorSha256,
                    expectedName: marker.OriginalWorldName);
                DeleteRecoveryMarker();
            }
            catch (Exception compensationFailure)
            {
                throw new InvalidDataException(
                    "WindRose's world-name update failed and its official updater could not reconcile the restored descriptor. " +
                    "Peldedex retained a fail-closed marker and will refuse to start WindRose until recovery succeeds.",
                    new AggregateException(originalFailure, compensationFailure));
            }

            // Reached only when compensation verified the original state and cleared the marker;
            // the caller still sees the original failure.
            throw;
        }
    }

    /// <summary>
    /// With no expected profile, any valid marker is accepted under its own id, subject to the
    /// binding's profile requirement.
    /// </summary>
    internal Task RecoverPendingRenameAsync(CancellationToken cancellationToken) =>
        RecoverPendingRenameAsync(expectedProfileId: null, cancellationToken);

    /// <summary>
    /// Guid.Empty is rejected with ArgumentException before any file is opened.
    /// </summary>
    internal Task RecoverPendingRenameAsync(Guid expectedProfileId, CancellationToken cancellationToken)
    {
        ValidateProfileId(expectedProfileId);
        return RecoverPendingRenameAsync((Guid?)expectedProfileId, cancellationToken);
    }

    /// <summary>
    /// Classifies the current descriptor as either the original or the intended state from the
    /// marker. It reruns the updater and verifies the descriptor still matches that same state,
    /// then removes the marker. Anything else throws and keeps the marker, which blocks later
    /// operations that recover first.
    /// </summary>
    private async Task RecoverPendingRenameAsync(
        Guid? expectedProfileId,
        CancellationToken cancellationToken)
    {
        string marker = RecoveryMarkerPath;
        if (!HasRecoveryMarker())
        {
            return;
        }

        FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory, marker);
        var file = new FileInfo(marker);
        // Besides the size bound, a marker that is itself a reparse point is refused here.
        if (file.Length is <= 0 or > MaximumJsonBytes ||
            (file.Attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidDataException(
                "WindRose's world-description recovery marker is invalid. " +
                "Peldedex will not start the server until it can be reconciled safely.");
        }

        WindRoseWorldRenameRecoveryMarker pending;
        try
        {
            pending = await _json.ReadAsync<WindRoseWorldRenameRecoveryMarker>(marker, cancellationToken)
                .ConfigureAwait(false)
                ?? throw new InvalidDataException("WindRose's world-description recovery marker is empty.");
            // When no profile is expected, the marker's id is compared with itself, so only the
            // schema, binding and field checks still apply.
            ValidateRecoveryMarker(pending, expectedProfileId ?? pending.ProfileId);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("WindRose's world-description recovery marker is invalid.", exception);
        }

        // The stored id is upper-case, but the pointer comparison ignores case, so a lower-case
        // pointer for the same world still matches.
        var current = await ReadTransactionWorldDocumentAsync(pending.WorldIslandId, cancellationToken)
            .ConfigureAwait(false);
        string currentHash = HashCanonical(current.Document);
        string currentName = current.Snapshot.WorldName;

        // For example, a crash after the intended write but before the updater matches the
        // intended fingerprint. A crash before the write matches the original. If both documents
        // are identical, both flags hold and the intended values, which are equal, are verified.
        bool isOriginal = HashesEqual(currentHash, pending.OriginalDescriptorSha256) &&
                          string.Equals(currentName, pending.OriginalWorldName, StringComparison.Ordinal);
        bool isIntended = HashesEqual(currentHash, pending.IntendedDescriptorSha256) &&
                          string.Equals(currentName, pending.IntendedWorldName, StringComparison.Ordinal);
        if (!isOriginal && !isIntended)
        {
            throw new InvalidDataException(
                "WindRose's selected world descriptor changed while an official update requires recovery.");
        }

        // Re-applying the updater for either side of the marker transition converges the descriptor.
        EnsureSignedWriterStopped();
        // The updater runs on the path from the current read, not from the marker, which stores no
        // path.
        await _updater.ApplyAsync(
            current.Snapshot.WorldDescriptionPath,
            cancellationToken).ConfigureAwait(false);
        var verified = await ReadTransactionWorldDocumentAsync(
            pending.WorldIslandId,
            cancellationToken).ConfigureAwait(false);
        RequireDescriptorState(
            verified,
            expectedHash: isIntended ? pending.IntendedDescriptorSha256 : pending.OriginalDescriptorSha256,
            expectedName: isIntended ? pending.IntendedWorldName : pending.OriginalWorldName);
        DeleteRecoveryMarker();
    }

    /// <summary>
    /// One fixed file under the data directory, so at most one marker, and therefore one pending
    /// publication, can exist at a time.
    /// </summary>
    internal string RecoveryMarkerPath => Path.Combine(
        _paths.DataDirectory,
        "State",
        "WindRose",
        "world-description-update.pending.json");

    /// <summary>
    /// A missing file or missing parent directory means no marker. A directory or reparse point at
    /// that path throws rather than returning false, so such an entry blocks every recovering
    /// caller.
    /// </summary>
    private bool HasRecoveryMarker()
    {
        string marker = RecoveryMarkerPath;
        FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory, marker);
        FileAttributes attributes;
        try
        {
            attributes = File.GetAttributes(marker);
        }
        catch (FileNotFoundException)
        {
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            return false;
        }

        if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
        {
            throw new InvalidDataException("WindRose's pending rename marker is not an ordinary file.");
        }

        return true;
    }

    /// <summary>
    /// The marker is validated once more before writing. The traversal checks run after
    /// CreateDirectory, so they inspect the directory that will actually hold the file.
    /// </summary>
    private async Task WriteRecoveryMarkerAsync(
        WindRoseWorldRenameRecoveryMarker marker,
        CancellationToken cancellationToken)
    {
        ValidateRecoveryMarker(marker, marker.ProfileId);
        string path = RecoveryMarkerPath;
        string? parent = Path.GetDirectoryName(path);
        EnsureSignedWriterStopped();
        Directory.CreateDirectory(parent!);
        FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory, parent!);
        FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory, path);
        EnsureSignedWriterStopped();
        await _json.WriteAsync(path, marker, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// File.Delete is silent when the file is already absent, so the Exists check afterwards is
    /// what confirms removal and turns a lingering file into an IOException.
    /// </summary>
    private void DeleteRecoveryMarker()
    {
        string path = RecoveryMarkerPath;
        FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory, path);
        EnsureSignedWriterStopped();
        File.Delete(path);
        if (File.Exists(path))
        {
            throw new IOException("WindRose's world-description recovery marker could not be cleared.");
        }
    }

    /// <summary>
    /// A missing server document raises InvalidOperationException, which TryReadSelectedAsync does
    /// not catch; it checks existence first instead.
    /// </summary>
    private async Task<(JsonObject Root, JsonObject PersistentServerDescription)> ReadServerDocumentAsync(
        CancellationToken cancellationToken)
    {
        string path = ResolveServerDescriptionPath();
        if (!File.Exists(path))
        {
            throw new InvalidOperationException(
                "Start WindRose once so it can generate its server identity and first world before selecting or renaming a world.");
        }

        var root = await ReadJsonObjectAsync(
            path,
            "WindRose ServerDescription.json",
            cancellationToken).ConfigureAwait(false);
        var persistent = PackageSettingsMaterializer.ValidateNativeWindRoseDocument(root);
        return (root, persistent);
    }

    private async Task<WindRoseWorldSnapshot?> ResolveWorldAsync(
        string worldIslandId,
        string? deploymentVersion,
        bool required,
        CancellationToken cancellationToken)
    {
        ValidateNativeWorldId(worldIslandId);
        var paths = DiscoverWorldDescriptionPaths(worldIslandId);
        if (paths.Count > 1 && !string.IsNullOrWhiteSpace(deploymentVersion))
        {
            paths = paths
                .Where(candidate => string.Equals(candidate.Version, deploymentVersion, StringComparison.OrdinalIgnoreCase))
                .ToArray();
        }

        if (paths.Count == 0)
        {
            if (!required)
            {
                return null;
            }

            throw new InvalidDataException(
                "The selected WindRose WorldIslandId does not have a matching WorldDescription.json in SaveProfiles.");
        }
        if (paths.Count != 1)
        {
            throw new InvalidDataException(
                "WindRose has multiple matching world descriptions, so Peldedex will not guess which version is authoritative.");
        }

        return await ReadWorldSnapshotAsync(paths[0].Path, worldIslandId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A breadth-first walk of SaveProfiles that throws on any linked child directory. It keeps a
    /// WorldDescription.json only if its folder is named after the id and its relative path ends in
    /// RocksDB_v2/[version]/Worlds/&lt;id&gt;/WorldDescription.json.
    /// </summary>
    private IReadOnlyList<WindRoseWorldCandidate> DiscoverWorldDescriptionPaths(string worldIslandId)
    {
        // A bound instance uses its binding's save root; otherwise this default layout below the
        // root directory is used.
        string saveRoot = _paths.ResolveRootRelative(
            (_signedBinding?.SaveRoot ?? "Runtime/SteamCMD/steamapps/common/Windrose Dedicated Server/R5/Saved") +
            "/SaveProfiles");
        if (!Directory.Exists(saveRoot))
        {
            return [];
        }

        FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory, saveRoot);
        var pending = new Queue<string>();
        var matches = new List<WindRoseWorldCandidate>();
        pending.Enqueue(saveRoot);
        int visited = 0;
        while (pending.Count > 0)
        {
            string directory = pending.Dequeue();
            if (++visited > MaximumDirectories)
            {
                throw new InvalidDataException(
                    $"WindRose world discovery exceeded the safe limit of {MaximumDirectories:N0} directories.");
            }

            // Children are queued before the match test, so the walk also descends below matching
            // folders and their contents count toward the directory limit.
            foreach (var child in Directory.EnumerateDirectories(directory))
            {
                if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidDataException(
                        "WindRose SaveProfiles cannot contain links or reparse points.");
                }

                pending.Enqueue(child);
            }

            string descriptionPath = Path.Combine(directory, "WorldDescription.json");
            if (!File.Exists(descriptionPath) ||
                !string.Equals(Path.GetFileName(directory), worldIslandId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Example: Profile/RocksDB_v2/1.2.3/Worlds/<id>/WorldDescription.json splits into six
            // parts. RocksDB_v2 is at index 1, Worlds at index 3, and 3 + 2 equals the last index
            // 5.
            string[] parts = Path.GetRelativePath(saveRoot, descriptionPath).Replace('\\', '/').Split('/');
            int profileIndex = Array.FindIndex(
                parts,
                segment => segment.Equals("RocksDB_v2", StringComparison.OrdinalIgnoreCase));
            if (profileIndex < 0)
            {
                continue;
            }

            int worldsIndex = Array.FindIndex(
                parts,
                profileIndex + 1,
                segment => segment.Equals("Worlds", StringComparison.OrdinalIgnoreCase));
            // Requires the id folder directly under Worlds and the file directly inside it; Worlds
            // must come after RocksDB_v2.
            if (worldsIndex < 0 || worldsIndex + 2 != parts.Length - 1 ||
                !parts[worldsIndex + 1].Equals(worldIslandId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The version is taken only when exactly one segment sits between RocksDB_v2 and
            // Worlds; RocksDB_v2/Worlds/<id> yields a null version that never survives version
            // filtering.
            string? deploymentVersion = worldsIndex == profileIndex + 2 ? parts[profileIndex + 1] : null;
            matches.Add(new WindRoseWorldCandidate(descriptionPath, deploymentVersion));
        }

        // Sorting by path makes the result order stable across runs regardless of enumeration
        // order.
        return matches.OrderBy(match => match.Path, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// The snapshot carries the caller's id string rather than the islandId read from the file,
    /// which may differ in letter case.
    /// </summary>
    private async Task<WindRoseWorldSnapshot> ReadWorldSnapshotAsync(
        string path,
        string expectedWorldId,
        CancellationToken cancellationToken)
    {
        var root = await ReadJsonObjectAsync(
            path,
            "WindRose WorldDescription.json",
            cancellationToken).ConfigureAwait(false);
        var descriptor = ValidateWorldDescription(root, expectedWorldId);
        string worldName = descriptor["WorldName"]?.GetValue<string>() ?? string.Empty;
        ValidateWorldName(worldName);
        return new WindRoseWorldSnapshot(expectedWorldId, worldName, path);
    }

    /// <summary>
    /// A missing file is reported through the size-bound message. The shared read mode lets other
    /// processes write or replace the file during parsing. Nesting is limited to 64 levels, and
    /// non-object roots are rejected.
    /// </summary>
    private async Task<JsonObject> ReadJsonObjectAsync(
        string path,
        string description,
        CancellationToken cancellationToken)
    {
        FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory, path);
        var file = new FileInfo(path);
        if (!file.Exists || file.Length is <= 0 or > MaximumJsonBytes)
        {
            throw new InvalidDataException(description + " is outside its safe size bound.");
        }

        try
        {
            await using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                bufferSize: 4096,
                useAsync: true);
            var node = await JsonNode.ParseAsync(
                stream,
                documentOptions: new JsonDocumentOptions { MaxDepth = 64 },
                cancellationToken: cancellationToken).ConfigureAwait(false);
            return node as JsonObject ?? throw new InvalidDataException(description + " must contain a JSON object.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException(description + " is not valid JSON.", exception);
        }
    }

    /// <summary>
    /// Returns the nested WorldDescription object itself, not a copy, after requiring a string
    /// islandId equal to the expected id, ignoring case, and a string WorldName.
    /// </summary>
    private static JsonObject ValidateWorldDescription(JsonObject root, string expectedWorldId)
    {
        if (root["WorldDescription"] is JsonObject descriptor &&
            descriptor["islandId"] is JsonValue id &&
            id.TryGetValue<string>(out string? actualId) &&
            string.Equals(actualId, expectedWorldId, StringComparison.OrdinalIgnoreCase) &&
            descriptor["WorldName"] is JsonValue name &&
            name.TryGetValue<string>(out _))
        {
            return descriptor;
        }

        throw new InvalidDataException(
            "WindRose WorldDescription.json does not match the selected world or has an invalid WorldName.");
    }

    /// <summary>
    /// A bound instance takes the document path from its binding; the reparse-point check runs on
    /// every resolution.
    /// </summary>
    private string ResolveServerDescriptionPath()
    {
        string path = _paths.ResolveRootRelative(
            _signedBinding?.ServerDocument ??
            "Runtime/SteamCMD/steamapps/common/Windrose Dedicated Server/R5/ServerDescription.json");
        FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory, path);
        return path;
    }

    /// <summary>
    /// Keeps the first three dot-separated parts: "1.2.3.4567" gives "1.2.3", while "1.2" or a
    /// blank value gives null, which disables version filtering.
    /// </summary>
    private static string? ReadDeploymentVersion(JsonObject root)
    {
        string? deployment = root["DeploymentId"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(deployment))
        {
            return null;
        }

        string[] parts = deployment.Split('.');
        return parts.Length < 3 ? null : string.Join('.', parts.Take(3));
    }

    /// <summary>
    /// Exactly 32 hex digits; Uri.IsHexDigit accepts both letter cases, and any other length or
    /// character throws.
    /// </summary>
    private static void ValidateNativeWorldId(string value)
    {
        if (value.Length != 32 || !value.All(Uri.IsHexDigit))
        {
            throw new InvalidDataException("WindRose WorldIslandId must be a 32-character hexadecimal identifier.");
        }
    }

    /// <summary>
    /// An empty name passes. It throws ArgumentException, not InvalidDataException, which
    /// TryReadSelectedAsync also catches.
    /// </summary>
    private static void ValidateWorldName(string value)
    {
        if (value.Length > 128 || value.Any(char.IsControl))
        {
            throw new ArgumentException("WindRose world name must contain at most 128 non-control characters.");
        }
    }

    private static void ValidateProfileId(Guid profileId)
    {
        if (profileId == Guid.Empty)
        {
            throw new ArgumentException("WindRose profile identity is required.", nameof(profileId));
        }
    }

    /// <summary>
    /// Rejects a marker whose schema, profile id or declaration fingerprint differs from this
    /// instance. Two unbound sides compare null with null and pass. It then checks the id, both
    /// names and both fingerprint formats.
    /// </summary>
    private void ValidateRecoveryMarker(
        WindRoseWorldRenameRecoveryMarker marker,
        Guid expectedProfileId)
    {
        ArgumentNullException.ThrowIfNull(marker);
        ValidateProfileId(expectedProfileId);
        _signedBinding?.RequireProfileId(expectedProfileId);
        if (marker.SchemaVersion != 2 ||
            marker.ProfileId != expectedProfileId ||
            marker.SignedDeclarationSha256 != _signedBinding?.DeclarationSha256)
        {
            throw new InvalidDataException(
                "WindRose's world-description recovery marker has an unsupported or mismatched identity.");
        }

        ValidateNativeWorldId(marker.WorldIslandId);
        ValidateWorldName(marker.OriginalWorldName);
        ValidateWorldName(marker.IntendedWorldName);
        if (!IsCanonicalSha256(marker.OriginalDescriptorSha256) ||
            !IsCanonicalSha256(marker.IntendedDescriptorSha256))
        {
            throw new InvalidDataException(
                "WindRose's world-description recovery marker has invalid document fingerprints.");
        }
    }

    /// <summary>
    /// Verification needs both the exact document fingerprint and an ordinal name match; either
    /// mismatch throws.
    /// </summary>
    private static void RequireDescriptorState(
        WindRoseWorldDocumentState state,
        string expectedHash,
        string expectedName)
    {
        if (!HashesEqual(HashCanonical(state.Document), expectedHash) ||
            !string.Equals(state.Snapshot.WorldName, expectedName, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "WindRose's world description could not be verified after publication.");
        }
    }

    /// <summary>
    /// The fingerprint depends on property order and the shared serializer options, so documents
    /// with the same content but a different property order hash differently. Convert.ToHexString
    /// yields upper-case hex.
    /// </summary>
    private static string HashCanonical(JsonObject value) =>
        Convert.ToHexString(
            SHA256.HashData(
                JsonSerializer.SerializeToUtf8Bytes(
                    value,
                    Peldedex.Core.Serialization.PeldedexJson.Options)));

    /// <summary>
    /// Malformed input returns false instead of throwing; valid inputs are compared as 32 decoded
    /// bytes with FixedTimeEquals.
    /// </summary>
    private static bool HashesEqual(string left, string right)
    {
        if (!IsCanonicalSha256(left) || !IsCanonicalSha256(right))
        {
            return false;
        }

        return CryptographicOperations.FixedTimeEquals(
            Convert.FromHexString(left),
            Convert.FromHexString(right));
    }

    /// <summary>
    /// Only upper-case hex is accepted, so a marker with lower-case fingerprints fails validation.
    /// </summary>
    private static bool IsCanonicalSha256(string? value) =>
        value is { Length: 64 } && value.All(character =>
            character is >= '0' and <= '9' or >= 'A' and <= 'F');

    /// <summary>
    /// Version is null when no segment sits between RocksDB_v2 and Worlds.
    /// </summary>
    private sealed record WindRoseWorldCandidate(string Path, string? Version);
}
