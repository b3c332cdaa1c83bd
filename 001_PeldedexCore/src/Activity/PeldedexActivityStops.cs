using System;

namespace Peldedex.Core.Activity;

/// <summary>Whether a running operation may be stopped, and what to say if not.</summary>
public sealed record PeldedexActivityStop(bool CanStop, bool Stopping, string Detail);

/// <summary>A request to stop a named operation. <c>ActivityId</c> is the operation to stop.</summary>
public sealed record StopActivityPayload(Guid ActivityId);

/// <summary>The outcome of a stop request.</summary>
public enum StopActivityOutcome
{
    /// <summary>Peldedex has asked the operation to stop; it stops at a safe point rather than mid-write.</summary>
    Stopping,
    /// <summary>A stop was already requested and is still in progress.</summary>
    AlreadyStopping,
    /// <summary>This operation finishes and can't be stopped; <see cref="StopActivityResult.Message"/> says why.</summary>
    NotStoppable,
    /// <summary>There is no running activity matching that id — it may have already finished.</summary>
    NotRunning,
    // Names the callers use for the members above.
    Stopped = Stopping,
    Accepted = Stopping,
    Requested = Stopping,
    StopRequested = Stopping,
    CancellationRequested = Stopping,
    AlreadyRequested = AlreadyStopping,
    AlreadyCancellationRequested = AlreadyStopping,
    NotFound = NotRunning,
    NotActive = NotRunning,
    AlreadyFinished = NotRunning,
}

/// <summary>The result of a stop request.</summary>
public sealed record StopActivityResult(Guid ActivityId, StopActivityOutcome Outcome, string Message);
