using Peldedex.Core.Edition;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.Runtime;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Edition;

/// <summary>
/// Decides whether this copy may run in full and keeps the answer in memory.
///
/// A change of edition is handed out through <see cref="EditionChanged"/>.
/// A copy that moves from the demo to the full version keeps a summary of its
/// servers, backups and running servers in its state file.
///
/// The state file is only written when something changes, and never together
/// with another writer: this object holds the only write lock.
/// </summary>
public sealed class PeldedexEditionCoordinator
{
    /// <summary>How long the full-version badge shows after switching from the demo.</summary>
    public static readonly TimeSpan FullVersionBadgeDuration = TimeSpan.FromDays(1);

    private readonly IEditionSource _source;
    private readonly IEditionInventory _inventory;
    private readonly PeldedexPaths _paths;
    private readonly TimeProvider _time;
    private readonly ILogger? _logger;
    private readonly AtomicJsonStore _json = new();
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Until the first check finishes, the status reads as the full version, so nothing is refused
    /// or timed before then.
    /// </summary>
    private PeldedexEditionStatus _current = PeldedexEditionStatus.Full;
    private int? _testMinutesPerStart;

    public PeldedexEditionCoordinator(
        IEditionSource source,
        IEditionInventory inventory,
        PeldedexPaths paths,
        TimeProvider? timeProvider = null,
        ILogger<PeldedexEditionCoordinator>? logger = null)
    {
        _source = source;
        _inventory = inventory;
        _paths = paths;
        _time = timeProvider ?? TimeProvider.System;
        _logger = logger;
    }

    /// <summary>The answer as of the last check. Safe to read from any thread.</summary>
    public PeldedexEditionStatus Current => Volatile.Read(ref _current);

    /// <summary>Raised when the edition changes; not while the edition stays.</summary>
    public event Action<PeldedexEditionStatus>? EditionChanged;

    /// <summary>The longest a demo process may run, or <c>null</c> as the full version.</summary>
    public TimeSpan? RunLimit
    {
        get
        {
            var status = Current;
            return status.IsDemo && status.MinutesPerStart is { } minutes
                ? TimeSpan.FromMinutes(minutes)
                : null;
        }
    }

    /// <summary>
    /// Asks the edition source what this copy is allowed to do, updates the
    /// state file when that changes, and keeps the resulting status.
    /// </summary>
    public async Task<PeldedexEditionStatus> GetStatusAsync(CancellationToken cancellationToken)
    {
        PeldedexEditionStatus status;
        bool changed;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var answer = await _source.ReadAsync(cancellationToken).ConfigureAwait(false);
            var state = await ReadStateAsync(cancellationToken).ConfigureAwait(false);
            var now = _time.GetUtcNow();
            PeldedexEditionState next = state;
            var reason = answer.EffectiveReason;

            if (answer.Edition == PeldedexEditionKind.Demo)
            {
                // The demo clock keeps its earlier start only while the previous check was also a
                // demo. Coming back from the full version starts it again at now. Only the
                // DemoBuild reason marks the copy as having run as a demo, and being in the demo
                // drops any earlier upgrade summary.
                next = state with
                {
                    LastEdition = PeldedexEditionKind.Demo,
                    LastLimitReason = reason,
                    EverRanAsDemo = state.EverRanAsDemo || reason == PeldedexLimitReason.DemoBuild,
                    DemoSinceUtc = state.LastEdition == PeldedexEditionKind.Demo && state.DemoSinceUtc is not null
                        ? state.DemoSinceUtc
                        : now,
                    Upgrade = null,
                };
            }
            else if (state.LastEdition == PeldedexEditionKind.Demo)
            {
                // The upgrade summary is built only when the previous recorded edition was the
                // demo. A copy that has always been full never gets one. Stop records and the demo
                // clock are cleared here.
                next = state with
                {
                    LastEdition = PeldedexEditionKind.Full,
                    LastLimitReason = PeldedexLimitReason.None,
                    DemoSinceUtc = null,
                    TimeLimitStops = Array.Empty<DemoTimeLimitStop>(),
                    Upgrade = await BuildUpgradeSummaryAsync(now, cancellationToken).ConfigureAwait(false),
                };
                _logger?.LogInformation("Peldedex switched from the demo to the full version; servers, worlds, backups and settings are kept.");
            }

            // Records compare member by member, so a check that changes nothing leaves the state
            // file unwritten.
            if (next != state)
            {
                await _json.WriteAsync(_paths.EditionStatePath, next, cancellationToken).ConfigureAwait(false);
            }

            // A test length outside 1 to 120 minutes is ignored. This must be set before
            // BuildStatusAsync, which reads it.
            _testMinutesPerStart = answer.TestMinutesPerStart is >= 1 and <= 120
                ? answer.TestMinutesPerStart
                : null;

            status = await BuildStatusAsync(answer, next, now, cancellationToken).ConfigureAwait(false);
            // This compares against the old value before it is replaced. Only a change of edition
            // counts, not a change in timers or limits.
            changed = Current.Edition != status.Edition;
            Volatile.Write(ref _current, status);
        }
        finally
        {
            _gate.Release();
        }

