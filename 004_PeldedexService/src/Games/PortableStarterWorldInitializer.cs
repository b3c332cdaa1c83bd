/*
 * Places a package's starter world into a server's portable save folder, but only while that
 * folder holds no files and no marker shows an earlier placement. EnsureReadyAsync serializes work
 * per profile through a shared static semaphore and resolves the save operation. It returns early
 * when a world exists, and otherwise reads and verifies the starter bytes from the cached signed
 * package archive. PlaceAsync then writes the marker, clears an empty destination, stages the seed
 * as a zip beside the marker and imports it through the save store, re-checking that the server is
 * stopped and the folder is still empty.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Peldedex.Core.Backup;
using Peldedex.Core.Configuration;
using Peldedex.Core.IO;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Service.Activity;
using Peldedex.Service.Backups;
using Peldedex.Service.Firewall;
using Peldedex.Service.Hosting;
using Peldedex.Service.Packages;
using Peldedex.Service.Updates;

namespace Peldedex.Service.Games;

/// <summary>Places a package's own safe starter world into a still-empty portable save root.</summary>
internal sealed class PortableStarterWorldInitializer
{
    /// <summary>
    /// One semaphore per profile id, shared by every instance and never removed here, so placements
    /// for the same server cannot interleave while different servers proceed in parallel.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, SemaphoreSlim> Gates = new();
    /// <summary>
    /// Reported as step 4 by EnsureReadyAsync just before the package archive is read.
    /// </summary>
    internal const string PlacingStep = "Placing starter world…";
    internal const string MarkerFolder = "Peldedex-Starter";
    internal const string MarkerFile = "placed-v1.json";

    private readonly PeldedexPaths _paths;
    private readonly Func<ServerProfile, CancellationToken, Task<PortableSaveOperation>> _resolveSaves;
    private readonly IGameAdapterPackageV2Trust? _trust;
    private readonly Version? _currentVersion;
    private readonly GameAdapterRepositoryV2Storage _storage;

    /// <summary>
    /// When trust or currentVersion is null, ReadStarterAsync falls back to the embedded official
    /// trust and the running Peldedex version.
    /// </summary>
    public PortableStarterWorldInitializer(
        PeldedexPaths paths,
        Func<ServerProfile, CancellationToken, Task<PortableSaveOperation>> resolveSaves,
        IGameAdapterPackageV2Trust? trust = null,
        Version? currentVersion = null)
    {
        _paths = paths;
        _resolveSaves = resolveSaves;
        _trust = trust;
        _currentVersion = currentVersion;
        // Built with PackageStoreProtection.None; this class uses it only to read cached package
        // archives by their hash.
        _storage = new GameAdapterRepositoryV2Storage(
            new GameAdapterRepositoryV2Paths(_paths, PackageStoreProtection.None));
    }

    /// <summary>
    /// True only when the package is non-null and its manifest declares a starter world.
    /// </summary>
    public static bool Declares(CompiledGameAdapterPackageV2? package)
        => package?.Manifest.SaveData.StarterWorld is not null;
    /// <summary>
    /// Format D writes the guid with hyphens, giving each profile its own marker folder under
    /// Data/Servers.
    /// </summary>
    internal string MarkerPath(Guid profileId) => _paths.ResolveRootRelative(
        $"Data/Servers/{profileId:D}/{MarkerFolder}/{MarkerFile}");

    /// <summary>
    /// Returns false when the save folder already holds any file and true after a starter world is
    /// imported. It throws when a marker exists, because an empty folder then means a lost world
    /// rather than a new server.
    /// </summary>
    public async Task<bool> EnsureReadyAsync(
        ServerProfile profile,
        CompiledGameAdapterPackageV2 package,
        IOperationSteps? steps,
        CancellationToken cancellationToken)
    {
        var gate = Gates.GetOrAdd(profile.Id, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A null operation means there is no portable save root to place the world into.
            var operation = await _resolveSaves(profile, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidDataException("The starter world needs the package's portable save root.");
            // Checked before the marker, so a server that still has its world never trips the
            // lost-world error.
            if (HasAnyFile(operation.Destination)) return false;
            var marker = MarkerPath(profile.Id);
            FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory, marker);
            if (File.Exists(marker)) throw new InvalidOperationException(
                "This server's world is missing. Peldedex placed the starter world once already and does not replace a lost world with it; restore a backup or import a world.");
            steps?.Report(4, PlacingStep);
            // The archive is opened only after the emptiness and marker checks pass.
            var seed = await ReadStarterAsync(profile, package, cancellationToken).ConfigureAwait(false);
            return await PlaceAsync(profile.Id, package, operation, seed, cancellationToken).ConfigureAwait(false);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Repeats the validation, stopped and empty checks because the folder may have changed since
    /// the caller looked.
    /// </summary>
    internal async Task<bool> PlaceAsync(
        Guid profileId, CompiledGameAdapterPackageV2 package, PortableSaveOperation operation,
        byte[] seed, CancellationToken cancellationToken)
    {
        StarterWorldAsset.Validate(seed);
        var marker = MarkerPath(profileId);
        operation.EnsureStopped();
        if (HasAnyFile(operation.Destination)) return false;

        // This is the discovery point: once written, the world can never be replaced by a seed.
        Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
        // Records package id, version, lowercase hex SHA-256 of the seed and UTC time;
        // EnsureReadyAsync only tests whether the file exists.
        await File.WriteAllBytesAsync(marker, JsonSerializer.SerializeToUtf8Bytes(
            new
            {
                package.Manifest.PackageId,
                package.Manifest.PackageVersion,
                Sha256 = Convert.ToHexStringLower(SHA256.HashData(seed)),
                PlacedAtUtc = DateTimeOffset.UtcNow
            }), cancellationToken).ConfigureAwait(false);

        // An empty directory can be discovered between two calls. Remove it only when no
        // reparse point or actual file was seen; never delete anything that appeared.
        if (Directory.Exists(operation.Destination))
        {
            if (PathSafety.FindInTree(operation.Destination, FileAttributes.ReparsePoint) is not null
                || HasAnyFile(operation.Destination))
                throw new InvalidOperationException(
                    "The save folder changed while the starter world was being placed; Peldedex kept it.");
            Directory.Delete(operation.Destination, recursive: true);
        }

        // The seed is written as a zip next to the marker so ImportArchive can read it from a
        // path.
        var staged = Path.Combine(
            Path.GetDirectoryName(marker)!, "starter-world.zip");
        await File.WriteAllBytesAsync(staged, seed, cancellationToken).ConfigureAwait(false);
        // The callback repeats the stopped and empty checks within the import, so a world that
        // appears mid-import is kept and the import aborts with an exception.
        operation.Store.ImportArchive(profileId, staged, () =>
        {
            operation.EnsureStopped();
            if (HasAnyFile(operation.Destination))
                throw new InvalidOperationException(
                    "A world appeared while the starter world was being placed; Peldedex kept it.");
        }, cancellationToken);
        File.Delete(staged);
        return true;
    }

    /// <summary>
    /// Runs the reparse-point guard first. A path that is itself a file counts as occupied, and a
    /// missing path as empty. Subfolders are searched recursively, so a tree of empty folders still
    /// counts as empty.
    /// </summary>
    private bool HasAnyFile(string directory)
    {
        FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory, directory);
        return File.Exists(directory)
            || Directory.Exists(directory) && Directory.EnumerateFiles(
                directory, "*", SearchOption.AllDirectories).Any();
    }

    private async Task<byte[]> ReadStarterAsync(
        ServerProfile profile, CompiledGameAdapterPackageV2 expected, CancellationToken token)
    {
        // The profile's recorded signed identity is what pins the archive; a profile without one
        // cannot receive a starter world.
        var identity = profile.AdapterPackageV2
            ?? throw new InvalidDataException("The starter world requires an exact signed profile identity.");
        var pinnedTrust = _trust ?? new EmbeddedPeldedexOfficialGameAdapterPackageV2Trust();
        // The publisher must match exactly and the recorded signing key must be accepted by the
        // pinned trust.
        if (pinnedTrust.PublisherId != identity.PublisherId
            || !GameAdapterTrustKeys.Accepts(pinnedTrust, identity.SigningKeyId))
            throw new InvalidDataException(
                "The starter world's package trust does not match the installed signed profile.");
        var archive = await _storage.TryReadArchiveAsync(
                _storage.Paths.GetCacheArchivePath(identity.ArchiveSha256), token).ConfigureAwait(false)
            ?? throw new FileNotFoundException("The exact installed package archive is absent.");
        // Verification is pinned to the profile's recorded package id, version, sequence, signer
        // and envelope hash.
        var verified = GameAdapterPackageV2Codec.VerifyArchive(archive, pinnedTrust,
            _currentVersion ?? new CurrentPeldedexVersion().Version, new GameAdapterPackageV2Acceptance
        {
            PackageId = profile.Package.PackageId,
            PublisherId = identity.PublisherId,
            SigningKeyId = identity.SigningKeyId,
            PackageVersion = profile.Package.PackageVersion,
            Sequence = identity.Sequence,
            UnsignedEnvelopeSha256 = identity.UnsignedEnvelopeSha256
        }, true);
        // The verified archive must agree with both the profile identity and the compiled package
        // from the caller, so the seed comes from exactly the installed package.
        if (!verified.IsExactReplay
            || verified.ArchiveSha256 != identity.ArchiveSha256
            || verified.ArchiveSha256 != expected.ArchiveSha256
            || verified.UnsignedEnvelopeSha256 != expected.UnsignedEnvelopeSha256
            || verified.Manifest.PackageId != expected.Manifest.PackageId
            || verified.Manifest.Sequence != expected.Manifest.Sequence)
            throw new InvalidDataException(
                "The starter world's package does not match the exact installed package.");

        // Single throws unless the manifest lists the asset exactly once; its declared length and
        // hash are what the read bytes are checked against.
        var file = verified.Manifest.Files.Single(entry => entry.Path == "assets/starter-world.zip");
        using var zip = new ZipArchive(new MemoryStream(archive, writable: false), ZipArchiveMode.Read);
        using var stream = zip.GetEntry("assets/starter-world.zip")!.Open();
        // checked makes a declared length above int.MaxValue throw instead of wrapping to a wrong
        // size.
        var bytes = new byte[checked((int)file.Length)];
        stream.ReadExactly(bytes);
        // Any byte after the declared length means the entry is longer than the manifest says.
        if (stream.ReadByte() != -1 || Convert.ToHexStringLower(SHA256.HashData(bytes)) != file.Sha256)
            throw new InvalidDataException(
                "The starter world's length or hash changed while it was read.");
        StarterWorldAsset.Validate(bytes);
        return bytes;
    }
}
