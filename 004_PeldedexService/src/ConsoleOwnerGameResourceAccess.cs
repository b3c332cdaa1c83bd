/*
 * Declares a child-process contract with an identity recheck, a one-shot save-exit write and
 * identity recording, plus resource attempt and close stage enums whose members carry explicit
 * values.
 */
using System.IO.MemoryMappedFiles;
using System.Text.Json;
using Peldedex.Core.Compliance;
using Peldedex.Core.Diagnostics;
using Peldedex.Core.Packages;

namespace Peldedex.Service;

internal interface IConsoleOwnerGameSaveExitChild
{
    void RecheckLiveIdentity();
    /// <summary>
    /// Requires a ConsoleOwnerGameWriteAdmission, so a caller must obtain one before invoking this
    /// write.
    /// </summary>
    void WriteFixedSaveExitOnce(ConsoleOwnerGameWriteAdmission admission);
    ConsoleOwnerGameChild RecordIdentity();
}

internal enum ConsoleOwnerGameResourceAttemptStage
{
    Observed = 0,
    Attempted = 1,
    Acknowledged = 2,
    Refused = 3,
    Uncertain = 4,
}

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
}
