/*
 * Turns one observation of a running Icarus process into a Steam-registration health verdict and a
 * decision on whether to request an automatic restart. Evaluate first ties the prior state to the
 * current process run, then walks an ordered ladder. The rungs are: success markers, startup
 * grace, localhost query response, non-failure outcomes, an uninspectable query,
 * consecutive-failure counting, and guards against repeated restarts. Only after all of these does
 * it commit a restart. None of these methods perform I/O; each returns a new state record built
 * with with-expressions, and storing it is left to the caller. RearmForOperatorAction and
 * NotRunning produce states for operator actions and for a stopped process.
 */
namespace Peldedex.Service.Games;

internal static class IcarusSteamRegistrationWatchdogPolicy
{
    /// <summary>
    /// Until this long after process start, observations without a success marker report
    /// GracePeriod and never count as failures.
    /// </summary>
    internal static readonly TimeSpan PostStartGrace = TimeSpan.FromSeconds(90);
    /// <summary>
    /// An Unconfirmed log with no query response counts as a failure only once this much time has
    /// passed since process start.
    /// </summary>
    internal static readonly TimeSpan UnconfirmedRecoveryGrace = TimeSpan.FromMinutes(5);
    /// <summary>
    /// A committed restart sets the cooldown end to the attempt time plus this span.
    /// </summary>
    internal static readonly TimeSpan RecoveryCooldown = TimeSpan.FromMinutes(30);
    /// <summary>
    /// The failure count is capped at this value, and a restart is considered only when it is
    /// reached.
    /// </summary>
    internal const int ConsecutiveFailureThreshold = 3;

