/*
 * Names three operations: a status query, a save-and-exit request and stop finalization.
 */
namespace Peldedex.Service;

internal enum ConsoleOwnerGameOperation {
    GetStatus = 0,
    RequestSaveAndExit = 1,
    FinalizeStop = 2,
}