        // The event is raised after the gate is released, because SemaphoreSlim is not reentrant
        // and a listener calling back in would wait forever. A listener's exception is logged and
        // not passed to the caller.
        if (changed)
        {
            try
            {
                EditionChanged?.Invoke(status);
            }
            catch (Exception problem)
            {
                _logger?.LogWarning(problem, "An edition change listener failed.");
            }
        }

        return status;
    }

    /// <summary>
    /// Refuses a held-back function. A copy that is the full version returns
    /// without looking.
    /// </summary>
    public void ThrowIfHeld(string featureId)
    {
        var status = Current;
        if (!status.IsDemo)
        {
            return;
        }

        var held = status.HeldBackFeatures.FirstOrDefault(candidate => candidate.Id == featureId);
        if (held is not null)
        {
            throw new DemoLimitException(DemoEditionLimits.HeldBackRefusal(held.Title, status.LimitedBecause));
        }
    }

    /// <summary>The refusal a held-back feature gives, or <c>null</c> when it is not held back.</summary>
    public string? HeldRefusal(string featureId)
    {
        var status = Current;
        var held = status.HeldBackFeatures.FirstOrDefault(candidate => candidate.Id == featureId);
        return held is null
            ? null
            : DemoEditionLimits.HeldBackRefusal(held.Title, status.LimitedBecause);
    }

    /// <summary>
    /// Refuses to add another installed game once the allowed number of
    /// installed games is reached.
    /// </summary>
    public void EnsureCanAddGame(IReadOnlyList<string> installedGameNames)
    {
        var status = Current;
        // A full status sets no maximum. With a maximum of 1, a single installed game already
        // refuses another, and the refusal names the first installed game.
        if (status.MaximumInstalledGames is { } maximum && installedGameNames.Count >= maximum)
        {
            throw new DemoLimitException(
                DemoEditionLimits.SecondGameRefusal(status.LimitedBecause, installedGameNames.FirstOrDefault()));
        }
    }

    /// <summary>
    /// Records that a server was stopped at the demo time limit, replacing an
    /// earlier record for the same profile.
    /// </summary>
    public async Task RecordTimeLimitStopAsync(DemoTimeLimitStop stop, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var state = await ReadStateAsync(cancellationToken).ConfigureAwait(false);
            // Any earlier record for the profile is removed before this one is appended, so each
            // profile has at most one record.
            var records = state.TimeLimitStops
                .Where(existing => existing.ProfileId != stop.ProfileId)
                .Append(stop)
                .ToArray();
            await _json.WriteAsync(_paths.EditionStatePath, state with { TimeLimitStops = records }, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Records that the person has seen the upgrade notice, so it is no longer shown.
    /// </summary>
    public async Task AcknowledgeUpgradeAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var state = await ReadStateAsync(cancellationToken).ConfigureAwait(false);
            // Nothing is written when there is no summary or it was already acknowledged.
            if (state.Upgrade is { Acknowledged: false } upgrade)
            {
                await _json.WriteAsync(
                    _paths.EditionStatePath,
                    state with { Upgrade = upgrade with { Acknowledged = true } },
                    cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<PeldedexEditionState> ReadStateAsync(CancellationToken cancellationToken)
    {
        try
        {
            // A missing file, read as null, starts from an empty state like an unreadable one.
            return await _json.ReadAsync<PeldedexEditionState>(_paths.EditionStatePath, cancellationToken)
                .ConfigureAwait(false) ?? new PeldedexEditionState();
        }
        catch (InvalidDataException problem)
        {
            // An unreadable state file counts as an empty one.
            _logger?.LogWarning(problem, "The edition state file is unreadable; starting it again.");
            return new PeldedexEditionState();
        }
    }

    private async Task<PeldedexEditionUpgradeSummary> BuildUpgradeSummaryAsync(
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        var servers = await _inventory.ListServersAsync(cancellationToken).ConfigureAwait(false);
        var backups = 0;
        var running = new List<string>();
        foreach (var (profileId, name) in servers)
        {
            try
            {
                // A failed count is skipped, so the backup total can be low. Cancellation still
                // ends the whole summary.
                backups += await _inventory.CountLocalBackupsAsync(profileId, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception problem) when (problem is not OperationCanceledException)
            {
                _logger?.LogDebug(problem, "Could not count backups of {ProfileId} for the upgrade summary.", profileId);
            }

            var status = await _inventory.GetStatusAsync(profileId, cancellationToken).ConfigureAwait(false);
            if (status?.State == ServerState.Running)
            {
                running.Add(name);
            }
        }

        // All servers are listed by name, but only those running at the moment of the switch go
        // into the running list.
        var names = servers.Select(server => server.Name).ToArray();
        return new PeldedexEditionUpgradeSummary(now, names, backups, running, false);
    }

    private async Task<PeldedexEditionStatus> BuildStatusAsync(
        EditionSourceAnswer answer,
        PeldedexEditionState state,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        var source = answer.Source;
        var build = PeldedexBuild.Kind;

        if (answer.Edition == PeldedexEditionKind.Full)
        {
            // The badge runs one day from the upgrade whether or not the notice was acknowledged.
            // For example, upgraded at 10:00, the badge runs until 10:00 the next day, then
            // disappears.
            return new PeldedexEditionStatus
            {
                Edition = PeldedexEditionKind.Full,
                Build = build,
                Licence = answer.Licence,
                CameFromDemo = state.EverRanAsDemo,
                Source = source,
                Upgrade = state.Upgrade is { Acknowledged: false } ? state.Upgrade : null,
                FullVersionBadgeUntilUtc = state.Upgrade is { } upgrade && now < upgrade.UpgradedAtUtc + FullVersionBadgeDuration
                    ? upgrade.UpgradedAtUtc + FullVersionBadgeDuration
                    : null,
            };
        }

        var reason = answer.EffectiveReason;
        // Without a valid test length each start gets 120 minutes.
        var clock = _testMinutesPerStart ?? 120;
        var timers = new List<DemoRunTimer>();

        foreach (var (profileId, _) in await _inventory.ListServersAsync(cancellationToken)
            .ConfigureAwait(false))
        {
            Peldedex.Core.Runtime.ServerStatus status = await _inventory.GetStatusAsync(profileId, cancellationToken)
                .ConfigureAwait(false);

            // Only running processes with a known start time get a timer.
            if (status is null ||
                status.State != ServerState.Running ||
                status.ProcessStartedAtUtc is not { } started)
            {
                continue;
            }

            // A process that started before the demo clock is counted from the
            // start of the clock, unless the limit reason leaves it untimed.
            if (state.DemoSinceUtc is { } since && started < since)
            {
                // Under the worlds limit, a process that predates the demo clock is not timed at
                // all.
                if (reason == PeldedexLimitReason.WorldsLimit)
                {
                    continue;
                }

                // For example, a demo clock from 12:00, a process started at 11:30 and 120 minutes
                // give a timer ending at 14:00.
                started = since;
            }

            timers.Add(new DemoRunTimer(
                profileId,
                started,
                started + TimeSpan.FromMinutes(clock)));
        }

        // Stop records for a server that runs again are hidden from the status but stay in the
        // state file.
        var running = timers.Select(timer => timer.ProfileId).ToHashSet();
        return new PeldedexEditionStatus
        {
            Edition = PeldedexEditionKind.Demo,
            Build = build,
            LimitedBecause = reason,
            Licence = answer.Licence,
            MaximumServers = 1,
            MaximumInstalledGames = 1,
            OneGameLine = DemoEditionLimits.OneGameLine(reason),
            MinutesPerStart = clock,
            HeldBackFeatures = DemoEditionLimits.HeldBackFeatures,
            CameFromDemo = state.EverRanAsDemo,
            Source = _testMinutesPerStart is null
                ? source
                : $"{source} (test: {clock} minutes per start)",
            RunTimers = timers,
            TimeLimitStops = state.TimeLimitStops
                .Where(stop => !running.Contains(stop.ProfileId))
                .ToArray(),
        };
    }
}
