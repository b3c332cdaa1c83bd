/*
 * Keeps a per-profile archive of player joins and peak online counts grouped by local calendar
 * day, and separately tracks since when each currently listed player has been online.
 * PlayerActivityHistoryStore runs every read and write under one semaphore, loads each profile's
 * document once into an in-memory cache, merges new joins and a peak into days inside a 365-day
 * window, and writes the whole document back only when something changed. PlayerOnlineSinceTracker
 * keeps only the latest name-to-arrival map per profile in memory and stamps each snapshot with
 * arrival times taken from its recent events, the previous map, or the sample time.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Peldedex.Core.Ipc;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;

namespace Peldedex.Service.Supervisor;

/// <summary>One historical player observation.</summary>
internal sealed record PlayerActivityObservation(
    DateTimeOffset OccurredAtUtc,
    string PlayerId,
    string PlayerName);

/// <summary>Portable player identity used by a historical day.</summary>
internal sealed record PlayerActivityIdentityRecord(
    string OpaquePlayerId,
    string PlayerName);

/// <summary>One portable, timezone-normalized profile day.</summary>
internal sealed record PlayerActivityDayRecord
{
    public required DateOnly Date { get; init; }

    public int Connections { get; init; }

    /// <summary>
    /// Stays null for days that only received joins, because RecordAsync sets it only when a
    /// reliable online count is passed.
    /// </summary>
    public int? PeakOnlinePlayers { get; init; }

    /// <summary>
    /// When written by RecordAsync, keyed uniquely by opaque id and sorted by name ignoring case.
    /// </summary>
    public IReadOnlyList<PlayerActivityIdentityRecord> Players { get; init; } = [];
}

/// <summary>The profile-scoped historical document.</summary>
internal sealed record PlayerActivityHistoryDocument
{
    /// <summary>
    /// GetUnderLockAsync rejects any stored document whose version is not 1.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;

    public Guid ProfileId { get; init; }

    public DateTimeOffset UpdatedAtUtc { get; init; }

    public IReadOnlyList<PlayerActivityDayRecord> Days { get; init; } = [];
}

/// <summary>
/// Owns the profile-local player-activity archive. Callers observe and present the returned DTO with
/// client-local time; this store never persists a relative age.
/// </summary>
internal sealed class PlayerActivityHistoryStore
{
    /// <summary>
    /// The window includes today: with today as day D, the cutoff is D minus 364, so days D-364
    /// through D are kept.
    /// </summary>
    internal const int RetentionDays = 365;
    private const int MaximumConnectionsPerDay = 100_000;
    private const int MaximumPlayersPerDay = 10_000;

    private readonly PeldedexPaths _paths;
    private readonly TimeProvider _timeProvider;
    private readonly AtomicJsonStore _json = new();
    /// <summary>
    /// Guards both _cache, a plain Dictionary, and the profile files; GetUnderLockAsync must only
    /// run while this is held.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Dictionary<Guid, PlayerActivityHistoryDocument> _cache = [];

    public PlayerActivityHistoryStore(PeldedexPaths paths, TimeProvider timeProvider)
    {
        _paths = paths;
        _timeProvider = timeProvider;
    }

    public async Task<PlayerActivityHistoryDocument> GetAsync(Guid profileId, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await GetUnderLockAsync(profileId, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Records join observations and, when a reliable online count is given, today's peak. Days outside
    /// the retention window are dropped.
    /// </summary>
    public async Task<PlayerActivityHistoryDocument> RecordAsync(
        Guid profileId,
        IReadOnlyList<PlayerActivityObservation> joins,
        int? reliableOnlineCount,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            PlayerActivityHistoryDocument document = await GetUnderLockAsync(profileId, cancellationToken)
                .ConfigureAwait(false);
            DateTimeOffset observedAtUtc = _timeProvider.GetUtcNow();
            DateTimeOffset localNow = _timeProvider.GetLocalNow();
            // Days are bucketed by the provider's local calendar, not UTC, so stored dates follow
            // the machine's time zone.
            DateOnly today = DateOnly.FromDateTime(localNow.DateTime);
            DateOnly cutoff = today.AddDays(-(RetentionDays - 1));

            Dictionary<DateOnly, PlayerActivityDayRecord> days = document.Days
                .Where(day => day.Date >= cutoff && day.Date <= today)
                .ToDictionary(day => day.Date);
            // Pruning alone counts as a change, so a document that only lost old or future-dated
            // days is still rewritten.
            bool changed = days.Count != document.Days.Count;

            // Each join is converted to the provider's local zone before its date is taken, so a
            // late UTC join can fall on the next local day.
            foreach (IGrouping<DateOnly, PlayerActivityObservation> group in joins
                .GroupBy(join => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(
                    join.OccurredAtUtc,
                    _timeProvider.LocalTimeZone).DateTime)))
            {
                // Joins whose local date is outside the window are ignored rather than creating a
                // new day.
                if (group.Key < cutoff || group.Key > today)
                {
                    continue;
                }

                days.TryGetValue(group.Key, out PlayerActivityDayRecord? existing);
                // Rebuilding from the stored day lets a repeat join overwrite its entry instead of
                // adding a duplicate.
                Dictionary<string, PlayerActivityIdentityRecord> players = (existing?.Players ?? [])
                    .ToDictionary(player => player.OpaquePlayerId, StringComparer.Ordinal);

                foreach (PlayerActivityObservation join in group)
                {
                    string opaquePlayerId = CreateOpaquePlayerId(profileId, join.PlayerId);
                    // Once 10,000 distinct players are stored, new ids are dropped, but known ids
                    // still update, so the latest seen name wins.
                    if (players.Count < MaximumPlayersPerDay || players.ContainsKey(opaquePlayerId))
                    {
                        players[opaquePlayerId] = new PlayerActivityIdentityRecord(
                            opaquePlayerId,
                            BoundName(join.PlayerName));
                    }
                }

                // Connections counts every join, repeats of one player included, capped at
                // 100,000: a stored 99,998 plus 5 joins gives 100,000.
                days[group.Key] = new PlayerActivityDayRecord
                {
                    Date = group.Key,
                    Connections = Math.Min(
                        MaximumConnectionsPerDay,
                        (existing?.Connections ?? 0) + group.Count()),
                    PeakOnlinePlayers = existing?.PeakOnlinePlayers,
                    Players = players.Values.OrderBy(player => player.PlayerName, StringComparer.OrdinalIgnoreCase)
                        .ToArray()
                };
                changed = true;
            }

            if (reliableOnlineCount is int online)
            {
                days.TryGetValue(today, out PlayerActivityDayRecord? currentDay);
                // Negative counts become 0 and the peak never falls: stored 7 with online 5 keeps
                // 7 and changes nothing, while a null peak with online 0 becomes 0 and is written.
                int peak = Math.Max(currentDay?.PeakOnlinePlayers ?? 0, Math.Max(0, online));
                if (currentDay is null || currentDay.PeakOnlinePlayers != peak)
                {
                    // If today has no record yet, this creates one with no connections and no
                    // players.
                    days[today] = new PlayerActivityDayRecord
                    {
                        Date = today,
                        Connections = currentDay?.Connections ?? 0,
                        PeakOnlinePlayers = peak,
                        Players = currentDay?.Players ?? []
                    };
                    changed = true;
                }
            }

            if (!changed)
            {
                // Returns the cached instance without touching disk.
                return document;
            }

            PlayerActivityHistoryDocument updated = document with
            {
                ProfileId = profileId,
                UpdatedAtUtc = observedAtUtc,
                Days = days.Values.OrderBy(day => day.Date).ToArray()
            };
            // The file is written before the cache is updated, so if the write throws the cache
            // keeps the previous document.
            await _json.WriteAsync(_paths.GetPlayerActivityPath(profileId), updated, cancellationToken)
                .ConfigureAwait(false);
            _cache[profileId] = updated;
            return updated;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<PlayerActivityHistoryDocument> GetUnderLockAsync(
        Guid profileId,
        CancellationToken cancellationToken)
    {
        // After the first load the file is never reread for this profile; all later state comes
        // from memory.
        if (_cache.TryGetValue(profileId, out PlayerActivityHistoryDocument? cached))
        {
            return cached;
        }

        PlayerActivityHistoryDocument? read = await _json.ReadAsync<PlayerActivityHistoryDocument>(
            _paths.GetPlayerActivityPath(profileId),
            cancellationToken).ConfigureAwait(false);
        // A mismatched document is thrown out without caching, so each later call rereads the file
        // and throws again.
        if (read is not null && (read.SchemaVersion != 1 || read.ProfileId != profileId))
        {
            throw new InvalidDataException("The portable player-activity history has an invalid identity or schema.");
        }
        // A null read yields an empty document that is cached but not saved until RecordAsync has
        // a change.
        read ??= new PlayerActivityHistoryDocument
        {
            ProfileId = profileId,
            UpdatedAtUtc = _timeProvider.GetUtcNow()
        };
        _cache[profileId] = read;
        return read;
    }

    /// <summary>
    /// Hashes the profile id with the trimmed, upper-cased player id, so ids differing only in case
    /// or spacing match, while one player gets different ids across profiles; the result is 64
    /// uppercase hex characters.
    /// </summary>
    internal static string CreateOpaquePlayerId(Guid profileId, string playerId)
    {
        string normalized = playerId.Trim().ToUpperInvariant();
        return Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes($"{profileId:D}|{normalized}")));
    }

    /// <summary>
    /// Empty names or names with any control character become a placeholder; others are cut to 128
    /// UTF-16 characters.
    /// </summary>
    private static string BoundName(string value)
    {
        string clean = value.Trim();
        if (clean.Length == 0 || clean.Any(char.IsControl))
        {
            return "Unknown player";
        }

        return clean.Length <= 128 ? clean : clean[..128];
    }
}

/// <summary>
/// Preserves an arrival time for a currently online roster entry without subscribing to an unbounded
/// append-only product event stream. The values stay raw UTC timestamps for clients to localize.
/// </summary>
internal sealed class PlayerOnlineSinceTracker
{
    /// <summary>
    /// Each profile's map is replaced as a whole on every roster, never edited in place.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, IReadOnlyDictionary<string, DateTimeOffset>> _since = new();

    internal PlayerActivitySnapshot Attach(
        Guid profileId,
        PlayerActivitySnapshot activity,
        DateTimeOffset sampledAt)
    {
        ArgumentNullException.ThrowIfNull(activity);
        // An unreliable roster leaves earlier arrival times intact unless the count reliably shows
        // an empty server.
        if (!activity.HasReliableRoster)
        {
            if (activity.IsReliable && activity.OnlineCount == 0)
            {
                _since.TryRemove(profileId, out _);
            }
            return activity with { OnlineSinceUtc = null };
        }

        // Blank names are dropped and duplicates merged with case-sensitive comparison.
        string[] names = activity.OnlinePlayerNames
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (names.Length == 0)
        {
            _since.TryRemove(profileId, out _);
            return activity with { OnlineSinceUtc = null };
        }

        // Building current fresh drops players no longer listed, so a returning player gets a new
        // arrival time.
        IReadOnlyDictionary<string, DateTimeOffset> previous = _since.GetValueOrDefault(profileId)
            ?? new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
        var current = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
        foreach (string name in names)
        {
            // Only the last matching entry in list order counts.
            PlayerActivityEvent? latestEvent = activity.RecentEvents.LastOrDefault(item =>
                string.Equals(item.PlayerName, name, StringComparison.Ordinal));
            // A join event at or before the sample wins, e.g. joined 10:00 sampled 10:05 gives
            // 10:00; otherwise the previous time is kept, or the sample time for a newcomer.
            current[name] = latestEvent is { Activity: "Joined", OccurredAtUtc: { } joinedAt }
                && joinedAt <= sampledAt
                ? joinedAt
                : previous.TryGetValue(name, out DateTimeOffset existing) ? existing : sampledAt;
        }

        _since[profileId] = current;
        return activity with { OnlineSinceUtc = current };
    }

    /// <summary>
    /// Clears the profile's map so the next roster starts every arrival from scratch.
    /// </summary>
    internal void Forget(Guid profileId) => _since.TryRemove(profileId, out _);
}
