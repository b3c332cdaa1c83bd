/*
 * Keeps a day-by-day record of player joins and peak online counts for each profile, stored as one
 * JSON document per profile through an atomic store. Both public methods take the same
 * single-permit semaphore and read through GetUnderLockAsync, which loads a document from disk on
 * first use and caches it, so reads and merges for all profiles run one at a time. RecordAsync
 * drops days outside the retention window, folds new joins into their local calendar day and
 * raises today's peak. It writes and recaches only when something changed. Player ids are stored
 * as per-profile SHA-256 hashes, and names are trimmed and length-bounded.
 */
using System.Security.Cryptography;
using System.Text;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;

namespace Peldedex.Service;

internal sealed class PlayerActivityHistoryStore
{
    /// <summary>
    /// Window length in local calendar days, today included; RecordAsync derives its cutoff from
    /// it.
    /// </summary>
    internal const int RetentionDays = 365;
    /// <summary>
    /// Daily connection totals saturate at this value instead of growing further.
    /// </summary>
    private const int MaximumConnectionsPerDay = 100_000;
    /// <summary>
    /// Once a day holds this many distinct players, joins from new players are not added, but
    /// players already listed still get their name refreshed.
    /// </summary>
    private const int MaximumPlayersPerDay = 10_000;
    private readonly AtomicJsonStore _json = new();
    private readonly PeldedexPaths _paths;
    /// <summary>
    /// Single permit: all cache and file access goes through this gate, so GetUnderLockAsync must
    /// only be called while it is held.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Documents already loaded or written, keyed by profile id; the cached object itself is handed
    /// back to callers.
    /// </summary>
    private readonly Dictionary<Guid, PlayerActivityHistoryDocument> _cache = [];
    private readonly TimeProvider _timeProvider;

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

    public async Task<PlayerActivityHistoryDocument> RecordAsync(
        Guid profileId,
        IReadOnlyList<PlayerActivityObservation> joins,
        int? reliableOnlineCount,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var current = await GetUnderLockAsync(profileId, cancellationToken).ConfigureAwait(false);
            var now = _timeProvider.GetUtcNow();
            var localNow = _timeProvider.GetLocalNow();
            var today = DateOnly.FromDateTime(localNow.DateTime);
            // With today as day D, the cutoff is D minus 364, so cutoff through today spans
            // exactly 365 days inclusive.
            var cutoff = today.AddDays(-(RetentionDays - 1));
            var days = current.Days
                .Where(day => day.Date >= cutoff && day.Date <= today)
                .ToDictionary(day => day.Date);

            // Pruning alone counts as a change, so expired days are removed from disk even when no
            // joins arrive.
            var changed = days.Count != current.Days.Count;
            // Joins are grouped by their date in the provider's local time zone, the same basis
            // used for today; groups outside the window are skipped below.
            foreach (var group in joins.GroupBy(join => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(
                join.OccurredAtUtc,
                _timeProvider.LocalTimeZone).DateTime)))
            {
                if (group.Key < cutoff || group.Key > today)
                {
                    continue;
                }

                _ = days.TryGetValue(group.Key, out var existing);
                var players = (existing?.Players ?? [])
                    .ToDictionary(player => player.OpaquePlayerId, StringComparer.Ordinal);
                foreach (var join in group)
                {
                    // The same player under the same profile always hashes to the same key, so
                    // repeated joins update one entry instead of adding another.
                    var opaquePlayerId = CreateOpaquePlayerId(profileId, join.PlayerId);
                    if (players.Count < MaximumPlayersPerDay || players.ContainsKey(opaquePlayerId))
                    {
                        players[opaquePlayerId] = new PlayerActivityIdentityRecord(
                            opaquePlayerId,
                            BoundName(join.PlayerName));
                    }
                }

                // Connections count every join, not distinct players: an existing 5 plus a group
                // of 3 gives 8, capped at the daily maximum; the peak carries over unchanged and
                // players are ordered by name ignoring case.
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

            // A negative count is treated as 0 and the stored peak only rises; today is rewritten
            // only when the peak differs, which includes a day with no peak recorded yet.
            if (reliableOnlineCount is { } reliableCount)
            {
                days.TryGetValue(today, out var existing);
                var reliablePeak = Math.Max(0, reliableCount);
                var peak = Math.Max(existing?.PeakOnlinePlayers ?? 0, reliablePeak);
                if (existing?.PeakOnlinePlayers != peak)
                {
                    days[today] = new PlayerActivityDayRecord
                    {
                        Date = today,
                        Connections = existing?.Connections ?? 0,
                        PeakOnlinePlayers = peak,
                        Players = existing?.Players ?? []
                    };
                    changed = true;
                }
            }

            // Nothing was pruned, merged or raised, so the cached document is returned without a
            // write.
            if (!changed)
            {
                return current;
            }

            var updated = new PlayerActivityHistoryDocument
            {
                ProfileId = profileId,
                UpdatedAtUtc = now,
                Days = days.Values.OrderBy(day => day.Date).ToArray()
            };
            // The file is written before the cache is replaced, so if the write throws the cache
            // still holds the previous document.
            await _json.WriteAsync(
                _paths.GetPlayerActivityPath(profileId),
                updated,
                cancellationToken).ConfigureAwait(false);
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
        if (_cache.TryGetValue(profileId, out var cached))
        {
            return cached;
        }

        var document = await _json.ReadAsync<PlayerActivityHistoryDocument>(
            _paths.GetPlayerActivityPath(profileId),
            cancellationToken).ConfigureAwait(false);
        // A file with another schema version or profile id is rejected rather than merged; a
        // missing file becomes an empty document that is cached but not written until RecordAsync
        // has a change.
        if (document is not null
            && (document.SchemaVersion != 1 || document.ProfileId != profileId))
        {
            throw new InvalidDataException("The portable player-activity history has an invalid identity or schema.");
        }

        document ??= new PlayerActivityHistoryDocument
        {
            ProfileId = profileId,
            UpdatedAtUtc = _timeProvider.GetUtcNow()
        };
        _cache[profileId] = document;
        return document;
    }
    internal static string CreateOpaquePlayerId(Guid profileId, string playerId)
    {
        // Trimming and upper-casing first make " abc " and "ABC" hash alike; prefixing the profile
        // id gives one player a different 64-character hex id under each profile.
        var normalized = playerId.Trim().ToUpperInvariant();
        var bytes = Encoding.UTF8.GetBytes($"{profileId:D}|{normalized}");
        return Convert.ToHexString(SHA256.HashData(bytes));
    }

    private static string BoundName(string value)
    {
        // Blank names or names with any control character get a fixed placeholder; other names are
        // cut to their first 128 characters.
        var trimmed = value.Trim();
        if (trimmed.Length == 0
            || trimmed.Any(char.IsControl))
        {
            return "Unknown player";
        }

        return trimmed.Length <= 128 ? trimmed : trimmed[..128];
    }
}
