/*
 * Records and checks the resource-retirement step for a game whose stop has exited with its save
 * unverified, and tracks one close attempt for those resources. Prepare adds a retirement record
 * stamped with the current time, and Complete later adds the retirement time. Both calls push the
 * stop's high-water mark to the same time, and Validate requires that the two stay equal.
 * ConsoleOwnerGameResourceCloseAttempt moves through its stages with compare-and-swap. Each
 * transition must start from one exact stage, and the managed disposals must be recorded strictly
 * in numeric order.
 */
using System.Text.Json.Serialization;
using Peldedex.Service.ConsoleOwner;

namespace Peldedex.Service.ConsoleOwnerGame;

/// <summary>
/// ObservedMilliseconds is set by Prepare, and RetiredAtMilliseconds stays null until Complete. The
/// null value is left out of written JSON.
/// </summary>
internal sealed record ConsoleOwnerGameResourceRetirement(
    Guid TicketId, Guid StopRequestId, string OwnerEpoch, ulong ObservedMilliseconds,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    ulong? RetiredAtMilliseconds = null);

// Exact resource + capability boundary enforced by the caller after the exit
// event has been accepted.
internal static class ConsoleOwnerGameResourceContract
{
    // Deserialized receipts are untrusted input.  Validate resources in the
    // global receipt contract too, not just in the Prepare/Complete transitions,
    // so a partially written journal cannot be reinterpreted as an absent proof.
    internal static void Validate(ConsoleOwnerGameReceipt receipt)
    {
        Validate(receipt.Phase, receipt.Child, receipt.Stop, receipt.Resources);
    }

    /// <summary>
    /// A receipt without resources always passes. Otherwise the record's effective time (retired
    /// time, or observed time if not retired) must equal the stop's high-water mark. For example,
    /// with admitted 100 and deadline 500, observed 200 and retired 300 need a high-water mark of
    /// 300. Observed must lie in [admitted, deadline), and retired in [observed, deadline).
    /// </summary>
    internal static void Validate(
        ConsoleOwnerGamePhase phase, ConsoleOwnerGameChild? child, ConsoleOwnerGameStop? originalStop,
        ConsoleOwnerGameResourceRetirement? resources)
    {
        if (resources is null) return;
        if (phase is not (ConsoleOwnerGamePhase.Running or ConsoleOwnerGamePhase.Held)
            || child is null
            || originalStop is not { Stage: ConsoleOwnerGameStopStage.ExitedSaveUnverified, Exit: not null }
            || resources.TicketId == Guid.Empty
            || resources.StopRequestId != originalStop.RequestId
            || resources.OwnerEpoch != originalStop.OwnerEpoch
            || (resources.RetiredAtMilliseconds ?? resources.ObservedMilliseconds)
                != originalStop.HighWaterMilliseconds
            || resources.ObservedMilliseconds < originalStop.AdmittedMilliseconds
            || resources.ObservedMilliseconds >= originalStop.DeadlineMilliseconds
            || (resources.RetiredAtMilliseconds is { } retired
                && (retired < resources.ObservedMilliseconds
                    || retired >= originalStop.DeadlineMilliseconds)))
        {
            throw new InvalidDataException("Resource-retirement journal metadata invalid.");
        }
    }

    /// <summary>
    /// Returns null, leaving the receipt unchanged, when it is not a Running receipt with no
    /// resources and a matching exited stop. A second Prepare on the same receipt therefore returns
    /// null.
    /// </summary>
    internal static ConsoleOwnerGameReceipt? Prepare(ConsoleOwnerGameReceipt old,
        Guid requestId, string ownerEpoch, Guid ticketId, ulong now)
    {
        ConsoleOwnerGameContract.Validate(old);
        // An empty ticket throws instead of returning null, because Validate would reject it
        // anyway.
        if (ticketId == Guid.Empty)
            throw new InvalidDataException("Resource-retirement ticket absent.");
        if (old.Phase != ConsoleOwnerGamePhase.Running
            || old.Resources is not null
            || old.Stop is not
                { Stage: ConsoleOwnerGameStopStage.ExitedSaveUnverified } stop
            || stop.RequestId != requestId
            || stop.OwnerEpoch != ownerEpoch) return null;
        // A clock that runs backwards produces a Held receipt instead of null. For example, a
        // high-water mark of 300 and a now of 250 gives StopClockRegressed.
        if (now < stop.HighWaterMilliseconds) return old with
        {
            Phase = ConsoleOwnerGamePhase.Held, Hold = ConsoleOwnerGameHold.StopClockRegressed
        };
        // A now equal to the deadline already counts as exceeded, which matches Validate's
        // exclusive upper bound.
        if (now >= stop.DeadlineMilliseconds) return old with
        {
            Phase = ConsoleOwnerGamePhase.Held, Hold = ConsoleOwnerGameHold.StopDeadlineExceeded
        };
        // Moving the high-water mark to now keeps it equal to ObservedMilliseconds, as Validate
        // requires.
        var bounded = stop with { HighWaterMilliseconds = now };
        var next = old with
        {
            Stop = bounded, Resources = new ConsoleOwnerGameResourceRetirement(
                ticketId, requestId, ownerEpoch, now)
        };
        ConsoleOwnerGameContract.Validate(next);
        return next;
    }

