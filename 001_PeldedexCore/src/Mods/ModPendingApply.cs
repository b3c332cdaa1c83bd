/*
 * Immutable record of a requested apply: its timing, when and by whom it was requested, an
 * optional rollback restore point id, and a flag for restoring the world.
 */
using System;

namespace Peldedex.Core.Mods;

public sealed record ModPendingApply
{
    public ModApplyTiming Timing { get; init; }
    public DateTimeOffset RequestedAtUtc { get; init; }
    public required string RequestedBy { get; init; }
    public string? RollbackRestorePointId { get; init; }
    public bool RestoreWorld { get; init; }
}
