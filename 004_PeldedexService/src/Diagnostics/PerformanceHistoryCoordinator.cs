/*
 * Runs every five seconds to sample host performance, refresh host inventory at most every thirty
 * seconds, and poll each supervised server for telemetry and player activity. Each run first
 * gathers data outside any lock, forwarding per-server results to the server history recorder and
 * the persistent player history store. It then commits everything in one step under `_stateGate`,
 * into rolling host and per-server histories trimmed to fifteen minutes. The dashboard and player
 * report methods read those in-memory collections under the same lock. The player report merges
 * them with the stored daily player records for the last seven local days.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Persistence;
using Peldedex.Core.Runtime;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Hosting;
using Peldedex.Service.Packages;
using Peldedex.Service.Supervisor;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Diagnostics;

/// <summary>
/// Keeps mutable state in memory only, so all histories, snapshots and player cursors start empty
/// after construction. `samplingCheckpoint` is optional; when it is supplied, it is awaited before
/// each per-profile mutation lease is taken.
/// </summary>
internal sealed class PerformanceHistoryCoordinator(
    GameServerSupervisor supervisor,
    IHostPerformanceSampler hostSampler,
    IHostInventorySampler inventorySampler,
    PlayerActivityHistoryStore playerHistoryStore,
    ServerProfileStore profileStore,
    TimeProvider timeProvider,
    ILogger<PerformanceHistoryCoordinator> logger,
    PlayerActivityMutationGate playerActivityMutationGate,
    GameAdapterRuntimeProfileResolver runtimeProfileResolver,
    Peldedex.Service.Supervisor.ServerHistoryRecorder serverHistory,
    IPlayerActivitySamplingCheckpoint? samplingCheckpoint = null) : PeriodicWorker(timeProvider)
{
    internal static readonly TimeSpan SampleInterval = TimeSpan.FromSeconds(5);
    internal static readonly TimeSpan HistoryWindow = TimeSpan.FromMinutes(15);
    internal static readonly TimeSpan InventoryInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Fifteen minutes of five-second samples spans 180 intervals, which is 181 samples counting
    /// both ends; the time cutoff and this count limit trim the queues together.
    /// </summary>
    private const int MaximumHistorySamples = 181;
    /// <summary>
    /// Serializes whole sampling runs, so two concurrent callers of `SampleOnceAsync` never
    /// interleave their commits or player diffs.
    /// </summary>
    private readonly SemaphoreSlim _sampleGate = new(1, 1);
    /// <summary>
    /// Guards every queue, dictionary and the two nullable captures below. It is held only for
    /// in-memory work and never across an await, so slow supervisor or store calls do not block
    /// dashboard readers.
    /// </summary>
    private readonly object _stateGate = new();
    private readonly Queue<HostPerformanceSample> _hostHistory = new();
    private readonly Dictionary<Guid, Queue<ServerPerformanceSample>> _serverHistory = [];
    private readonly Dictionary<Guid, ServerSnapshotState> _serverSnapshots = [];
    /// <summary>
    /// Per profile, holds the last event buffer and online roster that were persisted; the next run
    /// diffs against it to find new joins.
    /// </summary>
    private readonly Dictionary<Guid, PlayerCursor> _playerCursors = [];
    private readonly PlayerActivityMutationGate _playerActivityMutationGate = playerActivityMutationGate;
    private HostPerformanceSources? _hostSources;
    /// <summary>
    /// Stays null until the first run; its timestamp decides whether the next run samples inventory
    /// again.
    /// </summary>
    private HostInventoryCapture? _inventory;

    protected override TimeSpan Interval => SampleInterval;
    protected override PeriodicCadence Cadence => PeriodicCadence.FromRunStart;
    protected override Task RunOnceAsync(CancellationToken stoppingToken) => SampleOnceAsync(stoppingToken);
    protected override void OnRunFailed(Exception exception) =>
        logger.LogWarning(exception, "Peldedex performance sampling failed");

    internal async Task SampleOnceAsync(CancellationToken cancellationToken)
    {
        // Waits for any run already in progress; cancellation while waiting throws before the try
        // block, so the gate is not released without having been taken.
        await _sampleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var now = Time.GetUtcNow();
            var host = hostSampler.Sample(now);
            bool sampleInventory;
            lock (_stateGate)
            {
                // For example, with inventory last captured at t=0s, a run at t=25s reuses it and
                // a run at t=30s captures it again; the first run always captures because nothing
                // is stored yet.
                sampleInventory = _inventory is null || now - _inventory.SampledAtUtc >= InventoryInterval;
            }
            // Inventory sampling happens outside the lock, and the result is only published in the
            // commit step below.
            HostInventoryCapture? inventory = sampleInventory ? inventorySampler.Sample(now) : null;
            var servers = await supervisor.ListAsync(cancellationToken).ConfigureAwait(false);
            var observed = new List<ObservedServer>(servers.Count);
            foreach (var server in servers)
            {
                // A failure for one server is logged at debug level and the loop moves on;
                // cancellation is excluded from the filter, so it still ends the whole run.
                try
                {
                    var profile = await supervisor.GetProfileAsync(server.ProfileId, cancellationToken).ConfigureAwait(false);
                    var telemetry = await supervisor.GetTelemetryAsync(server.ProfileId, cancellationToken).ConfigureAwait(false);
                    var accentColor = await PackageColorProjection
                        .ResolveAsync(profile, runtimeProfileResolver, cancellationToken)
                        .ConfigureAwait(false);
                    observed.Add(new ObservedServer(
                        profile.DisplayName,
                        profile.Package.PackageId,
                        telemetry,
                        accentColor,
                        profile.Package.DisplayName));
                    if (serverHistory is not null)
                    {
                        var presence = telemetry.PlayerActivity;
                        // Passes the online count only when activity is reliable and a count is
                        // known, and passes names only when the roster is reliable, so the
                        // recorder never receives guessed presence.
                        await serverHistory.ObserveAsync(
                            new ServerHistorySample(
                                profile.Id,
                                profile.DisplayName,
                                profile.Package.PackageId,
                                telemetry.SampledAtUtc,
                                telemetry.State == ServerState.Running,
                                presence is { IsReliable: true, OnlineCount: { } n } ? n : null,
                                presence.HasReliableRoster ? presence.OnlinePlayerNames : null,
                                telemetry.StallWarning?.SinceUtc),
                            cancellationToken).ConfigureAwait(false);
                    }
                    // Runs after the server has been added to `observed`, so a failure here still
                    // leaves this run's performance sample and tile in place.
                    await RecordPlayersAsync(telemetry, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    logger.LogDebug(
                        exception,
                        "Could not sample managed server {ProfileId}",
                        server.ProfileId);
                }
            }

            // Publishes host, inventory and per-server state in one locked step, so a dashboard
            // read sees either all of this run's results or none of them.
            lock (_stateGate)
            {
                _hostSources = host.Sources;

                EnqueueBounded(_hostHistory, host.Sample, now);
                // If inventory was not resampled this run, the previous capture and its timestamp
                // are kept.
                if (inventory is not null) _inventory = inventory;

                var activeIds = new HashSet<Guid>();
                foreach (var (displayName, packageId, telemetry, accentColor, packageDisplayName) in observed)
                {
                    activeIds.Add(telemetry.ProfileId);
                    if (!_serverHistory.TryGetValue(telemetry.ProfileId, out var history))
                    {
                        history = new Queue<ServerPerformanceSample>();
                        _serverHistory[telemetry.ProfileId] = history;
                    }

                    // Stamped with the run time `now`, not the telemetry time, so every queue is
                    // aligned to the same clock that `EnqueueBounded` uses for its cutoff.
                    var sample = new ServerPerformanceSample(
                        now,
                        telemetry.State,
                        telemetry.ProcessId,
                        telemetry.CpuPercent,
                        telemetry.WorkingSetBytes,
                        telemetry.ThreadCount,
                        telemetry.Uptime,
                        telemetry.PlayerActivity.OnlineCount,
                        telemetry.PlayerActivity.IsReliable);
                    EnqueueBounded(history, sample, now);
                    // On a server's first observation there is no previous snapshot, so an empty
                    // list is passed and every untimed event is stamped with `now`.
                    _serverSnapshots.TryGetValue(telemetry.ProfileId, out var previousSnapshot);
                    // Untimed events keep the time assigned when they were first seen, instead of
                    // jumping to the newest run time on every refresh.
                    var lifecycle = telemetry.PlayerActivity with
                    {
                        RecentEvents = StabilizePlayerActivityTimes(
                            previousSnapshot?.PlayerActivity.RecentEvents ?? [],
                            telemetry.PlayerActivity.RecentEvents,
                            now)
                    };
                    _serverSnapshots[telemetry.ProfileId] = new ServerSnapshotState(
                        displayName,
                        packageId,
                        telemetry.WorldName,
                        telemetry.ConnectionIdentifier,
                        telemetry.ConnectionIdentifierLabel,
                        lifecycle,
                        accentColor,
                        packageDisplayName);
                }

                // Do not retain stale tiles for deleted servers.
                foreach (var id in _serverSnapshots.Keys.Where(id => !activeIds.Contains(id) && !servers.Any(server => server.ProfileId == id)).ToArray())
                {
                    // Only ids absent from both the observed set and the supervisor list are
                    // removed. A server that is still listed but failed to sample this run keeps
                    // its tile, history and player cursor.
                    _serverSnapshots.Remove(id);
                    _serverHistory.Remove(id);
                    _playerCursors.Remove(id);
                }
            }
        }
        finally
        {
            // Released in `finally`, so a thrown exception does not leave later runs waiting
            // forever.
            _sampleGate.Release();
        }
    }

    /// <summary>
    /// All work is synchronous under the lock, and the result is returned as an already completed
    /// task.
    /// </summary>
    public Task<PerformanceDashboardResult> GetDashboardAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_stateGate)
        {
            var now = Time.GetUtcNow();
            // Maps each server's most recent process id back to its profile id; servers whose
            // latest sample has no process id are left out.
            var serverPids = _serverHistory
                .Select(static pair => (pair.Key, Sample: pair.Value.LastOrDefault()))
                .Where(static pair => pair.Sample?.ProcessId is not null)
                .ToDictionary(static pair => pair.Sample!.ProcessId!.Value, static pair => pair.Key);
            // Tags host-wide top processes that belong to a managed server, so the dashboard can
            // link them to the server's profile.
            var topProcesses = (_inventory?.TopProcesses ?? []).Select(process =>
                new TopProcessSnapshot(
                    process.ProcessId,
                    process.ProcessName,
                    process.CpuPercent,
                    process.WorkingSetBytes,
                    process.ThreadCount,
                    serverPids.TryGetValue(process.ProcessId, out _),
                    serverPids.TryGetValue(process.ProcessId, out var profileId) ? profileId : null)).ToArray();
            // Sorted case-insensitively by display name. Histories are copied with `ToArray`, so
            // the result does not share the live queues once the lock is released.
            var serverSnapshots = _serverSnapshots
                .OrderBy(static pair => pair.Value.DisplayName, StringComparer.OrdinalIgnoreCase)
                .Select(pair => new ServerPerformanceSnapshot(
                    pair.Key,
                    pair.Value.DisplayName,
                    pair.Value.PackageId,
                    pair.Value.WorldName,
                    pair.Value.ConnectionIdentifier,
                    pair.Value.ConnectionIdentifierLabel,
                    _serverHistory.TryGetValue(pair.Key, out var serverSamples) ? serverSamples.LastOrDefault() : null,
                    _serverHistory.TryGetValue(pair.Key, out var samples) ? samples.ToArray() : [])
                {
                    AccentColor = pair.Value.AccentColor,
                    PackageDisplayName = pair.Value.PackageDisplayName,
                })
                .ToArray();
            // Before the first run `_hostSources` is null, and every metric is reported as
            // unavailable.
            var host = new HostPerformanceSnapshot(
                Environment.MachineName,
                Environment.OSVersion.VersionString,
                Environment.ProcessorCount,
                _hostSources ?? UnavailableSources(),
                _hostHistory.LastOrDefault(),
                ProjectHistoricalHostSamples(_hostHistory));
            // The interval and window are sent as whole numbers, 5 seconds and 15 minutes.
            return Task.FromResult(new PerformanceDashboardResult(
                now,
                (int)SampleInterval.TotalSeconds,
                (int)HistoryWindow.TotalMinutes,
                host,
                serverSnapshots,
                topProcesses,
                _inventory?.StorageVolumes ?? [],
                _inventory?.NetworkInterfaces ?? [],
                CreateNotices(host.Current)));
        }
    }

    public async Task<PlayerActivityReportResult> GetPlayerActivityReportAsync(CancellationToken cancellationToken)
    {
        var nowUtc = Time.GetUtcNow();
        // Day buckets follow the local calendar while the report time is UTC, so the current day
        // is the local one.
        var today = DateOnly.FromDateTime(Time.GetLocalNow().DateTime);
        // Offset 0 maps to six days before today and offset 6 to today, giving seven ascending
        // dates.
        var dates = Enumerable.Range(0, 7)
            .Select(offset => today.AddDays(offset - 6))
            .Select(date => new PlayerActivityDate(
                date,
                date.ToString("ddd", System.Globalization.CultureInfo.CurrentCulture)))
            .ToArray();

        KeyValuePair<Guid, ServerSnapshotState>[] serverPairs;
        lock (_stateGate)
        {
            // Copies the snapshots under the lock, so the store reads below run without holding
            // it.
            serverPairs = _serverSnapshots.ToArray();
        }
        var servers = new List<ServerPlayerActivityReport>(serverPairs.Length);

        foreach (var snapshot in serverPairs.OrderBy(static pair => pair.Value.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            var document = await playerHistoryStore.GetAsync(snapshot.Key, cancellationToken).ConfigureAwait(false);
            // Days with no stored record are filled by `BuildDailyPlayerSummary` with zero
            // connections and no names.
            var byDate = document.Days.ToDictionary(static day => day.Date);
            var days = dates.Select(date =>
            {
                byDate.TryGetValue(date.Date, out var day);
                return BuildDailyPlayerSummary(date, day);
            }).ToArray();
            // The dates are ascending, so the last summary is today's.
            var todaySummary = days[^1];
            // Weekly unique players are computed from the raw records across the range rather than
            // by adding daily counts, so a player seen on several days counts once.
            var weekly = BuildWeeklyPlayerSummary(document.Days, dates[0].Date, dates[^1].Date);

            servers.Add(new ServerPlayerActivityReport(
                snapshot.Key,
                snapshot.Value.DisplayName,
                snapshot.Value.PackageId,
                SanitizePlayerActivityForPresentation(snapshot.Value.PlayerActivity),
                todaySummary.UniquePlayers,
                todaySummary.Connections,
                todaySummary.PlayerNames,
                weekly.UniquePlayers,
                days.Sum(static day => day.Connections),
                weekly.PlayerNames,
                days)
            {
                AccentColor = snapshot.Value.AccentColor
            });
        }

        return new PlayerActivityReportResult(nowUtc, 365, dates, servers);
    }

    /// <summary>
    /// Turns the change between the stored cursor and this telemetry into join observations,
    /// persists them under the profile's mutation lease, and then advances the cursor.
    /// </summary>
    internal async Task RecordPlayersAsync(
        ServerTelemetryResult telemetry,
        CancellationToken cancellationToken)
    {
        PlayerCursor? previous;
        lock (_stateGate)
        {
            _playerCursors.TryGetValue(telemetry.ProfileId, out previous);
        }

        // An unreliable roster contributes no events, and that empty buffer becomes the next
        // cursor's event list.
        var current = telemetry.PlayerActivity.RosterIsReliable == false
            ? []
            : telemetry.PlayerActivity.RecentEvents.ToArray();
        var observations = new List<Supervisor.PlayerActivityObservation>();
        // With no cursor yet, or when the previous roster was unreliable, no joins are emitted, so
        // events already in the buffer on the first sight of a server are not counted. A null
        // `RosterWasReliable` is treated as usable.
        if (previous is { RosterWasReliable: not false })
        {
            // For example, previous [A,B,C] and current [B,C,D] give an overlap of 2, so only D is
            // new. If previous is non-empty but nothing lines up, nothing is emitted rather than
            // replaying the whole buffer.
            var overlap = FindOverlap(previous.RecentEvents, current);
            foreach (var item in (overlap == 0 && previous.RecentEvents.Count > 0 ? [] : current.Skip(overlap))
                .Where(static item => string.Equals(item.Activity, "Joined", StringComparison.OrdinalIgnoreCase)))
            {
                // Events without their own time fall back to the telemetry sample time.
                observations.Add(new(item.OccurredAtUtc ?? telemetry.SampledAtUtc, item.PlayerId, item.PlayerName));
            }

            if (telemetry.PlayerActivity.HasReliableRoster)
            {
                // Names already joined through events are tracked here, so a player seen both in
                // the events and in the roster diff is recorded only once.
                var eventJoined = observations.Select(static join => join.PlayerName)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (var name in telemetry.PlayerActivity.OnlinePlayerNames.Except(previous.OnlinePlayerNames, StringComparer.OrdinalIgnoreCase))
                {
                    if (eventJoined.Add(name))
                    {
                        // Roster-only joins have no player id from the game, so the id is built
                        // from the name.
                        observations.Add(new(telemetry.SampledAtUtc, $"name:{name}", name));
                    }
                }
            }
        }

        // When the roster is unreliable, the last known names are carried forward, so a brief gap
        // does not make everyone look newly joined afterwards.
        var onlineNames = telemetry.PlayerActivity.HasReliableRoster
            ? telemetry.PlayerActivity.OnlinePlayerNames.ToHashSet(StringComparer.OrdinalIgnoreCase)
            : previous?.OnlinePlayerNames ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (samplingCheckpoint is not null)
        {
            await samplingCheckpoint.BeforeMutationLeaseAsync(telemetry.ProfileId, cancellationToken).ConfigureAwait(false);
        }

        // The lease is held until the method returns and covers the profile check, the write and
        // the cursor update, so per-profile history writes made through this gate do not
        // interleave.
        await using var lease = await _playerActivityMutationGate
            .AcquireAsync(telemetry.ProfileId, cancellationToken)
            .ConfigureAwait(false);
        var profile = await profileStore.GetAsync(telemetry.ProfileId, cancellationToken).ConfigureAwait(false);
        // A profile deleted meanwhile records nothing and leaves the cursor untouched.
        if (profile is null)
        {
            return;
        }

        // A validation failure throws out of this method and is caught by the per-server handler
        // in `SampleOnceAsync`.
        ServerProfileValidator.ValidateAndThrow(profile);
        await playerHistoryStore.RecordAsync(
            telemetry.ProfileId,
            observations,
            telemetry.PlayerActivity is { IsReliable: true, OnlineCount: { } n } ? n : null,
            cancellationToken)
            .ConfigureAwait(false);

        // Advanced only after a successful write; if the write throws, the next run diffs against
        // the older cursor again.
        lock (_stateGate)
        {
            _playerCursors[telemetry.ProfileId] = new PlayerCursor(
                current,
                onlineNames,
                telemetry.PlayerActivity.RosterIsReliable);
        }
    }

    /// <summary>
    /// Finds the longest suffix of `previous` that equals a prefix of `current` using record
    /// equality, trying the longest length first. Because timestamps are part of that equality, an
    /// event whose time changed does not line up.
    /// </summary>
    private static int FindOverlap(
        IReadOnlyList<PlayerActivityEvent> previous,
        IReadOnlyList<PlayerActivityEvent> current)
    {
        var maximum = Math.Min(previous.Count, current.Count);
        for (var length = maximum; length > 0; length--)
        {
            var matches = true;
            for (var index = 0; index < length; index++)
            {
                if (previous[previous.Count - length + index] != current[index])
                {
                    matches = false;
                    break;
                }
            }

            if (matches)
            {
                return length;
            }
        }

        return 0;
    }

    internal static IReadOnlyList<PlayerActivityEvent> StabilizePlayerActivityTimes(
        IReadOnlyList<PlayerActivityEvent> previous,
        IReadOnlyList<PlayerActivityEvent> current,
        DateTimeOffset observedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(previous);
        ArgumentNullException.ThrowIfNull(current);
        var overlap = FindPresentationOverlap(previous, current);
        // The index in `previous` where the matching suffix begins; current item `i` below the
        // overlap pairs with `previous[previousStart + i]`.
        var previousStart = previous.Count - overlap;
        return current.Select((item, index) => item.OccurredAtUtc is not null
            ? item
            : item with
            {
                OccurredAtUtc = index < overlap
                    ? previous[previousStart + index].OccurredAtUtc ?? observedAtUtc
                    : observedAtUtc,
            }).ToArray();
    }

    /// <summary>
    /// Like `FindOverlap`, but it ignores `OccurredAtUtc` and compares activity case-insensitively
    /// and name and id ordinally, so untimed events can be matched to their earlier stamped copies.
    /// </summary>
    private static int FindPresentationOverlap(
        IReadOnlyList<PlayerActivityEvent> previous,
        IReadOnlyList<PlayerActivityEvent> current)
    {
        var maximum = Math.Min(previous.Count, current.Count);
        for (var length = maximum; length > 0; length--)
        {
            var matches = true;
            for (var index = 0; index < length; index++)
            {
                var left = previous[previous.Count - length + index];
                var right = current[index];
                if (!string.Equals(left.Activity, right.Activity, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(left.PlayerName, right.PlayerName, StringComparison.Ordinal) ||
                    !string.Equals(left.PlayerId, right.PlayerId, StringComparison.Ordinal))
                {
                    matches = false;
                    break;
                }
            }

            if (matches)
            {
                return length;
            }
        }

        return 0;
    }

    internal static WeeklyPlayerSummary BuildWeeklyPlayerSummary(
        IEnumerable<PlayerActivityDayRecord> days,
        DateOnly firstDate,
        DateOnly lastDate)
    {
        ArgumentNullException.ThrowIfNull(days);
        // An empty range is allowed when both dates are equal; an inverted range throws.
        if (lastDate < firstDate) throw new ArgumentOutOfRangeException(nameof(lastDate), "The player-summary end date must not precede its start date.");

        // Groups by opaque id and takes the name from that player's latest day, then merges names
        // case-insensitively. For example, one id seen as "Ann" and later "Anna" yields "Anna",
        // and two ids both named "Bob" yield one "Bob", so the count is of names rather than of
        // ids.
        var players = days
            .Where(day => day.Date >= firstDate && day.Date <= lastDate)
            .OrderBy(static day => day.Date)
            .SelectMany(day => day.Players.Select(player => new { day.Date, Player = player }))
            .GroupBy(static item => item.Player.OpaquePlayerId, StringComparer.Ordinal)
            .Select(static group => group.OrderByDescending(static item => item.Date).First().Player)
            .Select(static player => player.PlayerName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(static name => name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return new(players.Length, players);
    }

    internal static PlayerActivityDailySummary BuildDailyPlayerSummary(
        PlayerActivityDate date,
        PlayerActivityDayRecord? day)
    {
        // Blank names are dropped and duplicates are merged case-insensitively. A missing day
        // gives zero connections and a null peak.
        var names = (day?.Players ?? [])
            .Select(static player => player.PlayerName)
            .Where(static name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(static name => name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return new(date.Date, date.Label, names.Length, day?.Connections ?? 0, day?.PeakOnlinePlayers, names);
    }

    /// <summary>
    /// Appends the item, then drops the oldest entries while the count exceeds 181 or the head is
    /// older than the fifteen-minute cutoff. Only the two sample types are checked against the time
    /// limit.
    /// </summary>
    private static void EnqueueBounded<T>(Queue<T> queue, T item, DateTimeOffset nowUtc) where T : class
    {
        queue.Enqueue(item);
        var cutoff = nowUtc - HistoryWindow;
        while (queue.Count > MaximumHistorySamples || queue.Peek() is HostPerformanceSample host && host.SampledAtUtc < cutoff ||
               queue.Peek() is ServerPerformanceSample server && server.SampledAtUtc < cutoff)
        {
            queue.Dequeue();
        }
    }

    internal static IReadOnlyList<HostPerformanceSample> ProjectHistoricalHostSamples(IEnumerable<HostPerformanceSample> samples)
    {
        ArgumentNullException.ThrowIfNull(samples);
        // History entries carry no per-processor data; the dashboard's current sample is passed
        // unprojected, so it keeps its per-processor data.
        return samples.Select(sample => sample with { LogicalProcessors = [] }).ToArray();
    }

    private static IReadOnlyList<PerformanceNotice> CreateNotices(HostPerformanceSample? sample)
    {
        if (sample is null)
        {
            return [new PerformanceNotice("sampling", PerformanceNoticeSeverity.Information, "Waiting for the first Service-owned performance sample.")];
        }

        var notices = new List<PerformanceNotice>();
        AddThreshold(notices, "CPU", sample.CpuPercent, 70, 90, "%");
        AddThreshold(notices, "Hottest logical processor", sample.HottestLogicalProcessorPercent, 80, 95, "%");
        // For example, a total of 16 and an available amount of 4 give 75% used, which reaches the
        // warning level but stays below critical. A zero or unknown total skips the check.
        if (sample.TotalPhysicalMemoryBytes is > 0 and var total && sample.AvailablePhysicalMemoryBytes is { } available)
        {
            var used = (double)(total - available) / total * 100.0;
            AddThreshold(notices, "Memory", used, 75, 90, "%");
        }
        AddThreshold(notices, "Disk activity", sample.DiskBusyPercent, 90, 98, "%");
        AddThreshold(notices, "Disk latency", sample.DiskAverageLatencyMilliseconds, 20, 50, " ms");
        AddThreshold(notices, "Disk queue", sample.DiskQueueLength, 2, 8, "");
        return notices;
    }

    private static void AddThreshold(List<PerformanceNotice> notices, string metric, double? value, double warning, double critical, string suffix)
    {
        // Missing values and values below the warning level add nothing; for example, CPU at 92
        // reaches the critical level of 90.
        if (value is null || value < warning) return;
        notices.Add(new PerformanceNotice(metric, value >= critical ? PerformanceNoticeSeverity.Critical : PerformanceNoticeSeverity.Warning, $"{metric} is {value.Value:F1}{suffix}."));
    }

    private static HostPerformanceSources UnavailableSources()
    {
        var unavailable = new PerformanceMetricAvailability(false, "Peldedex.Service", PerformanceMetricReliability.Unavailable, "Waiting for the first Service-owned performance sample.");
        // Supplies the same unavailable entry for all nine source slots.
        return new HostPerformanceSources(unavailable, unavailable, unavailable, unavailable, unavailable, unavailable, unavailable, unavailable, unavailable);
    }

    /// <summary>
    /// Carries the per-server data gathered outside the lock into the locked commit step.
    /// </summary>
    private sealed record ObservedServer(
        string DisplayName,
        string PackageId,
        ServerTelemetryResult Telemetry,
        string AccentColor,
        string PackageDisplayName);

    /// <summary>
    /// The latest per-server metadata and stabilized player activity shown on dashboard tiles and
    /// in the player report.
    /// </summary>
    private sealed record ServerSnapshotState(
        string DisplayName,
        string PackageId,
        string WorldName,
        string ConnectionIdentifier,
        string ConnectionIdentifierLabel,
        PlayerActivitySnapshot PlayerActivity,
        string AccentColor,
        string PackageDisplayName);

    /// <summary>
    /// `RosterWasReliable` copies the telemetry flag, so a null value here means the telemetry did
    /// not say.
    /// </summary>
    private sealed record PlayerCursor(
        IReadOnlyList<PlayerActivityEvent> RecentEvents,
        HashSet<string> OnlinePlayerNames,
        bool? RosterWasReliable);

    /// <summary>
    /// When the roster is unreliable, it hides names, the online-since time and events; otherwise
    /// it keeps the events but blanks each player id.
    /// </summary>
    internal static PlayerActivitySnapshot SanitizePlayerActivityForPresentation(
        PlayerActivitySnapshot snapshot) => snapshot with
        {
            OnlinePlayerNames = snapshot.RosterIsReliable == false ? [] : snapshot.OnlinePlayerNames,
            OnlineSinceUtc = snapshot.RosterIsReliable == false ? null : snapshot.OnlineSinceUtc,
            RecentEvents = snapshot.RosterIsReliable == false
                ? []
                : snapshot.RecentEvents.Select(static item => item with { PlayerId = string.Empty }).ToArray()
        };
}
