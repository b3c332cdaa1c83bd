/*
 * Immutable request records that carry the parameters of mod operations: staging an action on a
 * project, applying with an expected generation, rolling back to a restore point, toggling player
 * sharing and running a file action.
 */
using Peldedex.Core.Ipc;
using Peldedex.Core.Mods;

/// <summary>
/// Reference, Index and Choice default to null, so a request may leave any of them out.
/// </summary>
internal sealed record ModStageRequest(
    ServerModStageAction Action,
    string ProjectId,
    string? Reference = null,
    int? Index = null,
    ModConfigChoice? Choice = null);

internal sealed record ModApplyRequest(
    ModApplyTiming Timing,
    long ExpectedGeneration);

internal sealed record ModRollbackRequest(
    string RestorePointId,
    bool RestoreWorld,
    ModApplyTiming Timing);

internal sealed record ModPlayerShareRequest(
    bool Enabled,
    bool NewLink = false);

internal sealed record ModFilesRequest(
    ServerModFileAction Action);
