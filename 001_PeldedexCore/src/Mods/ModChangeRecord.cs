using System.Diagnostics.CodeAnalysis;

namespace Peldedex.Core.Mods;

/// <summary>
/// One recorded action: an apply, a rollback or a reconciliation that found external changes.
/// </summary>
public sealed record ModChangeRecord
{
    /// <summary>Stable ID, unique within the SERVER (also a directory name in backups/mods).</summary>
    public required string Id { get; init; }

    /// <summary>When the action started (UTC).</summary>
    public DateTimeOffset StartedAtUtc { get; init; }

    /// <summary>When the action finished (UTC) - null while it is still in progress.</summary>
    public DateTimeOffset? CompletedAtUtc { get; init; }

    /// <summary>
    /// Who triggered it, in the "Requested: …" display form - a player's name for in-game
    /// actions, a service name such as "Panel" for panel-driven ones. Kept human-readable
    /// rather than a UUID, because this exact string names the actor in the notifications
    /// the action later emits and in the history UI.
    /// </summary>
    public required string RequestedBy { get; init; }

    /// <summary><c>true</c> when this record IS a rollback (its snapshot was restored).</summary>
    public bool IsRollback { get; init; }

    /// <summary>The user-facing changes; empty for a reconcile that found nothing new.</summary>
    public IReadOnlyList<ModChange> Changes { get; init; } = [];

    /// <summary>How the job ended; <see cref="ModChangeOutcome.InProgress"/> means it never did.</summary>
    public ModChangeOutcome Outcome { get; init; }

    /// <summary>Short human detail - the rollback reason, the failure message, or a summary.</summary>
    public string? Detail { get; init; }

    /// <summary>
    /// The restore point captured before this change - the snapshot a rollback restores.
    /// A rollback record carries the ID of the point IT restored.
    /// </summary>
    public string? RestorePointId { get; init; }
}
