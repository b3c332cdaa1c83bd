/*
 * Names five phases, with Held following Running as the highest value.
 */
namespace Peldedex.Service;

internal enum ConsoleOwnerGamePhase {
    Prepared = 0,
    ChildRecorded = 1,
    ResumeIntent = 2,
    Running = 3,
    Held = 4,
}
