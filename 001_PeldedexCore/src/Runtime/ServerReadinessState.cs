/*
 * Whether a server is running and confirmed ready, with fixed numeric values.
 */
namespace Peldedex.Core.Runtime;

public enum ServerReadinessState
{
    NotRunning = 0,
    Unconfirmed = 1,
    Ready = 2
}
