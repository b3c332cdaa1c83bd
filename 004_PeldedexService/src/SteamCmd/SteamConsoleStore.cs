/*
 * Keeps a bounded in-memory list of SteamCMD console sessions and links them to activity items,
 * either through an explicit activity map or by matching profile and time windows. Sessions
 * written to disk as JSON archive records are loaded lazily, once, and searched alongside live
 * ones. Reads merge one or more sessions into a single result whose combined session id changes
 * only when the set of sessions or its total line count changes. All access to the live list, the
 * activity map and the archive cache goes through one lock.
 */
using System.Text.Json;
using Peldedex.Core.Activity;
using Peldedex.Core.Ipc;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.Serialization;

namespace Peldedex.Service.SteamCmd;

internal sealed partial class SteamConsoleStore
{
    /// <summary>
    /// Cap on live sessions; each Begin evicts down to this count.
    /// </summary>
    internal const int MaximumSessions = 12;
    internal const int MaximumArchived = 100;
    private static readonly TimeSpan OverlapTolerance = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Set one day longer than the activity store's retention.
    /// </summary>
    private static readonly TimeSpan ArchiveRetention = PeldedexActivityStore.Retention + TimeSpan.FromDays(1);
    private readonly TimeProvider _time;
    private readonly IReadOnlyList<(string Path, string Display)> _hiddenPaths;
    private readonly string _archiveDirectory;
    private readonly object _gate = new();
    private readonly List<SteamConsoleSession> _sessions = [];
    /// <summary>
    /// Explicit activity-to-session links, consulted before any time-window matching.
    /// </summary>
    private readonly Dictionary<Guid, SteamConsoleSession> _byActivity = [];
    /// <summary>
    /// Null until Archived first runs; after that it holds the cached archive list.
    /// </summary>
    private List<SteamConsoleArchiveRecord>? _archived;

    internal SteamConsoleStore(PeldedexPaths paths, TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _time = timeProvider ?? TimeProvider.System;
        _hiddenPaths = HiddenPaths(paths);
        _archiveDirectory = Path.Combine(paths.DataDirectory, "State", "SteamConsoles");
    }

