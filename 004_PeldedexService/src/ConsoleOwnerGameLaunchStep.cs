/*
 * Orders launch steps numerically from Prepared through child creation, recording and resume to
 * Running.
 */
namespace Peldedex.Service;

internal enum ConsoleOwnerGameLaunchStep {
    Prepared = 0,
    BeforeCreate = 1,
    ChildCreated = 2,
    ChildRecorded = 3,
    BeforeResumeIntent = 4,
    ResumeIntent = 5,
    BeforeResume = 6,
    Resumed = 7,
    Running = 8,
}
