/*
 * Probe observation and readiness states; in both, Unavailable is 0 and the default.
 */
namespace Peldedex.Service.GameAdapters;

internal enum GameAdapterV2ProbeObservationState
{
    Unavailable,
    NotMatched,
    Matched
}

internal enum GameAdapterV2ProbeReadinessState
{
    Unavailable,
    Unconfirmed,
    Ready,
    Failure
}
