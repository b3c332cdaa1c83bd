/*
 * Records and checks a per-profile checkpoint that binds one running out-of-process V2 adapter
 * server to its declared native stdout and stderr log files. Observe builds the expected record
 * from the selected profile and the live ServerStatus, and returns null for anything out of scope.
 * RecordAsync writes that record to Data/State/NativeFileOutput/{id}.json through AtomicJsonStore.
 * TryReadAsync returns the stored record only when it equals a fresh observation. Stored files are
 * read through a size cap, a duplicate-property scan, strict deserialization and field validation,
 * and exceptions counted as refusals become false or null.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.Runtime;
using Peldedex.Core.Serialization;
using Peldedex.Service.Firewall;
using Peldedex.Service.GameAdapters;

namespace Peldedex.Service;

/// <summary>
/// When jsonStore is omitted, a new AtomicJsonStore is created for this instance.
/// </summary>
internal sealed class NativeFileOutputRunStore(PeldedexPaths paths, AtomicJsonStore? jsonStore = null)
{
    /// <summary>
    /// The 64 KiB cap applies twice: to the serialized record before writing, and to the file
    /// length when reading.
    /// </summary>
    internal const int MaximumRecordBytes = 64 * 1024;
    /// <summary>
    /// Property names are case-sensitive, unknown members fail, and numbers must be JSON numbers
    /// rather than strings. The depth limit of 12 matches the reader in
    /// RequireNoDuplicateProperties.
    /// </summary>
    private static readonly JsonSerializerOptions StrictJson = new(PeldedexJson.Options)
    {
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        NumberHandling = JsonNumberHandling.Strict,
        MaxDepth = 12
    };
    private readonly PeldedexPaths paths = paths;
    private readonly AtomicJsonStore _jsonStore = jsonStore ?? new AtomicJsonStore();
    /// <summary>
    /// Returns true only when the live run is in scope, any expected identities match, and the
    /// checkpoint either already holds this exact record or was written and still matches a second
    /// observation afterwards.
    /// </summary>
    internal async Task<bool> RecordAsync(
        ResolvedGameAdapterRuntimeProfile selected,
        ServerStatus status,
        CancellationToken cancellationToken,
        NativeProbeFileIdentity? expectedOutputIdentity = null,
        NativeProbeFileIdentity? expectedErrorIdentity = null)
    {
        try
        {
            NativeFileOutputRunRecord? record = Observe(selected, status);
            // The expected identities must be passed together or not at all. When passed, both
            // must equal the identities just read, so a caller holding older identities gets false
            // if either log file was replaced.
            if (record is null ||
                expectedOutputIdentity.HasValue != expectedErrorIdentity.HasValue ||
                expectedOutputIdentity is { } expectedOutput &&
                    (expectedOutput != record.OutputIdentity ||
                     expectedErrorIdentity!.Value != record.ErrorIdentity))
            {
                return false;
            }

            string path = RecordPath(record.ProfileId);
            (NativeFileOutputRunRecord? existing, bool corrupt) =
                await ReadBoundedAsync(path, cancellationToken).ConfigureAwait(false);
            // A corrupt checkpoint, or one owned by another profile id or another portable root,
            // is refused rather than overwritten.
            if (corrupt ||
                existing is not null &&
                    (existing.ProfileId != record.ProfileId ||
                     !SameAbsolutePath(existing.PortableRootPath, paths.RootDirectory)))
            {
                return false;
            }

            // Only the observed process may mark its own native paths. Same-path successors remain distinct.
            if (existing is not null && SameRun(existing, record))
            {
                // The same run is already recorded, so nothing is rewritten, and the result is
                // true only if every field still matches. A new process id or start time under the
                // same profile counts as a successor and falls through to the overwrite below.
                return existing == record;
            }
            // The record is serialized here only to measure it against the cap, and the buffer is
            // cleared on every path.
            byte[] recordBytes = JsonSerializer.SerializeToUtf8Bytes(record, PeldedexJson.Options);
            try
            {
                if (recordBytes.Length > MaximumRecordBytes)
                {
                    return false;
                }
            }
            finally
            {
                Array.Clear(recordBytes);
            }
            // The path is checked both before and after the write, so a reparse point or directory
            // that appears at the checkpoint path during the write still raises a refusal.
            RequirePlainPath(path);
            await _jsonStore.WriteAsync(path, record, cancellationToken).ConfigureAwait(false);
            RequirePlainPath(path);
            // The run is re-observed after the write. If the process stopped or a log file changed
            // identity meanwhile, this returns false even though the file was written.
            return Observe(selected, status) == record;
        }
        catch (Exception error) when (IsRefusal(error))
        {
            // Only exception types accepted by IsRefusal become false. Cancellation and other
            // failures propagate to the caller.
            return false;
        }
    }

    /// <summary>
    /// Returns null when no in-scope run is observed, when the checkpoint is missing or corrupt, or
    /// when the stored record differs in any field from the live observation.
    /// </summary>
    internal async Task<NativeFileOutputRunRecord?> TryReadAsync(
        ResolvedGameAdapterRuntimeProfile selected,
        ServerStatus status,
        CancellationToken cancellationToken)
    {
        try
        {
            NativeFileOutputRunRecord? expected = Observe(selected, status);
            if (expected is null)
            {
                return null;
            }
            (NativeFileOutputRunRecord? stored, bool corrupt) =
                await ReadBoundedAsync(RecordPath(expected.ProfileId), cancellationToken)
                    .ConfigureAwait(false);
            return !corrupt && stored == expected ? stored : null;
        }
        catch (Exception error) when (IsRefusal(error))
        {
            return null;
        }
    }

    /// <summary>
    /// Throws InvalidDataException when there is no compiled V2 package. Every piece is
    /// length-prefixed through Append, so key "ab" with value "c" hashes differently from key "a"
    /// with value "bc".
    /// </summary>
    internal static string ComputeNativeContractSha256(ResolvedGameAdapterRuntimeProfile selected)
    {
        ArgumentNullException.ThrowIfNull(selected);
        CompiledGameAdapterPackageV2 compiled = selected.CompiledPackageV2 ??
            throw new InvalidDataException("Native output requires a resolved V2 contract.");
        GameAdapterPackageV2Manifest manifest = compiled.Manifest;
        // The signed manifest sections are serialized as one anonymous object, whose property
        // order is fixed by this declaration.
        var contract = new
        {
            manifest.PackageId,
            manifest.PublisherId,
            compiled.SigningKeyId,
            manifest.Process,
            manifest.Launch,
            manifest.Distribution,
            manifest.SettingsDocuments,
            manifest.Ports,
            manifest.Firewall,
            manifest.SaveData,
            PrimaryLog = manifest.Presentation.PrimaryLogRelativePath
        };
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] contractBytes = JsonSerializer.SerializeToUtf8Bytes(contract, PeldedexJson.Options);
        try { Append(hash, contractBytes); }
        finally { Array.Clear(contractBytes); }
        // These unsigned operator selections are probe inputs too; ordering avoids
        // JSON dictionary-order, resource-culture, case-mapping, and normalization drift.
        AppendText(hash, "operator-settings");
        // Each count is hashed before its entries, which keeps the boundary between the settings
        // section and the ports section unambiguous.
        AppendText(hash, selected.Profile.GameSettings.Count.ToString(CultureInfo.InvariantCulture));
        foreach (KeyValuePair<string, string> setting in selected.Profile.GameSettings.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            AppendText(hash, setting.Key);
            AppendText(hash, setting.Value);
        }
        AppendText(hash, "operator-ports");
        AppendText(hash, selected.Profile.Network.Ports.Count.ToString(CultureInfo.InvariantCulture));
        foreach (KeyValuePair<string, int> port in selected.Profile.Network.Ports.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            AppendText(hash, port.Key);
            AppendText(hash, port.Value.ToString(CultureInfo.InvariantCulture));
        }
        // The result is 64 lowercase hex characters, which is the exact form ReadBoundedAsync
        // accepts.
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    /// <summary>
    /// Returns null for any scope or status mismatch. It throws InvalidDataException from
    /// ResolveNativePath when a manifest template is outside the approved path, and callers treat
    /// that as a refusal.
    /// </summary>
    private NativeFileOutputRunRecord? Observe(
        ResolvedGameAdapterRuntimeProfile selected,
        ServerStatus status)
    {
        ArgumentNullException.ThrowIfNull(selected);
        ArgumentNullException.ThrowIfNull(status);
        ServerProfile profile = selected.Profile;
        CompiledGameAdapterPackageV2? compiled = selected.CompiledPackageV2;
        // Scope isolation: this probe is for non-built-in out-of-process V2 packages only.
        if (selected.IsBuiltIn || compiled is null || !compiled.IsExactReplay ||
            profile.SchemaVersion != 2 || profile.Id == Guid.Empty ||
            profile.AdapterPackageV2 is not { } identity ||
            profile.Package.PackageId != compiled.Manifest.PackageId ||
            profile.Package.PackageVersion != compiled.Manifest.PackageVersion ||
            identity.PublisherId != compiled.Manifest.PublisherId ||
            identity.SigningKeyId != compiled.SigningKeyId ||
            identity.Sequence != compiled.Manifest.Sequence ||
            identity.UnsignedEnvelopeSha256 != compiled.UnsignedEnvelopeSha256 ||
            identity.ArchiveSha256 != compiled.ArchiveSha256)
        {
            return null;
        }
        GameAdapterPackageV2Manifest manifest = compiled.Manifest;
        GameAdapterNativeFileOutputDefinition? native = manifest.Process.NativeFileOutput;
        // The status must describe this profile's running, non-provisioning process, with a
        // positive pid and a non-default UTC start time, under the same portable root and with a
        // fully qualified executable path.
        if (native is null ||
            status.ProfileId != profile.Id ||
            status.State != ServerState.Running ||
            status.ProvisioningKind != ServerProvisioningKind.None ||
            status.ProcessId is not > 0 ||
            status.ProcessStartedAtUtc is not { } started ||
            started == default ||
            started.Offset != TimeSpan.Zero ||
            !SameAbsolutePath(status.PortableRootPath, paths.RootDirectory) ||
            !Path.IsPathFullyQualified(status.ExecutablePath ?? string.Empty))
        {
            return null;
        }
        string executable = Path.GetFullPath(status.ExecutablePath!);
        // The running executable must resolve to one of the manifest's managed executables under
        // the root, compared case-insensitively.
        if (!manifest.Process.ManagedExecutableRelativePaths.Any(
                relative => SameAbsolutePath(executable, paths.ResolveRootRelative(relative))))
        {
            return null;
        }
        string output = ResolveNativePath(native.OutputRelativePath, profile.Id);
        string error = ResolveNativePath(native.ErrorRelativePath, profile.Id);
        // A shared path cannot prove stdout or stderr independently.
        if (output.Equals(error, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // Declared native output is V2-only in this release, so no legacy byte
        // observer can replace, append, or truncate these checkpoint identities.
        // Both checkpoints must already exist at activation. Absence is refused rather than
        // creating target trees or making live output-directory create-race claims.
        NativeProbeFileIdentity? outputIdentity =
            GameAdapterV2ProbeEngine.ReadNativeLogFileIdentity(paths, output);
        NativeProbeFileIdentity? errorIdentity =
            GameAdapterV2ProbeEngine.ReadNativeLogFileIdentity(paths, error);
        // Both identities must exist, must not be default, and must differ. Two different paths
        // that yield the same identity are therefore refused.
        if (outputIdentity is not { } stdout ||
            errorIdentity is not { } stderr ||
            stdout == default ||
            stderr == default ||
            stdout == stderr)
        {
            return null;
        }

        // The output and error paths stored here are root-relative strings with the profile GUID
        // already substituted, which is the form IsBoundRecordPath checks on read.
        return new NativeFileOutputRunRecord
        {
            SchemaVersion = 1,
            ProfileId = status.ProfileId,
            ProcessId = status.ProcessId.Value,
            StartedAtUtc = started,
            ExecutablePath = executable,
            PortableRootPath = paths.RootDirectory,
            OutputRelativePath = output,
            ErrorRelativePath = error,
            OutputIdentity = stdout,
            ErrorIdentity = stderr,
            NativeContractSha256 = ComputeNativeContractSha256(selected)
        };
    }

    /// <summary>
    /// Example: "Data/Servers/{profile-id}/NativeLogs/server.log" gives the filename "server.log",
    /// which passes. "x.log" is 5 characters and is the shortest accepted name. "-a.log" fails
    /// because the first character is not alphanumeric. Because path separators are not allowed in
    /// the filename, it cannot leave the NativeLogs directory.
    /// </summary>
    private static string ResolveNativePath(string template, Guid profileId)
    {
        ArgumentNullException.ThrowIfNull(template);
        const string prefix = "Data/Servers/{profile-id}/NativeLogs/";
        if (!template.StartsWith(prefix, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Native log observation requires the approved profile path.");
        }
        string fileName = template[prefix.Length..];
        if (fileName.Length is < 5 or > 64 ||
            !fileName.EndsWith(".log", StringComparison.Ordinal) ||
            !char.IsAsciiLetterOrDigit(fileName[0]) ||
            fileName.Any(character => !char.IsAsciiLetterOrDigit(character) &&
                character is not '-' and not '.' and not '_'))
        {
            throw new InvalidDataException("Native log observation requires a fixed bounded filename.");
        }
        // The filename cannot contain braces, so the only placeholder replaced is the one in the
        // prefix.
        return template.Replace("{profile-id}", profileId.ToString("D"), StringComparison.Ordinal);
    }

    private string RecordPath(Guid profileId) => paths.ResolveRootRelative(
        $"Data/State/NativeFileOutput/{profileId:D}.json");

    /// <summary>
    /// Returns (record, false) when the file is valid, (null, false) when it is missing, and (null,
    /// true) when the length or fields are invalid. Duplicate properties and malformed JSON throw
    /// instead, and the callers treat that as a refusal.
    /// </summary>
    private async Task<(NativeFileOutputRunRecord? Record, bool Corrupt)> ReadBoundedAsync(
        string path,
        CancellationToken token)
    {
        RequirePlainPath(path);
        try
        {
            await using var input = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete,
                bufferSize: 4096, FileOptions.Asynchronous | FileOptions.SequentialScan);
            // Two bytes is the smallest possible JSON object, "{}".
            if (input.Length is < 2 or > MaximumRecordBytes)
            {
                return (null, true);
            }
            // The cast to int is safe because the length was already capped at MaximumRecordBytes.
            byte[] bytes = new byte[(int)input.Length];
            try
            {
                await input.ReadExactlyAsync(bytes, token).ConfigureAwait(false);
                RequireNoDuplicateProperties(bytes);
                NativeFileOutputRunRecord? record = JsonSerializer.Deserialize<NativeFileOutputRunRecord>(bytes, StrictJson);
                // These checks mirror what Observe produces, so a hand-edited file with a missing
                // or out-of-form field is reported as corrupt rather than compared.
                return record is not null &&
                    record.SchemaVersion == 1 &&
                    record.ProcessId > 0 &&
                    record.ProfileId != Guid.Empty &&
                    record.StartedAtUtc != default &&
                    record.StartedAtUtc.Offset == TimeSpan.Zero &&
                    Path.IsPathFullyQualified(record.ExecutablePath) &&
                    Path.IsPathFullyQualified(record.PortableRootPath) &&
                    IsBoundRecordPath(record.OutputRelativePath, record.ProfileId) &&
                    IsBoundRecordPath(record.ErrorRelativePath, record.ProfileId) &&
                    !record.OutputRelativePath.Equals(record.ErrorRelativePath, StringComparison.OrdinalIgnoreCase) &&
                    record.OutputIdentity != default &&
                    record.ErrorIdentity != default &&
                    record.OutputIdentity != record.ErrorIdentity &&
                    record.NativeContractSha256 is { Length: 64 } digest &&
                    digest.All(static character => char.IsAsciiDigit(character) ||
                        character is >= 'a' and <= 'f')
                    ? (record, false)
                    : (null, true);
            }
            finally { Array.Clear(bytes); }
        }
        catch (FileNotFoundException) { return (null, false); }
        catch (DirectoryNotFoundException) { return (null, false); }
    }

    /// <summary>
    /// Reparse-point checking is delegated to FirewallCommand.EnsureNoReparsePointTraversal from
    /// the root to the path. A path that does not exist passes the directory check.
    /// </summary>
    private void RequirePlainPath(string path)
    {
        FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, path);
        if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.Directory) != 0)
        {
            throw new InvalidDataException("A native observation checkpoint must be a regular file.");
        }
    }

    /// <summary>
    /// Applies the same filename rules as ResolveNativePath to a stored path with the concrete
    /// GUID, but returns false instead of throwing.
    /// </summary>
    private static bool IsBoundRecordPath(string? path, Guid profileId)
    {
        string expectedPrefix = $"Data/Servers/{profileId:D}/NativeLogs/";
        if (path?.StartsWith(expectedPrefix, StringComparison.Ordinal) != true)
        {
            return false;
        }
        string fileName = path[expectedPrefix.Length..];
        return fileName.Length is >= 5 and <= 64 &&
            fileName.EndsWith(".log", StringComparison.Ordinal) &&
            char.IsAsciiLetterOrDigit(fileName[0]) &&
            fileName.All(character => char.IsAsciiLetterOrDigit(character) ||
                character is '-' or '.' or '_');
    }

    /// <summary>
    /// A run is identified by profile, process id and start time, so a reused pid with a new start
    /// time counts as a different run.
    /// </summary>
    private static bool SameRun(NativeFileOutputRunRecord left, NativeFileOutputRunRecord right) =>
        left.ProfileId == right.ProfileId &&
        left.ProcessId == right.ProcessId &&
        left.StartedAtUtc == right.StartedAtUtc;

    /// <summary>
    /// Null or relative paths are never equal. Example: "C:\Peldedex\" and "c:\peldedex" compare
    /// equal after normalization, trailing-separator trimming and case-insensitive comparison.
    /// </summary>
    private static bool SameAbsolutePath(string? left, string? right) =>
        left is not null && right is not null &&
            Path.IsPathFullyQualified(left) && Path.IsPathFullyQualified(right) &&
            string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(left)),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(right)),
                StringComparison.OrdinalIgnoreCase);

    private static void AppendText(IncrementalHash hash, string value)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(value);
        try { Append(hash, bytes); }
        finally { Array.Clear(bytes); }
    }

    /// <summary>
    /// A 4-byte little-endian length prefix comes before each chunk, so adjacent strings cannot run
    /// together in the hash.
    /// </summary>
    private static void Append(IncrementalHash hash, byte[] bytes)
    {
        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(length, bytes.Length);
        hash.AppendData(length);
        hash.AppendData(bytes);
    }

    /// <summary>
    /// Keeps one name set for each open object. Arrays push nothing, but objects inside them push
    /// their own set, so duplicates are checked per object at any depth. Going deeper than 12
    /// levels makes the reader throw JsonException.
    /// </summary>
    private static void RequireNoDuplicateProperties(byte[] bytes)
    {
        var reader = new Utf8JsonReader(bytes, new JsonReaderOptions { MaxDepth = 12 });
        var objects = new Stack<HashSet<string>>();
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.StartObject)
            {
                objects.Push(new HashSet<string>(StringComparer.Ordinal));
            }
            else if (reader.TokenType == JsonTokenType.EndObject)
            {
                objects.Pop();
            }
            else if (reader.TokenType == JsonTokenType.PropertyName &&
                !objects.Peek().Add(reader.GetString()!))
            {
                throw new InvalidDataException("Native observation checkpoints cannot contain duplicate properties.");
            }
        }
    }

    /// <summary>
    /// ArgumentNullException derives from ArgumentException, so a null argument caught here also
    /// becomes a refusal. OperationCanceledException is not listed and therefore propagates.
    /// </summary>
    private static bool IsRefusal(Exception error) => error is IOException or UnauthorizedAccessException
        or InvalidDataException or JsonException or ArgumentException
        or NotSupportedException or SecurityException;
}
