using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

using Peldedex.Core.Activity;
using Peldedex.Core.Notifications;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;

namespace Peldedex.Service.Supervisor;

/// <summary>Durable per-server play history. The service remains the only writer. The working copy lives in memory and is persisted at most every five minutes, or at once when an event is recorded. A sample credits time only across a short gap from the previous sample of the same server, and peak players are kept per hour bucket.</summary>
internal sealed class ServerHistoryRecorder(PeldedexPaths paths, TimeProvider timeProvider, ILogger<ServerHistoryRecorder> logger)
{
    /// <summary>A document larger than this is not a play-history file the service writes, and will not be read.</summary>
    private const long MaximumFileBytes = 8 * 1024 * 1024;
    internal static readonly TimeSpan FlushInterval = TimeSpan.FromMinutes(5);
    /// <summary>
    /// With samples every 10 s, each gap is credited. A gap longer than 30 s credits no time at
    /// all.
    /// </summary>
    internal static readonly TimeSpan MaximumCreditedGap = TimeSpan.FromSeconds(30);
    /// <summary>Live, non-persisted per-server state. A sample after a gap of more than <see cref="MaximumCreditedGap"/> credits no play time, and closes every open session at the last sample seen.</summary>
    private sealed class LiveState
    {
        public DateTimeOffset LastSampleUtc { get; set; }
        public bool Running { get; set; }
        /// <summary>
        /// Null means the last sample had no reliable count, so the next gap credits no player
        /// time.
        /// </summary>
        public int? OnlineCount { get; set; }
        public DateTimeOffset? StallSinceUtc { get; set; }
        /// <summary>
        /// Keys are PlayerKey values, and each value is the first time that player was seen.
        /// </summary>
        public Dictionary<string, DateTimeOffset> OpenSessions { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>The system profile; its history is kept apart from the servers'.</summary>
    public static Guid HostProfileId => PeldedexActivityItem.SystemProfileId;

    /// <summary>One server's mutable copy, with the lists the pure core works on.</summary>
    private sealed class Working(ServerHistoryDocument document)
    {
        private List<ServerHistoryHour> _hours = document.Hours.ToList();
        private List<PlayerSessionRecord> _sessions = document.Sessions.ToList();
        private List<ServerHistoryEvent> _events = document.Events.ToList();

        public Guid ProfileId { get; } = document.ProfileId;
        public DateTimeOffset? TrackingStartedUtc { get; } = document.TrackingStartedUtc;
        public string? DisplayName { get; private set; } = document.DisplayName;
        public string? PackageId { get; private set; } = document.PackageId;
        public bool Dirty { get; set; }

        public void Rename(string? displayName, string? packageId)
        {
            if (!string.IsNullOrWhiteSpace(displayName) && displayName != DisplayName)
            {
                // Null or blank values never clear a stored name. Longer values are cut to 96 and
                // 128 characters.
                DisplayName = displayName.Length <= 96 ? displayName : displayName[..96];
                Dirty = true;
            }

            if (!string.IsNullOrWhiteSpace(packageId) && packageId != PackageId)
            {
                PackageId = packageId.Length <= 128 ? packageId : packageId[..128];
                Dirty = true;
            }
        }

        public void AddToHour(DateTimeOffset atUtc, int runningSeconds, int playerSeconds, int onlineCount)
        {
            var hourUtc = ServerHistoryRetention.HourStart(atUtc);
            var index = _hours.Count - 1; // the service writes in time order, always into the newest hour
            if (index < 0 || _hours[index].HourUtc != hourUtc)
            {
                // A sample older than the newest bucket falls back to searching by hour.
                index = _hours.FindLastIndex(hour => hour.HourUtc == hourUtc);
            }

            if (index < 0)
            {
                if (runningSeconds == 0 && playerSeconds == 0 && onlineCount == 0)
                {
                    return; // a stopped server gains no bucket, and its history stays put
                }

                _hours.Add(new ServerHistoryHour(hourUtc, 0, 0, 0));
                // Keeping hours in time order lets the newest-hour check above stay the common
                // path.
                if (_hours.Count > 1 && _hours[^2].HourUtc > hourUtc)
                {
                    _hours.Sort((a, b) => a.HourUtc.CompareTo(b.HourUtc));
                }

                // Sorting moves the new bucket, so it is looked up again.
                index = _hours.FindLastIndex(hour => hour.HourUtc == hourUtc);
            }

            var bucket = _hours[index];
            // Negative inputs count as 0. Running time is capped at one hour per bucket, so 3595 +
            // 10 gives 3600. Player time is summed in long and clamped to int.MaxValue. The whole
            // gap goes to the bucket of the sample's own time, even when the gap crosses into a
            // new hour.
            var updated = bucket with
            {
                RunningSeconds = Math.Min(3600, bucket.RunningSeconds + Math.Max(0, runningSeconds)),
                PlayerSeconds = (int)Math.Min(int.MaxValue, (long)bucket.PlayerSeconds + Math.Max(0, playerSeconds)),
                PeakPlayers = Math.Max(bucket.PeakPlayers, onlineCount)
            };
            if (updated == bucket)
            {
                return; // a sample that changes nothing leaves the document, and the disk, alone
            }

            _hours[index] = updated;
            Dirty = true;
        }

        public void CloseSessions(IEnumerable<KeyValuePair<string, DateTimeOffset>> open, DateTimeOffset leftUtc)
        {
            foreach (var (name, joinedUtc) in open)
            {
                // A session that would end at or before its join leaves no record, for example one
                // joined and closed at the same sample.
                if (leftUtc <= joinedUtc)
                {
                    continue;
                }

                _sessions.Add(new PlayerSessionRecord(name, joinedUtc, leftUtc));
                Dirty = true;
            }
        }

        /// <summary>Whether an event of this kind at this instant is already in the document — a stall still in progress is written once, when it starts, and once more, ended and measured, when it clears.</summary>
        public bool HasEvent(ServerHistoryEventKind kind, DateTimeOffset atUtc) => _events.Any(item => item.Kind == kind && item.AtUtc == atUtc);

        /// <summary>Rewrites the one event of this kind at this instant; false when there is none to rewrite.</summary>
        public bool UpdateEvent(ServerHistoryEventKind kind, DateTimeOffset atUtc, Func<ServerHistoryEvent, ServerHistoryEvent> change)
        {
            var index = _events.FindLastIndex(item => item.Kind == kind && item.AtUtc == atUtc);
            if (index < 0)
            {
                return false;
            }

            var updated = change(_events[index]);
            // True means the event exists, even when unchanged, so callers do not add a second
            // copy.
            if (updated == _events[index])
            {
                return true;
            }

            _events[index] = updated;
            Dirty = true;
            return true;
        }

        public void AddEvent(ServerHistoryEvent item)
        {
            _events.Add(item);
            Dirty = true;
        }

        public ServerHistoryDocument ToDocument(DateTimeOffset nowUtc) => ServerHistoryRetention.Prune(new ServerHistoryDocument
        {
            ProfileId = ProfileId,
            DisplayName = DisplayName,
            PackageId = PackageId,
            UpdatedAtUtc = nowUtc,
            TrackingStartedUtc = TrackingStartedUtc,
            Hours = _hours.ToArray(),
            Sessions = _sessions.ToArray(),
            Events = _events.ToArray()
        }, nowUtc);

        /// <summary>Makes a written document the copy in memory: retention ran during the write, and new edits must build on what is on disk.</summary>
        public void Replace(ServerHistoryDocument document)
        {
            // The name and Dirty are left alone; the caller clears Dirty after the write succeeds.
            _hours = document.Hours.ToList();
            _sessions = document.Sessions.ToList();
            _events = document.Events.ToList();
        }
    }

    private readonly AtomicJsonStore _json = new();
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// An entry leaves this cache only when PruneAsync deletes its file.
    /// </summary>
    private readonly Dictionary<Guid, Working> _working = new();
    private readonly Dictionary<Guid, LiveState> _live = new();
    private DateTimeOffset? _lastFlushUtc;

    /// <summary>Credits one sample to the profile's story. Time credits at most once per sample, and only across a short gap from the previous sample.</summary>
    public async Task ObserveAsync(ServerHistorySample sample, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(sample);
        // An empty id and the host profile never take samples.
        if (sample.ProfileId == Guid.Empty || sample.ProfileId == HostProfileId)
        {
            return;
        }

        // Every method ending in UnderLock expects this gate to be held by its caller.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var working = await GetWorkingUnderLockAsync(sample.ProfileId, cancellationToken).ConfigureAwait(false);
            working.Rename(sample.DisplayName, sample.PackageId);

            _live.TryGetValue(sample.ProfileId, out var live);
            var gap = live is null ? TimeSpan.Zero : sample.AtUtc - live.LastSampleUtc;
            // The first sample, a repeated timestamp and one earlier than the last all count as
            // uncredited gaps.
            var credited = live is not null && gap > TimeSpan.Zero && gap <= MaximumCreditedGap;
            // A fresh state is not running and has no count, so nothing before the first sample is
            // ever credited.
            live ??= new LiveState();

            // A gap too long to credit also forgets where each player was listed: closed at the last
            // known time, so the same names sampled afterwards open fresh sessions rather than inherit
            // a join from before the gap.
            if (!credited && live.OpenSessions.Count > 0)
            {
                working.CloseSessions(live.OpenSessions, live.LastSampleUtc);
                live.OpenSessions.Clear();
            }

            // Running time needs both samples running. Seconds are truncated, so a gap of 10.9 s
            // credits 10 s, and a gap of 31 s credits nothing.
            var runningSeconds = credited && live.Running && sample.Running ? (int)gap.TotalSeconds : 0;
            // Player time is credited only across two consecutive samples with reliable counts,
            // at the count the earlier of them read.
            var playerSeconds = credited && live.OnlineCount is > 0 && sample.ReliableOnlineCount.HasValue
                ? live.OnlineCount.Value * (int)gap.TotalSeconds
                : 0;
            // Player time uses the earlier sample's count. With 3 online and a 20 s gap, that is
            // 60 player-seconds. The peak uses this sample's count, and an unreliable count passes
            // 0, which can never lower a peak.
            working.AddToHour(sample.AtUtc, runningSeconds, playerSeconds, sample.ReliableOnlineCount ?? 0);

            // A stopped server ends every open session at this sample.
            if (!sample.Running)
            {
                working.CloseSessions(live.OpenSessions, sample.AtUtc);
                live.OpenSessions.Clear();
            }
            else if (sample.ReliableRoster is not null)
            {
                // Players missing from a reliable roster leave at this sample; new names join at it.
                var present = sample.ReliableRoster
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .Select(name => PlayerKey(sample.ProfileId, name)).ToHashSet(StringComparer.Ordinal);

                var departed = live.OpenSessions.Where(pair => !present.Contains(pair.Key)).ToArray();
                working.CloseSessions(departed, sample.AtUtc);
                foreach (var pair in departed)
                {
                    live.OpenSessions.Remove(pair.Key);
                }

                foreach (var key in present)
                {
                    live.OpenSessions.TryAdd(key, sample.AtUtc); // keeps the first sighting
                }
            }

            // A stall is recorded once, when first sampled.
            if (sample.StallSinceUtc is { } started
                && sample.Running
                && live.StallSinceUtc != started
                && !working.HasEvent(ServerHistoryEventKind.StallWarning, started))
            {
                // The duration stays empty until the stall clears.
                working.AddEvent(new ServerHistoryEvent(started, ServerHistoryEventKind.StallWarning, null));
            }

            // A stall that has ended gets its duration once: measured to this sample, or to the last
            // sample before a gap that credited none.
            if (live.StallSinceUtc is { } wasStarted && sample.StallSinceUtc != wasStarted)
            {
                // Example: a stall starts at 12:00:00, the last sample is at 12:00:20, and the
                // next comes at 12:05:00 after an uncredited gap. The stall ends at 12:00:20 and
                // is recorded as 20 s.
                var ended = credited ? sample.AtUtc : live.LastSampleUtc;
                var seconds = (int)Math.Clamp((ended - wasStarted).TotalSeconds, 0, int.MaxValue);
                // This fills only a missing duration, so a value written by
                // RecordStallClearedAsync is kept.
                working.UpdateEvent(ServerHistoryEventKind.StallWarning, wasStarted,
                    item => item.DurationSeconds is null ? item with { DurationSeconds = seconds } : item);
            }

            // Live state is updated last, because every check above compares against the previous
            // sample.
            live.StallSinceUtc = sample.StallSinceUtc;
            live.LastSampleUtc = sample.AtUtc;
            live.Running = sample.Running;
            live.OnlineCount = sample.ReliableOnlineCount;
            _live[sample.ProfileId] = live;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Records one lifecycle or problem event at its moment and writes the profile's document at once.</summary>
    public async Task RecordEventAsync(Guid profileId, string? displayName, string? packageId, ServerHistoryEventKind kind,
        DateTimeOffset atUtc, int? durationSeconds, CancellationToken cancellationToken = default, string? detail = null)
    {
        if (profileId == Guid.Empty)
        {
            return;
        }

        // The gate wait is inside this try, but only I/O and access failures are caught.
        // Cancellation still reaches the caller.
        try
        {
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var working = await GetWorkingUnderLockAsync(profileId, cancellationToken).ConfigureAwait(false);
                working.Rename(displayName, packageId);
                // A negative duration is stored as 0. The detail is trimmed and kept to at most
                // 200 characters.
                working.AddEvent(new ServerHistoryEvent(atUtc, kind, durationSeconds is { } seconds ? Math.Max(0, seconds) : null, Bound(detail)));
                // A failed write here is logged below, and the event stays in memory to be written
                // by a later flush.
                await WriteUnderLockAsync(working, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _gate.Release();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning("A {Kind} history event could not be saved ({FailureType})", kind, ex.GetType().Name);
        }
    }

    /// <summary>Records the start of a stall, or fills in the reason of one already recorded, and writes at once.</summary>
    public Task RecordStallStartedAsync(Guid profileId, string? displayName, string? packageId, DateTimeOffset sinceUtc, string? reason, CancellationToken cancellationToken = default)
        => UpdateEventsAsync(profileId, displayName, packageId, working =>
        {
            // One event, rewritten: a stall already recorded must not leave a second copy.
            if (!working.UpdateEvent(ServerHistoryEventKind.StallWarning, sinceUtc,
                item => item with { Detail = item.Detail ?? Bound(reason) }))
            {
                working.AddEvent(new ServerHistoryEvent(sinceUtc, ServerHistoryEventKind.StallWarning, null, Bound(reason)));
            }
        }, cancellationToken);

    public Task RecordStallClearedAsync(Guid profileId, DateTimeOffset sinceUtc, DateTimeOffset clearedUtc, CancellationToken cancellationToken = default)
        => UpdateEventsAsync(profileId, null, null, working =>
        {
            // Example: a stall from 12:00:00 to 12:01:30 lasts 90 s. A clear time before the start
            // gives 0.
            var seconds = (int)Math.Clamp((clearedUtc - sinceUtc).TotalSeconds, 0, int.MaxValue);
            if (!working.UpdateEvent(ServerHistoryEventKind.StallWarning, sinceUtc,
                item => item with { DurationSeconds = seconds }))
            {
                // A clear arriving without a recorded start still leaves one Stalled event, with
                // its duration.
                working.AddEvent(new ServerHistoryEvent(sinceUtc, ServerHistoryEventKind.StallWarning, seconds));
            }
        }, cancellationToken);

    private async Task UpdateEventsAsync(Guid profileId, string? displayName, string? packageId,
        Action<Working> change, CancellationToken cancellationToken)
    {
        if (profileId == Guid.Empty)
        {
            return;
        }

        try
        {
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var working = await GetWorkingUnderLockAsync(profileId, cancellationToken).ConfigureAwait(false);
                working.Rename(displayName, packageId);
                change(working);
                await WriteUnderLockAsync(working, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _gate.Release();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning("A stall history event could not be saved ({FailureType})", ex.GetType().Name);
        }
    }

    private static string? Bound(string? detail)
    {
        // Whitespace-only text is stored as no detail.
        var value = detail?.Trim();
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }

        return value.Length <= 200 ? value : value[..200];
    }

    /// <summary>Persists working copies once per <see cref="FlushInterval"/>, or at once when forced; a profile whose document never changed is skipped.</summary>
    public async Task FlushAsync(CancellationToken cancellationToken, bool force = false)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var now = timeProvider.GetUtcNow();
            // The first call always writes, since no flush time is known yet.
            if (!force && _lastFlushUtc is { } last && now - last < FlushInterval)
            {
                return;
            }

            // The flush time is set before writing, so a failed profile is retried only after the
            // next interval, unless forced.
            _lastFlushUtc = now;
            foreach (var working in _working.Values.Where(item => item.Dirty).ToArray())
            {
                try
                {
                    await WriteUnderLockAsync(working, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    logger.LogWarning("Server history could not be saved ({FailureType})", ex.GetType().Name);
                }
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Every profile's document, including those on disk not yet loaded. <see cref="HostProfileId"/> arrives separately.</summary>
    public async Task<(IReadOnlyList<ServerHistoryDocument> Servers, ServerHistoryDocument? Host)> GetAllAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Every file in the directory, loaded or not: a server not sampled this run still has history.
            if (Directory.Exists(paths.ServerHistoryDirectory))
            {
                foreach (var file in Directory.EnumerateFiles(paths.ServerHistoryDirectory, "*.json"))
                {
                    if (Guid.TryParseExact(Path.GetFileNameWithoutExtension(file), "D", out var id))
                    {
                        // Loading caches each profile as a side effect, so it is included in the
                        // loop below.
                        await GetWorkingUnderLockAsync(id, cancellationToken).ConfigureAwait(false);
                    }
                }
            }

            var now = timeProvider.GetUtcNow();
            var servers = new List<ServerHistoryDocument>();
            ServerHistoryDocument? host = null;
            foreach (var working in _working.Values)
            {
                // Retention is applied to this copy only; the working copy and the disk stay as
                // they are.
                var document = working.ToDocument(now);

                // A player still on the sampler's roster is not in the file yet; the view includes
                // their open session up to now.
                if (_live.TryGetValue(working.ProfileId, out var live) && live.OpenSessions.Count > 0)
                {
                    document = document with
                    {
                        Sessions = document.Sessions.Concat(live.OpenSessions.Select(
                            pair => new PlayerSessionRecord(pair.Key, pair.Value, now))).ToArray()
                    };
                }

                // Sampling never reaches the host profile, so its document comes only from
                // recorded events or an existing file.
                if (working.ProfileId == HostProfileId)
                {
                    host = document;
                }
                else
                {
                    servers.Add(document);
                }
            }

            return (servers, host);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Applies retention to every history file on disk. A profile left empty with no open session has its file deleted.</summary>
    public async Task PruneAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!Directory.Exists(paths.ServerHistoryDirectory))
            {
                return;
            }

            var now = timeProvider.GetUtcNow();

            // Every file on disk, loaded or not.
            foreach (var file in Directory.EnumerateFiles(paths.ServerHistoryDirectory, "*.json").ToArray())
            {
                if (!Guid.TryParseExact(Path.GetFileNameWithoutExtension(file), "D", out var id))
                {
                    // Only file names that parse as a "D" format Guid are profiles.
                    continue; // temporary write files and other residue stay untouched
                }

                try
                {
                    var working = await GetWorkingUnderLockAsync(id, cancellationToken).ConfigureAwait(false);
                    if (working.ToDocument(now).IsEmpty)
                    {
                        // A profile with an open session keeps its file: that session is still to be written.
                        if (!_live.TryGetValue(id, out var live) || live.OpenSessions.Count == 0)
                        {
                            // The file is deleted before the cache entry is dropped. If deletion
                            // throws, the profile stays loaded.
                            File.Delete(file);
                            _working.Remove(id);
                            continue;
                        }
                    }

                    // Every non-empty file is rewritten, dirty or not, so retention reaches
                    // profiles that were not sampled.
                    await WriteUnderLockAsync(working, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    logger.LogWarning("Server history pruning skipped one file ({FailureType})", ex.GetType().Name);
                }
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Names are trimmed and upper-cased before hashing, so "alice " and "ALICE" on the same server
    /// share one key, while the same name on another server gets a different key. The first 12
    /// bytes of the SHA-256 give a 24-character hex key, and sessions store only this key, never
    /// the name.
    /// </summary>
    internal static string PlayerKey(Guid profileId, string name) => Convert.ToHexStringLower(
        SHA256.HashData(Encoding.UTF8.GetBytes($"peldedex-history-v1\n{profileId:D}\n{name.Trim().ToUpperInvariant()}"))[..12]);

    private string PathFor(Guid profileId) => Path.Combine(paths.ServerHistoryDirectory, profileId.ToString("D") + ".json");

    /// <summary>Returns the persisted document only when it is well formed; unreadable stats must not stop Peldedex, and corrupt history is safer as an empty rebuild.</summary>
    private async Task<Working> GetWorkingUnderLockAsync(Guid profileId, CancellationToken cancellationToken)
    {
        if (_working.TryGetValue(profileId, out var cached))
        {
            return cached;
        }

        ServerHistoryDocument? loaded = null;
        var path = PathFor(profileId);
        try
        {
            var file = new FileInfo(path);
            // An oversized or missing file is not read, and this profile starts empty. The next
            // write of this profile replaces that file.
            if (file.Exists && file.Length <= MaximumFileBytes)
            {
                loaded = await _json.ReadAsync<ServerHistoryDocument>(path, cancellationToken).ConfigureAwait(false);
                // Only schema version 1, written for this same profile and with all three lists
                // present, is accepted. Anything else starts empty.
                if (loaded?.SchemaVersion != 1 || loaded.ProfileId != profileId
                    || loaded.Hours is null || loaded.Sessions is null || loaded.Events is null)
                {
                    loaded = null;
                }
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException or IOException or UnauthorizedAccessException)
        {
            logger.LogWarning("Server history for one server was unreadable and starts again ({FailureType})", ex.GetType().Name);
            loaded = null;
        }

        var now = timeProvider.GetUtcNow();
        var pruned = loaded is not null
            ? ServerHistoryRetention.Prune(loaded, now)
            : new ServerHistoryDocument { ProfileId = profileId, TrackingStartedUtc = now };

        // A document that lost its marker is not rewritten as though its history starts today: the
        // oldest record still standing tells since when this server has had one.
        if (pruned.TrackingStartedUtc is null)
        {
            // The oldest record is looked up in the document as loaded, before retention, so
            // records already dropped still date the start.
            pruned = pruned with { TrackingStartedUtc = loaded is null ? now : ServerHistoryRetention.TrackingSince(loaded) ?? now };
        }

        var working = new Working(pruned);
        _working[profileId] = working;
        return working;
    }

    private async Task WriteUnderLockAsync(Working working, CancellationToken cancellationToken)
    {
        // Retention is not deferred to PruneAsync: every write of a dirty document applies it here first.
        var document = working.ToDocument(timeProvider.GetUtcNow());
        // The pruned copy becomes the working copy before the write. If the write throws, Dirty
        // stays set and the next flush tries again.
        working.Replace(document);
        await _json.WriteAsync(PathFor(working.ProfileId), document, cancellationToken).ConfigureAwait(false);
        working.Dirty = false;
    }
}
