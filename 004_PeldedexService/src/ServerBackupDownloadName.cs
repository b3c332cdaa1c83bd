/*
 * Builds a download file name for a server backup in the form "<package name> <kind> - <UTC
 * timestamp>.zip". A numeric suffix tells apart backups of the same kind made in the same second.
 * The package name comes either from a fixed map of known package IDs or from a sanitized adapter
 * display name. Both paths end in the same catalog lookup.
 */
using System.Globalization;
using System.IO;
using Peldedex.Core.Ipc;

namespace Peldedex.Service;

internal static class ServerBackupDownloadName
{
    public static string Create(string packageId, ServerBackupItem backup, IReadOnlyList<ServerBackupItem> catalog)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packageId);
        ArgumentNullException.ThrowIfNull(backup);
        ArgumentNullException.ThrowIfNull(catalog);
        return CreateWithName(GetFileNamePackageName(packageId), backup, catalog);
    }

    internal static string CreateForVerifiedAdapter(
        CompiledGameAdapterPackageV2 package, ServerBackupItem backup, IReadOnlyList<ServerBackupItem> catalog)
    {
        ArgumentNullException.ThrowIfNull(package);
        var displayName = package.Manifest.Presentation.DisplayName;
        // The length limit is applied to the raw name, before sanitizing or trimming.
        if (string.IsNullOrWhiteSpace(displayName) || displayName.Length > 80)
        {
            throw new InvalidDataException("The signed backup display name is not bounded.");
        }
        // Control characters and the characters Windows forbids in file names become '-', then
        // leading and trailing spaces and dots are trimmed. For example, "Foo: Bar." becomes "Foo-
        // Bar".
        displayName = new string(displayName.Select(character => char.IsControl(character) || "<>:\"/\\|?*".Contains(character) ? '-' : character).ToArray()).Trim(' ', '.');
        if (displayName.Length == 0)
        {
            // This fallback is used when nothing survives the trim, for example a name made only
            // of dots.
            displayName = "Peldedex";
        }
        return CreateWithName(displayName, backup, catalog);
    }

    private static string CreateWithName(
        string packageName, ServerBackupItem backup, IReadOnlyList<ServerBackupItem> catalog)
    {
        ArgumentNullException.ThrowIfNull(backup);
        ArgumentNullException.ThrowIfNull(catalog);
        var kindName = backup.Kind == ServerBackupKind.PreRestore ? "Pre-restore world backup" : "World backup";
        // Timestamps have whole-second resolution, so two backups made within the same second
        // share the same basis name.
        var timestamp = FormatTimestamp(backup.CreatedAtUtc);
        var basis = $"{packageName} {kindName} - {timestamp}";
        // The position is counted among catalog entries of the same kind whose formatted second
        // matches, ordered by creation time and then by ordinal backup ID. If two backups fall in
        // one second, the first gets no suffix and the second gets " (2)".
        var ordinal = Array.FindIndex(
            catalog
                .Where(candidate => candidate.Kind == backup.Kind &&
                    string.Equals(
                        FormatTimestamp(candidate.CreatedAtUtc),
                        timestamp,
                        StringComparison.Ordinal))
                .OrderBy(candidate => candidate.CreatedAtUtc)
                .ThenBy(candidate => candidate.BackupId, StringComparer.Ordinal)
                .ToArray(),
            candidate => string.Equals(candidate.BackupId, backup.BackupId, StringComparison.Ordinal));
        // A backup missing from the catalog, or carrying a different kind there, is rejected
        // instead of being named.
        if (ordinal < 0)
        {
            throw new InvalidDataException("The selected backup was not present in Peldedex's trusted catalog.");
        }

        var suffix = ordinal == 0 ? string.Empty : $" ({ordinal + 1})";
        return $"{basis}{suffix}.zip";
    }

    /// <summary>
    /// The instant is converted to UTC first, so the name is the same whatever offset the value
    /// carries.
    /// </summary>
    private static string FormatTimestamp(DateTimeOffset createdAtUtc) =>
        createdAtUtc.UtcDateTime.ToString("yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture);

    private static string GetFileNamePackageName(string packageId) => packageId switch
    {
        // Unknown package IDs fail closed rather than inventing a
        // misleading label.
        "core-keeper" => "CoreKeeper",
        "windrose" => "WindRose",
        "valheim" => "Valheim",
        "icarus" => "Icarus",
        "conan-exiles" => "Conan Exiles",
        _ => throw new InvalidDataException(
            "A human-readable backup filename is unavailable for the untrusted package ID.")
    };
}
