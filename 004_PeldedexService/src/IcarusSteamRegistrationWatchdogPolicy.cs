/*
 * Decides, per profile and per observed Icarus process run, how healthy Steam registration looks
 * and whether to request one automatic recovery restart. Evaluate takes the prior watchdog state
 * plus log and localhost-query evidence, adapts that state to the current run, and walks an
 * ordered series of checks. It returns a new immutable state and a restart flag. Callers keep one
 * state per profile, as the snapshot cache does, and pass it back as prior on the next
 * observation, so the failure count, the restart-attempt marker, the cooldown and the lineage
 * block carry across calls. All timestamps must have a zero offset.
 */
namespace Peldedex.Service;

/// <summary>
/// Persisted watchdog state for one profile, with two groups of run-identity fields: the current
/// run and the run that last received a recovery restart.
/// </summary>
internal sealed record IcarusSteamRegistrationWatchdogState
{
    public const int CurrentSchemaVersion = 1;

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public Guid ProfileId { get; init; }
    public int? CurrentProcessId { get; init; }
    public DateTimeOffset? CurrentProcessStartedAtUtc { get; init; }
    public string? CurrentExecutablePath { get; init; }
    public string? CurrentPortableRootPath { get; init; }
    /// <summary>
    /// Counts consecutive qualifying failure observations for the current run; Evaluate caps it at
    /// ConsecutiveFailureThreshold and resets it to zero on most other outcomes and whenever the
    /// run changes.
    /// </summary>
    public int ConsecutiveFailures { get; init; }
    public int? RestartAttemptProcessId { get; init; }
    public DateTimeOffset? RestartAttemptProcessStartedAtUtc { get; init; }
    public string? RestartAttemptExecutablePath { get; init; }
    public string? RestartAttemptPortableRootPath { get; init; }
    public DateTimeOffset? RestartAttemptedAtUtc { get; init; }
    /// <summary>
    /// While nowUtc is before this instant, Evaluate reports RecoveryCooldown instead of requesting
    /// a restart, whichever run is current.
    /// </summary>
    public DateTimeOffset? RecoveryCooldownUntilUtc { get; init; }

    /// <summary>
    /// Blocks every later automatic recovery attempt while the current managed lineage remains
    /// unconfirmed, until an exact successful marker or an explicit operator start/restart.
    /// </summary>
    public bool AutomaticRecoveryLineageBlocked { get; init; }
    public IcarusSteamRegistrationHealth Health { get; init; } =
        IcarusSteamRegistrationHealth.Unconfirmed;
    public string Detail { get; init; } = "Steam registration unconfirmed.";
    public DateTimeOffset UpdatedAtUtc { get; init; }

    public IcarusProcessRunIdentity? GetCurrentIdentity() =>
        CreateIdentity(
            CurrentProcessId,
            CurrentProcessStartedAtUtc,
            CurrentExecutablePath,
            CurrentPortableRootPath);

    public IcarusProcessRunIdentity? GetRestartAttemptIdentity() =>
        CreateIdentity(
            RestartAttemptProcessId,
            RestartAttemptProcessStartedAtUtc,
            RestartAttemptExecutablePath,
            RestartAttemptPortableRootPath);

    /// <summary>
    /// A group counts as an identity only when all four fields are usable, so a partly filled
    /// group, for example process ID 0 or a blank path, yields null.
    /// </summary>
    private static IcarusProcessRunIdentity? CreateIdentity(
        int? processId,
        DateTimeOffset? processStartedAtUtc,
        string? executablePath,
        string? portableRootPath)
    {
        // The pattern "is not > 0" is also true for a null process ID.
        if (processId is not > 0 ||
            processStartedAtUtc is not { } startedAtUtc ||
            string.IsNullOrWhiteSpace(executablePath) ||
            string.IsNullOrWhiteSpace(portableRootPath))
        {
            return null;
        }

        return new(processId.Value, startedAtUtc, executablePath, portableRootPath);
    }
}

/// <summary>
/// RequestRestart is true only on the RecoveryAttemptCommitted path of Evaluate.
/// </summary>
internal sealed record IcarusSteamRegistrationPolicyResult(
    IcarusSteamRegistrationWatchdogState State,
    bool RequestRestart);

internal static class IcarusSteamRegistrationWatchdogPolicy
{
    /// <summary>
    /// Within the first 90 seconds after process start, Evaluate reports GracePeriod unless the log
    /// already shows success or a ready listener.
    /// </summary>
    internal static readonly TimeSpan PostStartGrace = TimeSpan.FromSeconds(90);
    /// <summary>
    /// With no log marker and no query response, failure counting starts only once the run is at
    /// least 5 minutes old.
    /// </summary>
    internal static readonly TimeSpan UnconfirmedRecoveryGrace = TimeSpan.FromMinutes(5);
    internal static readonly TimeSpan RecoveryCooldown = TimeSpan.FromMinutes(30);
    /// <summary>
    /// The third consecutive qualifying observation is the one that reaches the restart checks.
    /// </summary>
    internal const int ConsecutiveFailureThreshold = 3;

