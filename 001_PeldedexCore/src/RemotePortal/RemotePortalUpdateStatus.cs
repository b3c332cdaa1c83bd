/*
 * Holds a snapshot of Remote Portal update state: phase, current and offered versions, whether
 * checking or updating is allowed, progress, and last check and completion times, with Detail
 * starting at a default message.
 */
using System;

namespace Peldedex.Core.RemotePortal;

public sealed record RemotePortalUpdateStatus
{
    public RemotePortalUpdatePhase Phase { get; init; }
    public string CurrentVersion { get; init; } = string.Empty;
    public string? AvailableVersion { get; init; }
    public bool CanCheck { get; init; }
    public bool CanUpdate { get; init; }
    public bool OperationInProgress { get; init; }
    public int? ProgressPercent { get; init; }
    public string Detail { get; init; } = "The connected Remote Portal does not advertise native updates.";
    public DateTimeOffset? LastCheckedAtUtc { get; init; }
    public DateTimeOffset? LastCompletedAtUtc { get; init; }
}
