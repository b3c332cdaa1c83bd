/*
 * Guards StarRupture save operations and seeds a new server's world once from a starter archive
 * inside the signed adapter package. StarRuptureSaveOperation bundles a profile's backup store
 * with capability checks, and wraps mutating calls so that a failure can hold the profile for
 * recovery. StarRuptureStarterWorldInitializer works under a lock per native save root. It
 * re-verifies the installed package from its cached archive, extracts the starter bytes and checks
 * them, then imports them only into an empty root. Progress is recorded in a marker file, and any
 * existing marker or leftover logs, backups or transactions stop reseeding.
 */
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Peldedex.Core.Backup;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;

namespace Peldedex.Service;

/// <summary>
/// Ties one profile's save store to its save definition, a stop callback and the compiled package.
/// Callers check the capability flags here before backup, restore or import.
/// </summary>
internal sealed record StarRuptureSaveOperation(
    StarRuptureSaveBackupStore Store,
    GameAdapterSaveDefinition Definition,
    Action EnsureStopped,
    CompiledGameAdapterPackageV2 Package)
{
    /// <summary>
    /// Built from the package on every read. A package with no host presentation throws
    /// InvalidDataException instead of returning null.
    /// </summary>
    internal SaveProviderPresentation Presentation =>
        SaveProviderPresentationFactory.Create(Package) ??
        throw new InvalidDataException(
            "The installed StarRupture save provider has no host presentation.");

    /// <summary>
    /// Backup is only offered when restore is also enabled. A package enabling just one of the two
    /// is rejected.
    /// </summary>
    internal void RequireBackup()
    {
        if (!Definition.SupportsBackup || !Definition.SupportsRestore)
        {
            throw new NotSupportedException(
                "The installed signed package does not enable StarRupture backup/restore.");
        }
    }

    internal void RequireImport()
    {
        if (!Definition.SupportsImport)
        {
            throw new NotSupportedException(
                "The installed signed package does not enable StarRupture ZIP import.");
        }
    }

    /// <summary>
    /// Returns the operation's result unchanged. If it throws and a recovery state is supplied, the
    /// profile is held when the store still reports incomplete transactions. If checking that
    /// throws a recognised profile-state failure, the profile is held anyway. A null recoveryState
    /// skips all of this and only rethrows.
    /// </summary>
    internal T Mutate<T>(
        Guid profileId,
        SavePublicationRecoveryState? recoveryState,
        Func<T> operation)
    {
        try
        {
            return operation();
        }
        catch
        {
            if (recoveryState is not null)
            {
                try
                {
                    if (Store.HasIncompleteTransactions(profileId))
                    {
                        recoveryState.Hold(profileId);
                    }
                }
                catch (Exception stateException)
                when (SavePublicationRecoveryState.IsProfileStateFailure(stateException))
                {
                    recoveryState.Hold(profileId);
                }
            }
            // A bare throw rethrows the operation's exception with its original stack trace, after
            // any hold has been recorded.
            throw;
        }
    }
}

internal sealed class StarRuptureStarterWorldInitializer
{
    private readonly PeldedexPaths paths;
    private readonly IUntrackedGameProcessQuery processQuery;
    private readonly IGameAdapterPackageV2Trust trust;
    private readonly Version currentVersion;
    private readonly Action<StarRuptureStarterWorldCheckpoint>? checkpoint;
    private readonly Func<CompiledGameAdapterPackageV2, StarRuptureSaveBackupStore> storeFactory;
    private readonly GameAdapterRepositoryV2Storage _storage;
    /// <summary>
    /// Shared by every initializer instance. There is one single-slot semaphore per full native
    /// root path, compared case-insensitively, so concurrent initializations of the same root run
    /// one at a time. Entries are never removed.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<
        string, SemaphoreSlim> Gates = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Any dependency left null falls back to a default at its point of use: the Windows process
    /// query, the embedded official trust, the running version, or a store built from paths and the
    /// package.
    /// </summary>
    public StarRuptureStarterWorldInitializer(
        PeldedexPaths paths,
        IUntrackedGameProcessQuery? processQuery = null,
        IGameAdapterPackageV2Trust? trust = null,
        Version? currentVersion = null,
        Action<StarRuptureStarterWorldCheckpoint>? checkpoint = null,
        Func<CompiledGameAdapterPackageV2, StarRuptureSaveBackupStore>? storeFactory = null)
    {
        this.paths = paths;
        this.processQuery = processQuery;
        this.trust = trust;
        this.currentVersion = currentVersion;
        this.checkpoint = checkpoint;
        this.storeFactory = storeFactory;
        _storage = new(new(this.paths));
    }

