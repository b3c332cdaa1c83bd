/*
 * Moves a running game's journal record from a delivered stop to a recorded exit, or to a hold,
 * and checks the stop's deadline on the way. Every entry point first requires the original receipt
 * to be an exact Running record with a Delivered stop and a child. RequireSameStop then confirms
 * that any re-read record still carries the same binding, owner, child, run, plan, protected data
 * and stop identity, and only lets the revision and high-water value grow. CommitObserved records
 * an observed exit through the stop journal and re-reads it to confirm the exact acknowledgment.
 * TryHoldDelivered instead parks a still-delivered record in Held.
 */
namespace Peldedex.Service.ConsoleOwnerGame;

internal static class ConsoleOwnerGameExitTransaction
{
    /// <summary>
    /// The value is the time left before the stop deadline, in owner-clock milliseconds. With
    /// HighWater 1000 and Deadline 5000: now 3000 returns 2000 ms, now 999 throws
    /// StopClockRegressed, and now 5000 throws StopDeadlineExceeded.
    /// </summary>
    internal static TimeSpan Remaining(ConsoleOwnerGameReceipt delivered, ulong now)
    {
        RequireDelivered(delivered);
        ConsoleOwnerGameStop stop = delivered.Stop!;
        if (now < stop.HighWaterMilliseconds)
        {
            throw new ConsoleOwnerGameWriteRefusal(ConsoleOwnerGameHold.StopClockRegressed);
        }

        if (now >= stop.DeadlineMilliseconds)
        {
            throw new ConsoleOwnerGameWriteRefusal(ConsoleOwnerGameHold.StopDeadlineExceeded);
        }

        return TimeSpan.FromMilliseconds(stop.DeadlineMilliseconds - now);
    }

    /// <summary>
    /// Returns false for a Held record or an already recorded exit. RequireSameStop does not check
    /// the phase, so a Held record gets this far without throwing.
    /// </summary>
    internal static bool CanObserve(ConsoleOwnerGameReceipt original, ConsoleOwnerGameReceipt current)
    {
        RequireDelivered(original);
        RequireSameStop(original, current);
        return current.Phase == ConsoleOwnerGamePhase.Running
            && current.Stop!.Stage == ConsoleOwnerGameStopStage.Delivered;
    }

    internal static ConsoleOwnerGameReceipt? CommitObserved(
        ConsoleOwnerGameReceipt original,
        IConsoleOwnerGameStopJournal journal,
        ConsoleOwnerGameExit observed,
        Func<ulong> ownerClock)
    {
        // A null return means the journal declined the advance. A returned receipt is either the
        // untouched Held record, the already-retained identical exit, or the newly acknowledged
        // one.
        RequireDelivered(original);
        ConsoleOwnerGameReceipt current = journal.Read(original.Binding);
        RequireSameStop(original, current);
        // A terminal hold never overwrites or downgrades an already-retained exit. The absolute
        // Stop deadline remains in the holding journal for later cleanup/audit.
        if (current.Phase == ConsoleOwnerGamePhase.Held)
        {
            return current;
        }

        if (current.Stop!.Stage == ConsoleOwnerGameStopStage.ExitedSaveUnverified)
        {
            // A second report of a different exit for a record that already holds one is rejected
            // rather than overwriting the first.
            if (current.Stop.Exit != observed)
            {
                throw new InvalidDataException("Retained terminal exit changed.");
            }

            return current;
        }

        RequireDelivered(current);
        // The exit time must fall between the child's recorded start and the largest representable
        // FileTime.
        if (observed is null || observed.ExitedAtFileTimeUtc < current.Child!.Process.StartedAtFileTimeUtc
            || observed.ExitedAtFileTimeUtc > DateTimeOffset.MaxValue.ToFileTime())
        {
            throw new InvalidDataException("Retained exit metadata invalid.");
        }

        // The clock is read once. The same value is used for the deadline check, passed as the new
        // high-water mark, and then demanded back in the re-read record.
        ulong ownerObservedAt = ownerClock();
        // No acknowledgment after the absolute deadline.
        _ = Remaining(current, ownerObservedAt);
        ConsoleOwnerGameStop stop = current.Stop!;
        if (!journal.TryAdvanceStop(
            current.Binding,
            current.Revision,
            stop.RequestId,
            stop.OwnerEpoch,
            ownerObservedAt,
            ConsoleOwnerGameStopStage.ExitedSaveUnverified,
            observed))
        {
            return null;
        }

        ConsoleOwnerGameReceipt next = journal.Read(current.Binding);
        RequireSameStop(original, next);
        // The acknowledgment must be exactly one revision later. checked throws OverflowException
        // instead of wrapping if the revision is at its maximum.
        if (next.Phase != ConsoleOwnerGamePhase.Running || next.Revision != checked(current.Revision + 1)
            || next.Stop!.Stage != ConsoleOwnerGameStopStage.ExitedSaveUnverified
            || next.Stop.Exit != observed || next.Stop.HighWaterMilliseconds != ownerObservedAt)
        {
            throw new InvalidDataException("Exact retained exit journal acknowledgment absent.");
        }

        return next;
    }

