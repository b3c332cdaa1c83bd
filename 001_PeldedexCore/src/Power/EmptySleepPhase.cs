/*
 * Stages of putting an idle host to sleep, starting from Off at zero.
 */
namespace Peldedex.Core.Power;

public enum EmptySleepPhase
{
    Off = 0,
    Idle,
    PlayersOnline,
    Waiting,
    CountingDown,
    GoingToSleep,
}
