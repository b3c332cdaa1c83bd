/*
 * Keeps one JSON snapshot of a server profile per world backup, at Data/Backups/Servers/<server
 * ID>/Settings/<backup ID>.settings.json under the Peldedex root. PathOf validates every path, and
 * all writes go through AtomicJsonStore. Every read and imported byte array passes through Parse,
 * which bounds the size and checks the schema, backup ID and profile identity. Prune removes
 * snapshots for backups no longer kept.
 */
using Peldedex.Core.Backup;
using Peldedex.Core.Backup.Offsite;
using Peldedex.Core.Configuration;
using Peldedex.Core.Diagnostics;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.Serialization;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace Peldedex.Service.Backups;

// Settings are captured once per immutable world backup.
sealed class ServerBackupSettingsStore(PeldedexPaths paths)
{
    internal const string FileSuffix = ".settings.json";
    internal const int MaximumBytes = 256 * 1024;
    private readonly AtomicJsonStore _json = new();

    /// <summary>
    /// Build metadata after '+' is dropped, so "1.2.3+abc" becomes "1.2.3". The value is null when
    /// the assembly has no informational version attribute.
    /// </summary>
    internal static string? PeldedexVersion =>
        typeof(ServerBackupSettingsStore).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0];

    public string DirectoryOf(Guid profileId)
    {
        if (profileId == Guid.Empty) throw new ArgumentException("A server ID is required.", nameof(profileId));
        return paths.ResolveRootRelative($"Data/Backups/Servers/{profileId:D}/Settings");
    }

    public string PathOf(Guid profileId, string backupId)
    {
        // The backup ID is checked before it is joined into a path, and the combined path is then
        // checked against the root.
        if (!OffsiteBackupRules.IsBackupId(backupId)) throw new InvalidDataException("The backup identity is invalid.");
        string result = Path.Combine(DirectoryOf(profileId), backupId + FileSuffix);
        OwnedArtifactRetention.EnsurePlainPath(paths.RootDirectory, result);
        return result;
    }

    public bool Has(Guid profileId, string backupId) => File.Exists(PathOf(profileId, backupId));

    public Task SaveAsync(ServerProfile profile, string backupId, DateTimeOffset now, CancellationToken cancellationToken)
    {
        string path = PathOf(profile.Id, backupId);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The snapshot written here is not passed through Parse.
        return _json.WriteAsync(path, new ServerBackupSettingsSnapshot
        {
            BackupId = backupId,
            SavedAtUtc = now,
            PeldedexVersion = PeldedexVersion,
            Profile = profile,
        }, cancellationToken);
    }

    public async Task<ServerBackupSettingsSnapshot?> ReadAsync(
        Guid profileId,
        string backupId,
        CancellationToken cancellationToken)
    {
        string path = PathOf(profileId, backupId);
        // A missing file yields null; a present but invalid file throws InvalidDataException from
        // Parse.
        if (!File.Exists(path)) return null;
        return Parse(await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false), backupId);
    }

    public async Task<byte[]?> ReadBytesAsync(Guid profileId, string backupId, CancellationToken cancellationToken)
    {
        string path = PathOf(profileId, backupId);
        if (!File.Exists(path)) return null;
        byte[] bytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        // Parse is called only to validate. The original bytes are returned unchanged.
        Parse(bytes, backupId);
        return bytes;
    }

    public async Task<ServerBackupSettingsSnapshot> WriteBytesAsync(
        Guid profileId,
        string backupId,
        byte[] bytes,
        CancellationToken cancellationToken)
    {
        // Validation happens first, so invalid input creates neither the directory nor the file.
        // The parsed snapshot, not the raw bytes, is what gets written.
        ServerBackupSettingsSnapshot snapshot = Parse(bytes, backupId);
        string path = PathOf(profileId, backupId);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await _json.WriteAsync(path, snapshot, cancellationToken).ConfigureAwait(false);
        return snapshot;
    }

    public int Prune(Guid profileId, IReadOnlyCollection<string> backupIds)
    {
        string directory = DirectoryOf(profileId);
        if (!Directory.Exists(directory)) return 0;
        OwnedArtifactRetention.EnsurePlainPath(paths.RootDirectory, directory);
        // Matching ignores case, so a retained "ABC" keeps "abc.settings.json".
        var retained = backupIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        int removed = 0;
        foreach (string path in Directory.EnumerateFiles(directory, "*.settings.json", SearchOption.TopDirectoryOnly))
        {
            // The suffix is stripped to recover the backup ID, so "abc.settings.json" gives "abc".
            // Reparse points are never deleted.
            if (!retained.Contains(Path.GetFileName(path)[..^FileSuffix.Length]) &&
                (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0)
            {
                File.Delete(path);
                removed++;
            }
        }
        return removed;
    }

    internal static ServerBackupSettingsSnapshot Parse(byte[] bytes, string backupId)
    {
        // Accepted sizes run from 1 byte up to 262,144 bytes.
        if (bytes.Length > MaximumBytes || bytes.Length == 0) throw new InvalidDataException("The saved server settings are invalid.");
        ServerBackupSettingsSnapshot? snapshot;
        // Malformed JSON is reported as the same InvalidDataException as every other rejection.
        try { snapshot = JsonSerializer.Deserialize<ServerBackupSettingsSnapshot>(bytes, PeldedexJson.Options); }
        catch (JsonException) { throw new InvalidDataException("The saved server settings are invalid."); }
        // The stored backup ID must match exactly (ordinal), and only schema version 1 is
        // accepted.
        if (snapshot is null || snapshot.SchemaVersion != 1 || snapshot.BackupId != backupId ||
            snapshot.Profile is null || string.IsNullOrWhiteSpace(snapshot.Profile.DisplayName) ||
            snapshot.Profile.Id == Guid.Empty)
        {
            throw new InvalidDataException("The saved server settings are invalid.");
        }
        return snapshot;
    }
}