    internal static void TryHoldDelivered(
        ConsoleOwnerGameReceipt original,
        IConsoleOwnerGameStopJournal journal,
        ConsoleOwnerGameHold hold)
    {
        // Only these four hold reasons are accepted. An unknown reason throws before the try block
        // and is therefore not swallowed.
        if (hold is not (ConsoleOwnerGameHold.ExitNotificationFailed
            or ConsoleOwnerGameHold.JournalIndeterminate
            or ConsoleOwnerGameHold.StopDeadlineExceeded
            or ConsoleOwnerGameHold.StopClockRegressed))
        {
            throw new InvalidDataException("Unknown exit observation hold.");
        }

        try
        {
            RequireDelivered(original);
            ConsoleOwnerGameReceipt current = journal.Read(original.Binding);
            RequireSameStop(original, current);
            // If the record has already recorded an exit or left Running, the hold is skipped and
            // the existing state is kept.
            if (current.Phase != ConsoleOwnerGamePhase.Running
                || current.Stop!.Stage != ConsoleOwnerGameStopStage.Delivered)
            {
                return;
            }

            // The result is ignored, and a failed cast or journal error is swallowed by the catch
            // block below.
            _ = ((IConsoleOwnerGameJournal)journal).TryAdvance(
                current.Binding,
                current.Revision,
                ConsoleOwnerGamePhase.Held,
                child: null,
                hold);
        }
        catch
        {
            // Observability failure after evidence is intentionally swallowed; no resume authority is granted.
        }
    }

    private static void RequireDelivered(ConsoleOwnerGameReceipt receipt)
    {
        ConsoleOwnerGameContract.Validate(receipt);
        if (receipt.Phase != ConsoleOwnerGamePhase.Running || receipt.Stop?.Stage != ConsoleOwnerGameStopStage.Delivered
            || receipt.Child is null)
        {
            throw new InvalidDataException("Exact delivered game stop required.");
        }
    }

    private static void RequireSameStop(ConsoleOwnerGameReceipt original, ConsoleOwnerGameReceipt current)
    {
        ConsoleOwnerGameContract.Validate(current);
        ConsoleOwnerGameStop originalStop = original.Stop!;
        ConsoleOwnerGameStop? currentStop = current.Stop;
        // Binding, owner, child, run, plan and the stop's request, epoch, admitted time and
        // deadline must be identical. The revision and high-water value may only stay the same or
        // grow. The stage may only be Delivered or ExitedSaveUnverified.
        if (current.Binding != original.Binding || current.Owner != original.Owner || current.Child != original.Child
            || current.RunId != original.RunId || current.PlanId != original.PlanId
            || current.Revision < original.Revision
            || current.ProtectedLaunchPlan != original.ProtectedLaunchPlan
            || current.ProtectedSessionKey != original.ProtectedSessionKey
            || currentStop is null || currentStop.RequestId != originalStop.RequestId
            || currentStop.OwnerEpoch != originalStop.OwnerEpoch
            || currentStop.AdmittedMilliseconds != originalStop.AdmittedMilliseconds
            || currentStop.DeadlineMilliseconds != originalStop.DeadlineMilliseconds
            || currentStop.HighWaterMilliseconds < originalStop.HighWaterMilliseconds
            || (currentStop.Stage is not ConsoleOwnerGameStopStage.Delivered
                and not ConsoleOwnerGameStopStage.ExitedSaveUnverified))
        {
            throw new InvalidDataException("Original retained game stop changed.");
        }
    }
}
