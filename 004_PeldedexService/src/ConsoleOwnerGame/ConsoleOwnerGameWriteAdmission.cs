/*
 * Turns a receipt at the SaveExitIntent stage into a single-use lease that a save/exit write must
 * pass just before dispatch. FromIntent checks the intent against a first clock reading. Recheck
 * then consumes the lease, reads the clock again and refuses with a hold reason if time went
 * backward or reached the fixed deadline.
 */
namespace Peldedex.Service.ConsoleOwnerGame;

/// <summary>Exact one-use save/exit dispatch lease. Its deadline is fixed and its latest age never moves backward.</summary>
internal sealed class ConsoleOwnerGameWriteAdmission
{
    private readonly ConsoleOwnerGameChild _child;
    private readonly Guid _runId;
    private readonly ulong _deadline;
    private readonly Func<ulong> _clock;
    private readonly CancellationToken _token;
    /// <summary>
    /// The first Recheck sets this to 1 by compare-exchange, so the lease is spent even if that
    /// check then throws.
    /// </summary>
    private int _attempted;

    internal ulong LatestMilliseconds {get;private set;}

    private ConsoleOwnerGameWriteAdmission(ConsoleOwnerGameReceipt intent,ulong now,Func<ulong> clock,CancellationToken token)
    {
        _child=intent.Child!;
        _runId=intent.RunId;
        _deadline=intent.Stop!.DeadlineMilliseconds;
        LatestMilliseconds=now;
        _clock=clock;
        _token=token;
    }

    internal static ConsoleOwnerGameWriteAdmission FromIntent(ConsoleOwnerGameReceipt intent,ulong now,Func<ulong> clock,CancellationToken token)
    {
        ConsoleOwnerGameContract.Validate(intent);
        // now must lie in the stop's [HighWater, Deadline) window, the same window that Advance
        // enforces.
        if(intent.Phase!=ConsoleOwnerGamePhase.Running||intent.Stop?.Stage!=ConsoleOwnerGameStopStage.SaveExitIntent||now<intent.Stop.HighWaterMilliseconds||now>=intent.Stop.DeadlineMilliseconds)throw new InvalidDataException("Exact running save/exit intent unavailable.");ArgumentNullException.ThrowIfNull(clock);return new(intent,now,clock,token);
    }

    /// <summary>Immediate pre-write check for the caller's generation against the owner clock.</summary>
    internal void Recheck(ConsoleOwnerGameChild child,Guid runId)
    {
        // On success LatestMilliseconds moves to the new reading; cancellation is checked last,
        // after the lease is already spent.
        if(Interlocked.CompareExchange(ref _attempted,1,0)!=0||child!=_child||runId!=_runId)throw new InvalidDataException("Exact one-use save/exit dispatch unavailable.");var c=_clock();if(c<LatestMilliseconds)throw new ConsoleOwnerGameWriteRefusal(ConsoleOwnerGameHold.StopClockRegressed);if(c>=_deadline)throw new ConsoleOwnerGameWriteRefusal(ConsoleOwnerGameHold.StopDeadlineExceeded);LatestMilliseconds=c;_token.ThrowIfCancellationRequested();
    }
}

/// <summary>
/// Carries the hold condition that refused the dispatch.
/// </summary>
internal sealed class ConsoleOwnerGameWriteRefusal(ConsoleOwnerGameHold hold):IOException("Save/exit dispatch refused.")
{
    internal ConsoleOwnerGameHold Hold{get;}=hold;
}