    public static IcarusSteamRegistrationPolicyResult Evaluate(
        Guid profileId,
        IcarusSteamRegistrationWatchdogState? prior,
        IcarusProcessRunIdentity identity,
        DateTimeOffset nowUtc,
        IcarusRegistrationLogEvidence logEvidence,
        IcarusLocalQueryEvidence queryEvidence,
        bool shutdownOrCancellationRequested)
    {
        if (profileId == Guid.Empty)
        {
            throw new ArgumentException("Profile ID must not be empty.", nameof(profileId));
        }

        ArgumentNullException.ThrowIfNull(identity);
        RequireUtc(nowUtc, nameof(nowUtc));
        // Rejects values of either enum that are not defined members.
        if (!Enum.IsDefined(logEvidence) || !Enum.IsDefined(queryEvidence))
        {
            throw new ArgumentOutOfRangeException(nameof(logEvidence));
        }

        // Normalizing first means ConsecutiveFailures always belongs to the current process run
        // before any branch reads it.
        IcarusSteamRegistrationWatchdogState state = NormalizeForRun(profileId, prior, identity, nowUtc);

        // Both success markers clear the count, the cooldown and the lineage block, which re-arms
        // automatic recovery.
        if (logEvidence == IcarusRegistrationLogEvidence.ExplicitSuccess)
        {
            return Result(
                state with { ConsecutiveFailures = 0, RecoveryCooldownUntilUtc = null, AutomaticRecoveryLineageBlocked = false },
                IcarusSteamRegistrationHealth.Registered,
                "Icarus reported a successful Steam server registration for this process run.",
                nowUtc);
        }

        if (logEvidence == IcarusRegistrationLogEvidence.GameListenerReady)
        {
            return Result(
                state with { ConsecutiveFailures = 0, RecoveryCooldownUntilUtc = null, AutomaticRecoveryLineageBlocked = false },
                IcarusSteamRegistrationHealth.GameListenerReady,
                "Icarus initialized Steam's game-server API and its managed game listener. The server is ready for direct player connections; public Steam server-list registration remains unconfirmed.",
                nowUtc);
        }

        // For a process started at 12:00:00, an observation at 12:01:00 lands here. From 12:01:30
        // on, it falls through. The query evidence is not consulted during grace.
        if (nowUtc < identity.ProcessStartedAtUtc + PostStartGrace)
        {
            return Result(
                state with { ConsecutiveFailures = 0 },
                IcarusSteamRegistrationHealth.GracePeriod,
                "Waiting through Icarus's bounded Steam-registration startup grace period.",
                nowUtc);
        }

        // A responding query resets the count even after a logged failure, so failures must be
        // consecutive polls without a response.
        if (queryEvidence == IcarusLocalQueryEvidence.Responding)
        {
            string detail = logEvidence == IcarusRegistrationLogEvidence.ExplicitFailure
                ? "Icarus logged a Steam-registration failure, but its localhost Steam query now responds. Steam server-list registration remains unconfirmed."
                : "Icarus's localhost Steam query responds. This does not independently prove Steam server-list registration.";
            return Result(
                state with { ConsecutiveFailures = 0 },
                IcarusSteamRegistrationHealth.LocalQueryResponding,
                detail,
                nowUtc);
        }

        // For a process started at 12:00, an Unconfirmed log with NoResponse gives false at 12:04
        // and true from 12:05.
        bool prolongedUnconfirmed = logEvidence == IcarusRegistrationLogEvidence.Unconfirmed
            && queryEvidence == IcarusLocalQueryEvidence.NoResponse
            && nowUtc >= identity.ProcessStartedAtUtc + UnconfirmedRecoveryGrace;

        // Every observation that is neither an explicit failure nor prolonged Unconfirmed resets
        // the count here. This includes Ambiguous logs and Unconfirmed logs before the grace ends
        // or with an unavailable query.
        if (logEvidence != IcarusRegistrationLogEvidence.ExplicitFailure && !prolongedUnconfirmed)
        {
            string detail = logEvidence == IcarusRegistrationLogEvidence.Ambiguous
                ? "Steam registration unconfirmed because the current Icarus log could not be read unambiguously. Automatic recovery is disabled for this observation."
                : $"Steam registration remains unconfirmed. Peldedex will allow one bounded recovery restart only if the localhost query remains unavailable for {UnconfirmedRecoveryGrace.TotalMinutes:0} minutes.";

            return Result(
                state with { ConsecutiveFailures = 0 },
                IcarusSteamRegistrationHealth.Unconfirmed,
                detail,
                nowUtc);
        }

        // Only an ExplicitFailure can reach this with Unavailable, because prolonged requires
        // NoResponse. Failing to inspect the query resets the count rather than advancing it.
        if (queryEvidence == IcarusLocalQueryEvidence.Unavailable)
        {
            return Result(
                state with { ConsecutiveFailures = 0 },
                IcarusSteamRegistrationHealth.Unconfirmed,
                "Icarus reported a Steam-registration failure, but Peldedex could not safely inspect the localhost Steam query. Automatic recovery was not attempted.",
                nowUtc);
        }

        bool explicitFailure = logEvidence == IcarusRegistrationLogEvidence.ExplicitFailure;
        // The cap keeps the count at 3 on later failing polls instead of growing. For example, a
        // prior count of 2 becomes 3, and 3 stays 3.
        int failures = Math.Min(
            ConsecutiveFailureThreshold,
            state.ConsecutiveFailures + 1);
        state = state with { ConsecutiveFailures = failures };

        // The first and second consecutive failures only report ConfirmingFailure; the third moves
        // on to the restart guards.
        if (failures < ConsecutiveFailureThreshold)
        {
            string source = explicitFailure
                ? $"Icarus reported a Steam-registration failure; confirming repeated localhost query failures ({failures}/{ConsecutiveFailureThreshold})."
                : $"Icarus remained unready for {UnconfirmedRecoveryGrace.TotalMinutes:0} minutes; confirming repeated localhost query failures ({failures}/{ConsecutiveFailureThreshold}).";
            return Result(
                state,
                IcarusSteamRegistrationHealth.ConfirmingFailure,
                source,
                nowUtc);
        }

        // Blocks a second restart for the exact process run that already received one, because the
        // commit below stores its identity in the RestartAttempt fields.
        if (identity.Matches(state.GetRestartAttemptIdentity()))
        {
            return Result(
                state,
                IcarusSteamRegistrationHealth.RecoveryAlreadyAttempted,
                "Steam registration remains unconfirmed after this process run already used its one automatic recovery attempt.",
                nowUtc);
        }

        // After a restart at 12:00 the cooldown runs until 12:30. Observations before that report
        // RecoveryCooldown even when the count is at the threshold.
        if (state.RecoveryCooldownUntilUtc is { } cooldownUntil && nowUtc < cooldownUntil)
        {
            return Result(
                state,
                IcarusSteamRegistrationHealth.RecoveryCooldown,
                "Steam registration remains unconfirmed. The durable automatic-recovery cooldown prevents a restart loop.",
                nowUtc);
        }

        // Among these methods, only the two success branches and RearmForOperatorAction clear this
        // flag. NormalizeForRun and NotRunning leave it set, so a restarted process cannot trigger
        // another automatic restart by failing again.
        if (state.AutomaticRecoveryLineageBlocked)
        {
            return Result(
                state,
                IcarusSteamRegistrationHealth.RecoveryAlreadyAttempted,
                "Steam registration remains unconfirmed. This automatic-recovery lineage already used its one restart; an exact successful registration marker or an explicit operator start/restart is required before Peldedex can re-arm recovery.",
                nowUtc);
        }

        // Checked last, so the failure count is still kept, but nothing is committed and no
        // restart is requested.
        if (shutdownOrCancellationRequested)
        {
            return Result(
                state,
                IcarusSteamRegistrationHealth.Unconfirmed,
                "Steam registration remains unconfirmed. Automatic recovery yielded to a stop, restart, update, or Peldedex shutdown request.",
                nowUtc);
        }

        // Records the run identity, attempt time, cooldown end and lineage block in one record
        // with requestRestart set. This lets the three guards above stop any further attempt.
        IcarusSteamRegistrationWatchdogState committed = state with
        {
            RestartAttemptProcessId = identity.ProcessId,
            RestartAttemptProcessStartedAtUtc = identity.ProcessStartedAtUtc,
            RestartAttemptExecutablePath = identity.ExecutablePath,
            RestartAttemptPortableRootPath = identity.PortableRootPath,
            RestartAttemptedAtUtc = nowUtc,
            RecoveryCooldownUntilUtc = nowUtc + RecoveryCooldown,
            AutomaticRecoveryLineageBlocked = true
        };

        return Result(
            committed,
            IcarusSteamRegistrationHealth.RecoveryAttemptCommitted,
            explicitFailure
                ? "Icarus reported a Steam-registration failure and failed three consecutive localhost query checks. Peldedex durably committed this automatic-recovery attempt before any stop mutation."
                : $"Icarus remained unready for {UnconfirmedRecoveryGrace.TotalMinutes:0} minutes and failed three consecutive localhost query checks. Peldedex durably committed one automatic-recovery attempt before any stop mutation.",
            nowUtc,
            requestRestart: true);
    }

