using System.Diagnostics.CodeAnalysis;

namespace Peldedex.Core.Mods;

/// <summary>
/// One restore point - the desired state (mods + packs) captured BEFORE a change, plus
/// links into the stores that hold the actual files (the world backup and the config
/// snapshot). Lives at <c>backups/mods/{restorePointId}/manifest.json</c>.
/// </summary>
public sealed record ModRestorePointManifest
{
    /// <summary>Stable ID, unique within the server - also the directory name.</summary>
    public required string Id { get; init; }

    /// <summary>
    /// When the restore point was captured (UTC). Unlike Id and Label it is not required, so a
    /// manifest built or deserialised without it holds default(DateTimeOffset), the minimum value,
    /// rather than being rejected.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; init; }

    /// <summary>A short description, e.g. "Before installing Sodium Mod" - shown in history.</summary>
    public required string Label { get; init; }

    /// <summary>The managed mod SET at that moment.</summary>
    public IReadOnlyList<ModSetEntry> Mods { get; init; } = [];

    /// <summary>The modpack set at that moment.</summary>
    public IReadOnlyList<ModPackRecord> Packs { get; init; } = [];

    /// <summary>
    /// The world-backup ID of the paired pre-apply snapshot - <c>null</c> when there is none.
    /// </summary>
    public string? WorldBackupId { get; init; }

    /// <summary>
    /// Server-relative, canonicalised config file paths preserved for rollback.
    /// </summary>
    public IReadOnlyList<string> CapturedConfigPaths { get; init; } = [];

    /// <summary>
    /// The number of config files preserved for rollback.
    /// </summary>
    public int ConfigFileCount { get; init; }
}
