/*
 * Checks the steps that retire the retained resources of a game run that has already exited, never
 * changing the run's stop or exit facts. ConsoleOwnerGameQuiescencePolicy fixes the starting
 * receipt, the clock window and the quiescence measurements. It also predicts the exact receipt
 * the journal must hold once a retirement ticket is written. ConsoleOwnerGameResourceAttempt moves
 * one attempt through stages, each entered at most once. ConsoleOwnerGameResourceClosePolicy
 * checks the later close: the intent receipt, the completion packet, the empty job and the final
 * receipt.
 */
using System.IO;
using Peldedex.Service.ConsoleOwner;

namespace Peldedex.Service.ConsoleOwnerGame;

/// <summary>
/// Pure retained-resource quiescence and exact concrete acknowledgment
/// contract. It accepts only an original terminal semantic run and never alters
/// the run's stop or exit facts.
/// </summary>
static class ConsoleOwnerGameQuiescencePolicy
{
    /// <summary>
    /// Revision must be below long.MaxValue so that the checked Revision + 1 used later cannot
    /// throw.
    /// </summary>
    internal static void RequireOriginal(ConsoleOwnerGameReceipt original)
    {
        ConsoleOwnerGameContract.Validate(original);
        if (original.Phase != ConsoleOwnerGamePhase.Running
            || original.Resources is not null
            || original.Stop is not { Stage: ConsoleOwnerGameStopStage.ExitedSaveUnverified } stop
            || stop.Exit is null
            || original.Child is null
            || original.Revision == long.MaxValue)
        {
            throw new InvalidDataException(
                "Exact original unretired terminal run required.");
        }
    }

    /// <summary>
    /// With a high-water mark of 40000 and a deadline of 65000, now 39000 is refused with
    /// StopClockRegressed, 65000 with StopDeadlineExceeded, and 50000 passes. Refusals carry a hold
    /// kind rather than a plain data error.
    /// </summary>
    internal static void RequireClock(
        ConsoleOwnerGameReceipt original,
        ulong previous,
        ulong now)
    {
        RequireOriginal(original);
        if (previous < original.Stop!.HighWaterMilliseconds || now < previous)
        {
            throw new ConsoleOwnerGameWriteRefusal(
                ConsoleOwnerGameHold.StopClockRegressed);
        }
        if (now >= original.Stop.DeadlineMilliseconds)
        {
            throw new ConsoleOwnerGameWriteRefusal(
                ConsoleOwnerGameHold.StopDeadlineExceeded);
        }
    }

    /// <summary>
    /// Requires the measured exit to equal the recorded one, both drains to reach normal EOF, and
    /// two job snapshots to be equal, with at least one process counted and none active.
    /// </summary>
    internal static void RequireMeasurements(
        ConsoleOwnerGameReceipt original,
        ConsoleOwnerGameExit actualExit,
        ConsoleOwnerOfficialDrainFacts drains,
        ConsoleOwnerOfficialJobAccounting first,
        ConsoleOwnerOfficialJobAccounting second)
    {
        RequireOriginal(original);
        if (actualExit != original.Stop!.Exit
            || drains.Output.Stage != ConsoleOwnerOfficialDrainStage.NormalEof
            || drains.Error.Stage != ConsoleOwnerOfficialDrainStage.NormalEof
            || first != second || first.TotalProcesses == 0 || first.ActiveProcesses != 0)
        {
            throw new InvalidDataException(
                "Exact retained job/main/drain quiescence unproven.");
        }
    }

    /// <summary>
    /// Builds the only receipt accepted: the original with revision + 1, the high-water mark set to
    /// observed, and a retirement record made from ticket, stop request id, epoch and observed. Mac
    /// is copied from current, so record equality ignores it.
    /// </summary>
    internal static void RequireAcknowledgment(
        ConsoleOwnerGameReceipt original,
        Guid ticket,
        ulong observed,
        ConsoleOwnerGameReceipt current)
    {
        RequireOriginal(original);
        RequireClock(original, original.Stop!.HighWaterMilliseconds, observed);
        ConsoleOwnerGameContract.Validate(current);
        if (ticket == Guid.Empty)
        {
            throw new InvalidDataException("Private retirement ticket absent.");
        }
        var expected = original with
        {
            Revision = checked(original.Revision + 1),
            Mac = current.Mac,
            Stop = original.Stop with { HighWaterMilliseconds = observed },
            Resources = new ConsoleOwnerGameResourceRetirement(
                ticket,
                original.Stop.RequestId,
                original.Stop.OwnerEpoch,
                observed)
        };
        if (current != expected)
        {
            throw new InvalidDataException(
                "Exact private retirement ticket acknowledgment absent.");
        }
    }
}

/// <summary>
/// Each stage change is a compare-and-swap from Observed to Attempted, then to exactly one of
/// Acknowledged, Refused or Uncertain. Any repeated or concurrent move throws.
/// </summary>
sealed class ConsoleOwnerGameResourceAttempt
{
    int stage;

    internal ConsoleOwnerGameReceipt Original { get; }
    internal Guid Id { get; }
    internal ulong ObservedMilliseconds { get; }

    internal ConsoleOwnerGameResourceAttempt(
        ConsoleOwnerGameReceipt original,
        Guid id,
        ulong observed)
    {
        ConsoleOwnerGameQuiescencePolicy.RequireOriginal(original);
        ConsoleOwnerGameQuiescencePolicy.RequireClock(
            original,
            original.Stop!.HighWaterMilliseconds,
            observed);
        if (id == Guid.Empty)
        {
            throw new InvalidDataException("Retirement attempt identifier absent.");
        }
        Original = original;
        Id = id;
        ObservedMilliseconds = observed;
    }