    /// <summary>
    /// Clears the count, the cooldown and the lineage block. The RestartAttempt identity fields are
    /// kept, so the same process run would still be refused a second attempt by Evaluate.
    /// </summary>
    public static IcarusSteamRegistrationWatchdogState RearmForOperatorAction(
        IcarusSteamRegistrationWatchdogState state,
        DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(state);
        RequireUtc(nowUtc, nameof(nowUtc));
        return state with
        {
            ConsecutiveFailures = 0,
            RecoveryCooldownUntilUtc = null,
            AutomaticRecoveryLineageBlocked = false,
            Health = IcarusSteamRegistrationHealth.Unconfirmed,
            Detail = "Steam registration unconfirmed. An explicit operator start/restart re-armed the one bounded automatic-recovery attempt for the next managed process run.",
            UpdatedAtUtc = nowUtc
        };
    }

    /// <summary>
    /// Accepts only a state that is lineage-blocked and carries a full restart-attempt identity, as
    /// produced by Evaluate's commit branch. It restamps the attempt time and the cooldown from the
    /// commit time; for example, committing at 12:10 moves the cooldown end to 12:40.
    /// </summary>
    public static IcarusSteamRegistrationWatchdogState CommitRecoveryAttempt(
        IcarusSteamRegistrationWatchdogState requestedState,
        DateTimeOffset committedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(requestedState);
        RequireUtc(committedAtUtc, nameof(committedAtUtc));
        if (!requestedState.AutomaticRecoveryLineageBlocked || requestedState.GetRestartAttemptIdentity() is null)
        {
            throw new ArgumentException(
                "A recovery attempt can be committed only for an exact requested process-run marker.",
                nameof(requestedState));
        }

        return requestedState with
        {
            RestartAttemptedAtUtc = committedAtUtc,
            RecoveryCooldownUntilUtc = committedAtUtc + RecoveryCooldown,
            Health = IcarusSteamRegistrationHealth.RecoveryAttemptCommitted,
            Detail = "Icarus reported a Steam-registration failure and failed three consecutive localhost query checks. Peldedex durably committed this automatic-recovery attempt before any stop mutation.",
            UpdatedAtUtc = committedAtUtc
        };
    }