    /// <summary>
    /// The order of checks matters: positive log evidence wins first, then the startup grace, then
    /// a responding query, then eligibility, failure counting, and the guards that can still veto a
    /// restart. Throws on an empty profile ID, a null identity, a non-UTC time or undefined enum
    /// values.
    /// </summary>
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
        if (!Enum.IsDefined(logEvidence) || !Enum.IsDefined(queryEvidence))
        {
            throw new ArgumentOutOfRangeException(nameof(logEvidence));
        }

        // Discards a prior state from another profile and resets the count when the run identity
        // changes.
        var state = NormalizeForRun(profileId, prior, identity, nowUtc);

        // ExplicitSuccess and GameListenerReady are the only log outcomes in Evaluate that clear
        // the cooldown and the lineage block.
        if (logEvidence == IcarusRegistrationLogEvidence.ExplicitSuccess)
        {
            var registered = state with
            {
                ConsecutiveFailures = 0,
                RecoveryCooldownUntilUtc = null,
                AutomaticRecoveryLineageBlocked = false
            };
            return Result(
                registered,
                IcarusSteamRegistrationHealth.Registered,
                "Icarus reported a successful Steam server registration for this process run.",
                nowUtc);
        }

        if (logEvidence == IcarusRegistrationLogEvidence.GameListenerReady)
        {
            var gameListenerReady = state with
            {
                ConsecutiveFailures = 0,
                RecoveryCooldownUntilUtc = null,
                AutomaticRecoveryLineageBlocked = false
            };
            return Result(
                gameListenerReady,
                IcarusSteamRegistrationHealth.GameListenerReady,
                "Icarus initialized Steam's game-server API and its managed game listener. The server is ready for direct player connections; public Steam server-list registration remains unconfirmed.",
                nowUtc);
        }

        // Example: the process started at 12:00:00 and now is 12:01:00, which is before 12:01:30,
        // so the result is GracePeriod even if the query already responds or the log shows a
        // failure.
        if (nowUtc < identity.ProcessStartedAtUtc + PostStartGrace)
        {
            return Result(
                state with { ConsecutiveFailures = 0 },
                IcarusSteamRegistrationHealth.GracePeriod,
                "Waiting through Icarus's bounded Steam-registration startup grace period.",
                nowUtc);
        }

        // A responding query resets the count even when the log shows an explicit failure, so that
        // failure never counts toward a restart.
        if (queryEvidence == IcarusLocalQueryEvidence.Responding)
        {
            var detail = logEvidence == IcarusRegistrationLogEvidence.ExplicitFailure
                ? "Icarus logged a Steam-registration failure, but its localhost Steam query now responds. Steam server-list registration remains unconfirmed."
                : "Icarus's localhost Steam query responds. This does not independently prove Steam server-list registration.";
            return Result(
                state with { ConsecutiveFailures = 0 },
                IcarusSteamRegistrationHealth.LocalQueryResponding,
                detail,
                nowUtc);
        }

        // Example: with a start at 12:00, an observation at 12:04 gives false and one at 12:05
        // gives true, provided the log shows no marker and the query gives no response.
        var unconfirmedAfterGrace =
            logEvidence == IcarusRegistrationLogEvidence.MissingNeverSeen &&
            queryEvidence == IcarusLocalQueryEvidence.NoResponse &&
            nowUtc >= identity.ProcessStartedAtUtc + UnconfirmedRecoveryGrace;
        // An explicit failure qualifies at any time after the 90-second grace; other log outcomes,
        // such as Ambiguous, or a missing marker seen too early or with an inconclusive query,
        // fall into the branch below.
        var attemptAllowed =
            logEvidence == IcarusRegistrationLogEvidence.ExplicitFailure ||
            unconfirmedAfterGrace;
        if (!attemptAllowed)
        {
            // Only Ambiguous gets its own wording; every other non-qualifying case gets the
            // generic 5-minute message.
            var detail = logEvidence == IcarusRegistrationLogEvidence.Ambiguous
                ? "Steam registration unconfirmed because the current Icarus log could not be read unambiguously. Automatic recovery is disabled for this observation."
                : $"Steam registration remains unconfirmed. Peldedex will allow one bounded recovery restart only if the localhost query remains unavailable for {UnconfirmedRecoveryGrace.TotalMinutes:0} minutes.";
            return Result(
                state with { ConsecutiveFailures = 0 },
                IcarusSteamRegistrationHealth.Unconfirmed,
                detail,
                nowUtc);
        }

