/*
 * Prepares the launch configuration and world-creation record for one selected V2 Terraria
 * profile, and refuses to continue whenever the profile or disk state shifts. PrepareAsync builds
 * the instance, whose constructor resolves every path from the signed package and profile, and
 * then runs PopulateAsync. PopulateAsync creates and pins directories, takes an exclusive lease,
 * reads the base configuration, observes the world target and asks TerrariaWorldCreationPolicy for
 * a decision. The decision picks which configuration encoding is published, and a creation record
 * is written when none exists. Pinned streams and byte copies live until Dispose, and
 * RequireUnchanged later compares them with disk.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Serialization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Peldedex.Service;

internal sealed class TerrariaV2WorldPreparation : IDisposable
{
    /// <summary>
    /// Size limit for the creation record; a record is refused if it is longer than this, whether
    /// it is being read or written.
    /// </summary>
    private const int MaximumRecordBytes = 8192;
    /// <summary>
    /// Shared by reading and writing. ReadRecord relies on re-serializing with these same options
    /// to reproduce the stored bytes exactly.
    /// </summary>
    private static readonly JsonSerializerOptions RecordJson = CreateRecordJson();
    private readonly PeldedexPaths paths;
    private readonly ResolvedGameAdapterRuntimeProfile selected;
    private readonly CancellationToken token;
    private readonly Action stopped;
    /// <summary>
    /// Lower-case hex SHA-256 of the profile taken at construction. CheckContext recomputes it to
    /// detect any later change to the profile object.
    /// </summary>
    private readonly string profileSha256;
    /// <summary>
    /// Every stream and directory pin kept open by this instance. Dispose releases them in reverse
    /// order of acquisition.
    /// </summary>
    private readonly List<IDisposable> pins = [];
    private readonly string basePath, effectivePath, worldRoot, worldPath, nativeRoot;
    private readonly string recordDirectory, recordPath;
    private readonly TerrariaWorldCreationTarget target;
    /// <summary>
    /// Held open through pins. Open shares only FileShare.Read by default, while worldPin also
    /// allows write and delete sharing.
    /// </summary>
    private FileStream? basePin, effectivePin, recordPin, worldPin;
    /// <summary>
    /// Copies of what was read or written. RequireUnchanged compares them with the pinned files,
    /// and Dispose zeroes them.
    /// </summary>
    private byte[]? baseBytes, effectiveBytes, recordBytes;
    /// <summary>
    /// The first world observation; RequireWorldUnchanged throws if a later observation differs
    /// from it.
    /// </summary>
    private TerrariaWorldTargetObservation observation;
    private TerrariaWorldCreationDecision decision;
    /// <summary>
    /// completed is set only after publishing. Once failed is set, every later RequireUnchanged
    /// call throws.
    /// </summary>
    private bool completed, failed, disposed;

    private TerrariaV2WorldPreparation(
        PeldedexPaths paths,
        ResolvedGameAdapterRuntimeProfile selected,
        IUntrackedGameProcessQuery processQuery,
        CancellationToken token)
    {
        this.paths = paths;
        this.selected = selected;
        this.token = token;
        // RequireSelection runs before any manifest access, so a mismatched or built-in profile
        // throws before ConsoleOwner is dereferenced with the null-forgiving operator.
        var package = RequireSelection(selected);
        profileSha256 = HashProfile(selected.Profile);
        var owner = package.Manifest.Process.ConsoleOwner!;
        var document = package.SettingsDocumentsById[
            owner.BaseSettingsDocumentId];
        basePath = Resolve(document.RelativePath);
        effectivePath = Resolve(owner.LaunchConfigRelativePath);
        // Mapped throws unless the base document maps worldpath, and later world, exactly once.
        worldRoot = paths.ResolveRootRelative(
            Mapped("worldpath", selected, document));
        worldPath = paths.ResolveRootRelative(
            Mapped("world", selected, document));
        // The second launch argument names the native directory; it is expanded and resolved like
        // the other relative paths.
        nativeRoot = Resolve(package.Manifest.Launch.Arguments[1].Value);
        target = new TerrariaWorldCreationTarget(
            selectedProfileId: selected.Profile.Id,
            worldRootSetting: Mapped("worldpath", selected, document),
            worldPathSetting: Mapped("world", selected, document),
            frozenDistributionSha256: ConsoleOwnerFrozenLaunchPlan.InventoryHash(
                package.Manifest.Distribution.HttpsZip),
            signedArchiveSha256: package.ArchiveSha256);
        TerrariaWorldCreationPolicy.ValidateTarget(target);
        // The record directory uses the 32-digit N form of the profile id, unlike the hyphenated D
        // form used by Expand and by the backup path.
        recordDirectory = paths.ResolveRootRelative(
            $"Data/State/TerrariaV2Worlds/{selected.Profile.Id:N}");
        recordPath = Path.Combine(recordDirectory, "initialization.v1.json");
        // The guard is created over the world, native, base-settings and record directories, and
        // CheckContext invokes the returned callback on every check.
        stopped = SignedSaveWriterGuard.Create(
            paths,
            package,
            processQuery,
            [worldRoot, nativeRoot, Path.GetDirectoryName(basePath)!, recordDirectory]);

        string Resolve(string relative) => paths.ResolveRootRelative(Expand(relative, selected.Profile.Id));
    }

    /// <summary>
    /// Validates arguments and cancellation, then populates. On any failure, the half-built
    /// instance is marked failed and disposed, releasing its pins and zeroing its buffers, before
    /// the exception is rethrown. The caller owns a successful result and must dispose it.
    /// </summary>
    internal static async Task<TerrariaV2WorldPreparation> PrepareAsync(
        PeldedexPaths paths,
        ResolvedGameAdapterRuntimeProfile selected,
        IUntrackedGameProcessQuery processQuery,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(selected);
        ArgumentNullException.ThrowIfNull(processQuery);
        token.ThrowIfCancellationRequested();
        var result = new TerrariaV2WorldPreparation(
            paths,
            selected,
            processQuery,
            token);
        try
        {
            await result.PopulateAsync().ConfigureAwait(false);
            return result;
        }
        catch
        {
            result.failed = true;
            result.Dispose();
            throw;
        }
    }

    private async Task PopulateAsync()
    {
        CheckContext();
        // Directories are created first, then pinned through PinParents, which keeps each pin
        // until Dispose.
        EnsureDirectory(worldRoot);
        EnsureDirectory(nativeRoot);
        EnsureDirectory(recordDirectory);
        PinParents(worldRoot);
        PinParents(nativeRoot);
        PinParents(recordDirectory);
        PinParents(Path.GetDirectoryName(basePath)!);
        // The lease is opened with FileShare.None and kept in pins, so another opener of the same
        // lease file fails while this instance lives. A lease that has content is refused.
        var lease = new FileStream(
            Path.Combine(recordDirectory, ".lease"),
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.None);
        pins.Add(lease);
        ConsoleOwnerPinnedFile.Verify(lease, Path.Combine(recordDirectory, ".lease"));
        if (lease.Length != 0) throw Invalid();
        // Before anything is read, the record directory may hold only the lease and the record
        // file, and no staging file from an earlier publish may remain.
        RequireRecordInventory();
        RequireNoStaging();
        basePin = Open(basePath);
        // Reads the base configuration into baseBytes, refusing it if it is empty or larger than 1
        // MiB.
        baseBytes = Read(basePin, basePath, 1048576);
        var package = RequireSelection(selected);
        // The writer is built only to resolve the declared flat values of the base settings
        // document; its resolver callback just returns the already-selected profile.
        IReadOnlyList<GameAdapterFlatOwnedValue> owned =
            new GameAdapterV2SettingsDocumentWriter(
                paths,
                (_, _) => Task.FromResult(selected),
                null)
                .ResolveFlatDeclaredValues(
                    selected,
                    package.Manifest.Process.ConsoleOwner!
                        .BaseSettingsDocumentId);
        // Both candidate encodings are built up front and zeroed in the finally block. Only a copy
        // of the chosen one survives as effectiveBytes.
        var candidates = TerrariaConsoleConfigurationPolicy.Prepare(baseBytes, owned);
        try
        {
            TerrariaWorldCreationRecord? record = null;
            // An existing record is pinned, size-checked and parsed before the world is observed;
            // a present record is passed to the policy as Current.
            if (Exists(recordPath))
            {
                recordPin = Open(recordPath);
                recordBytes = Read(recordPin, recordPath, MaximumRecordBytes);
                record = ReadRecord(recordBytes);
            }
            observation = ObserveWorld();
            // Owned work exists if the native directory has any entry, the effective configuration
            // exists, or the profile's server backup directory has any entry.
            bool hasOwnedWork = HasAny(nativeRoot) || Exists(effectivePath) ||
                HasAny(paths.ResolveRootRelative(
                    $"Data/Backups/Servers/{selected.Profile.Id:D}"));
            decision = TerrariaWorldCreationPolicy.Evaluate(
                target,
                record is null
                    ? TerrariaWorldRecordState.Absent
                    : TerrariaWorldRecordState.Current,
                record,
                observation,
                hasOwnedWork);
            // A default (zero) decision is refused rather than treated as any choice.
            if (decision == default(TerrariaWorldCreationDecision))
                throw Invalid();
            // ReserveCreation selects the Ready encoding, which adds autocreate=1; every other
            // decision uses the unchanged Initialization encoding. ToArray copies the bytes so the
            // candidates can be zeroed.
            effectiveBytes = (decision ==
                TerrariaWorldCreationDecision.ReserveCreation
                ? candidates.Ready
                : candidates.Initialization).ToArray();
            // Context and world are checked again just before anything is written, because the
            // decision could go stale during the reads above.
            CheckContext();
            RequireWorldUnchanged();
            // A record is written only when none exists; an existing one is kept as read. The new
            // phase is Reserved for ReserveCreation and ConfigurationReady otherwise.
            if (record is null)
            {
                record = TerrariaWorldCreationPolicy.CreateRecord(
                    target,
                    Guid.NewGuid(),
                    decision == TerrariaWorldCreationDecision.ReserveCreation
                        ? TerrariaWorldCreationPhase.Reserved
                        : TerrariaWorldCreationPhase.ConfigurationReady);
                recordBytes = JsonSerializer.SerializeToUtf8Bytes(record, RecordJson);
                if (recordBytes.Length > MaximumRecordBytes)
                    throw Invalid();
                // CreateNew makes this fail if the record appeared in the meantime. The bytes are
                // flushed to disk and read back, then the file is reopened as a pin and checked
                // again.
                using (var output = new FileStream(
                    recordPath, FileMode.CreateNew, FileAccess.ReadWrite,
                    FileShare.None))
                {
                    await output.WriteAsync(recordBytes, token).ConfigureAwait(false);
                    output.Flush(flushToDisk: true);
                    RequireBytes(output, recordPath, recordBytes, MaximumRecordBytes);
                }
                recordPin = Open(recordPath);
                RequireBytes(recordPin, recordPath, recordBytes, MaximumRecordBytes);
            }

            CheckContext();
            RequireWorldUnchanged();
            await PublishConfigurationAsync().ConfigureAwait(false);
            // completed must be set before the final RequireUnchanged, because that check refuses
            // an incomplete instance.
            completed = true;
            RequireUnchanged();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(candidates.Initialization);
            CryptographicOperations.ZeroMemory(candidates.Ready);
        }
    }

    /// <summary>
    /// Publishes effectiveBytes by moving a uniquely named staging file over the effective path. If
    /// a previous file existed, its contents are read first and must still match just before the
    /// move. Whether the file exists must also be unchanged; for example, a file appearing between
    /// the two checks throws.
    /// </summary>
    private async Task PublishConfigurationAsync()
    {
        byte[]? original = null;
        bool existed = Exists(effectivePath);
        if (existed)
        {
            using var previous = OpenTemporaryRead(effectivePath);
            original = Read(previous, effectivePath, 1048576);
        }

        try
        {
            // The name matches the pattern RequireNoStaging searches for, so a staging file left
            // by an interrupted publish blocks later preparations.
            string staging = effectivePath + "." + Guid.NewGuid().ToString("N") +
                ".terraria-v2.tmp";
            using (var output = new FileStream(
                staging, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            {
                await output.WriteAsync(effectiveBytes!, token).ConfigureAwait(false);
                output.Flush(flushToDisk: true);
                RequireBytes(output, staging, effectiveBytes!, 1048576);
            }
            CheckContext();
            RequireWorldUnchanged();
            if (Exists(effectivePath) != existed) throw Invalid();
            if (existed)
            {
                using var current = OpenTemporaryRead(effectivePath);
                RequireBytes(current, effectivePath, original!, 1048576);
            }
            // Both paths are checked for reparse points immediately before the move.
            FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, staging);
            FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, effectivePath);
            File.Move(staging, effectivePath, overwrite: existed);
            // After the move, the effective file is pinned and read back against effectiveBytes.
            effectivePin = Open(effectivePath);
            RequireBytes(effectivePin, effectivePath, effectiveBytes!, 1048576);
        }
        finally
        {
            if (original is not null)
                CryptographicOperations.ZeroMemory(original);
        }
    }

    /// <summary>
    /// Rechecks a completed preparation: context, record inventory, staging, world state, and the
    /// exact bytes of the base, effective and record files. Any failure marks the instance failed,
    /// including a call made before completion or after Dispose, so every later call throws.
    /// </summary>
    internal void RequireUnchanged()
    {
        try
        {
            if (!completed || failed || disposed || basePin is null ||
                effectivePin is null || recordPin is null || baseBytes is null ||
                effectiveBytes is null || recordBytes is null)
                throw Invalid();
            CheckContext();
            RequireRecordInventory();
            RequireNoStaging();
            RequireWorldUnchanged();
            RequireBytes(basePin, basePath, baseBytes, 1048576);
            RequireBytes(effectivePin, effectivePath, effectiveBytes, 1048576);
            RequireBytes(recordPin, recordPath, recordBytes, MaximumRecordBytes);
        }
        catch
        {
            failed = true;
            throw;
        }
    }

    /// <summary>
    /// Honors cancellation, re-runs RequireSelection and compares the profile hash. It refuses if
    /// any of three deferred-history paths exists under the root, then invokes the stopped
    /// callback.
    /// </summary>
    private void CheckContext()
    {
        token.ThrowIfCancellationRequested();
        RequireSelection(selected);
        if (HashProfile(selected.Profile) != profileSha256)
            throw Invalid();
        foreach (string deferred in new[]
        {
            "Runtime/ConsoleOwners",
            "Data/State/TerrariaStoppedSeals",
            "Data/State/TerrariaWorldCreation",
        })
            if (Exists(paths.ResolveRootRelative(deferred)))
                throw new InvalidDataException(
                    "Deferred console-owner history requires explicit recovery; ordinary Terraria start is refused.");
        stopped();
    }

    /// <summary>
    /// Throws if the world observation differs from the first one, or, under ReserveCreation, if
    /// the native directory has gained any entry.
    /// </summary>
    private void RequireWorldUnchanged()
    {
        if (ObserveWorld() != observation ||
            (decision == TerrariaWorldCreationDecision.ReserveCreation && HasAny(nativeRoot)))
            throw Invalid();
    }

    /// <summary>
    /// Classifies the world target. A directory or an empty file is Unavailable, and a non-empty
    /// file is ExistingRegularWorld. When the target is absent, the root's contents choose
    /// AbsentNonemptyRoot or AbsentEmptyRoot.
    /// </summary>
    private TerrariaWorldTargetObservation ObserveWorld()
    {
        FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, worldPath);
        if (Exists(worldPath))
        {
            if (Directory.Exists(worldPath))
                return TerrariaWorldTargetObservation.Unavailable;
            // The file is opened once and reused, so later observations verify the same handle.
            // The wide sharing leaves others free to write or delete it meanwhile.
            worldPin ??= Open(worldPath, FileShare.Read | FileShare.Write | FileShare.Delete);
            ConsoleOwnerPinnedFile.Verify(worldPin, worldPath);
            return worldPin.Length > 0
                ? TerrariaWorldTargetObservation.ExistingRegularWorld
                : TerrariaWorldTargetObservation.Unavailable;
        }
        return HasAny(worldRoot)
            ? TerrariaWorldTargetObservation.AbsentNonemptyRoot
            : TerrariaWorldTargetObservation.AbsentEmptyRoot;
    }

    /// <summary>
    /// Checks at most the first four entries; each must be a regular file named .lease or
    /// initialization.v1.json, so any other name or a subdirectory throws.
    /// </summary>
    private void RequireRecordInventory()
    {
        foreach (string path in Directory.EnumerateFileSystemEntries(
            recordDirectory).Take(4))
        {
            string name = Path.GetFileName(path);
            if ((name != ".lease" && name != "initialization.v1.json") ||
                Directory.Exists(path) || !Exists(path))
                throw Invalid();
        }
    }

    private void RequireNoStaging()
    {
        if (Directory.EnumerateFileSystemEntries(
            Path.GetDirectoryName(effectivePath)!,
            Path.GetFileName(effectivePath) + ".*.terraria-v2.tmp")
            .Take(1).Any())
            throw Invalid();
    }

    /// <summary>
    /// Uses File.GetAttributes, so directories also count as existing. Only not-found errors map to
    /// false, and other errors propagate.
    /// </summary>
    private bool Exists(string path)
    {
        FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, path);
        try
        {
            File.GetAttributes(path);
            return true;
        }
        catch (FileNotFoundException)
        {
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// True for an existing file, or for an existing directory with at least one entry.
    /// </summary>
    private bool HasAny(string path)
        => Exists(path) && (!Directory.Exists(path) ||
            Directory.EnumerateFileSystemEntries(path).Take(1).Any());

    /// <summary>
    /// Walks from the root one segment at a time, pinning the current directory tree while creating
    /// the next segment and checking for reparse points before and after creating it. For example,
    /// Data/State/X creates Data, then Data/State, then the leaf.
    /// </summary>
    private void EnsureDirectory(string path)
    {
        string relative = Path.GetRelativePath(paths.RootDirectory, path);
        string current = paths.RootDirectory;
        foreach (string part in relative.Split(Path.DirectorySeparatorChar))
        {
            using var _ = ConsoleOwnerFileSafety.PinDirectoryTree(
                paths.RootDirectory,
                current);
            string next = Path.Combine(current, part);
            FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, next);
            Directory.CreateDirectory(next);
            FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, next);
            current = next;
        }
    }

    private void PinParents(string path)
    {
        pins.Add(ConsoleOwnerFileSafety.PinDirectoryTree(
            paths.RootDirectory,
            path));
    }

    /// <summary>
    /// Opens and verifies a read stream that stays pinned until Dispose.
    /// </summary>
    private FileStream Open(
        string path,
        FileShare share = FileShare.Read)
    {
        var result = OpenTemporaryRead(path, share);
        pins.Add(result);
        return result;
    }

    /// <summary>
    /// The caller owns the returned stream; if verification fails, the stream is disposed here
    /// before rethrowing.
    /// </summary>
    private FileStream OpenTemporaryRead(
        string path,
        FileShare share = FileShare.Read)
    {
        FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, path);
        var file = new FileStream(path, FileMode.Open, FileAccess.Read, share);
        try
        {
            ConsoleOwnerPinnedFile.Verify(file, path);
            return file;
        }
        catch
        {
            file.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Reads the whole file from position 0 into a new buffer, verifying the pinned file before and
    /// after. A length below 1 or above maximum is refused. A byte beyond the measured length, as
    /// when the file grew, throws. The buffer is zeroed on any failure.
    /// </summary>
    private static byte[] Read(FileStream file, string path, int maximum)
    {
        ConsoleOwnerPinnedFile.Verify(file, path);
        if (file.Length < 1 || file.Length > maximum) throw Invalid();
        var result = new byte[checked((int)file.Length)];
        try
        {
            file.Position = 0;
            file.ReadExactly(result);
            if (file.ReadByte() != -1)
                throw Invalid();
            ConsoleOwnerPinnedFile.Verify(file, path);
            return result;
        }
        catch
        {
            CryptographicOperations.ZeroMemory(result);
            throw;
        }
    }

    /// <summary>
    /// Compares the bytes exactly with a fresh read; the temporary copy is always zeroed.
    /// </summary>
    private static void RequireBytes(
        FileStream file,
        string path,
        byte[] expected,
        int maximum)
    {
        var current = Read(file, path, maximum);
        try
        {
            if (!current.AsSpan().SequenceEqual(expected)) throw Invalid();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(current);
        }
    }

    /// <summary>
    /// Accepts only canonical records. After deserializing and policy validation, re-serializing
    /// must reproduce the input exactly, so added whitespace or reordered properties fail. JSON
    /// errors become the common InvalidDataException.
    /// </summary>
    private static TerrariaWorldCreationRecord ReadRecord(byte[] bytes)
    {
        try
        {
            var record = JsonSerializer.Deserialize<TerrariaWorldCreationRecord>(
                bytes,
                RecordJson) ?? throw Invalid();
            TerrariaWorldCreationPolicy.ValidateRecord(record);
            var canonical = JsonSerializer.SerializeToUtf8Bytes(record, RecordJson);
            try
            {
                if (!canonical.AsSpan().SequenceEqual(bytes)) throw Invalid();
            }
            finally
            {
                CryptographicOperations.ZeroMemory(canonical);
            }
            return record;
        }
        catch (JsonException)
        {
            throw Invalid();
        }
    }

    /// <summary>
    /// Refuses unknown members, integer enum values and nesting deeper than 8.
    /// </summary>
    private static JsonSerializerOptions CreateRecordJson() => new()
    {
        MaxDepth = 8,
        UnmappedMemberHandling = System.Text.Json.Serialization
            .JsonUnmappedMemberHandling.Disallow,
        Converters = { new JsonStringEnumConverter(
            namingPolicy: null,
            allowIntegerValues: false) },
    };

    /// <summary>
    /// True only for a console owner with the OfficialTerrariaStdinV1 provider and a stop kind of
    /// ConfigurableCommand or ConsoleOwnerV1.
    /// </summary>
    internal static bool IsSelected(GameAdapterPackageV2Manifest manifest)
        => manifest.Process.ConsoleOwner is
            {
                Provider: GameAdapterConsoleOwnerProviderKind.OfficialTerrariaStdinV1,
            } && manifest.Process.StopKind is
                GameAdapterStopKind.ConfigurableCommand or
                GameAdapterStopKind.ConsoleOwnerV1;

    /// <summary>
    /// Returns the compiled package only when all of these hold. The profile must be a non-built-in
    /// schema-2 profile whose recorded package identity matches the package field by field. The
    /// package must be an exact replay, and its manifest must validate and pass
    /// RequireOfficialDistribution. Finally, the profile must equal one materialized again from the
    /// package and the profile's own settings.
    /// </summary>
    private static CompiledGameAdapterPackageV2 RequireSelection(
        ResolvedGameAdapterRuntimeProfile selected)
    {
        var profile = selected.Profile;
        var package = selected.CompiledPackageV2 ?? throw Invalid();
        if (selected.IsBuiltIn ||
            profile.Id == Guid.Empty ||
            profile.SchemaVersion != 2 ||
            !package.IsExactReplay ||
            profile.AdapterPackageV2 is not { } identity ||
            profile.Package.PackageId != package.Manifest.PackageId ||
            profile.Package.PackageVersion != package.Manifest.PackageVersion ||
            identity.PublisherId != package.Manifest.PublisherId ||
            identity.SigningKeyId != package.SigningKeyId ||
            identity.Sequence != package.Manifest.Sequence ||
            identity.ArchiveSha256 != package.ArchiveSha256 ||
            identity.UnsignedEnvelopeSha256 != package.UnsignedEnvelopeSha256 ||
            !IsSelected(package.Manifest))
        {
            throw Invalid();
        }

        var owner = package.Manifest.Process.ConsoleOwner!;
        if (owner.Provider !=
            GameAdapterConsoleOwnerProviderKind.OfficialTerrariaStdinV1)
            throw Invalid();
        GameAdapterPackageV2Codec.ValidateManifestAndThrow(package.Manifest);
        ConsoleOwnerFrozenLaunchPlan.RequireOfficialDistribution(
            package.Manifest.PackageId,
            package.Manifest.PublisherId,
            package.SigningKeyId,
            package.Manifest.Distribution.HttpsZip);
        TrustedProfileEquality.Ensure(
            profile,
            GameAdapterProfileV2Materializer.Materialize(
                package,
                new GameAdapterProfileSetupV2
                {
                    ProfileId = profile.Id,
                    Settings = profile.GameSettings,
                    Ports = profile.Network.Ports,
                    ManageWindowsFirewall = profile.ManageWindowsFirewall,
                    AllowPublicFirewallProfile = profile.AllowPublicFirewallProfile,
                }),
            "Terraria stdin world preparation");
        return package;
    }

    private static string Mapped(
        string name,
        ResolvedGameAdapterRuntimeProfile selected,
        GameAdapterSettingsDocumentDefinition document)
        => Expand(
            document.Mappings.Single(m => m.Destination == name).SourceValue,
            selected.Profile.Id);

    /// <summary>
    /// Replaces every {profile-id} with the hyphenated 36-character form of the profile GUID.
    /// </summary>
    private static string Expand(string relative, Guid profile)
        => relative.Replace(
            "{profile-id}",
            profile.ToString("D"),
            StringComparison.Ordinal);

    /// <summary>
    /// Lower-case hex SHA-256 of the profile serialized with PeldedexJson.Options; the serialized
    /// copy is zeroed afterwards.
    /// </summary>
    private static string HashProfile(ServerProfile profile)
    {
        byte[] encoded = JsonSerializer.SerializeToUtf8Bytes(
            profile,
            PeldedexJson.Options);
        try
        {
            return Convert.ToHexStringLower(SHA256.HashData(encoded));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(encoded);
        }
    }

    /// <summary>
    /// One message covers every refusal, so callers cannot tell which check failed.
    /// </summary>
    private static InvalidDataException Invalid()
        => new(
            "Terraria world/configuration preparation changed, is incomplete, or requires explicit recovery; no world was reset.");

    /// <summary>
    /// Repeated calls do nothing. Pins are released newest first, so file streams close before the
    /// directory pins taken earlier, and then the buffers are zeroed. Files written to disk stay in
    /// place.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        for (int i = pins.Count - 1; i >= 0; i--) pins[i].Dispose();
        if (baseBytes is not null) CryptographicOperations.ZeroMemory(baseBytes);
        if (effectiveBytes is not null) CryptographicOperations.ZeroMemory(effectiveBytes);
        if (recordBytes is not null) CryptographicOperations.ZeroMemory(recordBytes);
    }
}
