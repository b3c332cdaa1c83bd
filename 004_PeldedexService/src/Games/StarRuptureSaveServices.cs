/*
 * Seeds an empty StarRupture native save root once, from a starter-world zip inside the signed
 * adapter package, and gates save-provider actions on that package's save definition. The
 * operation record checks the definition's flags before backup, restore or import. When a mutation
 * fails, it holds the profile for recovery if the store reports incomplete transactions. The
 * initializer works under a per-root semaphore. It re-reads the exact cached archive, re-verifies
 * it against the profile's signed identity, extracts and checks the seed, writes a Started marker,
 * stages the seed and imports it through the store, then rewrites the marker as Completed. Once a
 * marker exists, or prior logs, backups or transaction folders are found, no seed is applied.
 */
using Peldedex.Core.Backup;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Service.Backups;
using Peldedex.Service.Firewall;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Packages;
using Peldedex.Service.Supervisor;
using Peldedex.Service.Updates;
using Microsoft.Extensions.Logging;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Peldedex.Service.Games;

/// <summary>
/// Carries what one save action needs: Definition's flags decide which actions are allowed, Package
/// supplies the presentation, and Store is consulted after failures.
/// </summary>
internal sealed record StarRuptureSaveOperation(StarRuptureSaveBackupStore Store, GameAdapterSaveDefinition Definition, Action EnsureStopped, CompiledGameAdapterPackageV2 Package)
{
    /// <summary>
    /// Rebuilt from Package on each access; when the factory returns null, this throws instead of
    /// yielding null.
    /// </summary>
    internal SaveProviderPresentation Presentation =>
        SaveProviderPresentationFactory.Create(Package)
        ?? throw new InvalidDataException("The installed StarRupture save provider has no host presentation.");
    /// <summary>
    /// Throws unless both flags are set, so a package that enables only one of backup and restore
    /// still fails here.
    /// </summary>
    internal void RequireBackup()
    {
        if (!Definition.SupportsBackup || !Definition.SupportsRestore)
        {
            throw new NotSupportedException("The installed signed package does not enable StarRupture backup/restore.");
        }
    }

    internal void RequireImport()
    {
        if (!Definition.SupportsImport)
        {
            throw new NotSupportedException("The installed signed package does not enable StarRupture ZIP import.");
        }
    }

    /// <summary>
    /// Returns the operation's result unchanged; on any exception it rethrows after optionally
    /// holding the profile. With a recovery state, the profile is held when the store reports
    /// incomplete transactions, or when that check fails with a profile-state failure. Any other
    /// exception from the check propagates in place of the original.
    /// </summary>
    internal T Mutate<T>(Guid profileId, SavePublicationRecoveryState? recoveryState, Func<T> operation)
    {
        try { return operation(); }
        catch
        {
            if (recoveryState is not null)
            {
                try { if (Store.HasIncompleteTransactions(profileId)) recoveryState.Hold(profileId); }
                catch (Exception recoveryFailure) when (SavePublicationRecoveryState.IsProfileStateFailure(recoveryFailure))
                { recoveryState.Hold(profileId); }
            }
            // A bare throw keeps the original exception and its stack trace.
            throw;
        }
    }
}