    /// <summary>
    /// Only a prepared, not yet retired record whose ticket matches can be completed. A repeated
    /// Complete returns null because RetiredAtMilliseconds is already set.
    /// </summary>
    internal static ConsoleOwnerGameReceipt? Complete(ConsoleOwnerGameReceipt old,
        Guid requestId, string ownerEpoch, Guid ticketId, ulong now)
    {
        ConsoleOwnerGameContract.Validate(old);
        if (ticketId == Guid.Empty)
            throw new InvalidDataException("Resource-retirement ticket absent.");
        if (old.Phase != ConsoleOwnerGamePhase.Running
            || old.Resources is not { RetiredAtMilliseconds: null } resources
            || old.Stop is not
                { Stage: ConsoleOwnerGameStopStage.ExitedSaveUnverified } stop
            || resources.TicketId != ticketId
            || stop.RequestId != requestId || stop.OwnerEpoch != ownerEpoch) return null;
        if (now < stop.HighWaterMilliseconds) return old with
        {
            Phase = ConsoleOwnerGamePhase.Held, Hold = ConsoleOwnerGameHold.StopClockRegressed
        };
        if (now >= stop.DeadlineMilliseconds) return old with
        {
            Phase = ConsoleOwnerGamePhase.Held, Hold = ConsoleOwnerGameHold.StopDeadlineExceeded
        };
        // Now is at least the old high-water mark, which equals the observed time, so the retired
        // time is never below the observed time.
        var next = old with
        {
            Stop = stop with { HighWaterMilliseconds = now },
            Resources = resources with { RetiredAtMilliseconds = now }
        };
        ConsoleOwnerGameContract.Validate(next);
        return next;
    }
}

// Closing deliberately means "deterministic cleanup has started", not
// "successfully finished": do not treat entry to this state as commit proof.
internal sealed class ConsoleOwnerGameResourceCloseAttempt
{
    /// <summary>
    /// Both fields are ints so they can be used with Interlocked. The stage starts at the enum's
    /// zero value, and the disposal counter starts at 0.
    /// </summary>
    private int stage, disposed;
    internal ConsoleOwnerGameResourceCloseStage Stage => (ConsoleOwnerGameResourceCloseStage)Volatile.Read(ref stage);
    internal int ManagedDisposalsCompleted => Volatile.Read(ref disposed);
    internal void BeginWake() => Advance(ConsoleOwnerGameResourceCloseStage.IntentAcknowledged,
        ConsoleOwnerGameResourceCloseStage.WakeRequested);
    internal void ObserveJoined() => Advance(ConsoleOwnerGameResourceCloseStage.WakeRequested,
        ConsoleOwnerGameResourceCloseStage.MonitorJoined);
    internal void BeginClosing() => Advance(ConsoleOwnerGameResourceCloseStage.MonitorJoined,
        ConsoleOwnerGameResourceCloseStage.Closing);
    /// <summary>
    /// The counter holds the last recorded step's value. For example, with the counter at 2, step 3
    /// succeeds, but repeating step 3 or jumping to step 4 fails.
    /// </summary>
    internal void RecordManagedDisposal(ConsoleOwnerGameManagedDisposal step)
    {
        // Each instrument has a fixed dependency position; a step may be neither
        // skipped nor repeated.
        if (Stage != ConsoleOwnerGameResourceCloseStage.Closing
            || !Enum.IsDefined(step)
            || Interlocked.CompareExchange(ref disposed, (int)step, (int)step - 1)
               != (int)step - 1)
            throw new InvalidOperationException("Exact managed retirement step cannot be skipped or repeated.");
    }
    internal void FinishManagedDisposal()
    {
        // Because steps are recorded only in order, a value of 7 means steps 1 through 7 were all
        // recorded.
        if (ManagedDisposalsCompleted != 7)
            throw new InvalidOperationException("Managed resource retirement is incomplete.");
        Advance(ConsoleOwnerGameResourceCloseStage.Closing,
            ConsoleOwnerGameResourceCloseStage.ManagedDisposed);
    }
    internal void BeginCompletion() => Advance(
        ConsoleOwnerGameResourceCloseStage.ManagedDisposed,
        ConsoleOwnerGameResourceCloseStage.CompletionAttempted);
    internal void AcknowledgeCompletion(ConsoleOwnerGameReceipt intent,
        ConsoleOwnerGameReceipt completed, ulong retiredAt)
    {
        // The policy check runs first, so if it throws, the stage stays at CompletionAttempted.
        ConsoleOwnerGameResourceClosePolicy.RequireCompletion(intent, completed, retiredAt);
        Advance(ConsoleOwnerGameResourceCloseStage.CompletionAttempted,
            ConsoleOwnerGameResourceCloseStage.CompletedAcknowledged);
    }
    internal void MarkUncertain()
    {
        // The loop retries when another thread changes the stage between the read and the swap.
        // Marking an already Uncertain attempt does nothing.
        while (true)
        {
            var old = Stage;
            if (old == ConsoleOwnerGameResourceCloseStage.Uncertain) return;
            if (old is ConsoleOwnerGameResourceCloseStage.Inactive
                or ConsoleOwnerGameResourceCloseStage.CompletedAcknowledged)
                throw new InvalidOperationException("Inactive/completed retirement cannot be revoked by a guessed failure.");
            if (Interlocked.CompareExchange(ref stage, (int)ConsoleOwnerGameResourceCloseStage.Uncertain, (int)old)
                == (int)old) return;
        }
    }
    /// <summary>
    /// No caller of Advance expects Uncertain, so once an attempt is marked Uncertain, every later
    /// transition throws.
    /// </summary>
    private void Advance(ConsoleOwnerGameResourceCloseStage expected,
        ConsoleOwnerGameResourceCloseStage next)
    {
        if (Interlocked.CompareExchange(ref stage, (int)next, (int)expected) != (int)expected)
            throw new InvalidOperationException("Retirement cannot be replayed, rolled back or renewed.");
    }
}
