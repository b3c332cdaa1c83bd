/*
 * Keeps a rolling set of world copies for each server profile and puts one back on request. A
 * periodic caller runs CaptureDueAsync, which drops per-profile state for profiles no longer
 * listed and then decides for each profile whether a copy is due, prunes old ones, or deletes all
 * of them after a long empty stretch. Captures run inside the servers' exclusive section and wait
 * for the save files to go quiet. RollBackAsync marks the profile in _rollingBack, which holds
 * back captures and turning rollback off, then stops, restores and restarts the server.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Peldedex.Core.Backup;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Service.Activity;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Backups;

/// <summary>Owns keeping and putting back rolling points of a game's world.</summary>
internal sealed class WorldRollbackCoordinator
{
    /// <summary>
    /// Number of copy tries in one capture while the store keeps reporting Changing; the third
    /// Changing result is returned as the outcome.
    /// </summary>
    internal const int CaptureAttempts = 3;

    internal const string NotSupportedDetail = "This game's package does not say its world can be copied safely while the server runs, so it has no rollback points.";

    internal const string OffDetail = "World rollback is off for this server.";

    internal const string NoPointsDetail = "No rollback points. Peldedex takes them while players are on the server.";

    internal const string NoPointsUncountedDetail = "No rollback points. This game does not report its players, so Peldedex takes them while the server runs.";

    /// <summary>
    /// The figures in this text and the next three match Interval, Keep and EmptyWindow below, so
    /// changing one of those values means changing these texts as well.
    /// </summary>
    internal const string PointsDetail = "Peldedex copies the world every 10 minutes while players are on the server and keeps the last hour.";

    internal const string PointsUncountedDetail = "This game does not report its players, so Peldedex copies the world every 10 minutes while the server runs and keeps the last hour.";

    internal const string EmptyWindowDetail = "Nobody is on the server, so no new points are taken. They are deleted an hour after the last player left, unless someone joins.";

    internal const string StoppedWindowDetail = "The server is stopped, so no new points are taken. They are deleted an hour after it stopped, unless it starts again.";

    /// <summary>
    /// Minimum spacing between points. CaptureIfDueAsync allows 30 seconds of slack, so a point 9
    /// min 30 s old already counts as due.
    /// </summary>
    internal static readonly TimeSpan Interval = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Age past which points are pruned. While players are on it is measured back from now; during
    /// an empty stretch it is measured back from the stretch's start.
    /// </summary>
    internal static readonly TimeSpan Keep = TimeSpan.FromHours(1);

    /// <summary>
    /// How long nobody may be on before every kept point of the profile is deleted.
    /// </summary>
    internal static readonly TimeSpan EmptyWindow = TimeSpan.FromMinutes(60);

    internal static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);

    /// <summary>
    /// How long the file fingerprint must stay unchanged before WaitForQuietAsync stops waiting.
    /// </summary>
    internal static readonly TimeSpan QuietFor = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Longest wait for install processes to exit after a stop. With ExitPoll at 500 ms that is
    /// about 120 checks.
    /// </summary>
    internal static readonly TimeSpan ExitWait = TimeSpan.FromSeconds(60);

    internal static readonly TimeSpan ExitPoll = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Step texts reported with numbers 1 to 5 by RollBackAsync; step 4 is reported with its own
    /// text that includes the point's time.
    /// </summary>
    internal static readonly IReadOnlyList<string> RollbackSteps =
    [
        "Wait for backup access",
        "Stop server",
        "Back up current world",
        "Put back world",
        "Start server"
    ];

    private readonly WorldRollbackPointStore _store;
    private readonly WorldRollbackSettingsStore _settings;
    private readonly IWorldRollbackServers _servers;
    private readonly TimeProvider _time;
    private readonly ILogger<WorldRollbackCoordinator> _logger;
    /// <summary>
    /// Time and operator-facing problem of the latest capture result or failure for each profile. A
    /// missing entry reads as the default tuple, which GetStatusAsync shows as no attempt.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, (DateTimeOffset At, string? Problem)> _lastAttempt = new();
    /// <summary>
    /// Used as a set: a profile's key is present only while RollBackAsync is running for it.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, byte> _rollingBack = new();

    /// <summary>
    /// When each stretch with nobody here started.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, DateTimeOffset> _windowStart = new();

    /// <summary>
    /// Last time a tick found players on. It is used to date the start of an empty stretch.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, DateTimeOffset> _lastPlayersSeen = new();
    /// <summary>
    /// Last known answer to whether players are on. It is reused when the player count comes back
    /// unknown and is set to false when the server is found stopped.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, bool> _lastPresence = new();

    public WorldRollbackCoordinator(
        WorldRollbackPointStore store,
        WorldRollbackSettingsStore settings,
        IWorldRollbackServers servers,
        ILogger<WorldRollbackCoordinator> logger,
        TimeProvider? timeProvider = null)
    {
        _store = store;
        _settings = settings;
        _servers = servers;
        _logger = logger;
        // Without a provider the system clock is used; tests can pass their own to move time.
        _time = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Waits without blocking the tick loop. Tests replace this so they do not sit out a real
    /// retry or exit.
    /// </summary>
    internal Func<TimeSpan, CancellationToken, Task> Delay { get; init; } =
        static (delay, cancellationToken) => Task.Delay(delay, cancellationToken);

    /// <summary>
    /// A game takes part when the package named the files of its world and how to get them copied
    /// while the server is running.
    /// </summary>
    internal static bool PackageSupports(GameAdapterPackageV2Manifest? manifest)
    {
        // The package needs live-rollback instructions and exactly one save root; a manifest with
        // two roots or none is not supported.
        var save = manifest?.SaveData;
        return save is { LiveRollback: not null, Roots.Count: 1 };
    }

    /// <summary>
    /// A game counts the people on it when the package can answer that, or when joining and
    /// leaving are probes the game already has for its own notice.
    /// </summary>
    internal static bool PackageCountsPlayers(GameAdapterPlayerDefinition? players)
    {
        // No player definition means the game cannot report who is on.
        if (players is null)
        {
            return false;
        }

        // A current-players probe is enough; otherwise both join and leave probes are needed, so
        // join probes alone do not count.
        return players.CurrentPlayersProbeId is not null
            || (players.JoinProbeIds.Count > 0 && players.LeaveProbeIds.Count > 0);
    }

    /// <summary>
    /// Builds the status from the resolved target, the saved setting, the filtered points and the
    /// last attempt. An unresolved target gives no points.
    /// </summary>
    public async Task<WorldRollbackStatusResult> GetStatusAsync(Guid profileId, CancellationToken cancellationToken)
    {
        var target = await _servers.ResolveAsync(profileId, cancellationToken).ConfigureAwait(false);
        var enabled = await _settings.IsEnabledAsync(profileId, cancellationToken).ConfigureAwait(false);
        var points = target is null ? [] : KeptPoints(profileId);
        _lastAttempt.TryGetValue(profileId, out var attempt);

        // The first matching case wins: unsupported, then off, then no points, then an empty
        // stretch in progress, then normal. Each of the last three has a variant for games that
        // cannot count players.
        var detail = target is null
            ? NotSupportedDetail
            : !enabled
                ? OffDetail
                : points.Count == 0
                    ? target.CountsPlayers ? NoPointsDetail : NoPointsUncountedDetail
                    : _windowStart.ContainsKey(profileId)
                        ? target.CountsPlayers ? EmptyWindowDetail : StoppedWindowDetail
                        : target.CountsPlayers ? PointsDetail : PointsUncountedDetail;

        // The status reports the 10-minute Interval and 60-minute Keep as whole minutes.
        return new WorldRollbackStatusResult(
            profileId,
            Supported: target is not null,
            Enabled: enabled,
            Points: points,
            IntervalMinutes: (int)Interval.TotalMinutes,
            KeepMinutes: (int)Keep.TotalMinutes,
            Detail: detail,
            LastAttemptUtc: attempt.At == default ? null : attempt.At,
            LastProblem: attempt.Problem);
    }

    /// <summary>
    /// Saves the on/off setting and returns the fresh status. Turning it off also deletes every
    /// kept point for the profile.
    /// </summary>
    public async Task<WorldRollbackStatusResult> SaveSettingsAsync(WorldRollbackSettingsPayload? payload, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(payload);

        // Settings can only be saved for a profile whose package supports rollback.
        var target = await _servers.ResolveAsync(payload.ProfileId, cancellationToken).ConfigureAwait(false)
            ?? throw new NotSupportedException(NotSupportedDetail);

        // Off deletes every retained copy, so while one is being put back nothing may do it.
        if (!payload.Enabled && _rollingBack.ContainsKey(payload.ProfileId))
        {
            throw new InvalidOperationException("This server's world is being rolled back. Turn rollback off once that has finished.");
        }

        // The setting is stored before the copies are deleted, so a tick running between the two
        // steps sees the profile as off and only prunes.
        await _settings.SaveAsync(payload.ProfileId, payload.Enabled, cancellationToken).ConfigureAwait(false);
        if (!payload.Enabled)
        {
            _store.DeleteAll(payload.ProfileId);
        }

        return await GetStatusAsync(payload.ProfileId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// One tick for every listed profile. It is meant to be called repeatedly, and each call
    /// decides per profile whether a point is due.
    /// </summary>
    public async Task CaptureDueAsync(CancellationToken cancellationToken)
    {
        var profileIds = await _servers.ListAsync(cancellationToken).ConfigureAwait(false);

        // Anything kept for a game or installation that no longer exists.
        _store.DeleteServersOtherThan(profileIds.ToHashSet());
        // Per-profile window and presence state for profiles no longer listed is dropped, so a
        // profile that comes back starts fresh.
        foreach (var stale in _windowStart.Keys.Except(profileIds))
        {
            _windowStart.TryRemove(stale, out _);
        }

        foreach (var stale in _lastPlayersSeen.Keys.Except(profileIds))
        {
            _lastPlayersSeen.TryRemove(stale, out _);
        }

        foreach (var stale in _lastPresence.Keys.Except(profileIds))
        {
            _lastPresence.TryRemove(stale, out _);
        }

        // Profiles are handled one at a time, and a failure in one does not stop the others.
        foreach (var profileId in profileIds)
        {
            try
            {
                await CaptureIfDueAsync(profileId, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                // The failure is recorded with operator text. A cancellation of this tick's own
                // token is not caught and ends the loop.
                _lastAttempt[profileId] = (_time.GetUtcNow(), ProblemText(exception));
                _logger.LogWarning("World rollback point for profile {ProfileId} was not taken ({Reason})", profileId, exception.GetType().Name);
            }
        }
    }

    /// <summary>
    /// Returns the capture outcome, or null when nothing was captured: a rollback is in progress,
    /// rollback is off or unsupported, nobody is on, or the latest point is recent enough.
    /// </summary>
    internal async Task<WorldRollbackCaptureOutcome?> CaptureIfDueAsync(Guid profileId, CancellationToken cancellationToken)
    {
        // A point taken while the files are put back would keep a half written world.
        if (_rollingBack.ContainsKey(profileId))
        {
            return null;
        }

        // One timestamp is taken for the whole decision, so the pruning and interval checks below
        // agree.
        var now = _time.GetUtcNow();
        var target = await _servers.ResolveAsync(profileId, cancellationToken).ConfigureAwait(false);
        // A profile that is turned off or no longer supported only has points older than Keep
        // pruned, so the copies age out rather than being deleted at once.
        if (target is null || !await _settings.IsEnabledAsync(profileId, cancellationToken).ConfigureAwait(false))
        {
            // No longer supported or turned off: the copies are no use from here.
            _store.Prune(profileId, now - Keep);
            return null;
        }

        // Nobody is on, or the server is stopped.
        if (!await PlayersOnAsync(target, cancellationToken).ConfigureAwait(false))
        {
            // The empty stretch is dated once and kept until players return: from the last time
            // players were seen, else from the first point the store lists, else from now.
            var since = _windowStart.GetOrAdd(profileId, id =>
                _lastPlayersSeen.TryGetValue(id, out var seen) ? seen
                    : _store.List(id).FirstOrDefault()?.CapturedAtUtc ?? now);
            // Example: with since at 14:00 and now at 14:40, 40 minutes is under 60, so only
            // points before 13:00 are pruned. At 15:00 everything is deleted.
            if (now - since < EmptyWindow)
            {
                // Nobody is here, so there is no change to keep. Not taking them is what keeps
                // the server's disk work at the times people are actually there.
                _store.Prune(profileId, since - Keep);
                return null;
            }

            // The count is taken before deletion, so the log line below is written only when
            // something was actually deleted.
            var keptBefore = _store.List(profileId).Count;
            // DeleteAll is only called when the profile's folder exists.
            if (Directory.Exists(_store.DirectoryOf(profileId)))
            {
                _store.DeleteAll(profileId);
            }

            if (keptBefore > 0)
            {
                _logger.LogInformation(
                    "World rollback points for profile {ProfileId} deleted: nobody was on the server for {Minutes} minutes",
                    profileId,
                    (int)EmptyWindow.TotalMinutes);
            }

            return null;
        }

        // Players are on: the empty stretch ends, the sighting is recorded, and points older than
        // Keep are pruned before checking the latest one.
        _windowStart.TryRemove(profileId, out _);
        _lastPlayersSeen[profileId] = now;
        _store.Prune(profileId, now - Keep);
        var latest = _store.List(profileId).FirstOrDefault();
        // Example: with the latest point at 14:00, a tick at 14:09:40 is 9:40 old, which is at
        // least 9:30, so a capture runs. A tick at 14:09:20 returns null.
        if (latest is not null && now - latest.CapturedAtUtc < Interval - TimeSpan.FromSeconds(30))
        {
            return null;
        }

        return await CaptureAsync(target, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A stopped server counts as nobody on. A running server that cannot count players counts as
    /// someone on. An unknown count falls back to the last known answer, or false if there is none.
    /// </summary>
    private async Task<bool> PlayersOnAsync(WorldRollbackTarget target, CancellationToken cancellationToken)
    {
        if (!await _servers.IsRunningAsync(target.ProfileId, cancellationToken).ConfigureAwait(false))
        {
            _lastPresence[target.ProfileId] = false;
            return false;
        }

        if (!target.CountsPlayers)
        {
            return true;
        }

        var count = await _servers.OnlinePlayersAsync(target.ProfileId, cancellationToken).ConfigureAwait(false);
        // The assignment both stores and returns the new answer.
        return count is { } known ? _lastPresence[target.ProfileId] = known > 0
            : _lastPresence.TryGetValue(target.ProfileId, out var last) && last;
    }

    /// <summary>
    /// Runs the copy inside the servers' exclusive section. A null outcome, such as when the server
    /// stopped during the wait, leaves _lastAttempt unchanged.
    /// </summary>
    internal async Task<WorldRollbackCaptureOutcome?> CaptureAsync(WorldRollbackTarget target, CancellationToken cancellationToken)
    {
        var outcome = await _servers.TryRunExclusiveAsync(async token =>
        {
            // For games that must be told to save first, a failed console send ends the capture.
            // CaptureDueAsync records the message because it is an InvalidOperationException.
            if (target.Live.Method == GameAdapterLiveRollbackMethod.SaveCommandThenCopy
                && !await _servers.TrySendSaveCommandsAsync(target.ProfileId, target.Live.SaveCommands ?? [], token).ConfigureAwait(false))
            {
                throw new InvalidOperationException("Peldedex could not ask the game to save over its console.");
            }

            // Each try first waits for quiet and then copies. Example: Changing, Changing,
            // Changing returns Changing on the third try, with RetryDelay between tries.
            for (var attempt = 1; ; attempt++)
            {
                await WaitForQuietAsync(target, token).ConfigureAwait(false);

                // Waiting out a writer can take long enough for someone to turn the server off.
                if (!await _servers.IsRunningAsync(target.ProfileId, token).ConfigureAwait(false))
                {
                    // The cast gives the lambda a nullable return type, so this return and the
                    // outcome below share one type.
                    return (WorldRollbackCaptureOutcome?)null;
                }

                var result = _store.Capture(target.ProfileId, target.SaveRoot, target.Selection, token);
                if (result.Outcome != WorldRollbackCaptureOutcome.Changing || attempt >= CaptureAttempts)
                {
                    return result.Outcome;
                }

                await Delay(RetryDelay, token).ConfigureAwait(false);
            }
        }, null, cancellationToken).ConfigureAwait(false);

        if (outcome is not null)
        {
            // Successful outcomes store a null problem, which clears any earlier one.
            _lastAttempt[target.ProfileId] = (_time.GetUtcNow(), outcome switch
            {
                WorldRollbackCaptureOutcome.Changing => "The game kept writing its save during the copy, so no point was kept this time.",
                WorldRollbackCaptureOutcome.NoFiles => "The game has not saved its world yet.",
                _ => null,
            });
        }

        return outcome;
    }

    /// <summary>
    /// Waits, at most for the game's settle time, until the world files have not changed for a
    /// short while.
    /// </summary>
    private async Task WaitForQuietAsync(WorldRollbackTarget target, CancellationToken cancellationToken)
    {
        // A settle time of zero or less means the copy starts right away.
        if (target.Live.SettleSeconds <= 0)
        {
            return;
        }

        var start = _time.GetUtcNow();
        var deadline = start + TimeSpan.FromSeconds(target.Live.SettleSeconds);
        // Games that were sent a save command are waited on for at least 5 seconds, even if their
        // files look quiet sooner.
        var minimum = target.Live.Method == GameAdapterLiveRollbackMethod.SaveCommandThenCopy
            ? TimeSpan.FromSeconds(5)
            : TimeSpan.Zero;
        var previous = WorldRollbackPointStore.Fingerprint(target.SaveRoot, target.Selection);
        var quietSince = start;
        // Reaching the deadline returns without error; the copy then goes ahead and may report
        // Changing.
        while (_time.GetUtcNow() < deadline)
        {
            await Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
            var now = _time.GetUtcNow();
            var fingerprint = WorldRollbackPointStore.Fingerprint(target.SaveRoot, target.Selection);
            if (!fingerprint.SequenceEqual(previous))
            {
                previous = fingerprint;
                quietSince = now;
                continue;
            }

            // Example with a 30 s settle time and a save command: if the files never change, the
            // wait returns at about 5 s. If they change at 4 s, quietSince moves to 4 s and the
            // wait returns at about 7 s.
            if (now - quietSince >= QuietFor && now - start >= minimum)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Stops the server if it runs, waits for its programs to exit, restores the point while a
    /// safety backup is taken, and starts the server again if it had been running.
    /// </summary>
    public async Task<RollBackWorldResult> RollBackAsync(RollBackWorldPayload? payload, IOperationSteps? steps, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(payload);

        // Step 1 is reported before anything that can throw.
        steps?.Report(1, RollbackSteps[0]);
        var target = await _servers.ResolveAsync(payload.ProfileId, cancellationToken).ConfigureAwait(false)
            ?? throw new NotSupportedException(NotSupportedDetail);

        // The point is looked up in everything the store lists, not in the window-filtered list
        // that GetStatusAsync shows.
        var point = _store.List(payload.ProfileId).FirstOrDefault(candidate => candidate.PointId == payload.PointId)
            ?? throw new FileNotFoundException("That rollback point is no longer kept. Choose another one.");

        // TryAdd is the per-profile guard, so a second rollback of the same server fails here. It
        // throws before the try, so the finally never removes another call's mark.
        if (!_rollingBack.TryAdd(payload.ProfileId, 0))
        {
            throw new InvalidOperationException("A rollback of this server is already running.");
        }

        try
        {
            // Whether the server was running decides both the stop here and the restarts further
            // down.
            var wasRunning = await _servers.IsRunningAsync(payload.ProfileId, cancellationToken).ConfigureAwait(false);
            if (wasRunning)
            {
                steps?.Report(2, RollbackSteps[1]);
                await _servers.StopAsync(payload.ProfileId, cancellationToken).ConfigureAwait(false);
            }

            // A program from the game folder can still be running for a while after the stop,
            // and nothing is put back while one is.
            var stillRunning = await WaitForInstallProcessesToExitAsync(payload.ProfileId, cancellationToken).ConfigureAwait(false);
            // Leftover programs end the rollback before any file is touched, and the server stays
            // stopped.
            if (stillRunning is { Count: > 0 })
            {
                throw new InvalidOperationException(
                    $"{target.DisplayName} still has {Programs(stillRunning)} running {(int)ExitWait.TotalSeconds} seconds after it was stopped, " +
                    "so nothing was rolled back and Peldedex did not start it again. End " +
                    (stillRunning.Count == 1 ? "it" : "them") + " in Task Manager, then try the rollback again.");
            }

            // The time is shown in the machine's local time as hours and minutes.
            var pointTime = point.CapturedAtUtc.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture);
            string safetyBackupId;
            try
            {
                // Returns the id of the safety backup. The two callbacks report steps 3 and 4, and
                // the restore itself is a synchronous copy from the store.
                safetyBackupId = await _servers.RestoreWhileStoppedAsync(
                    payload.ProfileId,
                    token =>
                    {
                        _store.Restore(payload.ProfileId, point.PointId, target.SaveRoot, target.Selection, token);
                        return Task.CompletedTask;
                    },
                    () => steps?.Report(3, RollbackSteps[2]),
                    () => steps?.Report(4, "Put back world from " + pointTime),
                    cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (wasRunning)
            {
                // The files are still the current ones and the operator asked for the server to
                // run, so a rollback that could not finish must not leave it stopped.
                var startProblem = await TryStartAsync(payload.ProfileId).ConfigureAwait(false);
                // If the restart also fails, both problems go into one message, with the restore
                // failure kept as the inner exception.
                if (startProblem is not null)
                {
                    throw new InvalidOperationException(
                        $"{ProblemText(exception)} Peldedex did not start {target.DisplayName} again: {startProblem}",
                        exception);
                }

                // Rethrowing keeps the original exception and its stack.
                throw;
            }

            var restarted = false;
            var detail = $"Rolled {target.DisplayName} back to {pointTime}. The world as it was just before is kept as a normal backup.";
            // The files are already put back here, so a failed start is added to the detail rather
            // than thrown; only a cancellation propagates.
            if (wasRunning)
            {
                steps?.Report(5, RollbackSteps[4]);
                try
                {
                    await StartWhenNothingRunsAsync(payload.ProfileId, cancellationToken).ConfigureAwait(false);
                    restarted = true;
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    detail += " The server did not start again: " + ProblemText(exception);
                }
            }

            // The file count is read again from the store and is 0 if the point is no longer
            // listed.
            return new RollBackWorldResult(
                point.PointId,
                point.CapturedAtUtc,
                safetyBackupId,
                KeptFileCount(payload.ProfileId, point.PointId),
                restarted,
                detail);
        }
        finally
        {
            // The guard is released on every exit, whether the rollback succeeded or threw.
            _rollingBack.TryRemove(payload.ProfileId, out _);
        }
    }

    /// <summary>
    /// File count of one point, or 0 when the store no longer lists it.
    /// </summary>
    private int KeptFileCount(Guid profileId, string pointId) =>
        _store.List(profileId).FirstOrDefault(point => point.PointId == pointId)?.FileCount ?? 0;

    /// <summary>
    /// Starts the server again after a rollback that did not finish, without hiding the problem
    /// it was rolling back away.
    /// </summary>
    private async Task<string?> TryStartAsync(Guid profileId)
    {
        // An uncancellable token is used so that a restart after a cancelled rollback is not cut
        // short by the same cancellation.
        try
        {
            await StartWhenNothingRunsAsync(profileId, CancellationToken.None).ConfigureAwait(false);
            return null;
        }
        catch (Exception exception)
        {
            _logger.LogWarning("After a failed world rollback the server {ProfileId} did not start again ({Reason})", profileId, exception.GetType().Name);
            return ProblemText(exception);
        }
    }

    /// <summary>
    /// Starts the server once nothing from its install still runs. The rollback path waits for
    /// the wrapper and processes to exit before this moment, so a program still listed here is a
    /// genuine conflict worth telling the operator about.
    /// </summary>
    private async Task StartWhenNothingRunsAsync(Guid profileId, CancellationToken cancellationToken)
    {
        // The check runs once, without waiting, and throws if anything from the install is still
        // listed.
        var leftover = await _servers.RunningInstallProcessesAsync(profileId, cancellationToken).ConfigureAwait(false);
        if (leftover.Count > 0)
        {
            throw new InvalidOperationException(Programs(leftover) + " from its game folder is still running.");
        }

        await _servers.StartAsync(profileId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Waits for the game's install folder to be empty of running processes. Whatever still runs
    /// after one minute is returned, so the caller can report it.
    /// </summary>
    private async Task<IReadOnlyList<string>> WaitForInstallProcessesToExitAsync(Guid profileId, CancellationToken cancellationToken)
    {
        // Polls until nothing from the install runs, or until the deadline has passed. A check at
        // or after the deadline returns whatever is still running.
        var deadline = _time.GetUtcNow() + ExitWait;
        while (true)
        {
            var leftover = await _servers.RunningInstallProcessesAsync(profileId, cancellationToken).ConfigureAwait(false);
            if (leftover.Count == 0 || _time.GetUtcNow() >= deadline)
            {
                return leftover;
            }

            await Delay(ExitPoll, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Names are de-duplicated and sorted ignoring case. Example: b.exe, A.exe, a.exe gives "A.exe,
    /// b.exe".
    /// </summary>
    private static string Programs(IReadOnlyList<string> names) =>
        string.Join(", ", names.Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// The points shown in status, limited to those inside the keep window.
    /// </summary>
    private IReadOnlyList<WorldRollbackPointItem> KeptPoints(Guid profileId)
    {
        var now = _time.GetUtcNow();
        // While nobody is here nothing more is added, so what is already there ages out.
        var since = (_windowStart.TryGetValue(profileId, out var start) ? start : now) - Keep;
        // Example: with an empty stretch that began at 14:00, only points from 13:00 on are shown,
        // even if it is now 14:45.
        return _store.List(profileId)
            .Where(point => point.CapturedAtUtc >= since)
            .Select(point => new WorldRollbackPointItem(point.PointId, point.CapturedAtUtc))
            .ToArray();
    }

    /// <summary>
    /// FileNotFoundException derives from IOException, so the message that a point is no longer
    /// kept reaches the operator. Cancellations and other types get the log pointer instead.
    /// </summary>
    private static string ProblemText(Exception exception)
    {
        // These messages are written for the operator. Anything else is replaced by a pointer
        // to the log.
        return exception is InvalidOperationException
            or InvalidDataException
            or NotSupportedException
            or IOException
            or TimeoutException
            ? exception.Message
            : "See the local Peldedex service log for details.";
    }
}