    /// <summary>
    /// Makes sure the profile has a world to start from. Packages without a starter asset only
    /// resolve the current selection. Otherwise it returns early when a world already exists, or
    /// seeds an empty root exactly once. It refuses with InvalidDataException when earlier data or
    /// an earlier attempt is detected.
    /// </summary>
    internal async Task EnsureReadyAsync(
        ServerProfile profile,
        CompiledGameAdapterPackageV2 package,
        CancellationToken cancellationToken)
    {
        var store = storeFactory?.Invoke(package) ??
            new StarRuptureSaveBackupStore(paths, package);
        // Without a declared starter archive there is nothing to seed, so no lock is taken and no
        // marker is written.
        if (!package.FilesByPath.ContainsKey(
            "assets/starrupture-starter-world.zip"))
        {
            store.ResolveStartupSelection(profile.Id);
            return;
        }
        // Single() requires the manifest to declare exactly one save root, and throws otherwise.
        var nativeRoot = paths.ResolveRootRelative(package.Manifest.SaveData.Roots.Single()
            .RelativePath);
        // Keying on the full path makes relative and absolute spellings of the same root share one
        // gate.
        var gate = Gates.GetOrAdd(Path.GetFullPath(nativeRoot), static _ => new(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The store is rebuilt from the re-verified package, so every later step uses that
            // package rather than the caller's instance.
            var (verifiedPackage, seed) = await ReadExactSeedAsync(
                profile, package, cancellationToken).ConfigureAwait(false);
            store = storeFactory?.Invoke(verifiedPackage) ??
                new StarRuptureSaveBackupStore(paths, verifiedPackage);
            // stopped throws if a game writer is running against the root. It is called again
            // before each later state change, so a server started mid-way is caught.
            var stopped = SignedSaveWriterGuard.Create(
                paths, verifiedPackage, processQuery ?? new WindowsUntrackedGameProcessQuery(),
                [nativeRoot]);
            stopped();
            var initializationRoot = InitializationDirectory(paths, nativeRoot);
            var markerPath = Path.Combine(initializationRoot, "initialization-v1.json");
            FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, markerPath);
            var declared = verifiedPackage.FilesByPath[
                "assets/starrupture-starter-world.zip"];
            // Captured before the world lookup, so that a marker left without a world can be told
            // apart from a fresh, untouched root.
            bool markerExistsBeforeWorldCheck = File.Exists(markerPath) ||
                                                Directory.Exists(markerPath);
            // A world is already selectable. The marker is written as ExistingWorld only if
            // absent, so an earlier marker is never overwritten.
            if (store.TryResolveStartupSelection(profile.Id) is not null)
            {
                if (!markerExistsBeforeWorldCheck)
                {
                    await _storage.PublishImmutableAsync(
                        markerPath,
                        Json("ExistingWorld"),
                        cancellationToken).ConfigureAwait(false);
                }
                return;
            }
            RequireEmpty(nativeRoot);
            // A marker with no world means a prior attempt got at least as far as Started.
            // Reseeding could hide lost data, so a manual restore or import is required.
            if (markerExistsBeforeWorldCheck)
            {
                throw new InvalidDataException(
                    "StarRupture starter initialization was previously attempted, but its world is " +
                    "missing. Restore/import an existing world; it will not be recreated automatically.");
            }
            RefusePreviousWorldEvidence(profile, verifiedPackage);

            // Checkpoints let a caller observe, or interrupt, initialization at each phase
            // boundary.
            checkpoint?.Invoke(StarRuptureStarterWorldCheckpoint.BeforeStarted);
            stopped();
            // Re-checked after the checkpoint and stop test, because the root may have changed in
            // between.
            RequireEmpty(nativeRoot);
            // Published before staging or import. Any interruption from here on therefore leaves a
            // marker, and later runs then refuse to reseed.
            await _storage.PublishImmutableAsync(
                markerPath, Json("Started"), cancellationToken).ConfigureAwait(false);
            checkpoint?.Invoke(StarRuptureStarterWorldCheckpoint.Started);
            var staged = Path.Combine(initializationRoot, "starter-world.zip");
            await _storage.PublishImmutableAsync(staged, seed, cancellationToken)
                .ConfigureAwait(false);
            checkpoint?.Invoke(StarRuptureStarterWorldCheckpoint.Staged);
            checkpoint?.Invoke(StarRuptureStarterWorldCheckpoint.BeforeImport);
            // Use is handed to the import; it re-checks the stop state, the empty root and the
            // staged bytes.
            store.ImportArchive(profile.Id, staged, Use, cancellationToken);
            checkpoint?.Invoke(StarRuptureStarterWorldCheckpoint.Imported);
            stopped();
            store.ResolveStartupSelection(profile.Id);
            // Written through WriteStateAsync with a 16 KiB cap, unlike the earlier phases, which
            // are published immutably.
            await _storage.WriteStateAsync(
                markerPath, Json("Completed"), 16 * 1024, cancellationToken)
                .ConfigureAwait(false);
            checkpoint?.Invoke(StarRuptureStarterWorldCheckpoint.Completed);
            return;

            // Marker body: the phase, full Peldedex and native root paths, profile id, package
            // archive hash, the starter's declared hash and the current UTC time.
            byte[] Json(string phase) => System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
                new
                {
                    SchemaVersion = 1,
                    Kind = "starrupture-starter-world-initialization",
                    Phase = phase,
                    Peldedex = Path.GetFullPath(paths.RootDirectory),
                    NativeRoot = Path.GetFullPath(nativeRoot),
                    ProfileId = profile.Id,
                    ArchiveSha256 = verifiedPackage.ArchiveSha256,
                    Sha256 = declared.Sha256,
                    UpdatedUtc = DateTimeOffset.UtcNow
                });

            // Reads back up to 256 MiB from the staged file and compares it byte for byte with the
            // seed taken from the signed archive. Any difference, or a missing file, throws before
            // publication.
            void Use()
            {
                stopped();
                RequireEmpty(nativeRoot);
                var currentSeed = _storage.TryReadStateAsync(
                    staged, 256 * 1024 * 1024, cancellationToken).GetAwaiter().GetResult();
                if (currentSeed is null || !currentSeed.AsSpan().SequenceEqual(seed))
                {
                    throw new InvalidDataException(
                        "The pinned starter staging bytes changed before publication.");
                }
            }
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Maps a native root to a state directory named by a SHA-256 of its root-relative path. For
    /// example, Data\Servers\X and data/servers/x both normalize to DATA/SERVERS/X, and so share
    /// one 64-character lowercase hex directory name.
    /// </summary>
    internal static string InitializationDirectory(PeldedexPaths paths, string nativeRoot)
    {
        var rootRelative = Path.GetRelativePath(paths.RootDirectory, nativeRoot).
            Replace('\\', '/').ToUpperInvariant();
        var id = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(rootRelative)));
        return paths.ResolveRootRelative(
            "Data/State/StarRuptureStarterWorld/" + id);
    }

    /// <summary>
    /// Reloads the profile's exact archive from cache and verifies its signature with exact replay.
    /// Every identity field is checked against both the profile and the expected package. The
    /// archive is then compiled and materialized, the profile is confirmed unchanged, and the
    /// starter entry is extracted at its declared length and hash.
    /// </summary>
    private async Task<(CompiledGameAdapterPackageV2 Package, byte[] Seed)>
        ReadExactSeedAsync(
            ServerProfile profile,
            CompiledGameAdapterPackageV2 expected,
            CancellationToken token)
    {
        var identity = profile.AdapterPackageV2 ??
            throw new InvalidDataException(
                "The starter requires an exact signed profile identity.");
        var pinnedTrust = trust ?? new EmbeddedPeldedexOfficialGameAdapterPackageV2Trust();
        // Publisher and signing key from the trust must equal the profile's recorded identity
        // before any archive bytes are read.
        if (pinnedTrust.PublisherId != identity.PublisherId ||
            pinnedTrust.SigningKeyId != identity.SigningKeyId)
        {
            throw new InvalidDataException(
                "The starter archive trust does not match the installed signed profile.");
        }
        var archive = _storage.Paths.GetCacheArchivePath(identity.ArchiveSha256);
        var bytes = await _storage.TryReadArchiveAsync(archive, token).ConfigureAwait(false) ??
            throw new FileNotFoundException(
                "The exact installed starter package cache archive is absent.");
        var acceptance = new GameAdapterPackageV2Acceptance
        {
            PackageId = profile.Package.PackageId,
            PublisherId = identity.PublisherId,
            SigningKeyId = identity.SigningKeyId,
            PackageVersion = profile.Package.PackageVersion,
            Sequence = identity.Sequence,
            UnsignedEnvelopeSha256 = identity.UnsignedEnvelopeSha256
        };
        var signedVerifiedPackage = GameAdapterPackageV2Codec.VerifyArchive(
            bytes, pinnedTrust, currentVersion ?? new CurrentPeldedexVersion().Version, acceptance,
            requireExactReplay: true);
        // Any mismatch in replay status, hashes, key, id, publisher, sequence or version rejects
        // the archive.
        if (!signedVerifiedPackage.IsExactReplay ||
            signedVerifiedPackage.ArchiveSha256 != identity.ArchiveSha256 ||
            signedVerifiedPackage.ArchiveSha256 != expected.ArchiveSha256 ||
            signedVerifiedPackage.UnsignedEnvelopeSha256 != expected.UnsignedEnvelopeSha256 ||
            signedVerifiedPackage.SigningKeyId != expected.SigningKeyId ||
            signedVerifiedPackage.Manifest.PackageId != expected.Manifest.PackageId ||
            signedVerifiedPackage.Manifest.PublisherId != expected.Manifest.PublisherId ||
            signedVerifiedPackage.Manifest.Sequence != expected.Manifest.Sequence ||
            signedVerifiedPackage.Manifest.PackageVersion !=
                expected.Manifest.PackageVersion)
        {
            throw new InvalidDataException(
                "The starter archive does not match the exact installed package identity.");
        }
        var package = GameAdapterPackageV2Compiler.Compile(signedVerifiedPackage);
        var materialized = GameAdapterProfileV2Materializer.Materialize(
            package, new()
            {
                ProfileId = profile.Id,
                Settings = profile.GameSettings,
                Ports = profile.Network.Ports,
                ManageWindowsFirewall = profile.ManageWindowsFirewall,
                AllowPublicFirewallProfile = profile.AllowPublicFirewallProfile
            });
        // The profile's stored settings, ports and firewall options must equal what the verified
        // package materializes.
        TrustedProfileEquality.Ensure(
            profile, materialized, "starter-world signed schema-v2 adapter");
        var declared = package.FilesByPath.GetValueOrDefault(
            "assets/starrupture-starter-world.zip") ??
            throw new InvalidDataException(
                "The exact installed package has no starter declaration.");
        using var zip = new System.IO.Compression.ZipArchive(new MemoryStream(
            bytes, writable: false), System.IO.Compression.ZipArchiveMode.Read);
        using var entry = zip.GetEntry(
            "assets/starrupture-starter-world.zip")!.Open();
        // checked throws OverflowException for a declared length above int.MaxValue. ReadExactly
        // throws if the entry is shorter, and the ReadByte test below rejects one that is longer.
        var seed = new byte[checked((int)declared.Length)];
        entry.ReadExactly(seed);
        if (entry.ReadByte() != -1 ||
            Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(
                seed)) != declared.Sha256)
        {
            throw new InvalidDataException(
                "The signed starter length/hash changed during extraction.");
        }
        // Content-level validation of the starter archive beyond its length and hash.
        StarRuptureStarterWorldAsset.Validate(seed);
        return (package, seed);
    }

    /// <summary>
    /// A missing directory counts as empty. A file at the path, or any entry inside, fails.
    /// </summary>
    private void RequireEmpty(string directory)
    {
        FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, directory);
        if (File.Exists(directory) ||
            (Directory.Exists(directory) && Directory.EnumerateFileSystemEntries(directory).Any()))
        {
            throw new InvalidDataException(
                "The StarRupture native save root is not genuinely empty. Existing or partial data was preserved.");
        }
    }

    /// <summary>
    /// Same test as RequireEmpty, but returns the result instead of throwing.
    /// </summary>
    private bool HasFileOrEntries(string directory)
    {
        FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, directory);
        return File.Exists(directory) ||
               (Directory.Exists(directory) && Directory.EnumerateFileSystemEntries(directory).Any());
    }

    /// <summary>
    /// Throws when any sign shows this install or another profile once ran a StarRupture world.
    /// Seeding is only allowed on a clean slate.
    /// </summary>
    private void RefusePreviousWorldEvidence(
        ServerProfile profile,
        CompiledGameAdapterPackageV2 package)
    {
        if (HasFileOrEntries(paths.ResolveRootRelative(
            package.Manifest.Distribution.InstallDirectoryRelativePath + "/StarRupture/Saved/Logs")))
        {
            throw new InvalidDataException(
                "Previous StarRupture native logs exist while its world is missing. Restore/import rather than reseeding.");
        }
        var primaryLog = package.Manifest.Presentation.PrimaryLogRelativePath;
        // The log template's {profile-id} is replaced with the id in hyphenated D format, for
        // example 00000000-0000-0000-0000-000000000000.
        if (primaryLog is not null &&
            HasFileOrEntries(paths.ResolveRootRelative(primaryLog.Replace(
                "{profile-id}", profile.Id.ToString("D"), StringComparison.Ordinal))))
        {
            throw new InvalidDataException(
                "Previous StarRupture game-log evidence exists while its world is missing.");
        }
        // One counter spans all three roots and the nested log entries, capping the whole scan at
        // 16,384 entries.
        var scanned = 0;
        foreach (var root in new[]
        {
            "Data/Servers", "Data/Backups/Servers", "Logs/Servers"
        })
        {
            var directory = paths.ResolveRootRelative(root);
            FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, directory);
            if (!Directory.Exists(directory))
            {
                continue;
            }
            foreach (var child in Directory.EnumerateFileSystemEntries(directory))
            {
                if (++scanned > 16_384)
                {
                    throw new InvalidDataException(
                        "Prior-profile evidence exceeds its aggregate bounded metadata scan.");
                }
                FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, child);
                // Only subdirectories are inspected; loose files under these roots are skipped.
                if (!Directory.Exists(child))
                {
                    continue;
                }
                // && binds tighter than ||, so each suffix check applies only under its own root.
                if (root == "Data/Servers" &&
                    new[] { "StarRupture/Logs", "StarRuptureSaveWorking",
                        "StarRuptureSaveTransactions" }.Any(
                        suffix => HasFileOrEntries(Path.Combine(child, suffix))) ||
                    (root == "Data/Backups/Servers" &&
                     HasFileOrEntries(Path.Combine(child, "Portable/starrupture"))))
                {
                    throw new InvalidDataException(
                        "Prior StarRupture backup/save/log evidence exists while its native world is missing. Restore/import rather than reseeding.");
                }
                if (root == "Logs/Servers")
                {
                    foreach (var logChild in Directory.EnumerateFileSystemEntries(child))
                    {
                        if (++scanned > 16_384)
                        {
                            throw new InvalidDataException(
                                "Prior log evidence exceeds its aggregate bounded metadata scan.");
                        }
                        // Matches the retained game-log prefix regardless of case.
                        if (Path.GetFileName(logChild).StartsWith(
                            "starrupture-game.", StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException(
                                "Prior StarRupture retained-log evidence exists while its world is missing.");
                        }
                    }
                }
            }
        }
    }
}
