/*
 * Decides when the host PC should sleep because nobody is playing, and asks the host to do it.
 * Each TickAsync reads the host settings and the server facts, then decides under one lock whether
 * to sleep. The sleep-now path only checks players and blockers, while the normal path also weighs
 * countdowns, grace windows and input. If the answer is sleep, the host request runs outside the
 * lock and then restarts a grace countdown. SleepNow, StayAwake and SettingsChanged may be called
 * from other threads and share all fields through _sync. Status returns the last snapshot.
 */
using Peldedex.Core.Activity;
using Peldedex.Core.Ipc;
using Peldedex.Core.Power;
using Peldedex.Core.Runtime;
using Peldedex.Service.Activity;
using Peldedex.Service.RemotePortal;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.HostPower;

internal sealed class EmptySleepMonitor(
    IEmptySleepHost host,
    IEmptySleepFactsSource factsSource,
    ISystemClock clock,
    ILogger<EmptySleepMonitor> logger)
{
    /// <summary>
    /// A gap this long between two ticks is taken as a sleep, so ticks must come well within it or
    /// an ordinary gap would look like a wake.
    /// </summary>
    internal static readonly TimeSpan WakeGap = TimeSpan.FromMinutes(2);

    private readonly object _sync = new();
    /// <summary>
    /// Starts disabled with a 10-minute delay until SettingsChanged or a tick sets the real values.
    /// </summary>
    private EmptySleepStatus _status = new(
        Enabled: false, DelayMinutes: 10, Phase: EmptySleepPhase.Off);
    private DateTimeOffset? _lastTickUtc;
    /// <summary>
    /// Server ids seen as active on the previous tick, used to spot servers that have just become
    /// active. While _firstTick is set, every active server counts as new.
    /// </summary>
    private HashSet<Guid> _activeServers = [];
    private bool _firstTick = true;
    private bool _playersSeen;
    /// <summary>
    /// Set to the tick when the last player was gone, and the delay counts from here.
    /// _firstPlayerGraceUntilUtc instead holds a fixed deadline used when no player has been seen
    /// since a wake or a new server.
    /// </summary>
    private DateTimeOffset? _countFromUtc;
    private DateTimeOffset? _firstPlayerGraceUntilUtc;
    /// <summary>
    /// The last tick that a blocker held sleep back. It pushes the target to at least that time
    /// plus the delay.
    /// </summary>
    private DateTimeOffset? _lastBlockedUtc;
    private DateTimeOffset? _lastPlayerLeftUtc;
    private DateTimeOffset? _lastSleepAtUtc;
    private DateTimeOffset? _lastWakeAtUtc;
    private bool _stayAwakeRequested;
    private bool _sleepNowRequested;
    /// <summary>
    /// True while the host sleep request is running. SleepNow and SettingsChanged return early
    /// while it is set.
    /// </summary>
    private bool _sleeping;

    public EmptySleepStatus Status
    { get { lock (_sync) return _status; } }

    /// <summary>
    /// Refusals are based on the phase from the last tick. The request is only a flag, which the
    /// next tick consumes and checks again.
    /// </summary>
    public void SleepNow()
    {
        lock (_sync)
        {
            if (!_status.Enabled)
                throw new InvalidOperationException(
                    SleepTimerActivity.SleepNowRefused(
                        EmptySleepPresentation.Summary(_status, TimeZoneInfo.Local)));
            if (_status.Phase == EmptySleepPhase.PlayersOnline)
                throw new InvalidOperationException(
                    SleepTimerActivity.SleepNowRefused("Players are on."));
            if (_sleeping) return;

            _sleepNowRequested = true;
            logger.LogInformation("Sleep now was asked for");
        }
    }

    /// <summary>Holds off the next sleep once: the request lasts until a wake, a new server or players reset it.</summary>
    public void StayAwake()
    {
        lock (_sync)
        {
            _stayAwakeRequested = true;
        }
    }

    /// <summary>
    /// Dropped while a sleep is running, because the next tick reads the settings from the host
    /// anyway. Enabling moves Off to Idle and keeps any other phase.
    /// </summary>
    public void SettingsChanged(bool enabled, int delayMinutes)
    {
        lock (_sync)
        {
            if (_sleeping) return;
            if (!enabled) Reset();

            _status = enabled
                ? _status with
                {
                    Enabled = true,
                    DelayMinutes = delayMinutes,
                    Phase = _status.Phase == EmptySleepPhase.Off
                        ? EmptySleepPhase.Idle
                        : _status.Phase
                }
                : new EmptySleepStatus(
                    Enabled: false, DelayMinutes: delayMinutes,
                    Phase: EmptySleepPhase.Off,
                    LastSleepAtUtc: _lastSleepAtUtc, LastWakeAtUtc: _lastWakeAtUtc);
            // Disabling sets _firstTick, so the next enabled tick counts every active server as
            // new and opens a grace window. Only Evaluate clears it.
            _firstTick = _firstTick || !enabled;
        }
    }

    public async Task TickAsync(CancellationToken cancellationToken)
    {
        EmptySleepHostState state = await host.GetEmptySleepStateAsync(cancellationToken)
            .ConfigureAwait(false);
        DateTimeOffset now = clock.UtcNow;
        // A disabled host wipes all countdown state, so re-enabling starts fresh.
        if (!state.Enabled)
        {
            lock (_sync)
            {
                Reset();
                _firstTick = true;
                _lastTickUtc = now;
                _status = new EmptySleepStatus(
                    false, state.DelayMinutes, EmptySleepPhase.Off,
                    LastSleepAtUtc: _lastSleepAtUtc, LastWakeAtUtc: _lastWakeAtUtc);
            }
            return;
        }
        EmptySleepFacts facts = await factsSource.ReadAsync(cancellationToken)
            .ConfigureAwait(false);

        bool sleep;
        bool sleepNow;
        bool waitedForFirstPlayer = false;
        lock (_sync)
        {
            // The request is used up even if EvaluateSleepNow refuses, so a blocked sleep-now is
            // not retried on later ticks.
            sleepNow = _sleepNowRequested;
            _sleepNowRequested = false;
            sleep = sleepNow
                ? EvaluateSleepNow(state, facts)
                : Evaluate(state, facts, now, out waitedForFirstPlayer);
            // _sleeping is set under the same lock as the decision, so no other caller can act
            // between the two.
            if (sleep)
            {
                _sleeping = true;
                _status = _status with
                {
                    Phase = EmptySleepPhase.GoingToSleep,
                    Blocker = EmptySleepBlocker.None,
                    BlockerSubject = null
                };
            }
        }
        if (!sleep) return;

        bool requested = false;
        try
        {
            logger.LogInformation(
                sleepNow
                    ? "Sleep now: stopping and backing up servers, then requesting Windows sleep"
                    : "Nobody has been playing for {Minutes} minute(s); stopping and backing up servers, then requesting Windows sleep",
                state.DelayMinutes);
            // A sleep-now passes a delay of 0. Sleep and wake timestamps are recorded only when
            // this returns true. A failed or cancelled call leaves requested false, but the
            // finally block still runs.
            requested = await host.RequestEmptySleepAsync(
                sleepNow ? 0 : state.DelayMinutes,
                waitedForFirstPlayer, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            DateTimeOffset wokeAt = clock.UtcNow;
            lock (_sync)
            {
                _sleeping = false;
                Reset();

                if (requested)
                {
                    _lastSleepAtUtc = now;
                    _lastWakeAtUtc = wokeAt;
                }
                // The host needs a moment to reconnect and to learn how many
                // players each server really has, so wait before judging it.
                _firstPlayerGraceUntilUtc = wokeAt + TimeSpan.FromMinutes(state.DelayMinutes);
                // Setting _lastTickUtc to the wake time stops the next tick from reading the sleep
                // as a long gap, which would reset the grace window just set.
                _lastTickUtc = wokeAt;
                _status = new EmptySleepStatus(
                    Enabled: true, DelayMinutes: state.DelayMinutes,
                    Phase: EmptySleepPhase.CountingDown,
                    SleepAtUtc: _firstPlayerGraceUntilUtc,
                    CountdownStartedUtc: wokeAt,
                    WaitingForFirstPlayer: true,
                    LastSleepAtUtc: _lastSleepAtUtc, LastWakeAtUtc: _lastWakeAtUtc);
            }
        }
    }

    /// <summary>
    /// Skips the delay, grace window and input checks. A server that cannot report players does not
    /// stop a sleep-now, although Evaluate waits for it.
    /// </summary>
    private bool EvaluateSleepNow(EmptySleepHostState state, EmptySleepFacts facts)
    {
        // Blocked and Error servers never count as active, so they never block sleep or hold it
        // off.
        EmptySleepServer[] active = facts.Servers
            .Where(server => server.State is not (ServerState.Blocked or ServerState.Error))
            .ToArray();

        if (active.Any(server => server.State == ServerState.Running &&
            server.KnownPlayers is > 0))
        {
            _status = BuildStatus(state, EmptySleepPhase.PlayersOnline);
            return false;
        }

        (EmptySleepBlocker blocker, string? subject) = FindBlocker(state, facts, active);
        if (blocker is EmptySleepBlocker.None or EmptySleepBlocker.ServerCannotReportPlayers)
            return true;

        _status = BuildStatus(state, EmptySleepPhase.Waiting) with
        {
            Blocker = blocker,
            BlockerSubject = subject
        };
        return false;
    }

    /// <summary>
    /// Clears only the countdown inputs and pending requests. Timestamps shown in the status, the
    /// active server set and _lastTickUtc survive, and callers set _firstTick themselves.
    /// </summary>
    private void Reset()
    {
        _sleepNowRequested = false;
        _playersSeen = false;
        _countFromUtc = null;
        _firstPlayerGraceUntilUtc = null;
        _lastBlockedUtc = null;
        _stayAwakeRequested = false;
    }

    private bool Evaluate(
        EmptySleepHostState state, EmptySleepFacts facts, DateTimeOffset now,
        out bool waitedForFirstPlayer)
    {
        waitedForFirstPlayer = false;
        TimeSpan delay = TimeSpan.FromMinutes(state.DelayMinutes);
        EmptySleepServer[] active = facts.Servers
            .Where(server => server.State is not (ServerState.Blocked or ServerState.Error))
            .ToArray();
        HashSet<Guid> activeIds = [.. active.Select(server => server.Id)];

        // Nothing moves while the PC is asleep, so a long gap between two
        // checks means the PC was asleep. Sleeping must not count toward the
        // delay, or the next check would fire the moment the PC wakes.
        bool wokeFromSleep = _lastTickUtc is { } last && now - last > WakeGap;

        // A server that has just become active restarts the grace window,
        // so a server that is still starting is not judged empty.
        bool newActiveServer = _firstTick
            ? activeIds.Count > 0
            : activeIds.Except(_activeServers).Any();
        _lastTickUtc = now;
        _activeServers = activeIds;
        _firstTick = false;

        // Reset drops any countdown started before the sleep. The wake time is taken as this
        // tick's time.
        if (wokeFromSleep)
        {
            Reset();
            _lastWakeAtUtc = now;
        }
        // Example: with a delay of 10 and a new server at 12:00, the grace window runs until
        // 12:10.
        if (wokeFromSleep || newActiveServer)
        {
            _firstPlayerGraceUntilUtc = now + delay;
            _stayAwakeRequested = false;
        }

        // Players clear every countdown. _playersSeen remembers them, so the first empty tick
        // starts counting.
        if (active.Any(server => server.State == ServerState.Running && server.KnownPlayers > 0))
        {
            _playersSeen = true;
            _countFromUtc = null;
            _firstPlayerGraceUntilUtc = null;
            _lastBlockedUtc = null;
            _stayAwakeRequested = false;
            _status = BuildStatus(state, EmptySleepPhase.PlayersOnline);
            return false;
        }

        // Example: players are seen at 12:00 and gone at 12:01. With a delay of 10, the countdown
        // then targets 12:11.
        if (_playersSeen)
        {
            _playersSeen = false;
            _lastPlayerLeftUtc = now;
            _countFromUtc = now;
            _firstPlayerGraceUntilUtc = null;
        }
        // There is no reason to count, for example when enabled with no active servers and no
        // recent wake, so the monitor stays Idle.
        if (_countFromUtc is null && _firstPlayerGraceUntilUtc is null)
        {
            _lastBlockedUtc = null;
            _status = BuildStatus(state, EmptySleepPhase.Idle);
            return false;
        }

        (EmptySleepBlocker blocker, string? subject) =
            FindBlocker(state, facts, active);
        // Any blocker, including a server that cannot report players, stops sleep on this tick and
        // records the time so the target moves later.
        if (blocker != EmptySleepBlocker.None)
        {
            _lastBlockedUtc = now;
            _status = BuildStatus(state, EmptySleepPhase.Waiting) with
            {
                Blocker = blocker,
                BlockerSubject = subject
            };
            return false;
        }

        bool waitingForFirstPlayer = _countFromUtc is null;
        DateTimeOffset targetUtc = _countFromUtc is { } countFrom
            ? countFrom + delay
            : _firstPlayerGraceUntilUtc!.Value;
        // Example: counting from 12:00 with a delay of 10 targets 12:10, and a blocker last seen
        // at 12:05 moves the target to 12:15.
        if (_lastBlockedUtc is { } blockedAt && blockedAt + delay > targetUtc)
            targetUtc = blockedAt + delay;

        // Recent keyboard or mouse input holds off the sleep.
        if (facts.SinceLastInput is { } inactivity && inactivity < delay)
        {
            // Example: the target is 12:10, it is now 12:08 and input was 3 minutes ago, so input
            // was at 12:05 and 12:15 is later than 12:10, which means wait. Nothing is stored, so
            // each tick works this out again.
            DateTimeOffset inputAt = now - inactivity;
            if (inputAt + delay > targetUtc)
            {
                _status = BuildStatus(state, EmptySleepPhase.Waiting) with
                {
                    Blocker = EmptySleepBlocker.SomeoneAtThisPc
                };
                return false;
            }
        }

        if (now >= targetUtc)
        {
            // Tells the host whether the sleep came from a grace window in which no player
            // appeared.
            waitedForFirstPlayer = waitingForFirstPlayer;
            return true;
        }

        _status = BuildStatus(state, EmptySleepPhase.CountingDown) with
        {
            SleepAtUtc = targetUtc,
            CountdownStartedUtc = targetUtc - delay,
            WaitingForFirstPlayer = waitingForFirstPlayer
        };
        return false;
    }

    /// <summary>
    /// Checks blockers in a fixed priority order and returns the first that applies. Any active
    /// server that is not Running counts as busy. Unknown player counts come last, so
    /// EvaluateSleepNow can still let those through.
    /// </summary>
    private static (EmptySleepBlocker Blocker, string? Subject) FindBlocker(
        EmptySleepHostState state,
        EmptySleepFacts facts,
        IReadOnlyList<EmptySleepServer> active)
    {
        if (state.HostMaintenanceBusy)
            return (EmptySleepBlocker.HostMaintenance, null);
        if (state.ScheduleOverrideOn)
            return (EmptySleepBlocker.ScheduleOverride, null);
        EmptySleepServer? transition = active.FirstOrDefault(server =>
            server.State != ServerState.Running);
        if (transition is not null)
            return (EmptySleepBlocker.ServerBusy, transition.DisplayName);
        if (!string.IsNullOrWhiteSpace(facts.RunningOperationTitle))
            return (EmptySleepBlocker.OperationRunning, facts.RunningOperationTitle);
        if (facts.OffsiteUploadRunning)
            return (EmptySleepBlocker.OffsiteUpload, null);

        EmptySleepServer? unknown = active.FirstOrDefault(server =>
            server.KnownPlayers is null);
        return unknown is null
            ? (EmptySleepBlocker.None, null)
            : (EmptySleepBlocker.ServerCannotReportPlayers, unknown.DisplayName);
    }

    /// <summary>
    /// StayAwakeRequested is shown only in the Idle phase.
    /// </summary>
    private EmptySleepStatus BuildStatus(
        EmptySleepHostState state, EmptySleepPhase phase) => new(
        Enabled: true,
        DelayMinutes: state.DelayMinutes,
        Phase: phase,
        LastPlayerLeftUtc: _lastPlayerLeftUtc,
        LastSleepAtUtc: _lastSleepAtUtc,
        LastWakeAtUtc: _lastWakeAtUtc,
        StayAwakeRequested: _stayAwakeRequested && phase == EmptySleepPhase.Idle);
}
