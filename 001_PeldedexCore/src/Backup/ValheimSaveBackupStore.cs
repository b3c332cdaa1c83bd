using Peldedex.Core.Paths;

namespace Peldedex.Core.Backup;

/// <summary>
/// Backups, restores and imports of a Valheim dedicated server's flat <c>worlds_local</c> folder.
/// </summary>
public sealed class ValheimSaveBackupStore : ReviewedGameSaveBackupStore
{
    public const string PackageId = "valheim";
    public const string ArchiveRoot = "worlds_local";

    /// <param name="timeProvider">Supplies UTC timestamps.</param>
    public ValheimSaveBackupStore(PeldedexPaths paths, TimeProvider? timeProvider = null)
        : this(paths, timeProvider, null)
    {
    }

    internal ValheimSaveBackupStore(PeldedexPaths paths, TimeProvider? timeProvider,
        Action<ReviewedGameSaveCheckpoint>? checkpoint)
        : base(paths, ReviewedGameSaveKind.Valheim, PackageId, ArchiveRoot,
            "Valheim", timeProvider, checkpoint)
    {
    }

    // A world is its `name.fwl` metadata file; the `.db` beside it holds the world data.
    internal static bool IsActiveWorld(string name) =>
        System.Text.RegularExpressions.Regex.IsMatch(name,
            @"\A[^\\/]+\.fwl\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant) &&
        !System.Text.RegularExpressions.Regex.IsMatch(name,
            @"_backup_(?:auto-)?[0-9]{14}\.fwl\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches a world's `.db`/`.fwl` pair, their `.old` copies and the game's timestamped backups.
    /// </summary>
    internal static bool IsSaveFile(string name) =>
        System.Text.RegularExpressions.Regex.IsMatch(name,
            @"\A[^\\/]+\.(?:db|fwl)(?:\.old)?\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
}
