/*
 * Builds the file name a user sees when downloading a world backup, in the form "<name> <noun> -
 * <UTC timestamp>[ (n)].zip". The name comes either from a fixed table of package IDs or from a
 * verified adapter's names, sanitised for file systems. Catalog entries of the same kind that
 * share a timestamp to the second are told apart by a numbered suffix, so the catalog passed in
 * must contain the backup being named.
 */
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Service.Supervisor;
using System.Globalization;
using System.IO;

namespace Peldedex.Service.Backups;

static class ServerBackupDownloadName
{
    public static string Create(
        string packageId,
        ServerBackupItem backup,
        IReadOnlyList<ServerBackupItem> catalog)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packageId);
        ArgumentNullException.ThrowIfNull(backup);
        ArgumentNullException.ThrowIfNull(catalog);
        return CreateWithName(GetFileNamePackageName(packageId), backup, catalog);
    }

    internal static string CreateForVerifiedAdapter(
        CompiledGameAdapterPackageV2 package,
        ServerBackupItem backup,
        IReadOnlyList<ServerBackupItem> catalog,
        Peldedex.Core.Configuration.ServerProfile? server = null)
    {
        ArgumentNullException.ThrowIfNull(package);
        // The server's own display name is used only when a server is given, its name passes
        // FindProblem, and the package allows several servers of that game. Otherwise the
        // manifest's presentation name is used.
        string packageName = server is not null &&
            Core.Configuration.ServerDisplayNames.FindProblem(server.DisplayName) is null &&
            SameGameServers.AllowsMoreThanOne(package)
                ? server.DisplayName
                : package.Manifest.Presentation.DisplayName;
        if (string.IsNullOrWhiteSpace(packageName) || packageName.Length > 80)
            throw new InvalidDataException("The signed backup display name is not bounded.");
        // Control characters and characters that Windows forbids in file names become '-'. For
        // example, "My:World." becomes "My-World." here and then "My-World" after trimming.
        packageName = new(packageName.Select(character =>
            char.IsControl(character) || "<>:\"/\\|?*".Contains(character) ? '-' : character).ToArray());
        // Leading and trailing spaces and dots are trimmed. A name made only of those characters
        // falls back to "Peldedex".
        packageName = packageName.Trim(' ', '.');
        if (packageName.Length == 0) packageName = "Peldedex";
        return CreateWithName(packageName, backup, catalog);
    }

    private static string CreateWithName(
        string packageName,
        ServerBackupItem backup,
        IReadOnlyList<ServerBackupItem> catalog)
    {
        ArgumentNullException.ThrowIfNull(backup);
        ArgumentNullException.ThrowIfNull(catalog);
        string noun = backup.Kind == ServerBackupKind.PreRestoreSafety
            ? "Pre-restore world backup"
            : "World backup";
        string timestamp = FormatTimestamp(backup.CreatedAtUtc);
        string baseName = $"{packageName} {noun} - {timestamp}";
        // Candidates are catalog backups of the same kind whose timestamp formats to the same
        // second. They are ordered by exact creation time, then by backup ID, so the same backup
        // gets the same position each time the catalog is unchanged.
        int offset = Array.FindIndex(catalog
            .Where(candidate => candidate.Kind == backup.Kind &&
                string.Equals(FormatTimestamp(candidate.CreatedAtUtc), timestamp, StringComparison.Ordinal))
            .OrderBy(candidate => candidate.CreatedAtUtc)
            .ThenBy(candidate => candidate.BackupId, StringComparer.Ordinal)
            .ToArray(), candidate => string.Equals(candidate.BackupId, backup.BackupId, StringComparison.Ordinal));
        // A result of -1 means the backup itself was not among the candidates.
        if (offset < 0)
            throw new InvalidDataException("The selected backup was not present in Peldedex's trusted catalog.");
        // The first backup in a same-second group gets no suffix, the second gets " (2)", and the
        // third " (3)". Backups of a different kind never collide because their noun differs.
        string collisionSuffix = offset == 0 ? string.Empty : $" ({offset + 1})";
        return $"{baseName}{collisionSuffix}.zip";
    }

    private static string FormatTimestamp(DateTimeOffset createdAtUtc) =>
        createdAtUtc.UtcDateTime.ToString("yyyy-MM-dd HH-mm-ss", DateTimeFormatInfo.InvariantInfo);

    /// <summary>
    /// Any ID outside this table throws rather than putting a raw package ID into the file name.
    /// </summary>
    private static string GetFileNamePackageName(string packageId) => packageId switch
    {
        "core-keeper" => "CoreKeeper",
        "windrose" => "WindRose",
        "valheim" => "Valheim",
        "icarus" => "Icarus",
        "conan-exiles" => "Conan Exiles",
        _ => throw new InvalidDataException(
            "A human-readable backup filename is unavailable for the untrusted package ID.")
    };
}
