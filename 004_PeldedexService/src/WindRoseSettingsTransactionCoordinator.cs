/*
 * Coordinates one crash-recoverable change to WindRose's selected world descriptor, native server
 * settings and stored server profile for a single profile. BeginAsync checks the caller's original
 * documents against disk, then persists a private snapshot of the intended documents and a marker
 * of hashes and phase. The caller publishes world, native and profile in that order, calling the
 * matching Mark method after each, then ClearAsync. Each step re-reads all three from disk and
 * compares canonical SHA-256 hashes. RecoverOrThrowAsync either clears an untouched transaction or
 * rolls a partial one forward, and raises a recovery-required exception for any other state.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Peldedex.Core.Configuration;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.Serialization;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Games;
using Peldedex.Service.Supervisor;
using Peldedex.Service.Firewall;

namespace Peldedex.Service;

/// <summary>
/// Owns one durable private transaction spanning WindRose's selected world and native settings.
/// Recovery reconciles only the exact recorded original or intended state combination and fails closed otherwise.
/// </summary>
internal sealed class WindRoseSettingsTransactionCoordinator
{
    /// <summary>
    /// Size caps in bytes: 65,536 for the marker and 3,145,728 (3 MiB) for the snapshot, which
    /// holds full intended documents. Both are enforced before each read and after each write by
    /// EnsureBoundedOrdinaryFile.
    /// </summary>
    private const long MaximumMarkerBytes = 64L * 1024;
    private const long MaximumSnapshotBytes = 3L * 1024 * 1024;
    /// <summary>
    /// 1,048,576-byte caps for the native settings file and the profile file. The native cap also
    /// bounds the re-serialized size checked in ValidateNativeDocument.
    /// </summary>
    private const int MaximumNativeDocumentBytes = 1024 * 1024;
    private const int MaximumProfileBytes = 1024 * 1024;
    /// <summary>
    /// Besides bounding a transaction directory's entries during debris cleanup, this value 32 is
    /// also the exact length of a world island id and of the hex suffix in temporary file names.
    /// </summary>
    private const int MaximumTransactionDirectoryEntries = 32;
    /// <summary>
    /// The marker holds phase and hashes; the snapshot holds the intended documents themselves.
    /// Recovery refuses a marker without its snapshot, but deletes a snapshot without a marker as
    /// debris.
    /// </summary>
    private const string MarkerFileName = "transaction.json";
    private const string SnapshotFileName = "intended-state.private.json";

    private readonly PeldedexPaths paths;
    private readonly ServerProfileStore profileStore;
    private readonly IWindRoseProcessQuery processQuery;
    private readonly WindRoseWorldDocumentCoordinator worldCoordinator;
    /// <summary>
    /// Used for every marker, snapshot and native-settings read and write in this class.
    /// </summary>
    private readonly AtomicJsonStore jsonStore = new();
    /// <summary>
    /// Deletes go through this seam, and every delete is followed by a File.Exists check rather
    /// than relying on the call alone.
    /// </summary>
    private readonly IWindRoseSettingsTransactionFileOperations fileOperations;
    /// <summary>
    /// Null in an unbound (legacy) coordinator and set only by BindToSignedProfile. When set,
    /// markers and snapshots must carry its DeclarationSha256, profiles are checked against it, and
    /// its ServerDocument replaces the default native settings path.
    /// </summary>
    private WindRoseSignedDocumentBinding? signedBinding;
    /// <summary>
    /// Non-null exactly when signedBinding is set. It is invoked inside
    /// EnsureNoWindRoseProcessRunning, and its presence makes EnsureSignedWriterStopped repeat the
    /// process check before each write or delete.
    /// </summary>
    private Action? signedWriterGuard;
    private readonly IUntrackedGameProcessQuery signedProcessQuery;

    public WindRoseSettingsTransactionCoordinator(
        PeldedexPaths paths,
        ServerProfileStore profileStore,
        IWindRoseProcessQuery processQuery,
        WindRoseWorldDocumentCoordinator worldCoordinator,
        IWindRoseSettingsTransactionFileOperations? fileOperations = null,
        IUntrackedGameProcessQuery? signedProcessQuery = null)
    {
        this.paths = paths;
        this.profileStore = profileStore;
        this.processQuery = processQuery;
        this.worldCoordinator = worldCoordinator;
        // When the caller passes no implementations, the system file operations and the Windows
        // process query are used.
        this.fileOperations = fileOperations ?? new SystemWindRoseSettingsTransactionFileOperations();
        this.signedProcessQuery = signedProcessQuery ?? new WindowsUntrackedGameProcessQuery();
    }

    /// <summary>
    /// Returns a new coordinator instead of changing this one, so the unbound instance keeps its
    /// legacy behaviour. The world coordinator is bound to the same resolved profile, and the
    /// writer guard is built from the binding with the shared process query.
    /// </summary>
    internal WindRoseSettingsTransactionCoordinator BindToSignedProfile(ResolvedGameAdapterRuntimeProfile resolved)
    {
        var binding = WindRoseSignedDocumentBinding.Create(resolved);
        return new(paths, profileStore, processQuery,
            worldCoordinator.BindToSignedProfile(resolved), fileOperations, signedProcessQuery)
        {
            signedBinding = binding,
            signedWriterGuard = binding.CreateWriterGuard(paths, signedProcessQuery)
        };
    }

    /// <summary>
    /// In legacy mode the profile is checked by TrustedWindRoseProfile; in signed mode it must
    /// satisfy the binding instead. This applies to caller profiles, the profile read back from
    /// disk, and the snapshot's intended profile.
    /// </summary>
    private void RequireOperationProfile(ServerProfile profile)
    {
        var binding = signedBinding;
        if(binding is null)
        {
            TrustedWindRoseProfile.Validate(profile);
            return;
        }
        binding.RequireProfile(profile);
    }

    /// <summary>
    /// Durably prepares an exact rollback snapshot before the world descriptor is overwritten.
    /// </summary>
    internal async Task<WindRoseSettingsTransactionHandle> BeginAsync(
        ServerProfile originalProfile,
        ServerProfile intendedProfile,
        JsonObject originalServerDescription,
        JsonObject intendedServerDescription,
        string intendedWorldName,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(originalProfile);
        ArgumentNullException.ThrowIfNull(intendedProfile);
        ArgumentNullException.ThrowIfNull(originalServerDescription);
        ArgumentNullException.ThrowIfNull(intendedServerDescription);
        RequireOperationProfile(originalProfile);
        RequireOperationProfile(intendedProfile);
        // Both profiles must share one non-empty id, because the transaction directory, the
        // profile file and the marker are all keyed by it.
        if(originalProfile.Id == Guid.Empty || intendedProfile.Id != originalProfile.Id)
            throw new InvalidDataException("A WindRose settings transaction requires one exact profile identity.");
        ValidateNativeDocument(originalServerDescription);
        ValidateNativeDocument(intendedServerDescription);
        // The intended native settings are checked against the intended profile here, so the
        // snapshot never records a pair that ValidateSnapshot would later reject.
        ValidateIntendedAlignment(intendedProfile, intendedServerDescription);
        ValidateWorldName(intendedWorldName);
        EnsureNoWindRoseProcessRunning();

        var profileId = originalProfile.Id;
        // Creates the per-profile directory under the transaction root. A marker or snapshot
        // already there means an earlier change was never completed or cleared, so a new one is
        // refused until RecoverOrThrowAsync runs.
        EnsureStatePathsSafe(profileId, createDirectory: true);
        var markerPath = GetMarkerPath(profileId);
        var snapshotPath = GetSnapshotPath(profileId);
        if(File.Exists(markerPath) || File.Exists(snapshotPath))
            throw new InvalidOperationException(
                "A prior WindRose settings transaction requires recovery before another settings change can begin.");

        // The selected world is read here. Its island id must match the caller's original native
        // WorldIslandId, compared case-insensitively, so the renamed world is the one the native
        // settings point to.
        var originalWorld = await worldCoordinator.ReadSelectedTransactionDocumentAsync(cancellationToken)
            .ConfigureAwait(false);
        if(!PackageSettingsMaterializer.ValidateNativeWindRoseDocument(originalServerDescription)["WorldIslandId"]!
                .GetValue<string>().Equals(originalWorld.Snapshot.WorldIslandId,
                    StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("WindRose's native settings and selected world pointer do not agree.");
        // Disk is read again and compared with the caller's originals. A concurrent edit between
        // the caller's read and this point makes a hash differ. The firewall flag is also
        // compared, because IsOriginalProfile checks it beside the hash.
        var current = await ReadCurrentStateAsync(profileId, originalWorld.Snapshot.WorldIslandId,
            cancellationToken).ConfigureAwait(false);
        var originalNativeSha256 = HashCanonical(originalServerDescription);
        var originalProfileSha256 = HashCanonical(originalProfile);
        var originalWorldSha256 = HashCanonical(originalWorld.Document);
        if(!HashesEqual(current.WorldSha256, originalWorldSha256)
            || !HashesEqual(current.NativeSha256, originalNativeSha256)
            || !HashesEqual(current.ProfileSha256, originalProfileSha256)
            || current.Profile.AllowPublicFirewallProfile != originalProfile.AllowPublicFirewallProfile)
            throw new InvalidDataException(
                "WindRose settings changed before the durable transaction could be prepared.");
        // Intended documents are deep clones, so later changes to the caller's JsonObjects cannot
        // alter what is hashed and stored. The world document differs from the original only in
        // WorldName, which gets the trimmed name: "  Isle " becomes "Isle" both here and in the
        // marker.
        var intendedServer = intendedServerDescription.DeepClone().AsObject();
        var intendedWorld = originalWorld.Document.DeepClone().AsObject();
        SetWorldName(intendedWorld, originalWorld.Snapshot.WorldIslandId, intendedWorldName.Trim());
        // The with-expression makes a shallow record copy. Its hash and firewall flag are what the
        // marker and snapshot record.
        var intendedProfileCopy = intendedProfile with { };
        var transactionId = Guid.NewGuid();
        // The snapshot carries only intended documents, so recovery can roll forward to them but
        // has no original content to restore.
        var snapshot = new WindRoseSettingsRecoverySnapshot
        {
            TransactionId = transactionId,
            ProfileId = profileId,
            IntendedServerDescription = intendedServer,
            IntendedWorldDescription = intendedWorld,
            IntendedServerProfile = intendedProfileCopy,
            SignedDeclarationSha256 = signedBinding?.DeclarationSha256
        };
        // The phase starts at Prepared, and the island id is stored uppercased. Separate original
        // and intended hashes for world, native and profile let recovery classify each of the
        // three on its own.
        var marker = new WindRoseSettingsTransactionMarker
        {
            TransactionId = transactionId,
            ProfileId = profileId,
            Phase = WindRoseSettingsTransactionPhase.Prepared,
            WorldIslandId = originalWorld.Snapshot.WorldIslandId.ToUpperInvariant(),
            OriginalWorldName = originalWorld.Snapshot.WorldName,
            IntendedWorldName = intendedWorldName.Trim(),
            OriginalWorldDescriptionSha256 = originalWorldSha256,
            IntendedWorldDescriptionSha256 = HashCanonical(intendedWorld),
            OriginalServerDescriptionSha256 = originalNativeSha256,
            IntendedServerDescriptionSha256 = HashCanonical(intendedServer),
            OriginalServerProfileSha256 = originalProfileSha256,
            IntendedServerProfileSha256 = HashCanonical(intendedProfileCopy),
            OriginalAllowPublicFirewallProfile = originalProfile.AllowPublicFirewallProfile,
            IntendedAllowPublicFirewallProfile = intendedProfileCopy.AllowPublicFirewallProfile,
            SignedDeclarationSha256 = signedBinding?.DeclarationSha256
        };
        // Both records are validated before writing, so a marker or snapshot that could not be
        // read back is never written.
        ValidateMarker(marker, profileId, transactionId);
        ValidateSnapshot(snapshot, marker);

        // The snapshot is written before the marker, so any marker on disk has its snapshot beside
        // it. The closing ReadTransactionAsync re-reads and re-validates both as persisted.
        try
        {
            EnsureSignedWriterStopped();
            await jsonStore.WriteAsync(snapshotPath, snapshot, cancellationToken).ConfigureAwait(false);
            EnsureBoundedOrdinaryFile(snapshotPath, MaximumSnapshotBytes);
            EnsureSignedWriterStopped();
            await jsonStore.WriteAsync(markerPath, marker, cancellationToken).ConfigureAwait(false);
            EnsureBoundedOrdinaryFile(markerPath, MaximumMarkerBytes);
            await ReadTransactionAsync(profileId, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // The snapshot is deleted only once the marker's delete call returned, so a marker
            // never sits alone. A leftover snapshot is handled later as an orphan.
            if(TryDeletePreparedFile(markerPath))
                TryDeletePreparedFile(snapshotPath);
            TryDeleteEmptyTransactionDirectory(profileId);
            throw;
        }
        // The handle carries the transaction and profile ids that each later step matches against
        // the marker through RequireHandle.
        return new(transactionId, profileId);
    }

    /// <summary>
    /// Advances durable authority only after the verified intended world document already exists.
    /// </summary>
    internal async Task MarkWorldPublishedAsync(WindRoseSettingsTransactionHandle handle,
        CancellationToken cancellationToken)
    {
        await RunDurableBoundaryAsync(
            () => MarkWorldPublishedCoreAsync(handle, cancellationToken),
            "WindRose's durable world-publication checkpoint could not be verified.",
            cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Accepts Prepared or an already WorldPublished marker, so repeating this step is allowed.
    /// Because &amp;&amp; binds tighter than ||, the check requires the intended world, with native
    /// and profile each in either their original or intended state.
    /// </summary>
    private async Task MarkWorldPublishedCoreAsync(WindRoseSettingsTransactionHandle handle,
        CancellationToken cancellationToken)
    {
        EnsureNoWindRoseProcessRunning();
        var transaction = await ReadTransactionAsync(handle.ProfileId, cancellationToken)
            .ConfigureAwait(false);
        RequireHandle(transaction.Marker, handle);
        if(transaction.Marker.Phase is not (
            WindRoseSettingsTransactionPhase.Prepared
            or WindRoseSettingsTransactionPhase.WorldPublished))
            throw new InvalidDataException(
                "The WindRose settings transaction cannot publish world state in its current phase.");
        var current = await ReadCurrentStateAsync(handle.ProfileId, transaction.Marker.WorldIslandId,
            cancellationToken).ConfigureAwait(false);
        if(!IsIntendedWorld(current, transaction.Marker)
            || !HashesEqual(current.NativeSha256,
                transaction.Marker.OriginalServerDescriptionSha256)
                && !HashesEqual(current.NativeSha256,
                    transaction.Marker.IntendedServerDescriptionSha256)
            || !IsOriginalProfile(current, transaction.Marker)
                && !IsIntendedProfile(current, transaction.Marker))
            throw new InvalidDataException(
                "WindRose world settings could not be verified at the durable publication boundary.");
        // Only the phase changes; the with-expression keeps every hash, and WriteMarkerAsync
        // revalidates the marker before writing.
        await WriteMarkerAsync(
            transaction.Marker with { Phase = WindRoseSettingsTransactionPhase.WorldPublished },
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Advances durable authority only after the verified intended native settings already exist.
    /// </summary>
    internal async Task MarkNativePublishedAsync(WindRoseSettingsTransactionHandle handle,
        CancellationToken cancellationToken)
    {
        await RunDurableBoundaryAsync(
            () => MarkNativePublishedCoreAsync(handle, cancellationToken),
            "WindRose's durable native-publication checkpoint could not be verified.",
            cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Accepts any phase up to NativePublished, so the world checkpoint need not have been written.
    /// Requires the intended world and intended native settings, with the profile still original or
    /// already intended.
    /// </summary>
    private async Task MarkNativePublishedCoreAsync(WindRoseSettingsTransactionHandle handle,
        CancellationToken cancellationToken)
    {
        EnsureNoWindRoseProcessRunning();
        var transaction = await ReadTransactionAsync(handle.ProfileId, cancellationToken)
            .ConfigureAwait(false);
        RequireHandle(transaction.Marker, handle);
        if(transaction.Marker.Phase is not (
            WindRoseSettingsTransactionPhase.Prepared
            or WindRoseSettingsTransactionPhase.WorldPublished
            or WindRoseSettingsTransactionPhase.NativePublished))
            throw new InvalidDataException(
                "The WindRose settings transaction cannot publish native state in its current phase.");
        var current = await ReadCurrentStateAsync(handle.ProfileId, transaction.Marker.WorldIslandId,
            cancellationToken).ConfigureAwait(false);
        if(!IsIntendedWorld(current, transaction.Marker)
            || !IsIntendedNative(current, transaction.Marker)
            || !IsOriginalProfile(current, transaction.Marker)
                && !IsIntendedProfile(current, transaction.Marker))
            throw new InvalidDataException(
                "WindRose native settings could not be verified at the durable publication boundary.");
        await WriteMarkerAsync(
            transaction.Marker with { Phase = WindRoseSettingsTransactionPhase.NativePublished },
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Advances durable authority only after the profile has been published and verified.
    /// </summary>
    internal async Task MarkProfilePublishedAsync(WindRoseSettingsTransactionHandle handle,
        CancellationToken cancellationToken)
    {
        await RunDurableBoundaryAsync(
            () => MarkProfilePublishedCoreAsync(handle, cancellationToken),
            "WindRose's durable profile-publication checkpoint could not be verified.",
            cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Only NativePublished or ProfilePublished is accepted, and world, native and profile must all
    /// match their intended hashes.
    /// </summary>
    private async Task MarkProfilePublishedCoreAsync(WindRoseSettingsTransactionHandle handle,
        CancellationToken cancellationToken)
    {
        EnsureNoWindRoseProcessRunning();
        var transaction = await ReadTransactionAsync(handle.ProfileId, cancellationToken)
            .ConfigureAwait(false);
        RequireHandle(transaction.Marker, handle);
        if(transaction.Marker.Phase is not (
            WindRoseSettingsTransactionPhase.NativePublished
            or WindRoseSettingsTransactionPhase.ProfilePublished))
            throw new InvalidDataException(
                "The WindRose settings transaction cannot publish profile state in its current phase.");
        var current = await ReadCurrentStateAsync(handle.ProfileId, transaction.Marker.WorldIslandId,
            cancellationToken).ConfigureAwait(false);
        RequireIntendedState(current, transaction.Marker);
        await WriteMarkerAsync(
            transaction.Marker with { Phase = WindRoseSettingsTransactionPhase.ProfilePublished },
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reconciles only an exact verified authority split, whether orphaned or profile-bound.
    /// Files are cleared last so a failure retains the original or mandatory intended state.
    /// </summary>
    internal async Task<WindRoseSettingsRecoveryOutcome> RecoverOrThrowAsync(
        Guid profileId, CancellationToken cancellationToken)
    {
        // Listed failures, including those from nested reads, surface as one recovery-required
        // exception. Cancellation passes through only when this token was actually cancelled, and
        // exceptions that already require recovery are not wrapped twice.
        try
        {
            return await RecoverCoreAsync(profileId, cancellationToken).ConfigureAwait(false);
        }
        catch(OperationCanceledException) when(cancellationToken.IsCancellationRequested)
        {
            throw;
        }
        catch(WindRoseSettingsRecoveryRequiredException)
        {
            throw;
        }
        catch(Exception exception) when(exception is ArgumentException or InvalidOperationException
            or InvalidDataException or IOException or UnauthorizedAccessException)
        {
            throw RecoveryRequired(
                "WindRose's durable settings transaction could not be read, classified, or reconciled safely.",
                exception);
        }
    }

    /// <summary>
    /// Returns NoTransaction when neither file exists, without checking processes. Otherwise it
    /// clears an orphan snapshot, or settles the world coordinator's pending rename, classifies
    /// world, native and profile against the marker, and then either clears or rolls each original
    /// part forward.
    /// </summary>
    private async Task<WindRoseSettingsRecoveryOutcome> RecoverCoreAsync(Guid profileId,
        CancellationToken cancellationToken)
    {
        EnsureProfileId(profileId);
        EnsureStatePathsSafe(profileId, createDirectory: false);
        var markerExists = File.Exists(GetMarkerPath(profileId));
        var snapshotExists = File.Exists(GetSnapshotPath(profileId));
        if(!markerExists && !snapshotExists) return WindRoseSettingsRecoveryOutcome.NoTransaction;
        EnsureNoWindRoseProcessRunning();

        // A snapshot without a marker arises when BeginAsync failed before writing the marker, or
        // when a clear removed the marker but not the snapshot. In neither case does it record a
        // published change, so it is deleted once its binding is checked.
        if(!markerExists)
        {
            var orphanPath = GetSnapshotPath(profileId);
            EnsureBoundedOrdinaryFile(orphanPath, MaximumSnapshotBytes);
            var binding = signedBinding;
            if(binding is not null)
            {
                var orphan = await jsonStore.ReadAsync<WindRoseSettingsRecoverySnapshot>(
                    orphanPath, cancellationToken).ConfigureAwait(false)
                    ?? throw RecoveryRequired("The signed WindRose orphan snapshot is missing.", null);
                if(orphan.SignedDeclarationSha256 != binding.DeclarationSha256 || orphan.ProfileId != profileId)
                    throw RecoveryRequired(
                        "The WindRose orphan snapshot is not bound to the current signed declaration.", null);
                binding.RequireProfile(orphan.IntendedServerProfile);
            }
            else if(!RequirePendingBindingBeforeCleanup(profileId))
            {
                throw RecoveryRequired("A signed WindRose snapshot requires its exact package binding.", null);
            }
            EnsureSignedWriterStopped();
            fileOperations.DeleteFile(orphanPath);
            if(File.Exists(orphanPath))
                throw RecoveryRequired(
                    "WindRose's orphaned private recovery snapshot could not be cleared.", null);
            TryDeleteEmptyTransactionDirectory(profileId);
            return WindRoseSettingsRecoveryOutcome.NoTransaction;
        }

        // The marker is read before the snapshot's absence is reported, so a malformed marker is
        // reported as such. A marker whose snapshot is gone cannot be reconciled, because the
        // intended documents exist only in the snapshot.
        var marker = await ReadMarkerAsync(profileId, cancellationToken).ConfigureAwait(false);
        if(!snapshotExists)
            throw RecoveryRequired(
                "The prepared WindRose settings transaction is missing its private recovery snapshot.", null);
        var snapshot = await ReadSnapshotAsync(profileId, marker, cancellationToken).ConfigureAwait(false);

        // The world coordinator's own pending rename is reconciled first, so the world hash read
        // next reflects a settled descriptor.
        try
        {
            EnsureNoWindRoseProcessRunning();
            await worldCoordinator.RecoverPendingRenameAsync(profileId, cancellationToken)
                .ConfigureAwait(false);
        }
        catch(WindRoseSettingsRecoveryRequiredException)
        {
            throw;
        }
        catch(Exception exception)
            when(exception is ArgumentException or InvalidDataException or IOException
                or UnauthorizedAccessException)
        {
            throw RecoveryRequired(
                "WindRose's selected-world recovery could not be reconciled with its durable settings transaction.",
                exception);
        }

        var current = await ReadCurrentStateAsync(profileId, marker.WorldIslandId, cancellationToken)
            .ConfigureAwait(false);
        // World, native and profile must each match either the original or the intended hash.
        // Anything else, such as an unrelated edit, stops recovery before any file changes. World
        // matches also compare the name; profile matches also compare the firewall flag.
        var originalWorld = IsOriginalWorld(current, marker);
        var intendedWorld = IsIntendedWorld(current, marker);
        var originalNative = IsOriginalNative(current, marker);
        var intendedNative = IsIntendedNative(current, marker);
        var originalProfile = IsOriginalProfile(current, marker);
        var intendedProfile = IsIntendedProfile(current, marker);
        if(!originalWorld && !intendedWorld
            || !originalNative && !intendedNative
            || !originalProfile && !intendedProfile)
            throw RecoveryRequired(
                "WindRose settings recovery found an unknown, partial, or unverifiable world, native, or profile authority state.",
                null);

        // Nothing was published, so only the transaction files are removed and the original state
        // stands.
        if(originalWorld && originalNative && originalProfile)
        {
            await ClearFilesAsync(profileId, cancellationToken).ConfigureAwait(false);
            return WindRoseSettingsRecoveryOutcome.OriginalState;
        }

        // Everything is already published. The marker is advanced to ProfilePublished first, so
        // the durable record shows completion even if the clear below fails.
        if(intendedWorld && intendedNative && intendedProfile)
        {
            if(marker.Phase != WindRoseSettingsTransactionPhase.ProfilePublished)
                await WriteMarkerAsync(
                    marker with { Phase = WindRoseSettingsTransactionPhase.ProfilePublished },
                    cancellationToken).ConfigureAwait(false);
            await ClearFilesAsync(profileId, cancellationToken).ConfigureAwait(false);
            return WindRoseSettingsRecoveryOutcome.IntendedState;
        }

        // Mixed states are completed forward in the normal order: world, then native, then
        // profile. Each part is rewritten only if it is still original, and disk is re-read and
        // verified before the next part. Example: an intended world with original native and
        // profile leads to writing native, then profile.
        try
        {
            if(originalWorld)
            {
                EnsureNoWindRoseProcessRunning();
                await worldCoordinator.PublishTransactionWorldDocumentAsync(profileId, marker.WorldIslandId,
                    snapshot.IntendedWorldDescription, cancellationToken).ConfigureAwait(false);
            }
            current = await ReadCurrentStateAsync(profileId, marker.WorldIslandId, cancellationToken)
                .ConfigureAwait(false);
            if(!IsIntendedWorld(current, marker))
                throw RecoveryRequired(
                    "WindRose settings recovery could not verify the intended world descriptor.", null);

            if(originalNative)
            {
                EnsureNoWindRoseProcessRunning();
                await WriteIntendedNativeAsync(snapshot, cancellationToken).ConfigureAwait(false);
            }
            current = await ReadCurrentStateAsync(profileId, marker.WorldIslandId, cancellationToken)
                .ConfigureAwait(false);
            if(!IsIntendedNative(current, marker))
                throw RecoveryRequired(
                    "WindRose settings recovery could not verify the intended native settings.", null);

            if(originalProfile)
            {
                EnsureNoWindRoseProcessRunning();
                await profileStore.SaveAsync(snapshot.IntendedServerProfile, cancellationToken)
                    .ConfigureAwait(false);
            }
            current = await ReadCurrentStateAsync(profileId, marker.WorldIslandId, cancellationToken)
                .ConfigureAwait(false);
            RequireIntendedState(current, marker);
            // Marked ProfilePublished before clearing, so an interrupted clear leaves a completed
            // record behind.
            await WriteMarkerAsync(
                marker with { Phase = WindRoseSettingsTransactionPhase.ProfilePublished },
                cancellationToken).ConfigureAwait(false);
            await ClearFilesAsync(profileId, cancellationToken).ConfigureAwait(false);
            return WindRoseSettingsRecoveryOutcome.IntendedState;
        }
        catch(WindRoseSettingsRecoveryRequiredException)
        {
            throw;
        }
        catch(Exception exception)
            when(exception is ArgumentException or InvalidDataException or IOException
                or UnauthorizedAccessException)
        {
            throw RecoveryRequired(
                "WindRose settings recovery could not reconcile the verified authority split.", exception);
        }
    }

    /// <summary>
    /// Final step of the normal path. It requires the ProfilePublished phase and the full intended
    /// state on disk before it removes the files.
    /// </summary>
    internal async Task ClearAsync(WindRoseSettingsTransactionHandle handle,
        CancellationToken cancellationToken)
    {
        await RunDurableBoundaryAsync(
            () => ClearCoreAsync(handle, cancellationToken),
            "WindRose's completed durable settings transaction could not be cleared safely.",
            cancellationToken).ConfigureAwait(false);
    }
    private async Task ClearCoreAsync(WindRoseSettingsTransactionHandle handle,
        CancellationToken cancellationToken)
    {
        EnsureNoWindRoseProcessRunning();
        var transaction = await ReadTransactionAsync(handle.ProfileId, cancellationToken)
            .ConfigureAwait(false);
        RequireHandle(transaction.Marker, handle);
        if(transaction.Marker.Phase != WindRoseSettingsTransactionPhase.ProfilePublished)
            throw new InvalidOperationException(
                "WindRose settings cannot clear its durable marker before profile publication.");
        var current = await ReadCurrentStateAsync(handle.ProfileId, transaction.Marker.WorldIslandId,
            cancellationToken).ConfigureAwait(false);
        RequireIntendedState(current, transaction.Marker);
        await ClearFilesAsync(handle.ProfileId, cancellationToken).ConfigureAwait(false);
    }

    internal string GetMarkerPath(Guid profileId)
        => Path.Combine(GetTransactionDirectory(profileId), MarkerFileName);

    internal string GetSnapshotPath(Guid profileId)
        => Path.Combine(GetTransactionDirectory(profileId), SnapshotFileName);

    /// <summary>
    /// Scans the transaction root and returns, sorted, the ids of profile directories that still
    /// hold a marker or snapshot. Enumeration is capped with Take, so 1025 entries reveal more than
    /// 1024 without reading the rest. Each entry must be a non-link directory named by a GUID in
    /// exact lowercase N form (32 hex digits, no hyphens); anything else stops the scan.
    /// </summary>
    internal IReadOnlyList<Guid> DiscoverPendingProfileIds()
    {
        var root = GetTransactionRoot();
        FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, root);
        if(!Directory.Exists(root)) return [];
        var rootDirectory = new DirectoryInfo(root);
        if((rootDirectory.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException(
                "WindRose's settings transaction root cannot be a link or reparse point.");
        var entries = rootDirectory.EnumerateFileSystemInfos().Take(1025)
            .ToArray();
        if(entries.Length > 1024)
            throw new InvalidDataException(
                "WindRose's settings transaction root exceeds its safe entry bound.");
        var profiles = new List<Guid>(entries.Length);
        foreach(var entry in entries)
        {
            if(entry is not DirectoryInfo directory
                || (entry.Attributes & FileAttributes.ReparsePoint) != 0
                || !Guid.TryParseExact(entry.Name, "N", out var profileId)
                || !string.Equals(entry.Name, profileId.ToString("N"), StringComparison.Ordinal))
                throw new InvalidDataException(
                    "WindRose's settings transaction root contains an unexpected or unsafe entry.");
            FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, directory.FullName);
            // Temporary-file debris is removed only when the pending files allow cleanup.
            // Otherwise it stays, and the children check below reports the directory.
            if(RequirePendingBindingBeforeCleanup(profileId))
                RemoveAtomicWriteDebris(directory);
            // After cleanup a directory may hold only the marker and the snapshot as ordinary
            // files; Take(3) detects a third entry. Empty directories are not reported.
            var children = directory.EnumerateFileSystemInfos()
                .Take(3).ToArray();
            if(children.Length > 2
                || children.Any(child => child is not FileInfo
                    || (child.Attributes & FileAttributes.ReparsePoint) != 0
                    || child.Name != MarkerFileName && child.Name != SnapshotFileName))
                throw new InvalidDataException(
                    "A WindRose settings transaction directory contains an unexpected or unsafe entry.");
            if(children.Length != 0) profiles.Add(profileId);
        }
        return profiles.Order().ToArray();
    }

    /// <summary>
    /// Returns true when this coordinator may clean a profile's pending files, and false when a
    /// legacy coordinator finds a file naming a signed declaration. In signed mode it throws
    /// instead when a file is not a JSON object, lacks the binding's declaration, or belongs to
    /// another profile. Absent files are skipped, so with neither file present the result is true.
    /// </summary>
    private bool RequirePendingBindingBeforeCleanup(Guid profileId)
    {
        foreach(var item in new[]
        {
            (Path: GetMarkerPath(profileId), Maximum: MaximumMarkerBytes),
            (Path: GetSnapshotPath(profileId), Maximum: MaximumSnapshotBytes)
        })
        {
            if(!File.Exists(item.Path)) continue;
            FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, item.Path);
            EnsureBoundedOrdinaryFile(item.Path, item.Maximum);
            try
            {
                // The file is read whole after the size checks. A length outside 1..maximum, or a
                // byte after the expected end, means the file changed during inspection.
                using var stream = new FileStream(item.Path, FileMode.Open, FileAccess.Read,
                    FileShare.Read);
                if(stream.Length <= 0 || stream.Length > item.Maximum)
                    throw RecoveryRequired("The pending WindRose state is outside its safe bound.",
                        null);
                var bytes = new byte[checked((int)stream.Length)];
                stream.ReadExactly(bytes);
                if(stream.ReadByte() != -1 || stream.Length != bytes.Length)
                    throw RecoveryRequired("The pending WindRose state changed during inspection.",
                        null);
                using var document = JsonDocument.Parse(bytes);
                if(document.RootElement.ValueKind != JsonValueKind.Object)
                {
                    if(signedBinding is not null)
                        throw RecoveryRequired("The signed WindRose pending state is not an object.",
                            null);
                    continue;
                }
                // The raw JSON property name is checked, so this works without deserializing into
                // the marker or snapshot type.
                var hasDeclaration = document.RootElement
                    .TryGetProperty("signedDeclarationSha256", out var declaration);
                if(signedBinding is not null)
                {
                    signedBinding.RequireProfileId(profileId);
                    if(!hasDeclaration || declaration.ValueKind != JsonValueKind.String
                        || declaration.GetString() != signedBinding.DeclarationSha256)
                        throw RecoveryRequired(
                            "The pending WindRose state belongs to a different or unbound declaration.",
                            null);
                }
                else if(hasDeclaration)
                {
                    return false;
                }
            }
            catch(JsonException) when(signedBinding is null)
            {
                // Pure or legacy debris does not start authority. Removing it is safe only while legacy mode
                // remains active; a corrupt signed marker/snapshot always reaches the fail-closed path above.
            }
        }
        return true;
    }

    /// <summary>
    /// Deletes temporary files left beside the marker and snapshot in a directory of at most 32
    /// entries, keeping the marker and snapshot. Every other entry must be a non-link file with the
    /// temporary name pattern and a size within its destination's cap, or the cleanup stops.
    /// </summary>
    private void RemoveAtomicWriteDebris(DirectoryInfo directory)
    {
        var children = directory.EnumerateFileSystemInfos()
            .Take(MaximumTransactionDirectoryEntries + 1).ToArray();
        if(children.Length > MaximumTransactionDirectoryEntries)
            throw new InvalidDataException(
                "A WindRose settings transaction directory exceeds its safe entry bound.");
        foreach(var child in children)
        {
            if(child.Name is MarkerFileName or SnapshotFileName) continue;
            if(child is not FileInfo { Attributes: var attributes } file
                || (attributes & FileAttributes.ReparsePoint) != 0
                || !TryGetAtomicTemporaryFileLimit(file.Name, out var maximumBytes))
                throw new InvalidDataException(
                    "A WindRose settings transaction directory contains an unexpected or unsafe entry.");
            FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, file.FullName);
            // Refresh re-reads the attributes and length, so the size check sees the file as it is
            // now.
            file.Refresh();
            if(!file.Exists || file.Length > maximumBytes)
                throw new InvalidDataException(
                    "A WindRose settings atomic-write temporary file is missing or exceeds its safe size bound.");
            EnsureSignedWriterStopped();
            fileOperations.DeleteFile(file.FullName);
            if(File.Exists(file.FullName) || Directory.Exists(file.FullName))
                throw new IOException(
                    "A WindRose settings atomic-write temporary file could not be cleared.");
        }
    }

    /// <summary>
    /// Maps a temporary name to its destination's cap: 65,536 bytes for the marker, 3 MiB for the
    /// snapshot.
    /// </summary>
    private static bool TryGetAtomicTemporaryFileLimit(string fileName, out long maximumBytes)
    {
        if(TryMatchAtomicTemporaryFileName(fileName, MarkerFileName))
        {
            maximumBytes = MaximumMarkerBytes;
            return true;
        }
        if(TryMatchAtomicTemporaryFileName(fileName, SnapshotFileName))
        {
            maximumBytes = MaximumSnapshotBytes;
            return true;
        }
        maximumBytes = 0;
        return false;
    }

    /// <summary>
    /// Matches only '.' + destination + '.' + 32 lowercase hex digits + ".tmp". For the marker that
    /// is ".transaction.json." (18 chars) + 32 + 4 = 54 characters; uppercase hex or any other
    /// length is rejected.
    /// </summary>
    private static bool TryMatchAtomicTemporaryFileName(string fileName, string destinationFileName)
    {
        var prefix = $".{destinationFileName}.";
        if(!fileName.StartsWith(prefix, StringComparison.Ordinal)
            || !fileName.EndsWith(".tmp", StringComparison.Ordinal)
            || fileName.Length != prefix.Length + MaximumTransactionDirectoryEntries + ".tmp".Length)
            return false;
        var randomSuffix = fileName.AsSpan(prefix.Length, MaximumTransactionDirectoryEntries);
        foreach(var character in randomSuffix)
        {
            if(character is not ((>= '0' and <= '9') or (>= 'a' and <= 'f')))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Reads the marker, then the snapshot checked against that marker. Failures in either read
    /// already arrive as recovery-required exceptions.
    /// </summary>
    private async Task<TransactionState> ReadTransactionAsync(Guid profileId,
        CancellationToken cancellationToken)
    {
        var marker = await ReadMarkerAsync(profileId, cancellationToken).ConfigureAwait(false);
        var snapshot = await ReadSnapshotAsync(profileId, marker, cancellationToken).ConfigureAwait(false);
        return new(marker, snapshot);
    }

    /// <summary>
    /// The marker's own TransactionId is passed as the expected one, so this checks the profile id,
    /// schema, phase and hash format. Callers compare transaction ids separately through
    /// RequireHandle.
    /// </summary>
    private async Task<WindRoseSettingsTransactionMarker> ReadMarkerAsync(Guid profileId,
        CancellationToken cancellationToken)
    {
        try
        {
            EnsureStatePathsSafe(profileId, createDirectory: false);
            var markerPath = GetMarkerPath(profileId);
            EnsureBoundedOrdinaryFile(markerPath, MaximumMarkerBytes);
            var marker = await jsonStore.ReadAsync<WindRoseSettingsTransactionMarker>(
                markerPath, cancellationToken).ConfigureAwait(false)
                ?? throw RecoveryRequired("The WindRose settings transaction marker is missing.", null);
            ValidateMarker(marker, profileId, marker.TransactionId);
            return marker;
        }
        catch(WindRoseSettingsRecoveryRequiredException)
        {
            throw;
        }
        catch(Exception exception)
            when(exception is ArgumentException or InvalidDataException or IOException
                or UnauthorizedAccessException)
        {
            throw RecoveryRequired(
                "The WindRose settings transaction marker is malformed or unreadable.",
                exception);
        }
    }

    /// <summary>
    /// Validates the snapshot against the given marker, including recomputed hashes of its intended
    /// documents.
    /// </summary>
    private async Task<WindRoseSettingsRecoverySnapshot> ReadSnapshotAsync(Guid profileId,
        WindRoseSettingsTransactionMarker marker, CancellationToken cancellationToken)
    {
        try
        {
            EnsureStatePathsSafe(profileId, createDirectory: false);
            var snapshotPath = GetSnapshotPath(profileId);
            EnsureBoundedOrdinaryFile(snapshotPath, MaximumSnapshotBytes);
            var snapshot = await jsonStore.ReadAsync<WindRoseSettingsRecoverySnapshot>(
                snapshotPath, cancellationToken).ConfigureAwait(false)
                ?? throw RecoveryRequired(
                    "The WindRose settings private recovery snapshot is missing.", null);
            ValidateSnapshot(snapshot, marker);
            return snapshot;
        }
        catch(WindRoseSettingsRecoveryRequiredException)
        {
            throw;
        }
        catch(Exception exception)
            when(exception is ArgumentException or InvalidDataException or IOException
                or UnauthorizedAccessException)
        {
            throw RecoveryRequired(
                "The WindRose settings private recovery snapshot is malformed or unverifiable.",
                exception);
        }
    }

    /// <summary>
    /// Captures the live world descriptor, native settings and stored profile as canonical hashes,
    /// plus the world name and the profile itself. Each file is link- and size-checked before
    /// reading. A missing native file or profile is reported as invalid data, and the profile must
    /// still pass RequireOperationProfile.
    /// </summary>
    private async Task<CurrentState> ReadCurrentStateAsync(Guid profileId, string worldIslandId,
        CancellationToken cancellationToken)
    {
        EnsureAuthorityPathsSafe(profileId);
        var worldSnapshot = await worldCoordinator
            .ReadTransactionWorldDocumentAsync(worldIslandId, cancellationToken).ConfigureAwait(false);
        var nativePath = GetServerDescriptionPath();
        EnsureBoundedOrdinaryFile(nativePath, MaximumNativeDocumentBytes);
        var native = await jsonStore.ReadAsync<JsonObject>(nativePath, cancellationToken)
            .ConfigureAwait(false)
            ?? throw new InvalidDataException(
                "WindRose's native settings document is missing during settings recovery.");
        ValidateNativeDocument(native);
        EnsureBoundedOrdinaryFile(paths.GetProfilePath(profileId), MaximumProfileBytes);
        var profile = await profileStore.GetAsync(profileId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException(
                "WindRose's server profile is missing during settings recovery.");
        RequireOperationProfile(profile);
        return new(
            HashCanonical(worldSnapshot.Document),
            worldSnapshot.Snapshot.WorldName,
            HashCanonical(native),
            HashCanonical(profile),
            profile);
    }

    /// <summary>
    /// Writes the snapshot's intended native settings to the bound or default server description
    /// path, then checks the written file's size.
    /// </summary>
    private async Task WriteIntendedNativeAsync(WindRoseSettingsRecoverySnapshot snapshot,
        CancellationToken cancellationToken)
    {
        EnsureAuthorityPathsSafe(snapshot.ProfileId);
        EnsureSignedWriterStopped();
        await jsonStore.WriteAsync(
            GetServerDescriptionPath(), snapshot.IntendedServerDescription, cancellationToken)
            .ConfigureAwait(false);
        EnsureBoundedOrdinaryFile(GetServerDescriptionPath(), MaximumNativeDocumentBytes);
    }

    /// <summary>
    /// The marker is validated against its own ids before writing, so a phase change cannot persist
    /// malformed fields.
    /// </summary>
    private async Task WriteMarkerAsync(WindRoseSettingsTransactionMarker marker,
        CancellationToken cancellationToken)
    {
        ValidateMarker(marker, marker.ProfileId, marker.TransactionId);
        EnsureStatePathsSafe(marker.ProfileId, createDirectory: false);
        EnsureSignedWriterStopped();
        await jsonStore.WriteAsync(
            GetMarkerPath(marker.ProfileId), marker, cancellationToken).ConfigureAwait(false);
        EnsureBoundedOrdinaryFile(GetMarkerPath(marker.ProfileId), MaximumMarkerBytes);
    }

    /// <summary>
    /// Deletes the marker first, then the snapshot, confirming each with File.Exists. If the second
    /// delete fails, the leftover snapshot is an orphan that recovery can clean; the reverse order
    /// could leave a marker without its snapshot, which recovery refuses.
    /// </summary>
    private async Task ClearFilesAsync(Guid profileId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        EnsureStatePathsSafe(profileId, createDirectory: false);
        var markerPath = GetMarkerPath(profileId);
        var snapshotPath = GetSnapshotPath(profileId);
        EnsureSignedWriterStopped();
        fileOperations.DeleteFile(markerPath);
        if(File.Exists(markerPath))
            throw RecoveryRequired("The WindRose settings transaction marker could not be cleared.", null);
        EnsureSignedWriterStopped();
        fileOperations.DeleteFile(snapshotPath);
        if(File.Exists(snapshotPath))
            throw RecoveryRequired(
                "The WindRose settings private recovery snapshot could not be cleared.", null);
        TryDeleteEmptyTransactionDirectory(profileId);
        await Task.CompletedTask;
    }

    /// <summary>
    /// The declaration hash must equal the binding's; both are null in legacy mode, so an unbound
    /// coordinator rejects a signed marker and a signed one rejects an unsigned marker. Ids must be
    /// non-empty and expected, schema 2, phase defined, island id 32 hex digits, and all six hashes
    /// 64 uppercase hex characters.
    /// </summary>
    private void ValidateMarker(WindRoseSettingsTransactionMarker marker, Guid expectedProfileId,
        Guid expectedTransactionId)
    {
        signedBinding?.RequireProfileId(expectedProfileId);
        if(marker.SignedDeclarationSha256 != signedBinding?.DeclarationSha256
            || marker.SchemaVersion != 2 || marker.ProfileId == Guid.Empty || marker.ProfileId != expectedProfileId
            || marker.TransactionId == Guid.Empty || marker.TransactionId != expectedTransactionId
            || !Enum.IsDefined(marker.Phase) || !IsValidWorldId(marker.WorldIslandId)
            || !IsValidWorldName(marker.OriginalWorldName)
            || !IsValidWorldName(marker.IntendedWorldName)
            || !IsCanonicalSha256(marker.OriginalWorldDescriptionSha256)
            || !IsCanonicalSha256(marker.IntendedWorldDescriptionSha256)
            || !IsCanonicalSha256(marker.OriginalServerDescriptionSha256)
            || !IsCanonicalSha256(marker.IntendedServerDescriptionSha256)
            || !IsCanonicalSha256(marker.OriginalServerProfileSha256)
            || !IsCanonicalSha256(marker.IntendedServerProfileSha256))
            throw new InvalidDataException("The WindRose settings transaction marker is invalid.");
    }

    /// <summary>
    /// Ties a snapshot to its marker: same declaration, schema 2, same ids, and all three documents
    /// present. Each document is then validated on its own, and the world must carry the marker's
    /// island id and intended name. Recomputed hashes and the profile's firewall flag must equal
    /// the marker's values.
    /// </summary>
    private void ValidateSnapshot(WindRoseSettingsRecoverySnapshot snapshot,
        WindRoseSettingsTransactionMarker marker)
    {
        if(snapshot.SignedDeclarationSha256 != signedBinding?.DeclarationSha256
            || snapshot.SchemaVersion != 2 || snapshot.TransactionId != marker.TransactionId
            || snapshot.ProfileId != marker.ProfileId
            || snapshot.IntendedServerDescription is null
            || snapshot.IntendedWorldDescription is null
            || snapshot.IntendedServerProfile is null)
            throw new InvalidDataException(
                "The WindRose settings private recovery snapshot identity is invalid.");
        RequireOperationProfile(snapshot.IntendedServerProfile);
        ValidateNativeDocument(snapshot.IntendedServerDescription);
        ValidateWorldDocument(snapshot.IntendedWorldDescription, marker.WorldIslandId,
            marker.IntendedWorldName);
        ValidateIntendedAlignment(snapshot.IntendedServerProfile, snapshot.IntendedServerDescription);
        if(!HashesEqual(HashCanonical(snapshot.IntendedWorldDescription),
                marker.IntendedWorldDescriptionSha256)
            || !HashesEqual(HashCanonical(snapshot.IntendedServerDescription),
                marker.IntendedServerDescriptionSha256)
            || !HashesEqual(HashCanonical(snapshot.IntendedServerProfile),
                marker.IntendedServerProfileSha256)
            || snapshot.IntendedServerProfile.AllowPublicFirewallProfile
                != marker.IntendedAllowPublicFirewallProfile)
            throw new InvalidDataException(
                "The WindRose settings private recovery snapshot does not match its marker.");
    }

    /// <summary>
    /// Requires the native settings to mirror the profile's game settings, with defaults for
    /// missing keys. Example: an empty settings map expects ServerName "WindRose", an empty
    /// Password, MaxPlayerCount 10, UseDirectConnection false, DirectConnectionServerPort 7777 and
    /// IsPasswordProtected false. A non-numeric max-players or port makes int.Parse throw, and
    /// use-direct-connection counts only when it parses as true.
    /// </summary>
    private static void ValidateIntendedAlignment(ServerProfile profile, JsonObject serverDescription)
    {
        var native = PackageSettingsMaterializer.ValidateNativeWindRoseDocument(serverDescription);
        var direct = bool.TryParse(
            profile.GameSettings.GetValueOrDefault("use-direct-connection"), out var value) && value;
        var maximumPlayers = int.Parse(
            profile.GameSettings.GetValueOrDefault("max-players", "10"),
            System.Globalization.CultureInfo.InvariantCulture);
        var directPort = int.Parse(
            profile.GameSettings.GetValueOrDefault("direct-connection-port", "7777"),
            System.Globalization.CultureInfo.InvariantCulture);
        if(!string.Equals(native["ServerName"]!.GetValue<string>(),
                profile.GameSettings.GetValueOrDefault("server-name", "WindRose"), StringComparison.Ordinal)
            || !string.Equals(native["Password"]!.GetValue<string>(),
                profile.GameSettings.GetValueOrDefault("password", string.Empty), StringComparison.Ordinal)
            || native["MaxPlayerCount"]!.GetValue<int>() != maximumPlayers
            || native["UseDirectConnection"]!.GetValue<bool>() != direct
            || native["DirectConnectionServerPort"]!.GetValue<int>() != directPort
            || native["IsPasswordProtected"]!.GetValue<bool>()
                != (profile.GameSettings.GetValueOrDefault("password", string.Empty).Length != 0))
            throw new InvalidDataException(
                "The intended WindRose native settings and server profile do not agree.");
    }

    /// <summary>
    /// Size is measured on the document re-serialized with PeldedexJson.Options, not on any file.
    /// An empty result or one above 1 MiB is rejected.
    /// </summary>
    private static void ValidateNativeDocument(JsonObject document)
    {
        PackageSettingsMaterializer.ValidateNativeWindRoseDocument(document);
        var length = JsonSerializer.SerializeToUtf8Bytes(document, PeldedexJson.Options).Length;
        if(length <= 0 || length > MaximumNativeDocumentBytes)
            throw new InvalidDataException(
                "The WindRose native settings document is outside its safe size bound.");
    }

    /// <summary>
    /// Checks that no reparse point lies along the transaction root, the profile directory, the
    /// marker or the snapshot. The directory is checked again after optional creation, because it
    /// may not have existed for the first check.
    /// </summary>
    private void EnsureStatePathsSafe(Guid profileId, bool createDirectory)
    {
        EnsureProfileId(profileId);
        signedBinding?.RequireProfileId(profileId);
        var root = GetTransactionRoot();
        var directory = GetTransactionDirectory(profileId);
        FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, root);
        FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, directory);
        if(createDirectory)
        {
            EnsureSignedWriterStopped();
            Directory.CreateDirectory(directory);
        }
        FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, directory);
        FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, GetMarkerPath(profileId));
        FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, GetSnapshotPath(profileId));
    }

    /// <summary>
    /// Link checks for the native settings file and the profile file that the transaction changes.
    /// </summary>
    private void EnsureAuthorityPathsSafe(Guid profileId)
    {
        FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, GetServerDescriptionPath());
        FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory,
            paths.GetProfilePath(profileId));
    }

    /// <summary>
    /// Rejects a missing file, a reparse point, an empty file, or one above the cap. Callers use it
    /// both before reads and after writes.
    /// </summary>
    private static void EnsureBoundedOrdinaryFile(string path, long maximumBytes)
    {
        if(!File.Exists(path))
            throw new InvalidDataException(
                "A required WindRose settings transaction file is missing.");
        var info = new FileInfo(path);
        if((info.Attributes & FileAttributes.ReparsePoint) != 0 || info.Length <= 0
            || info.Length > maximumBytes)
            throw new InvalidDataException(
                "A WindRose settings transaction file is linked or outside its safe size bound.");
    }

    /// <summary>
    /// Rejects a handle from another transaction or profile, including a default handle with empty
    /// ids.
    /// </summary>
    private static void RequireHandle(WindRoseSettingsTransactionMarker marker,
        WindRoseSettingsTransactionHandle handle)
    {
        if(handle.ProfileId == Guid.Empty || handle.TransactionId == Guid.Empty
            || marker.ProfileId != handle.ProfileId || marker.TransactionId != handle.TransactionId)
            throw new InvalidDataException(
                "The WindRose settings transaction handle is stale or invalid.");
    }

    private static void RequireIntendedState(CurrentState current,
        WindRoseSettingsTransactionMarker marker)
    {
        if(!IsIntendedWorld(current, marker) || !IsIntendedNative(current, marker)
            || !IsIntendedProfile(current, marker))
            throw new InvalidDataException(
                "WindRose's intended settings state could not be verified.");
    }

    /// <summary>
    /// The hash covers the JSON serialized with PeldedexJson.Options and is written as uppercase
    /// hex, for example 64 characters such as "9F86…". Two values compare equal only if they
    /// serialize to identical bytes.
    /// </summary>
    private static string HashCanonical<T>(T value)
        => Convert.ToHexString(
            SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value, PeldedexJson.Options)));

    /// <summary>
    /// Both values must be 64 uppercase hex characters, so lowercase or malformed input compares
    /// unequal. The 32 decoded bytes are then compared in fixed time.
    /// </summary>
    private static bool HashesEqual(string? left, string? right)
    {
        if(!IsCanonicalSha256(left) || !IsCanonicalSha256(right)) return false;
        return CryptographicOperations.FixedTimeEquals(
            Convert.FromHexString(left!), Convert.FromHexString(right!));
    }

    private static bool IsCanonicalSha256(string? value)
        => value is { Length: 64 } && value.All(
            character => character is (>= '0' and <= '9') or (>= 'A' and <= 'F'));

    /// <summary>
    /// World matches need both the hash and the world name; profile matches below need both the
    /// hash and the AllowPublicFirewallProfile flag.
    /// </summary>
    private static bool IsOriginalWorld(CurrentState current,
        WindRoseSettingsTransactionMarker marker)
        => HashesEqual(current.WorldSha256, marker.OriginalWorldDescriptionSha256) &&
            string.Equals(current.WorldName, marker.OriginalWorldName, StringComparison.Ordinal);

    private static bool IsIntendedWorld(CurrentState current,
        WindRoseSettingsTransactionMarker marker)
        => HashesEqual(current.WorldSha256, marker.IntendedWorldDescriptionSha256) &&
            string.Equals(current.WorldName, marker.IntendedWorldName, StringComparison.Ordinal);

    private static bool IsOriginalNative(CurrentState current,
        WindRoseSettingsTransactionMarker marker)
        => HashesEqual(current.NativeSha256, marker.OriginalServerDescriptionSha256);

    private static bool IsIntendedNative(CurrentState current,
        WindRoseSettingsTransactionMarker marker)
        => HashesEqual(current.NativeSha256, marker.IntendedServerDescriptionSha256);

    private static bool IsOriginalProfile(CurrentState current,
        WindRoseSettingsTransactionMarker marker)
        => HashesEqual(current.ProfileSha256, marker.OriginalServerProfileSha256) &&
            current.Profile.AllowPublicFirewallProfile == marker.OriginalAllowPublicFirewallProfile;

    private static bool IsIntendedProfile(CurrentState current,
        WindRoseSettingsTransactionMarker marker)
        => HashesEqual(current.ProfileSha256, marker.IntendedServerProfileSha256) &&
            current.Profile.AllowPublicFirewallProfile == marker.IntendedAllowPublicFirewallProfile;

    /// <summary>
    /// Validates the name and the document's island id, then replaces WorldDescription.WorldName in
    /// place.
    /// </summary>
    private static void SetWorldName(JsonObject document, string expectedWorldId, string worldName)
    {
        ValidateWorldName(worldName);
        ValidateWorldDocument(document, expectedWorldId, null);
        document["WorldDescription"]!["WorldName"] = worldName;
    }

    /// <summary>
    /// Requires a WorldDescription object whose islandId string equals the expected id ignoring
    /// case, and whose WorldName is a valid name. When expectedName is given, WorldName must match
    /// it exactly.
    /// </summary>
    private static void ValidateWorldDocument(JsonObject document, string? expectedWorldId,
        string? expectedName)
    {
        if(!IsValidWorldId(expectedWorldId) || document["WorldDescription"] is not JsonObject description
            || description["islandId"] is not JsonValue identity
            || !identity.TryGetValue<string>(out var identityText)
            || !string.Equals(identityText, expectedWorldId, StringComparison.OrdinalIgnoreCase)
            || description["WorldName"] is not JsonValue nameValue
            || !nameValue.TryGetValue<string>(out var name) || !IsValidWorldName(name)
            || expectedName is not null && !string.Equals(name, expectedName, StringComparison.Ordinal))
            throw new InvalidDataException(
                "The WindRose world-description recovery snapshot is invalid.");
    }

    private static void ValidateWorldName(string? value)
    {
        if(!IsValidWorldName(value))
            throw new ArgumentException(
                "WindRose world name must contain at most 128 non-control characters.");
    }

    /// <summary>
    /// Names of up to 128 characters with no control characters pass; null fails.
    /// </summary>
    private static bool IsValidWorldName(string? value)
        => value is not null && value.Length <= 128 && !value.Any(char.IsControl);

    /// <summary>
    /// Island ids must be exactly 32 hex digits, in either case.
    /// </summary>
    private static bool IsValidWorldId(string? value)
        => value is not null && value.Length == MaximumTransactionDirectoryEntries
            && value.All(Uri.IsHexDigit);

    /// <summary>
    /// Transaction state lives under DataDirectory/State/WindRose/.SettingsTransactions, one
    /// directory per profile.
    /// </summary>
    private string GetTransactionRoot()
        => Path.Combine(paths.DataDirectory, "State", "WindRose", ".SettingsTransactions");

    private string GetTransactionDirectory(Guid profileId)
    {
        EnsureProfileId(profileId);
        return Path.Combine(GetTransactionRoot(), profileId.ToString("N"));
    }

    /// <summary>
    /// Signed mode uses the binding's server document. Legacy mode uses the fixed root-relative
    /// path to the dedicated server's ServerDescription.json.
    /// </summary>
    private string GetServerDescriptionPath()
        => paths.ResolveRootRelative(signedBinding?.ServerDocument
            ?? "Runtime/SteamCMD/steamapps/common/Windrose Dedicated Server/R5/ServerDescription.json");

    /// <summary>
    /// Best effort only: the directory is removed only when empty, and IO or access errors are
    /// ignored so that this cleanup does not replace its caller's outcome.
    /// </summary>
    private void TryDeleteEmptyTransactionDirectory(Guid profileId)
    {
        try
        {
            var directory = GetTransactionDirectory(profileId);
            if(Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any())
            {
                EnsureSignedWriterStopped();
                Directory.Delete(directory);
            }
        }
        catch(IOException) { }
        catch(UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Returns false only on IO or access errors; BeginAsync uses the result to decide whether the
    /// snapshot may be deleted too.
    /// </summary>
    private bool TryDeletePreparedFile(string path)
    {
        try
        {
            EnsureSignedWriterStopped();
            fileOperations.DeleteFile(path);
            return true;
        }
        catch(IOException) { return false; }
        catch(UnauthorizedAccessException) { return false; }
    }

    private static void EnsureProfileId(Guid profileId)
    {
        if(profileId == Guid.Empty)
            throw new ArgumentException("A WindRose settings transaction requires a profile ID.",
                nameof(profileId));
    }

    /// <summary>
    /// Shared by the Mark and Clear entry points. Any of the listed exception types becomes a
    /// recovery-required exception carrying the step's message.
    /// </summary>
    private static async Task RunDurableBoundaryAsync(Func<Task> operation, string message,
        CancellationToken cancellationToken)
    {
        try
        {
            await operation().ConfigureAwait(false);
        }
        catch(OperationCanceledException) when(cancellationToken.IsCancellationRequested)
        {
            throw;
        }
        catch(WindRoseSettingsRecoveryRequiredException)
        {
            throw;
        }
        catch(Exception exception) when(exception is ArgumentException or InvalidOperationException
            or InvalidDataException or IOException or UnauthorizedAccessException)
        {
            throw RecoveryRequired(message, exception);
        }
    }

    /// <summary>
    /// Only signed mode repeats the full process check before each write or delete; legacy mode
    /// performs only the explicit checks.
    /// </summary>
    private void EnsureSignedWriterStopped()
    {
        if(signedWriterGuard is not null)
            EnsureNoWindRoseProcessRunning();
    }

    /// <summary>
    /// Checks for a running server, runs the signed writer guard, then in signed mode checks again,
    /// so a server started while the guard ran is still caught.
    /// </summary>
    internal void EnsureNoWindRoseProcessRunning()
    {
        if(processQuery.IsAnyServerRunning())
            throw new InvalidOperationException(
                "Stop every WindRose server process before changing or recovering WindRose settings.");
        signedWriterGuard?.Invoke();
        if(signedWriterGuard is not null && processQuery.IsAnyServerRunning())
            throw new InvalidOperationException(
                "A WindRose writer appeared during signed settings inspection.");
    }

    /// <summary>
    /// When no inner exception is supplied, an InvalidDataException with the same message is used,
    /// so the inner exception is never null.
    /// </summary>
    private static WindRoseSettingsRecoveryRequiredException RecoveryRequired(
        string message, Exception? innerException = null)
        => new(message, innerException ?? new InvalidDataException(message));

    /// <summary>
    /// A marker paired with the snapshot that was validated against it.
    /// </summary>
    private sealed record TransactionState(
        WindRoseSettingsTransactionMarker Marker,
        WindRoseSettingsRecoverySnapshot Snapshot);

    /// <summary>
    /// Live state as hashes, plus the world name for world matches and the profile for its firewall
    /// flag.
    /// </summary>
    private sealed record CurrentState(
        string WorldSha256,
        string? WorldName,
        string NativeSha256,
        string ProfileSha256,
        ServerProfile Profile);
}
