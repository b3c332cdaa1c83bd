/*
 * Journal contracts and stage enums for a console-owner game run. IConsoleOwnerGameJournal
 * prepares a record from a binding, owner identity, run and plan ids and a private plan byte
 * array, reads it back as a receipt, and advances it at a given revision to a phase, optionally
 * with a child and a hold. IConsoleOwnerGameStopJournal adds stop reservation and stop-stage
 * advances keyed by a request id and owner milliseconds. Each child interface records an identity,
 * rechecks it, then acts once: one fixed save-exit write or one resume.
 */
using Peldedex.Service.ConsoleOwner;

namespace Peldedex.Service.ConsoleOwnerGame;

/// <summary>
/// Values are explicit, so reordering members keeps their numbers. Uncertain is 7, the highest, so
/// an ordered test such as stage &gt;= Closing also matches it. Inactive is -1, below every stage:
/// an attempt that never began.
/// </summary>
internal enum ConsoleOwnerGameResourceCloseStage
{
    IntentAcknowledged = 0,
    WakeRequested = 1,
    MonitorJoined = 2,
    Closing = 3,
    ManagedDisposed = 4,
    CompletionAttempted = 5,
    CompletedAcknowledged = 6,
    Uncertain = 7,
    Inactive = -1
}

internal enum ConsoleOwnerGameStopStage
{
    Reserved = 0,
    SaveExitIntent = 1,
    Delivered = 2,
    ExitedSaveUnverified = 3
}

internal enum ConsoleOwnerSuspendedWriterObservation
{
    Retired = 0,
    DifferentExecutable = 1,
    ExactRetainedChild = 2
}

internal interface IConsoleOwnerGameJournal
{
    bool TryPrepare(
        ConsoleOwnerBinding binding,
        ConsoleOwnerProcessIdentity owner,
        Guid runId,
        Guid planId,
        byte[] privatePlan);
    ConsoleOwnerGameReceipt Read(ConsoleOwnerBinding binding);
    bool TryAdvance(
        ConsoleOwnerBinding binding,
        long revision,
        ConsoleOwnerGamePhase phase,
        ConsoleOwnerGameChild? child = null,
        ConsoleOwnerGameHold hold = ConsoleOwnerGameHold.None);
}

internal interface IConsoleOwnerGameStopJournal : IConsoleOwnerGameJournal
{
    bool TryReserveStop(
        ConsoleOwnerBinding binding,
        long revision,
        Guid requestId,
        ulong ownerMilliseconds);
    /// <summary>
    /// The exit defaults to null, so advancing to a stage that carries no exit passes only the
    /// stage.
    /// </summary>
    bool TryAdvanceStop(
        ConsoleOwnerBinding binding,
        long revision,
        Guid requestId,
        string ownerEpoch,
        ulong ownerMilliseconds,
        ConsoleOwnerGameStopStage stage,
        ConsoleOwnerGameExit? exit = null);
}

internal interface IConsoleOwnerGameSaveExitChild
{
    ConsoleOwnerGameChild RecordIdentity();
    void RecheckLiveIdentity();
    void WriteFixedSaveExitOnce(ConsoleOwnerGameWriteAdmission admission);
}

internal interface IConsoleOwnerSuspendedChild
{
    ConsoleOwnerGameChild RecordIdentity();
    void RecheckSuspendedIdentity();
    void ResumeOnce();
}
