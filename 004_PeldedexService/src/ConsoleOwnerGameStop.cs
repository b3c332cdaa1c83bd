/*
 * Declares a journal contract for a console-owned game run, a stop-specific extension of it, and a
 * four-member stop stage enum.
 */
namespace Peldedex.Service;

internal interface IConsoleOwnerGameJournal
{
    bool TryPrepare(ConsoleOwnerBinding binding, ConsoleOwnerProcessIdentity owner, Guid runId, Guid planId,
        byte[] privatePlan);
    ConsoleOwnerGameReceipt Read(ConsoleOwnerBinding binding);
    /// <summary>
    /// When a caller omits the last two arguments, they are a null child and
    /// ConsoleOwnerGameHold.None.
    /// </summary>
    bool TryAdvance(ConsoleOwnerBinding binding, long revision, ConsoleOwnerGamePhase phase,
        ConsoleOwnerGameChild? child = null, ConsoleOwnerGameHold hold = ConsoleOwnerGameHold.None);
}

/// <summary>
/// Extends the base journal, so an implementation must supply all five methods.
/// </summary>
internal interface IConsoleOwnerGameStopJournal : IConsoleOwnerGameJournal
{
    bool TryReserveStop(ConsoleOwnerBinding binding, long revision, Guid requestId,
        ulong ownerMilliseconds);
    bool TryAdvanceStop(ConsoleOwnerBinding binding, long revision, Guid requestId,
        string ownerEpoch, ulong ownerMilliseconds, ConsoleOwnerGameStopStage stage,
        ConsoleOwnerGameExit? exit = null);
}

internal enum ConsoleOwnerGameStopStage
{
    /// <summary>
    /// Reserved is zero, so an uninitialized stop stage reads as Reserved.
    /// </summary>
    Reserved = 0,
    SaveExitIntent = 1,
    Delivered = 2,
    ExitedSaveUnverified = 3,
}
