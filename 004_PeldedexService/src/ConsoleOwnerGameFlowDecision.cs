/*
 * Names three flow decisions: observe only, reserve and deliver, or finalize stop.
 */
namespace Peldedex.Service;

internal enum ConsoleOwnerGameFlowDecision {
    ObserveOnly = 0,
    ReserveAndDeliver = 1,
    FinalizeStop = 2,
}
