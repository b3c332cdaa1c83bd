using Peldedex.Core.Mods;

namespace Peldedex.Core.Ipc;

/// <summary>One installed mod on the server's mod list.</summary>
public sealed record ServerModItem(
    string ProjectId,
    string Slug,
    string Title,
    string VersionNumber,
    string FileName,
    long Size,
    bool Enabled,
    ModSideRequirement ClientSide,
    ModSideRequirement ServerSide,
    bool AddedAsDependency,
    string UpdateVersionNumber,
    string ProjectUrl,
    ModSourceKind Source = ModSourceKind.Modrinth,
    string? PackId = null,
    IReadOnlyList<string>? Notes = null);

/// <summary>One past server-mod change.</summary>
public sealed record ServerModHistoryItem(
    string Id,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset? CompletedAtUtc,
    string RequestedBy,
    bool IsRollback,
    IReadOnlyList<string> Changes,
    ModChangeOutcome Outcome,
    string Detail,
    string? RestorePointId);

/// <summary>A restore point: a snapshot of the mod set + config backup.</summary>
public sealed record ServerModRestorePointItem(
    string Id,
    DateTimeOffset CreatedAtUtc,
    string Label,
    int ModCount,
    IReadOnlyList<string> ModTitles,
    int ConfigFileCount,
    bool HasWorldBackup,
    string? PackTitle = null);