    internal ConsoleOwnerGameResourceAttemptStage Stage =>
        (ConsoleOwnerGameResourceAttemptStage)Volatile.Read(in stage);

    internal void Begin() =>
        Advance(
            ConsoleOwnerGameResourceAttemptStage.Observed,
            ConsoleOwnerGameResourceAttemptStage.Attempted);

    /// <summary>
    /// The receipt is checked before the stage changes, so a failed check leaves the attempt in
    /// Attempted, where it can still be refused or marked uncertain.
    /// </summary>
    internal void Acknowledge(ConsoleOwnerGameReceipt current)
    {
        ConsoleOwnerGameQuiescencePolicy.RequireAcknowledgment(
            Original,
            Id,
            ObservedMilliseconds,
            current);
        Advance(
            ConsoleOwnerGameResourceAttemptStage.Attempted,
            ConsoleOwnerGameResourceAttemptStage.Acknowledged);
    }

    internal void Refuse() =>
        Advance(
            ConsoleOwnerGameResourceAttemptStage.Attempted,
            ConsoleOwnerGameResourceAttemptStage.Refused);

    internal void MarkUncertain() =>
        Advance(
            ConsoleOwnerGameResourceAttemptStage.Attempted,
            ConsoleOwnerGameResourceAttemptStage.Uncertain);

    void Advance(
        ConsoleOwnerGameResourceAttemptStage expected,
        ConsoleOwnerGameResourceAttemptStage next)
    {
        if (Interlocked.CompareExchange(ref stage, (int)next, (int)expected) != (int)expected)
        {
            throw new InvalidOperationException(
                "Retirement attempt cannot be replayed or renewed.");
        }
    }
}

static class ConsoleOwnerGameResourceClosePolicy
{
    internal const nuint RetirementCompletionKey = 2;

    /// <summary>
    /// A packet with key 2 and zero message and value counts as completion only when retirement was
    /// requested.
    /// </summary>
    internal static bool IsRetirementPacket(
        nuint key,
        uint message,
        nint value,
        bool requested) =>
        requested
        && key == RetirementCompletionKey
        && message == 0
        && value == 0;

    /// <summary>
    /// The monitor must have run to completion without fault or cancellation.
    /// </summary>
    internal static void RequireCleanJoin(
        bool requested,
        bool cleanPacket,
        Task? monitor)
    {
        if (!requested || !cleanPacket || monitor is null || !monitor.IsCompletedSuccessfully)
        {
            throw new InvalidDataException(
                "Actual retained monitor clean retirement unproven.");
        }
    }

    internal static void RequireEmpty(ConsoleOwnerOfficialJobAccounting value)
    {
        if (value.TotalProcesses == 0 || value.ActiveProcesses != 0)
        {
            throw new InvalidDataException(
                "Retained retirement job is not positively empty.");
        }
    }

    /// <summary>
    /// An intent has Resources set but no retirement time yet. Its revision stays below
    /// long.MaxValue for the later checked increment.
    /// </summary>
    internal static void RequireIntent(ConsoleOwnerGameReceipt intent)
    {
        ConsoleOwnerGameContract.Validate(intent);
        if (intent.Phase != ConsoleOwnerGamePhase.Running
            || intent.Revision == long.MaxValue
            || intent.Resources is null
            || intent.Resources.RetiredAtMilliseconds is not null
            || intent.Stop is not { Stage: ConsoleOwnerGameStopStage.ExitedSaveUnverified })
        {
            throw new InvalidDataException("Exact unheld resource intent required.");
        }
    }

    /// <summary>
    /// The window matches RequireClock's, but now is compared directly with the stored high-water
    /// mark.
    /// </summary>
    internal static TimeSpan Remaining(
        ConsoleOwnerGameReceipt intent,
        ulong now)
    {
        RequireIntent(intent);
        if (now < intent.Stop!.HighWaterMilliseconds)
        {
            throw new ConsoleOwnerGameWriteRefusal(
                ConsoleOwnerGameHold.StopClockRegressed);
        }
        if (now >= intent.Stop.DeadlineMilliseconds)
        {
            throw new ConsoleOwnerGameWriteRefusal(
                ConsoleOwnerGameHold.StopDeadlineExceeded);
        }
        return TimeSpan.FromMilliseconds(
            intent.Stop.DeadlineMilliseconds - now);
    }

    /// <summary>
    /// retiredAt is first checked against the intent's window. The completed receipt must then
    /// equal the intent with revision + 1, with both the high-water mark and RetiredAtMilliseconds
    /// set to retiredAt and Mac taken from completed.
    /// </summary>
    internal static void RequireCompletion(
        ConsoleOwnerGameReceipt intent,
        ConsoleOwnerGameReceipt completed,
        ulong retiredAt)
    {
        Remaining(intent, retiredAt);
        ConsoleOwnerGameContract.Validate(completed);
        var expected = intent with
        {
            Revision = checked(intent.Revision + 1),
            Mac = completed.Mac,
            Stop = intent.Stop! with { HighWaterMilliseconds = retiredAt },
            Resources = intent.Resources! with { RetiredAtMilliseconds = retiredAt }
        };
        if (completed != expected)
        {
            throw new InvalidDataException(
                "Exact concrete resource completion acknowledgment absent.");
        }
    }
}