        // Only an explicit failure can reach this point with an Inconclusive query, because
        // unconfirmedAfterGrace requires NoResponse; the count resets, so the failures must come
        // back to back.
        if (queryEvidence == IcarusLocalQueryEvidence.Inconclusive)
        {
            return Result(
                state with { ConsecutiveFailures = 0 },
                IcarusSteamRegistrationHealth.Unconfirmed,
                "Icarus reported a Steam-registration failure, but Peldedex could not safely inspect the localhost Steam query. Automatic recovery was not attempted.",
                nowUtc);
        }

        var explicitFailure = logEvidence == IcarusRegistrationLogEvidence.ExplicitFailure;
        // The cap keeps the count at 3: a prior 2 becomes 3, and a prior 3 stays 3, so each later
        // failing observation goes through the restart guards again.
        var failures = Math.Min(
            ConsecutiveFailureThreshold,
            state.ConsecutiveFailures + 1);
        // The incremented count lives only in the returned state, so the caller must persist it
        // for the next observation to see 2/3 and then 3/3.
        state = state with { ConsecutiveFailures = failures };
        if (failures < ConsecutiveFailureThreshold)
        {
            var detail = explicitFailure
                ? $"Icarus reported a Steam-registration failure; confirming repeated localhost query failures ({failures}/{ConsecutiveFailureThreshold})."
                : $"Icarus remained unready for {UnconfirmedRecoveryGrace.TotalMinutes:0} minutes; confirming repeated localhost query failures ({failures}/{ConsecutiveFailureThreshold}).";
            return Result(
                state,
                IcarusSteamRegistrationHealth.ConfirmingFailure,
                detail,
                nowUtc);
        }

        // Checked before the cooldown: if the process run that already received a restart is still
        // the one observed, this outcome takes precedence.
        var priorAttemptIdentity = state.GetRestartAttemptIdentity();
        if (identity.Matches(priorAttemptIdentity))
        {
            return Result(
                state,
                IcarusSteamRegistrationHealth.RecoveryAlreadyAttempted,
                "Steam registration remains unconfirmed after this process run already used its one automatic recovery attempt.",
                nowUtc);
        }

        if (state.RecoveryCooldownUntilUtc is { } cooldownUntil && nowUtc < cooldownUntil)
        {
            return Result(
                state,
                IcarusSteamRegistrationHealth.RecoveryCooldown,
                "Steam registration remains unconfirmed. The durable automatic-recovery cooldown prevents a restart loop.",
                nowUtc);
        }

        // The block survives run changes and NotRunning; only ExplicitSuccess, GameListenerReady
        // or RearmForOperatorAction clear it.
        if (state.AutomaticRecoveryLineageBlocked)
        {
            return Result(
                state,
                IcarusSteamRegistrationHealth.RecoveryAlreadyAttempted,
                "Steam registration remains unconfirmed. This automatic-recovery lineage already used its one restart; an exact successful registration marker or an explicit operator start/restart is required before Peldedex can re-arm recovery.",
                nowUtc);
        }

        // Checked last, so a stop or shutdown request only suppresses a restart that every earlier
        // guard allowed, and the count of 3 is still returned.
        if (shutdownOrCancellationRequested)
        {
            return Result(
                state,
                IcarusSteamRegistrationHealth.Unconfirmed,
                "Steam registration remains unconfirmed. Automatic recovery yielded to a stop, restart, update, or Peldedex shutdown request.",
                nowUtc);
        }

