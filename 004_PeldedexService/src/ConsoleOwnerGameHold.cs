/*
 * Lists hold reasons: None at zero, then eight uncertainty, cancellation, deadline or clock
 * causes.
 */
namespace Peldedex.Service;

internal enum ConsoleOwnerGameHold {
    None = 0,
    CreateUncertain = 1,
    ChildIdentityUnavailable = 2,
    JournalUncertain = 3,
    ResumeUncertain = 4,
    AdmissionCanceled = 5,
    SaveExitUncertain = 6,
    StopDeadlineExceeded = 7,
    StopClockRegressed = 8,
}
