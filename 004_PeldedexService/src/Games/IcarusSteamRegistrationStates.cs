/*
 * Vocabularies for Icarus Steam registration checks. They cover local query evidence, what the log
 * shows, how a restart attempt ended, and overall health. Health runs from not running through
 * grace, confirmation and recovery states to game listener ready.
 */
namespace Peldedex.Service.Games;

internal enum IcarusLocalQueryEvidence
{
    Unavailable,
    NoResponse,
    Responding
}

internal enum IcarusRegistrationLogEvidence
{
    Unconfirmed,
    ExplicitFailure,
    ExplicitSuccess,
    Ambiguous,
    GameListenerReady
}

internal enum IcarusRegistrationRestartResult
{
    NotEligible,
    Restarted,
    StoppedForCancellation,
    StoppedForOperatorCommand
}

internal enum IcarusSteamRegistrationHealth
{
    NotRunning,
    GracePeriod,
    Registered,
    LocalQueryResponding,
    Unconfirmed,
    ConfirmingFailure,
    RecoveryAttemptCommitted,
    RecoveryRestarted,
    RecoveryAlreadyAttempted,
    RecoveryCooldown,
    GameListenerReady
}
