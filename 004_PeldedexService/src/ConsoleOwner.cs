/*
 * Manages a time-bounded stop of a running game child recorded on a receipt. Reserve attaches a
 * stop record to a Running receipt with a fixed 60-second deadline. Advance moves that record one
 * stage at a time, matched by request id and owner epoch, and keeps a high-water clock that must
 * not go backwards. If the clock regresses or reaches the deadline, the receipt is returned Held
 * with that reason. A write admission built at the SaveExitIntent stage permits one dispatch and
 * rechecks the same clock rules, throwing a refusal that carries the hold reason.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Channels;

namespace Peldedex.Service;

internal sealed record ConsoleOwnerGameStop(
    Guid RequestId,
    string OwnerEpoch,
    ulong AdmittedMilliseconds,
    ulong DeadlineMilliseconds,
    ulong HighWaterMilliseconds,
    ConsoleOwnerGameStopStage Stage,
    ConsoleOwnerGameExit? Exit);

internal static class ConsoleOwnerGameStopContract
{
    internal const ulong BudgetMilliseconds = 60_000UL;

    /// <summary>
    /// Returns without checks when no stop is recorded; otherwise every condition below must hold
    /// or the receipt is rejected. The overflow test keeps Admitted + 60,000 from wrapping. With
    /// Admitted 1,000, the deadline must be 61,000 and the high-water mark must lie in [1,000,
    /// 61,000). An exit is present exactly when the stage is ExitedSaveUnverified.
    /// </summary>
    internal static void Validate(ConsoleOwnerGameReceipt receipt)
    {
        ConsoleOwnerGameStop? stop = receipt.Stop;
        if (stop is null) { return; }
        if ((receipt.Phase is not (ConsoleOwnerGamePhase.Stopping or ConsoleOwnerGamePhase.Closing))
            || receipt.Child is null
            || stop.RequestId == Guid.Empty
            || stop.OwnerEpoch != ConsoleOwnerJson.OwnerEpoch(receipt.Binding, receipt.Owner)
            || stop.AdmittedMilliseconds > ulong.MaxValue - BudgetMilliseconds
            || stop.DeadlineMilliseconds != stop.AdmittedMilliseconds + BudgetMilliseconds
            || stop.HighWaterMilliseconds < stop.AdmittedMilliseconds
            || stop.HighWaterMilliseconds >= stop.DeadlineMilliseconds
            || !Enum.IsDefined(stop.Stage)
            || (stop.Stage == ConsoleOwnerGameStopStage.ExitedSaveUnverified) != (stop.Exit is not null))
        {
            throw new InvalidDataException("Game stop reservation is invalid.");
        }

        ConsoleOwnerGameExit? exit = stop.Exit;
        // A retained exit time must not precede the child's recorded start and must fit in a
        // DateTimeOffset file time.
        if (exit is not null
            && (exit.ExitedAtFileTimeUtc < receipt.Child.Process.StartedAtFileTimeUtc
                || exit.ExitedAtFileTimeUtc > DateTimeOffset.MaxValue.ToFileTime()))
        {
            throw new InvalidDataException("Game stop retained exit is invalid.");
        }
    }

    internal static ConsoleOwnerGameReceipt? Reserve(
        ConsoleOwnerGameReceipt old,
        Guid requestId,
        ulong ownerMilliseconds)
    {
        ConsoleOwnerGameContract.Validate(old);
        if (requestId == Guid.Empty || ownerMilliseconds > ulong.MaxValue - BudgetMilliseconds)
        {
            throw new InvalidDataException("Game stop request is invalid.");
        }
        // A receipt that is not running or already carries a stop yields null, so a second
        // reservation never replaces the first.
        if (old.Phase != ConsoleOwnerGamePhase.Running || old.Stop is not null) { return null; }
        return old with
        {
            Stop = new ConsoleOwnerGameStop(
                requestId,
                ConsoleOwnerJson.OwnerEpoch(old.Binding, old.Owner),
                ownerMilliseconds,
                ownerMilliseconds + BudgetMilliseconds,
                ownerMilliseconds,
                ConsoleOwnerGameStopStage.Reserved,
                null),
        };
    }

    internal static ConsoleOwnerGameReceipt? Advance(
        ConsoleOwnerGameReceipt old,
        Guid requestId,
        string ownerEpoch,
        ulong ownerMilliseconds,
        ConsoleOwnerGameStopStage next,
        ConsoleOwnerGameExit? exit = null)
    {
        ConsoleOwnerGameContract.Validate(old);
        if (!Enum.IsDefined(next)) { throw new InvalidDataException("Game stop stage is invalid."); }
        if (old.Phase != ConsoleOwnerGamePhase.Running || old.Stop is not { } stop
            || stop.RequestId != requestId || stop.OwnerEpoch != ownerEpoch)
        {
            return null;
        }
        // Only these three single-step transitions are accepted; skipping or repeating a stage
        // returns null.
        if ((stop.Stage, next) is not (
            (ConsoleOwnerGameStopStage.Reserved, ConsoleOwnerGameStopStage.SaveExitIntent) or
            (ConsoleOwnerGameStopStage.SaveExitIntent, ConsoleOwnerGameStopStage.Delivered) or
            (ConsoleOwnerGameStopStage.Delivered, ConsoleOwnerGameStopStage.ExitedSaveUnverified))) { return null; }
        // The clock checks run before the update. A reading below the high-water mark, or at or
        // past the deadline, holds the receipt and leaves its stop record unchanged.
        if (ownerMilliseconds < stop.HighWaterMilliseconds)
        { return old with { Phase = ConsoleOwnerGamePhase.Held, Hold = ConsoleOwnerGameHold.StopClockRegressed }; }
        if (ownerMilliseconds >= stop.DeadlineMilliseconds)
        { return old with { Phase = ConsoleOwnerGamePhase.Held, Hold = ConsoleOwnerGameHold.StopDeadlineExceeded }; }
        // On success the reading becomes the new high-water mark, so later calls must pass a time
        // no earlier than this one.
        ConsoleOwnerGameReceipt next2 = old with
        {
            Stop = stop with
            {
                Stage = next,
                HighWaterMilliseconds = ownerMilliseconds,
                Exit = exit,
            },
        };
        ConsoleOwnerGameContract.Validate(next2);
        return next2;
    }
}

/// <summary>
/// Guards a single save/exit dispatch for the child and run captured from the intent, against the
/// intent's deadline.
/// </summary>
internal sealed class ConsoleOwnerGameWriteAdmission
{
    private readonly ConsoleOwnerGameChild _child;
    private readonly Guid _runId;
    private readonly ulong _deadline;
    private readonly Func<ulong> _clock;
    private readonly CancellationToken _token;
    private int _attempted;
    internal ulong LatestMilliseconds { get; private set; }
    private ConsoleOwnerGameWriteAdmission(
        ConsoleOwnerGameReceipt intent,
        ulong now,
        Func<ulong> clock,
        CancellationToken token)
    {
        _child = intent.Child!;
        _runId = intent.RunId;
        _deadline = intent.Stop!.DeadlineMilliseconds;
        LatestMilliseconds = now;
        _clock = clock;
        _token = token;
    }
    internal static ConsoleOwnerGameWriteAdmission FromIntent(
        ConsoleOwnerGameReceipt intent,
        ulong now,
        Func<ulong> clock,
        CancellationToken token)
    {
        ConsoleOwnerGameContract.Validate(intent);
        if (intent.Phase != ConsoleOwnerGamePhase.Running
            || intent.Stop?.Stage != ConsoleOwnerGameStopStage.SaveExitIntent
            || now < intent.Stop.HighWaterMilliseconds || now >= intent.Stop.DeadlineMilliseconds)
        {
            throw new InvalidDataException("Exact running save/exit intent unavailable.");
        }
        ArgumentNullException.ThrowIfNull(clock);
        return new ConsoleOwnerGameWriteAdmission(intent, now, clock, token);
    }
    internal void Recheck(ConsoleOwnerGameChild child, Guid runId)
    {
        // The flag is set before any other check. The first call therefore consumes the admission
        // even if it then throws, and concurrent callers cannot both pass.
        if (Interlocked.CompareExchange(ref _attempted, 1, 0) != 0
            || child != _child || runId != _runId)
        { throw new InvalidDataException("Exact one-use save/exit dispatch unavailable."); }
        ulong now = _clock();
        // LatestMilliseconds starts at the time given to FromIntent; a reading below it, or at or
        // past the deadline, refuses with the corresponding hold.
        if (now < LatestMilliseconds) { throw new ConsoleOwnerGameWriteRefusal(ConsoleOwnerGameHold.StopClockRegressed); }
        if (now >= _deadline) { throw new ConsoleOwnerGameWriteRefusal(ConsoleOwnerGameHold.StopDeadlineExceeded); }
        LatestMilliseconds = now;
        _token.ThrowIfCancellationRequested();
    }
}

/// <summary>
/// An IOException subtype, so a refused dispatch surfaces as a write failure while still carrying
/// the hold to record.
/// </summary>
internal sealed class ConsoleOwnerGameWriteRefusal : IOException
{
    public ConsoleOwnerGameWriteRefusal(ConsoleOwnerGameHold hold) : base("Save/exit dispatch refused.")
    {
        Hold = hold;
    }
    internal ConsoleOwnerGameHold Hold { get; }
}