        // Records the current run as the restart target, starts the 30-minute cooldown and sets
        // the lineage block, so persisting this state before acting on RequestRestart stops later
        // observations from requesting another restart.
        var committed = state with
        {
            RestartAttemptProcessId = identity.ProcessId,
            RestartAttemptProcessStartedAtUtc = identity.ProcessStartedAtUtc,
            RestartAttemptExecutablePath = identity.ExecutablePath,
            RestartAttemptPortableRootPath = identity.PortableRootPath,
            RestartAttemptedAtUtc = nowUtc,
            RecoveryCooldownUntilUtc = nowUtc + RecoveryCooldown,
            AutomaticRecoveryLineageBlocked = true
        };
        var committedDetail = explicitFailure
            ? "Icarus reported a Steam-registration failure and failed three consecutive localhost query checks. Peldedex durably committed this automatic-recovery attempt before any stop mutation."
            : $"Icarus remained unready for {UnconfirmedRecoveryGrace.TotalMinutes:0} minutes and failed three consecutive localhost query checks. Peldedex durably committed one automatic-recovery attempt before any stop mutation.";
        return Result(
            committed,
            IcarusSteamRegistrationHealth.RecoveryAttemptCommitted,
            committedDetail,
            nowUtc,
            requestRestart: true);
    }

    /// <summary>
    /// Re-arms the first recovery attempt after an explicit administrator start or restart.
    /// </summary>
    public static IcarusSteamRegistrationWatchdogState RearmForOperatorAction(
        IcarusSteamRegistrationWatchdogState state,
        DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(state);
        RequireUtc(nowUtc, nameof(nowUtc));
        // Leaves the restart-attempt identity in place, so if the same process run is still
        // observed, Evaluate still reports RecoveryAlreadyAttempted; a new run passes that check.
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
    /// Takes a state that Evaluate already marked for recovery and stamps the attempt time and
    /// cooldown with the actual commit time, for example a commit at 12:10 gives a cooldown until
    /// 12:40.
    /// </summary>
    public static IcarusSteamRegistrationWatchdogState CommitRecoveryAttempt(
        IcarusSteamRegistrationWatchdogState requestedState,
        DateTimeOffset committedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(requestedState);
        RequireUtc(committedAtUtc, nameof(committedAtUtc));
        // Rejects states without the lineage block or without a complete restart-attempt identity,
        // so only states produced by the committing path of Evaluate are accepted.
        if (!requestedState.AutomaticRecoveryLineageBlocked ||
            requestedState.GetRestartAttemptIdentity() is null)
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
    /// Clears the current-run identity and the count but keeps the restart-attempt fields, the
    /// cooldown and the lineage block, so a stopped process does not re-arm recovery.
    /// </summary>
    public static IcarusSteamRegistrationWatchdogState NotRunning(
        Guid profileId,
        IcarusSteamRegistrationWatchdogState? prior,
        DateTimeOffset nowUtc)
    {
        RequireUtc(nowUtc, nameof(nowUtc));
        // With a prior state, all its fields are carried forward, and ProfileId is then
        // overwritten with the given one.
        var subsequentState = prior ?? new IcarusSteamRegistrationWatchdogState { ProfileId = profileId };
        return subsequentState with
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

    /// <summary>
    /// Returns the prior state unchanged, count included, while the same run is observed; otherwise
    /// it starts a fresh run record.
    /// </summary>
    private static IcarusSteamRegistrationWatchdogState NormalizeForRun(
        Guid profileId,
        IcarusSteamRegistrationWatchdogState? prior,
        IcarusProcessRunIdentity identity,
        DateTimeOffset nowUtc)
    {
        // A prior state for a different profile is ignored entirely, including its cooldown and
        // block.
        var state = prior is null || prior.ProfileId != profileId
            ? new IcarusSteamRegistrationWatchdogState { ProfileId = profileId }
            : prior;
        if (identity.Matches(state.GetCurrentIdentity()))
        {
            return state;
        }

        // A new run resets only the current identity, the count and the status, so the cooldown,
        // the lineage block and the restart-attempt marker still apply to it.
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
    /// Stamps the outcome's health, detail and time onto the state; a restart is requested only
    /// when the caller passes true.
    /// </summary>
    private static IcarusSteamRegistrationPolicyResult Result(
        IcarusSteamRegistrationWatchdogState state,
        IcarusSteamRegistrationHealth health,
        string detail,
        DateTimeOffset nowUtc,
        bool requestRestart = false) => new(
        state with
        {
            Health = health,
            Detail = detail,
            UpdatedAtUtc = nowUtc
        },
        requestRestart);

    /// <summary>
    /// Only the offset is checked; any value with a zero offset passes.
    /// </summary>
    private static void RequireUtc(DateTimeOffset value, string parameterName)
    {
        if (value.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException("The timestamp must be UTC.", parameterName);
        }
    }
}

/// <summary>Atomically refreshed, local-only watchdog and registration snapshots.</summary>
internal sealed class IcarusSteamRegistrationSnapshotCache
{
    /// <summary>
    /// Keyed by profile ID and holding immutable records, so each Set swaps a whole record and
    /// readers see either the old one or the new one.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, IcarusSteamRegistrationWatchdogState> _states = new();

    /// <summary>
    /// Returns null for a profile that has no stored state.
    /// </summary>
    public IcarusSteamRegistrationWatchdogState? Get(Guid profileId)
        => _states.GetValueOrDefault(profileId);

    public void Set(IcarusSteamRegistrationWatchdogState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        _states[state.ProfileId] = state;
    }

    public void Remove(Guid profileId) => _states.TryRemove(profileId, out _);

    public void RemoveExcept(IReadOnlySet<Guid> retainedProfileIds)
    {
        ArgumentNullException.ThrowIfNull(retainedProfileIds);
        // Keys on a ConcurrentDictionary is a snapshot copy, so removing entries inside the loop
        // is allowed; entries added after the copy are not examined.
        foreach (var profileId in _states.Keys)
        {
            if (!retainedProfileIds.Contains(profileId))
            {
                Remove(profileId);
            }
        }
    }
}
