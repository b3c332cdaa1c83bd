/*
 * Immutable records that bundle the arguments for server-mod operations (staging, applying,
 * rolling back, resolving files, importing a pack), each keyed by a profile Guid and compared by
 * value.
 */
using Peldedex.Core.Mods;

namespace Peldedex.Core.Ipc;

/// <summary>
/// Reference, Index and Choice default to null, so callers can omit them.
/// </summary>
public sealed record StageServerModChangePayload(
    Guid ProfileId,
    ServerModStageAction Action,
    string ProjectId,
    string? Reference = null,
    int? Index = null,
    ModConfigChoice? Choice = null);

public sealed record ApplyServerModsPayload(
    Guid ProfileId,
    ModApplyTiming Timing,
    long ExpectedGeneration);

public sealed record RollbackServerModsPayload(
    Guid ProfileId,
    string RestorePointId,
    bool RestoreWorld,
    ModApplyTiming Timing);

public sealed record ResolveServerModFilesPayload(
    Guid ProfileId,
    ServerModFileAction Action);

/// <summary>
/// FileName defaults to null when not given.
/// </summary>
public sealed record ImportServerModPackPayload(
    Guid ProfileId,
    string ArchivePath,
    string? FileName = null);