    /// <summary>
    /// Clears the current-run identity so the next Evaluate treats any process as a new run. The
    /// restart marker, cooldown and lineage block from the prior state carry over unchanged.
    /// </summary>
    public static IcarusSteamRegistrationWatchdogState NotRunning(
        Guid profileId,
        IcarusSteamRegistrationWatchdogState? prior,
        DateTimeOffset nowUtc)
    {
        RequireUtc(nowUtc, nameof(nowUtc));
        // ProfileId is forced to the argument even when the prior state carries a different one.
        return (prior ?? new IcarusSteamRegistrationWatchdogState { ProfileId = profileId }) with
        {
            ProfileId = profileId,
            CurrentProcessId = null,
            CurrentProcessStartedAtUtc = null,
            CurrentExecutablePath = null,
            CurrentPortableRootPath = null,
            ConsecutiveFailures = 0,
            Health = IcarusSteamRegistrationHealth.NotRunning,
            Detail = "Icarus is not running; Steam registration is not applicable.",
            UpdatedAtUtc = nowUtc
        };
    }

    private static IcarusSteamRegistrationWatchdogState NormalizeForRun(
        Guid profileId,
        IcarusSteamRegistrationWatchdogState? prior,
        IcarusProcessRunIdentity identity,
        DateTimeOffset nowUtc)
    {
        // A prior state for another profile is discarded and replaced with a fresh one.
        IcarusSteamRegistrationWatchdogState state = prior is not null && prior.ProfileId == profileId
            ? prior
            : new IcarusSteamRegistrationWatchdogState { ProfileId = profileId };

        // For the same run, the state is returned untouched so the failure count can accumulate
        // across polls. A new run starts with a zero count. The Health and Detail set here are
        // replaced by Result on every Evaluate path.
        if (identity.Matches(state.GetCurrentIdentity()))
        {
            return state;
        }

        return state with
        {
            CurrentProcessId = identity.ProcessId,
            CurrentProcessStartedAtUtc = identity.ProcessStartedAtUtc,
            CurrentExecutablePath = identity.ExecutablePath,
            CurrentPortableRootPath = identity.PortableRootPath,
            ConsecutiveFailures = 0,
            Health = IcarusSteamRegistrationHealth.GracePeriod,
            Detail = "Waiting through Icarus's bounded Steam-registration startup grace period.",
            UpdatedAtUtc = nowUtc
        };
    }

    /// <summary>
    /// Every Evaluate outcome passes through here, so Health, Detail and UpdatedAtUtc always
    /// describe the latest observation.
    /// </summary>
    private static IcarusSteamRegistrationPolicyResult Result(
        IcarusSteamRegistrationWatchdogState state,
        IcarusSteamRegistrationHealth health,
        string detail,
        DateTimeOffset nowUtc,
        bool requestRestart = false)
    {
        return new IcarusSteamRegistrationPolicyResult(
            state with { Health = health, Detail = detail, UpdatedAtUtc = nowUtc },
            requestRestart);
    }

    /// <summary>
    /// Only the offset is checked, so any value with a zero offset passes.
    /// </summary>
    private static void RequireUtc(DateTimeOffset value, string parameterName)
    {
        if (value.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException("The timestamp must be UTC.", parameterName);
        }
    }
}
