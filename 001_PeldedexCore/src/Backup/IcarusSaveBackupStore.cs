using Peldedex.Core.Paths;

namespace Peldedex.Core.Backup;

/// <summary>
/// Backups, restores and imports of an Icarus dedicated server's flat <c>Prospects</c> folder.
/// </summary>
public sealed class IcarusSaveBackupStore : ReviewedGameSaveBackupStore
{
    public const string PackageId = "icarus";
    public const string ArchiveRoot = "Prospects";

    /// <param name="timeProvider">Supplies UTC timestamps.</param>
    public IcarusSaveBackupStore(PeldedexPaths paths, TimeProvider? timeProvider = null)
        : this(paths, timeProvider, null)
    {
    }

    internal IcarusSaveBackupStore(PeldedexPaths paths, TimeProvider? timeProvider,
        Action<ReviewedGameSaveCheckpoint>? checkpoint)
        : base(paths, ReviewedGameSaveKind.Icarus, PackageId, ArchiveRoot,
            "Icarus", timeProvider, checkpoint)
    {
    }

    /// <summary>Each prospect is one direct JSON file that keeps its original name.</summary>
    internal static bool IsSaveFile(string name) =>
        System.Text.RegularExpressions.Regex.IsMatch(name,
            @"\A[^\\/]+\.json\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
}