/// <summary>Publishes exactly one authenticated first-run seed and never overwrites existing world data.</summary>
internal sealed class StarRuptureStarterWorldInitializer(
    PeldedexPaths paths, IUntrackedGameProcessQuery? processQuery = null, IGameAdapterPackageV2Trust? trust = null,
    Version? currentVersion = null, Action<StarRuptureStarterWorldCheckpoint>? checkpoint = null,
    Func<CompiledGameAdapterPackageV2, StarRuptureSaveBackupStore>? storeFactory = null)
{
    /// <summary>
    /// One semaphore per full native-root path, static so all initializer instances share it, and
    /// compared case-insensitively so differently cased spellings of a root share one gate.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, SemaphoreSlim> Gates =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Used for reading the cached package archive and for publishing the marker and staged seed
    /// under the Peldedex root.
    /// </summary>
    private readonly GameAdapterRepositoryV2Storage _storage = new(new GameAdapterRepositoryV2Paths(paths, PackageStoreProtection.None));

    internal async Task EnsureReadyAsync(ServerProfile profile, CompiledGameAdapterPackageV2 package, CancellationToken cancellationToken)
    {
        // This store comes from the caller's package and is only used when there is no starter
        // asset; otherwise it is replaced by one built from the re-verified package.
        var store = storeFactory?.Invoke(package) ?? new StarRuptureSaveBackupStore(paths, package);
        // Packages without the starter asset only resolve the startup selection, with no gate,
        // verification or marker.
        if (!package.FilesByPath.ContainsKey("assets/starrupture-starter-world.zip"))
        {
            store.ResolveStartupSelection(profile.Id);
            return;
        }

        // Single() throws unless the manifest declares exactly one save root.
        var nativeRoot = paths.ResolveRootRelative(package.Manifest.SaveData.Roots.Single().RelativePath);
        var gate = Gates.GetOrAdd(Path.GetFullPath(nativeRoot), static _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Seed bytes come only from the re-read and re-verified archive, never from the
            // caller's package object.
            var exact = await ReadExactSeedAsync(profile, package, cancellationToken).ConfigureAwait(false);
            var verified = exact.Package;
            var seed = exact.Seed;
            store = storeFactory?.Invoke(verified) ?? new StarRuptureSaveBackupStore(paths, verified);
            // Invoking the returned guard re-checks that game writers for this root are stopped.
            // It is called again before each step that touches the native root, so each check is
            // fresh.
            var stopped = SignedSaveWriterGuard.Create(paths, verified, processQuery ?? new WindowsUntrackedGameProcessQuery(), [nativeRoot]);
            stopped();
            var initializationRoot = InitializationDirectory(paths, nativeRoot);
            var markerPath = Path.Combine(initializationRoot, "initialization-v1.json");
            // The marker path must not pass through a reparse point under the root.
            FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, markerPath);
            var declared = verified.FilesByPath["assets/starrupture-starter-world.zip"];
            // Each marker records the phase, both full roots, the profile, and the archive and
            // seed hashes, so it ties a marker to one exact seed.
            static byte[] MarkerJson(string phase, string rootPath, string nativePath, Guid profileId, string archiveSha, string contentSha)
                => JsonSerializer.SerializeToUtf8Bytes(new { SchemaVersion = 1, Role = "starrupture-starter-world-initialization", Phase = phase, PortableRoot = Path.GetFullPath(rootPath), NativeRoot = Path.GetFullPath(nativePath), ProfileId = profileId, ArchiveSha256 = archiveSha, SeedSha256 = contentSha, UpdatedAtUtc = DateTimeOffset.UtcNow });
            // A directory occupying the marker path also counts as an existing marker.
            var markerExists = File.Exists(markerPath) || Directory.Exists(markerPath);
            // A world that already resolves is never touched; only an ExistingWorld marker is
            // published, and only if no marker exists yet.
            if (store.TryResolveStartupSelection(profile.Id) is not null)
            {
                if (!markerExists) await _storage.PublishImmutableAsync(markerPath, MarkerJson("ExistingWorld", paths.RootDirectory, nativeRoot, profile.Id, verified.ArchiveSha256, declared.Sha256), cancellationToken).ConfigureAwait(false);
                return;
            }

            // Emptiness is checked before the marker, so a non-empty root fails with the
            // preservation message even after an earlier attempt.
            RequireEmpty(nativeRoot);
            // A marker with no world means a prior attempt started; reseeding is refused so a lost
            // world is restored rather than silently replaced.
            if (markerExists)
            {
                throw new InvalidDataException("StarRupture starter initialization was previously attempted, but its world is missing. Restore/import an existing world; it will not be recreated automatically.");
            }

            RefusePreviousWorldEvidence(profile, verified);
            // Checkpoints let the caller observe or interrupt each phase; the stop and emptiness
            // checks are repeated right after this one.
            checkpoint?.Invoke(StarRuptureStarterWorldCheckpoint.BeforeStarted);
            stopped();
            RequireEmpty(nativeRoot);
            // The immutable Started marker is published before any seed is staged, so an
            // interruption from here on leaves the marker and sends any retry to the refusal at
            // 105.
            await _storage.PublishImmutableAsync(markerPath, MarkerJson("Started", paths.RootDirectory, nativeRoot, profile.Id, verified.ArchiveSha256, declared.Sha256), cancellationToken).ConfigureAwait(false);
            checkpoint?.Invoke(StarRuptureStarterWorldCheckpoint.Started);
            var staged = Path.Combine(initializationRoot, "starter-world.zip");
            await _storage.PublishImmutableAsync(staged, seed, cancellationToken).ConfigureAwait(false);
            checkpoint?.Invoke(StarRuptureStarterWorldCheckpoint.Staged);
            checkpoint?.Invoke(StarRuptureStarterWorldCheckpoint.BeforeImport);
            // The callback runs inside the import; it re-checks the stop state and emptiness, and
            // requires the staged file to still equal the verified seed.
            store.ImportArchive(profile.Id, staged, () =>
            {
                stopped();
                RequireEmpty(nativeRoot);
                // Read with a 256 KiB cap; a null result is treated as changed bytes and throws.
                var current = _storage.TryReadStateAsync(staged, 256 * 1024, cancellationToken).GetAwaiter().GetResult();
                if (current is null || !current.AsSpan().SequenceEqual(seed))
                    throw new InvalidDataException("The pinned starter staging bytes changed before publication.");
            }, cancellationToken);
            checkpoint?.Invoke(StarRuptureStarterWorldCheckpoint.Imported);
            stopped();
            store.ResolveStartupSelection(profile.Id);
            // Completed replaces the immutable Started marker through a state write capped at 16
            // KiB.
            await _storage.WriteStateAsync(markerPath, MarkerJson("Completed", paths.RootDirectory, nativeRoot, profile.Id, verified.ArchiveSha256, declared.Sha256), 16 * 1024, cancellationToken).ConfigureAwait(false);
            checkpoint?.Invoke(StarRuptureStarterWorldCheckpoint.Completed);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Upper-cases the root-relative path with forward slashes and names the folder by its SHA-256
    /// hex. For example, "Games\Star" and "games/star" both hash "GAMES/STAR" and share one folder.
    /// </summary>
    internal static string InitializationDirectory(PeldedexPaths paths, string nativeRoot)
    {
        var relative = Path.GetRelativePath(paths.RootDirectory, nativeRoot).Replace('\\', '/').ToUpperInvariant();
        var name = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(relative)));
        return paths.ResolveRootRelative($"Data/State/StarRuptureStarterWorld/{name}");
    }

    private async Task<(CompiledGameAdapterPackageV2 Package, byte[] Seed)> ReadExactSeedAsync(
        ServerProfile profile, CompiledGameAdapterPackageV2 expected, CancellationToken token)
    {
        // A profile without a signed package identity cannot be seeded.
        var identity = profile.AdapterPackageV2
            ?? throw new InvalidDataException("The starter requires an exact signed profile identity.");
        var pinnedTrust = trust ?? new EmbeddedPeldedexOfficialGameAdapterPackageV2Trust();
        // The pinned trust must match the profile's publisher and accept its signing key before
        // the cache is read.
        if (pinnedTrust.PublisherId != identity.PublisherId || !GameAdapterTrustKeys.Accepts(pinnedTrust, identity.SigningKeyId))
            throw new InvalidDataException("The starter archive trust does not match the installed signed profile.");
        // The cache archive is located by the profile's archive hash.
        var path = _storage.Paths.GetCacheArchivePath(identity.ArchiveSha256);
        var bytes = await _storage.TryReadArchiveAsync(path, token).ConfigureAwait(false)
            ?? throw new FileNotFoundException("The exact installed starter package cache archive is absent.");
        var accepted = new GameAdapterPackageV2Acceptance
        {
            PackageId = profile.Package.PackageId,
            PublisherId = identity.PublisherId,
            SigningKeyId = identity.SigningKeyId,
            PackageVersion = profile.Package.PackageVersion,
            Sequence = identity.Sequence,
            UnsignedEnvelopeSha256 = identity.UnsignedEnvelopeSha256
        };
        // Compatibility with the running version is not enforced here; the checks below require an
        // exact replay that matches both the profile identity and the caller's package.
        var verified = GameAdapterPackageV2Codec.VerifyArchive(bytes, pinnedTrust, currentVersion ?? new CurrentPeldedexVersion().Version, accepted, enforceCompatibility: false);
        if (!verified.IsExactReplay
            || verified.ArchiveSha256 != identity.ArchiveSha256
            || verified.ArchiveSha256 != expected.ArchiveSha256
            || verified.UnsignedEnvelopeSha256 != expected.UnsignedEnvelopeSha256
            || verified.SigningKeyId != expected.SigningKeyId
            || verified.Manifest.PackageId != expected.Manifest.PackageId
            || verified.Manifest.PublisherId != expected.Manifest.PublisherId
            || verified.Manifest.Sequence != expected.Manifest.Sequence
            || verified.Manifest.PackageVersion != expected.Manifest.PackageVersion)
            throw new InvalidDataException("The starter archive does not match the exact installed package identity.");
        // Recompiled for the profile's install copy and rematerialized from the profile's own
        // settings; Ensure then requires the result to equal the stored profile.
        var compiled = GameAdapterPackageV2Compiler.Compile(verified).ForInstallCopy(profile.InstallCopy);
        var reproduced = GameAdapterProfileV2Materializer.Materialize(compiled, new GameAdapterProfileSetupV2
        {
            AcceptValuesSavedBeforeCurrentRules = true,
            ProfileId = profile.Id,
            ServerName = GameAdapterProfileSetupV2.ServerNameOf(profile),
            RouterNameBasis = profile.RouterNameBasis,
            Settings = profile.GameSettings,
            Ports = profile.Network.Ports,
            ManageWindowsFirewall = profile.ManageWindowsFirewall,
            AllowPublicFirewallProfile = profile.AllowPublicFirewallProfile
        });
        TrustedProfileEquality.Ensure(profile, reproduced, "starter-world signed schema-v2 adapter");
        var declared = compiled.FilesByPath.GetValueOrDefault("assets/starrupture-starter-world.zip")
            ?? throw new InvalidDataException("The exact installed package has no starter declaration.");
        using var archive = new ZipArchive(new MemoryStream(bytes, writable: false), ZipArchiveMode.Read);
        using var source = archive.GetEntry("assets/starrupture-starter-world.zip")!.Open();
        // The checked cast throws for a declared length above int.MaxValue; ReadExactly throws if
        // the entry is shorter.
        var seed = new byte[checked((int)declared.Length)];
        source.ReadExactly(seed);
        // A trailing byte or a hash differing from the signed declaration rejects the seed.
        if (source.ReadByte() != -1 || Convert.ToHexStringLower(SHA256.HashData(seed)) != declared.Sha256)
            throw new InvalidDataException("The signed starter length/hash changed during extraction.");
        StarRuptureStarterWorldAsset.Validate(seed);
        return (compiled, seed);
    }

    /// <summary>
    /// A missing directory counts as empty; a file at the path, or any entry inside, fails.
    /// </summary>
    private void RequireEmpty(string directory)
    {
        FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, directory);
        if (File.Exists(directory) || (Directory.Exists(directory) && Directory.EnumerateFileSystemEntries(directory).Any()))
            throw new InvalidDataException("The StarRupture native save root is not genuinely empty. Existing or partial data was preserved.");
    }

    private bool NonEmpty(string directory)
    {
        FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, directory);
        return File.Exists(directory) || (Directory.Exists(directory) && Directory.EnumerateFileSystemEntries(directory).Any());
    }

    /// <summary>
    /// Looks for traces of an earlier world under the install directory, the profile log and the
    /// server data, backup and log trees; any trace refuses seeding.
    /// </summary>
    private void RefusePreviousWorldEvidence(ServerProfile profile, CompiledGameAdapterPackageV2 package)
    {
        if (NonEmpty(paths.ResolveRootRelative(package.Manifest.Distribution.InstallDirectoryRelativePath + "/StarRupture/Saved/Logs")))
            throw new InvalidDataException("Previous StarRupture native logs exist while its world is missing. Restore/import rather than reseeding.");
        var profileLog = package.Manifest.Presentation.PrimaryLogRelativePath;
        // The log template's {profile-id} is filled with the profile id in hyphenated "D" form.
        if (profileLog is not null && NonEmpty(paths.ResolveRootRelative(profileLog.Replace("{profile-id}", profile.Id.ToString("D"), StringComparison.Ordinal))))
            throw new InvalidDataException("Previous StarRupture game-log evidence exists while its world is missing.");
        // One budget of 16,384 entries covers all three bases and the nested log children
        // together.
        var entryBudget = 0;
        foreach (var relativeBase in new[] { "Data/Servers", "Data/Backups/Servers", "Logs/Servers" })
        {
            var baseDirectory = paths.ResolveRootRelative(relativeBase);
            FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, baseDirectory);
            if (!Directory.Exists(baseDirectory)) continue;
            foreach (var item in Directory.EnumerateFileSystemEntries(baseDirectory))
            {
                if (++entryBudget > 16_384) throw new InvalidDataException("Prior-profile evidence exceeds its aggregate bounded metadata scan.");
                FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, item);
                // Only subdirectories are inspected; plain files at the base level are only
                // counted.
                if (!Directory.Exists(item)) continue;
                if (relativeBase == "Data/Servers" && new[] { "StarRupture/Logs", "StarRuptureSaveWorking", "StarRuptureSaveTransactions" }.Any(suffix => NonEmpty(Path.Combine(item, suffix))))
                    throw new InvalidDataException("Prior StarRupture backup/save/log evidence exists while its native world is missing. Restore/import rather than reseeding.");
                if (relativeBase == "Data/Backups/Servers" && NonEmpty(Path.Combine(item, "Portable/starrupture")))
                    throw new InvalidDataException("Prior StarRupture backup/save/log evidence exists while its native world is missing. Restore/import rather than reseeding.");
                if (relativeBase == "Logs/Servers")
                    foreach (var logChild in Directory.EnumerateFileSystemEntries(item))
                    {
                        if (++entryBudget > 16_384) throw new InvalidDataException("Prior log evidence exceeds its aggregate bounded metadata scan.");
                        if (Path.GetFileName(logChild).StartsWith("starrupture-game.", StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("Prior StarRupture retained-log evidence exists while its world is missing.");
                    }
            }
        }
    }
}
