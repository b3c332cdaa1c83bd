/*
 * Enumerates the states tracked for a game server process: window polling, local query evidence,
 * registration health, log evidence, restart results and runtime prerequisite checks.
 */
using System.Security.Principal;
using Microsoft.Win32;
using Peldedex.Core;
using Peldedex.Core.GameServers;

namespace Peldedex.Service;

internal enum IcarusWindowPollResult
{
    WaitingForWindow,
    Minimized,
    ProcessUnavailable,
    IdentityMismatch,
    InspectionUnavailable,
}

internal enum IcarusLocalQueryEvidence
{
    Unavailable,
    NoResponse,
    Responding,
}

internal enum IcarusSteamRegistrationHealth
{
    /// <summary>
    /// NotRunning is the zero value, so a default health reads as not running; the Recovery members
    /// separate a committed attempt, a restart, an earlier attempt and a cooldown.
    /// </summary>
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
    GameListenerReady,
}

internal enum IcarusRegistrationLogEvidence
{
    Unconfirmed,
    ExplicitFailure,
    ExplicitSuccess,
    Ambiguous,
    GameListenerReady,
}

internal enum IcarusRegistrationRestartResult
{
    NotEligible,
    Restarted,
    StoppedForCancellation,
    StoppedForOperatorCommand,
}

internal enum IcarusRuntimePrerequisiteState
{
    Available,
    Missing,
    VerificationFailed,
}