    private static IReadOnlyList<(string Path, string Display)> HiddenPaths(PeldedexPaths paths)
    {
        var result = new List<(string, string)>(2);
        var root = Path.TrimEndingDirectorySeparator(paths.RootDirectory);
        // A length of three or less skips very short roots such as a bare drive root ("C:\"),
        // which would otherwise be replaced in far too many paths.
        if (root.Length > 3)
        {
            result.Add((root, "<Peldedex>"));
        }

        var user = Path.TrimEndingDirectorySeparator(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        if (user.Length > 3)
        {
            result.Add((user, "<user>"));
        }

        return result;
    }

    internal SteamConsoleSession Begin(Guid profileId, SteamConsoleKind kind, IReadOnlyCollection<string> exactSecrets)
    {
        // The session is created outside the lock and is handed the store's Archive method as a
        // callback.
        var session = new SteamConsoleSession(profileId, kind, exactSecrets, _hiddenPaths, _time, Archive);
        lock (_gate)
        {
            _sessions.Add(session);
            while (_sessions.Count > MaximumSessions)
            {
                // Eviction removes the earliest-added session that has ended; if every session is
                // still running, the earliest-added one is dropped even though it is live.
                var oldest = _sessions.FirstOrDefault(static session => session.EndedAtUtc is not null) ?? _sessions[0];
                _sessions.Remove(oldest);
                // The keys are copied to an array first so the dictionary is not modified while it
                // is being enumerated.
                foreach (var pair in _byActivity.Where(pair => pair.Value == oldest).Select(pair => pair.Key).ToArray())
                    _byActivity.Remove(pair);
            }
        }

        return session;
    }

    internal SteamConsoleSession? FindForProfile(Guid profileId)
    {
        lock (_gate)
        {
            // Returns the most recently begun game-install session for the profile, running or
            // ended.
            return _sessions.LastOrDefault(session => session.ProfileId == profileId && session.Kind == SteamConsoleKind.GameInstall);
        }
    }

    internal SteamConsoleSession? FindForActivity(PeldedexActivityItem activity)
    {
        ArgumentNullException.ThrowIfNull(activity);
        lock (_gate)
        {
            // An explicit link wins over any time-window guess.
            if (_byActivity.TryGetValue(activity.ActivityId, out var attached))
            {
                return attached;
            }

            var now = _time.GetUtcNow();
            // A running session is treated as ending now, so it matches any activity that is still
            // in progress.
            return _sessions.LastOrDefault(session => Overlaps(activity, session.ProfileId, session.Kind, session.StartedAtUtc, session.EndedAtUtc ?? now, now));
        }
    }

    internal IReadOnlyList<SteamConsoleSession> FindAllForActivity(PeldedexActivityItem activity)
    {
        ArgumentNullException.ThrowIfNull(activity);
        var now = _time.GetUtcNow();
        List<SteamConsoleSession> found;
        List<SteamConsoleArchiveRecord> records;
        lock (_gate)
        {
            found = _sessions
                .Where(session => (_byActivity.TryGetValue(activity.ActivityId, out var attached) && attached == session) ||
                                  Overlaps(activity, session.ProfileId, session.Kind, session.StartedAtUtc, session.EndedAtUtc ?? now, now))
                .ToList();
            // Archived records already represented by a live session with the same SessionId are
            // skipped so that no run appears twice.
            records = Archived()
                .Where(record => found.All(session => session.SessionId != record.SessionId) &&
                                 (record.ActivityIds.Contains(activity.ActivityId) ||
                                  Overlaps(activity, record.ProfileId, record.Kind, record.StartedAtUtc, record.EndedAtUtc, now)))
                .ToList();
        }

        // Restoring happens outside the lock because it works only on the copied records.
        found.AddRange(records.Select(record => SteamConsoleSession.Restore(record, _time)));
        // Sessions without lines are dropped, and the rest are sorted by start time, then by id,
        // so combined output is in a stable order.
        return found
            .Where(static session => session.HasLines)
            .OrderBy(static session => session.StartedAtUtc)
            .ThenBy(static session => session.SessionId)
            .ToArray();
    }

    private static bool Overlaps(PeldedexActivityItem activity, Guid profileId, SteamConsoleKind kind, DateTimeOffset startedAtUtc, DateTimeOffset endedAtUtc, DateTimeOffset now)
    {
        // Only library-update sync and check activities ever match by time; every other operation
        // must be linked explicitly.
        var profileOperation = activity.Operation is PeldedexActivityOperation.SyncLibraryUpdates
            or PeldedexActivityOperation.CheckLibraryUpdates;
        return profileOperation &&
               profileId == activity.ProfileId &&
               kind == SteamConsoleKind.SteamCommand &&
               startedAtUtc <= (activity.CompletedAtUtc ?? now) + OverlapTolerance &&
               endedAtUtc >= activity.StartedAtUtc - OverlapTolerance;
    }

    internal PeldedexActivityReportResult Project(PeldedexActivityReportResult report) =>
        report with
        {
            Activities = report.Activities.Select(activity => HasConsole(activity)
                ? activity with { HasSteamConsole = true }
                : activity).ToArray(),
        };

    private bool HasConsole(PeldedexActivityItem activity)
    {
        // FindForActivity takes the lock itself, so it is called before this method takes the
        // lock.
        var live = FindForActivity(activity);
        if (live is not null && live.HasLines)
            return true;
        var now = _time.GetUtcNow();
        lock (_gate)
        {
            return Archived().Any(record =>
                record.Lines.Count > 0 &&
                (record.ActivityIds.Contains(activity.ActivityId) ||
                 Overlaps(activity, record.ProfileId, record.Kind, record.StartedAtUtc, record.EndedAtUtc, now)));
        }
    }

    internal static SteamConsoleResult Read(SteamConsoleSession? session, SteamConsolePayload payload) =>
        session?.Read(payload.SessionId == session.SessionId ? payload.AfterSequence : 0) ?? SteamConsoleResult.Unavailable;

    internal static SteamConsoleResult ReadForActivity(IReadOnlyList<SteamConsoleSession> sessions, Guid activityId, SteamConsolePayload payload)
    {
        ArgumentNullException.ThrowIfNull(sessions);
        if (sessions.Count == 0) return SteamConsoleResult.Unavailable;
        if (sessions.Count == 1)
            return sessions[0].Read(payload.SessionId == sessions[0].SessionId ? payload.AfterSequence : 0, wholeOperation: true);

        var snapshots = sessions.Select(static session => session.Snapshot()).ToArray();
        // The version is the sum of each session's last sequence, so it grows whenever any session
        // gains lines.
        var version = snapshots.Sum(static snapshot => snapshot.LastSequence);
        var lines = snapshots.SelectMany(static snapshot => snapshot.Lines).ToArray();
        var combinedId = CombinedSessionId(activityId, sessions.Count, version);
        var running = sessions.Any(static session => session.EndedAtUtc is null);
        // If the client already holds this combined id, nothing has changed and no lines are
        // resent. Otherwise it gets the newest 1000 lines, trimmed to 64 KiB.
        IReadOnlyList<string> selected = payload.SessionId == combinedId ? [] : NewestWithin(lines.TakeLast(1000).ToArray(), 65536);
        return new()
        {
            Available = true,
            SessionId = combinedId,
            Running = running,
            StartedAtUtc = sessions[0].StartedAtUtc,
            EndedAtUtc = running ? null : sessions.Max(static session => session.EndedAtUtc),
            FirstSequence = lines.Length - selected.Count + 1,
            LastSequence = lines.Length,
            Lines = selected,
        };
    }

    internal static string[] NewestWithin(IReadOnlyList<string> lines, int maximumBytes)
    {
        var bytes = 0;
        var first = lines.Count;
        for (; first > 0; first--)
        {
            // Each line counts its UTF-8 bytes plus one for a line separator. For example, with a
            // limit of 10 and lines "abc", "defgh", "ij", the totals run 3, then 9, then 13, which
            // exceeds the limit, so only "defgh" and "ij" are kept.
            var next = System.Text.Encoding.UTF8.GetByteCount(lines[first - 1]) + 1;
            // The walk stops at the first line that does not fit, so an oversized newest line
            // gives an empty result.
            if (bytes + next > maximumBytes)
                break;
            bytes += next;
        }

        return lines.Skip(first).ToArray();
    }

    private static Guid CombinedSessionId(Guid activityId, int runs, long version)
    {
        // 16 bytes of activity id, then 4 bytes of run count, then 8 bytes of version. The first
        // 16 bytes of their SHA-256 form a deterministic Guid.
        Span<byte> input = stackalloc byte[28];
        activityId.TryWriteBytes(input);
        BitConverter.TryWriteBytes(input[16..], runs);
        BitConverter.TryWriteBytes(input[20..], version);
        Span<byte> hash = stackalloc byte[32];
        System.Security.Cryptography.SHA256.HashData(input, hash);
        return new(hash[..16]);
    }

    private string ArchivePath(Guid sessionId) => Path.Combine(_archiveDirectory, sessionId.ToString("N") + ".json");

    /// <summary>
    /// Must be called while holding the lock, since it fills and returns the shared cache.
    /// </summary>
    private List<SteamConsoleArchiveRecord> Archived()
    {
        if (_archived is not null)
            return _archived;
        var records = new List<SteamConsoleArchiveRecord>();
        try
        {
            if (Directory.Exists(_archiveDirectory))
            {
                foreach (var path in Directory.EnumerateFiles(_archiveDirectory, "*.json"))
                {
                    try
                    {
                        var info = new FileInfo(path);
                        // Reparse points and files over 256 KiB are skipped before they are read.
                        if ((info.Attributes & FileAttributes.ReparsePoint) != 0 || info.Length > 262_144)
                            continue;
                        var record = JsonSerializer.Deserialize<SteamConsoleArchiveRecord>(File.ReadAllBytes(path), PeldedexJson.Options);
                        // A record is kept only if it has schema 1, non-null lists, a non-empty id
                        // that matches its file name, and no line longer than 512 characters.
                        if (record is { SchemaVersion: 1, Lines: not null, ActivityIds: not null } &&
                            record.SessionId != Guid.Empty &&
                            string.Equals(Path.GetFileNameWithoutExtension(path), record.SessionId.ToString("N"), StringComparison.OrdinalIgnoreCase) &&
                            record.Lines.All(static line => line is not null && line.Length <= 512))
                        {
                            records.Add(record);
                        }
                    }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
                    {
                        // Archives are advisory observations, never service state.
                    }
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }

        // Only the 100 records that ended most recently are kept.
        _archived = records
            .OrderByDescending(static record => record.EndedAtUtc)
            .Take(MaximumArchived)
            .ToList();
        return _archived;
    }
}
