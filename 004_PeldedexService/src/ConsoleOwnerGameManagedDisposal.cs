/*
 * Numbers seven disposable resources from 1, so no member has the value zero.
 */
namespace Peldedex.Service;

internal enum ConsoleOwnerGameManagedDisposal {
    Port = 1,
    Job = 2,
    Input = 3,
    Output = 4,
    Error = 5,
    Thread = 6,
    Process = 7,
}
