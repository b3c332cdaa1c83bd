/*
 * Turns a game server's log text into a PlayerActivitySnapshot: how many players are online, their
 * names, and the last few join and leave events. There is one parser for Valheim logs and one for
 * Icarus logs. Each parser reads the text line by line against source-generated regexes. It keeps
 * an online map from identity to display name and a short queue of recent events trimmed by
 * AddRecent. TrySetBounded caps how many identities a map holds; reaching the cap sets a flag so
 * the count is reported as unknown. After the scan, server state, whether the log covers the whole
 * run and, for Icarus, a Steam A2S answer decide which snapshot and explanation are returned.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.RegularExpressions;
using Peldedex.Core.Ipc;
using Peldedex.Core.Runtime;

namespace Peldedex.Service;

internal sealed partial class CoreKeeperSupervisor : IAsyncDisposable
{
    /// <summary>
    /// Valheim ties a network identity to a character only by order. A handshake queues the
    /// identity as pending, and the next character-ready line claims it. The pending queue keeps
    /// arrival order while pendingSet gives case-insensitive lookup, so every change must touch
    /// both.
    /// </summary>
    internal static PlayerActivitySnapshot ParseValheimPlayerActivity(string text, bool hasCompleteRunLog, ServerState state)
    {
        ArgumentNullException.ThrowIfNull(text);
        var pending = new Queue<string>();
        var pendingSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var online = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var recent = new Queue<PlayerActivityEvent>();
        bool exceededParserBound = false;
        bool ambiguousReadyWithoutPairedHandshake = false;
        // lastPlayFabReconnect holds the identity named by the latest keep-socket line, which a
        // following RPC timeout removes. recentPlayFabIdentity and its line number hold the last
        // identity seen, so a disconnect line that names no identity can be attributed to it.
        string? lastPlayFabReconnect = null;
        string? recentPlayFabIdentity = null;
        int recentPlayFabIdentityLine = -1;
        // Queue has no removal by value, so the queue is rebuilt without the identity. A miss in
        // pendingSet returns early and skips the rebuild.
        void RemovePending(string identity)
        {
            if (!pendingSet.Remove(identity) || pending.Count == 0) return;
            var retained = pending.Where(candidate => !string.Equals(candidate, identity, StringComparison.OrdinalIgnoreCase)).ToArray();
            pending.Clear();
            foreach (var candidate in retained) pending.Enqueue(candidate);
        }
        // A Left event is emitted only if the identity was online; a pending-only identity
        // disappears silently. The recent-identity tracker is cleared when it points here, so a
        // later disconnect line cannot remove the same player twice.
        void RemoveIdentity(string identity)
        {
            RemovePending(identity);
            if (online.Remove(identity, out var displayName)) AddRecent(recent, new PlayerActivityEvent("Left", displayName, identity));
            if (string.Equals(recentPlayFabIdentity, identity, StringComparison.OrdinalIgnoreCase))
            {
                recentPlayFabIdentity = null;
                recentPlayFabIdentityLine = -1;
            }
        }
        // handshakeLine ends up as the line of the latest player signal (handshake, tracked
        // keep-socket or character-ready). It is compared with noPlayerHeartbeatLine when the
        // start of the run is missing.
        int handshakeLine = -1;
        int noPlayerHeartbeatLine = -1;
        int lineNumber = 0;
        using var reader = new StringReader(text);
        while (reader.ReadLine() is { } line)
        {
            ++lineNumber;
            var handshake = ValheimHandshakeRegex().Match(line);
            if (handshake.Success)
            {
                handshakeLine = lineNumber;
                var identity = handshake.Groups["identity"].Value;
                recentPlayFabIdentity = identity;
                recentPlayFabIdentityLine = lineNumber;
                // A repeated handshake for an identity that is already pending is not queued again
                // and keeps its original position.
                if (!pendingSet.Contains(identity))
                {
                    // At the cap the new identity is not tracked, and the flag makes the final
                    // count unknown. The recent-identity tracker has already been set above, so a
                    // nearby disconnect can still name it.
                    if (pendingSet.Count >= MaximumTrackedPlayerIdentities)
                    {
                        exceededParserBound = true;
                        continue;
                    }
                    pendingSet.Add(identity);
                    pending.Enqueue(identity);
                }
                continue;
            }

            var keepSocket = ValheimPlayFabKeepSocketRegex().Match(line);
            if (keepSocket.Success)
            {
                handshakeLine = lineNumber;
                var identity = keepSocket.Groups["identity"].Value;
                // Keep-socket lines for identities that are neither online nor pending do not arm
                // reconnect tracking. They still count as a player signal through handshakeLine.
                if (!online.ContainsKey(identity) && !pendingSet.Contains(identity)) continue;
                lastPlayFabReconnect = identity;
                recentPlayFabIdentity = identity;
                recentPlayFabIdentityLine = lineNumber;
                continue;
            }

            if (ValheimRpcTimeoutRegex().IsMatch(line))
            {
                // A timeout removes only the identity armed by the last keep-socket line, then
                // disarms it, so a second timeout removes nobody.
                if (lastPlayFabReconnect != null)
                {
                    RemoveIdentity(lastPlayFabReconnect);
                    lastPlayFabReconnect = null;
                }
                continue;
            }
            if (ValheimRpcDisconnectRegex().IsMatch(line))
            {
                if (recentPlayFabIdentity != null && lineNumber - recentPlayFabIdentityLine <= 80)
                    RemoveIdentity(recentPlayFabIdentity);
                continue;
            }

            var character = ValheimCharacterRegex().Match(line);
            // A character ZDOID of 0:0 is not treated as a character becoming ready.
            if (character.Success && character.Groups["zdo"].Value != "0:0")
            {
                handshakeLine = lineNumber;
                // Pairing needs exactly one pending identity. For example, two handshakes followed
                // by one character line cannot be paired, so the count becomes unknown instead of
                // guessed.
                if (pendingSet.Count != 1)
                {
                    ambiguousReadyWithoutPairedHandshake = true;
                    continue;
                }
                string? identity = null;
                // Dequeues until it finds an entry still present in pendingSet and not yet online;
                // other entries are dropped on the way.
                while (pending.Count > 0)
                {
                    string candidate = pending.Dequeue();
                    if (pendingSet.Remove(candidate) && !online.ContainsKey(candidate))
                    {
                        identity = candidate;
                        break;
                    }
                }
                if (identity is null)
                {
                    ambiguousReadyWithoutPairedHandshake = true;
                    continue;
                }
                var displayName = NormalizePlayerName(character.Groups["name"].Value, identity);
                recentPlayFabIdentity = identity;
                recentPlayFabIdentityLine = lineNumber;
                // Joined is recorded only for a newly online identity. A repeat character line for
                // the same identity only refreshes the name.
                if (!online.ContainsKey(identity)) AddRecent(recent, new PlayerActivityEvent("Joined", displayName, identity));
                if (!TrySetBounded(online, identity, displayName, MaximumTrackedPlayerIdentities)) exceededParserBound = true;
                continue;
            }

            if (ValheimZeroConnectionsHeartbeatRegex().IsMatch(line))
            {
                noPlayerHeartbeatLine = lineNumber;
                continue;
            }
            var closedSocket = ValheimSocketClosedRegex().Match(line);
            if (closedSocket.Success) RemoveIdentity(closedSocket.Groups["identity"].Value);
        }
        // The order of checks decides the result: a stopped server reports zero first, then a
        // missing run start, then the identity cap, then ambiguity. Recent events are returned in
        // every case.
        if (state != ServerState.Running)
            return new PlayerActivitySnapshot(0, [], [.. recent], true, "The server is stopped; recent Valheim join and leave evidence is retained from its last run.");
        if (!hasCompleteRunLog)
        {
            if (noPlayerHeartbeatLine > handshakeLine)
                return new PlayerActivitySnapshot(0, [], [.. recent], true, "Derived from Valheim's current Connections 0 server heartbeat after the last observed player signal.");
            return new PlayerActivitySnapshot(null, [], [.. recent], false, "Current Valheim player count is unavailable because the beginning of this run is outside Peldedex's bounded log window.");
        }
        if (exceededParserBound)
            return new PlayerActivitySnapshot(null, [], [.. recent], false, "Current Valheim player count is unavailable because the bounded identity parser reached its safety limit.");
        if (ambiguousReadyWithoutPairedHandshake)
            return new PlayerActivitySnapshot(null, [], [.. recent], false, "Current Valheim player count is unavailable because character-ready evidence could not be bound to exactly one pending closeable handshake identity.");
        return new PlayerActivitySnapshot(
            online.Count,
            [.. online.Values.OrderBy(name => name, StringComparer.OrdinalIgnoreCase)],
            [.. recent],
            true,
            "Derived from Valheim's current-run handshake, character-ready and socket-close log evidence, including reviewed PlayFab reconnect and timeout records.");
    }

    /// <summary>
    /// Icarus players are keyed by numeric user id with ordinal comparison. When a Steam A2S answer
    /// is supplied, its reported count takes precedence over the log.
    /// </summary>
    internal static PlayerActivitySnapshot ParseIcarusPlayerActivity(string text, bool hasCompleteRunLog, ServerState state, SteamA2sPlayers? queryPlayers)
    {
        ArgumentNullException.ThrowIfNull(text);
        var online = new Dictionary<string, string>(StringComparer.Ordinal);
        var recent = new Queue<PlayerActivityEvent>();
        bool exceededParserBound = false;
        using var reader = new StringReader(text);
        while (reader.ReadLine() is { } line)
        {
            var join = IcarusPlayerJoinedRegex().Match(line);
            if (join.Success)
            {
                var playerId = join.Groups["id"].Value;
                var playerName = NormalizePlayerName(join.Groups["name"].Value, playerId);
                // added is read before TrySetBounded changes the map. A repeated join updates the
                // stored name without adding another Joined event.
                bool added = !online.ContainsKey(playerId);
                if (!TrySetBounded(online, playerId, playerName, MaximumTrackedPlayerIdentities))
                    exceededParserBound = true;
                else if (added)
                    AddRecent(recent, new PlayerActivityEvent("Joined", playerName, playerId));
                continue;
            }
            var leave = IcarusPlayerLeftRegex().Match(line);
            if (leave.Success)
            {
                var playerId = leave.Groups["id"].Value;
                // A Left event is recorded even for an id never seen joining, using the "Player
                // <id>" fallback name.
                string? playerName = online.TryGetValue(playerId, out var exactName) ? exactName : "Player " + playerId;
                AddRecent(recent, new PlayerActivityEvent("Left", playerName, playerId));
                _ = online.Remove(playerId);
            }
        }
        if (state != ServerState.Running)
            return new PlayerActivitySnapshot(0, [], [.. recent], true, "The server is stopped; recent Icarus join and leave evidence is retained from its last run.");
        if (queryPlayers is not null)
        {
            // A negative reported count is clamped to zero.
            int playerCount = Math.Max(0, queryPlayers.ReportedCount);
            var queryNames = queryPlayers.Names.Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToArray();
            // Log names are used only when the log covers the whole run and no identity was
            // dropped at the cap.
            var boundedLogNames = hasCompleteRunLog && !exceededParserBound ? online.Values.Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToArray() : [];
            // Query names win if their count matches exactly, then log names. Otherwise the union
            // is taken, truncated to count + 1 so a mismatch stays visible. For example, a count
            // of 3 with a union of 4 names gives 4 names, which the next line turns into no names.
            string[] names = queryNames.Length == playerCount ? queryNames :
                boundedLogNames.Length == playerCount ? boundedLogNames :
                queryNames.Concat(boundedLogNames).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).Take(playerCount + 1).ToArray();
            if (names.Length != playerCount) names = [];
            return new PlayerActivitySnapshot(playerCount, names, [.. recent], true, "Derived from Icarus's current-run connected-player log and localhost Steam A2S player query.");
        }
        // With no A2S answer, the log count is trusted only if the log is complete and under the
        // cap.
        if (!hasCompleteRunLog || exceededParserBound)
            return new PlayerActivitySnapshot(null, [], [.. recent], false, !hasCompleteRunLog
                ? "Current Icarus player count is unavailable because the beginning of this run is outside Peldedex's bounded log window and Steam A2S did not answer."
                : "Current Icarus player count is unavailable because the bounded identity parser reached its safety limit.");
        return new PlayerActivitySnapshot(
            online.Count,
            [.. online.Values.Order(StringComparer.OrdinalIgnoreCase)],
            [.. recent],
            true,
            "Derived from Icarus's current-run connected-player log evidence; Steam A2S is temporarily unavailable.");
    }

    /// <summary>
    /// Used when no game log is available. A missing A2S answer gives an unknown count rather than
    /// zero. Names are kept only when the number of distinct non-blank names equals the clamped
    /// reported count.
    /// </summary>
    private static PlayerActivitySnapshot CreateIcarusA2sSnapshot(SteamA2sPlayers? players) => players is null
        ? new PlayerActivitySnapshot(null, [], [], false, "Icarus did not answer its package-declared localhost Steam A2S player query and its current game log is unavailable; player count is unavailable, not assumed zero.")
        : new PlayerActivitySnapshot(
            Math.Max(0, players.ReportedCount),
            players.Names.Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.OrdinalIgnoreCase).Count() == Math.Max(0, players.ReportedCount)
                ? players.Names.Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToArray()
                : [],
            [],
            true,
            "Current Icarus players were sampled from its package-declared localhost Steam A2S query endpoint.");
    /// <summary>
    /// Trims the name and replaces an empty name, or one with any control character, by "Player "
    /// plus the id. Longer names are cut to 128 characters.
    /// </summary>
    private static string NormalizePlayerName(string value, string playerId)
    {
        string trimmed = value.Trim();
        if (trimmed.Length == 0 || trimmed.Any(char.IsControl)) return "Player " + playerId;
        return trimmed.Length <= 128 ? trimmed : trimmed[..128];
    }

    /// <summary>
    /// Keeps only the 12 newest events by dropping the oldest before each enqueue.
    /// </summary>
    private static void AddRecent(Queue<PlayerActivityEvent> recent, PlayerActivityEvent item)
    {
        if (recent.Count == 12) _ = recent.Dequeue();
        recent.Enqueue(item);
    }

    /// <summary>
    /// Returns true for a value already present even when the set is full. A new value is added
    /// only while Count is below maximum.
    /// </summary>
    private static bool TryAddBounded<T>(HashSet<T> values, T value, int maximum)
    {
        if (values.Contains(value)) return true;
        return values.Count < maximum && values.Add(value);
    }

    /// <summary>
    /// An existing key is always overwritten, even at the cap. A new key is refused once Count
    /// reaches maximum, and the caller turns that false into a flag.
    /// </summary>
    private static bool TrySetBounded<TKey, TValue>(Dictionary<TKey, TValue> values, TKey key, TValue value, int maximum)
        where TKey : notnull
    {
        if (!values.ContainsKey(key) && values.Count >= maximum) return false;
        values[key] = value;
        return true;
    }

    [GeneratedRegex(@"^\[userid:(?<id>\d+)\]\s+player\s+(?<name>.+?)\s+connected\s+islocalplayer=", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex PlayerJoinRegex();

    [GeneratedRegex(@"Disconnected from userid:\s*(?<id>\d+)\s+with reason", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex PlayerLeaveRegex();

    /// <summary>
    /// User ids are 5 to 20 digits. The name is matched lazily up to trailing whitespace at the end
    /// of the line.
    /// </summary>
    [GeneratedRegex(@"LogConnectedPlayers:\s+Display:\s+AddConnectedPlayer\s*-\s*UserId:\s*(?<id>[0-9]{5,20})\s*\|\s*PlayerName:\s*(?<name>.+?)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex IcarusPlayerJoinedRegex();

    [GeneratedRegex(@"LogConnectedPlayers:\s+Display:\s+RemoveConnectedPlayer\s*-\s*UserId:\s*(?<id>[0-9]{5,20})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex IcarusPlayerLeftRegex();

    /// <summary>
    /// Accepts an optional bracketed timestamp and short number prefix. The port must be 1 to 5
    /// digits without a leading zero, and the whole line must match.
    /// </summary>
    [GeneratedRegex(@"^(?:\[\d{4}\.\d{2}\.\d{2}-\d{2}\.\d{2}\.\d{2}:\d{3}\]\[ {0,3}\d{1,3}\])?LogNet: Name:GameNetDriver Def:GameNetDriver R5NetDriver_\d{1,10} IpNetDriver listening on port (?<port>[1-9]\d{0,4})$", RegexOptions.CultureInvariant)]
    private static partial Regex WindRoseDirectListenerRegex();

    /// <summary>
    /// Matches any line starting with the GameNetDriver prefix, which is looser than the full
    /// listener pattern.
    /// </summary>
    [GeneratedRegex(@"^(?:\[\d{4}\.\d{2}\.\d{2}-\d{2}\.\d{2}\.\d{2}:\d{3}\]\[ {0,3}\d{1,3}\])?LogNet: Name:GameNetDriver", RegexOptions.CultureInvariant)]
    private static partial Regex WindRoseDirectListenerCandidateRegex();

    [GeneratedRegex(@"^(?:\[\d{4}\.\d{2}\.\d{2}-\d{2}\.\d{2}\.\d{2}:\d{3}\]\[ {0,3}\d{1,3}\])?R5LogCoopProxy:[ \t]+\[\d{6}\][ \t]+(?:UR5CoopProxyServer|\.\.\.opProxyServer)::SetIsReadyForHostOwnerConnect {4}Host server is ready for owner to connect\. Semaphore null(?:[ \t]+\[[A-Za-z]:\\[^\]\r\n]{1,768}\\R5CoopProxyServer\.cpp:\d{1,5}\])?[ \t]*$", RegexOptions.CultureInvariant)]
    private static partial Regex WindRoseHostReadyRegex();

    /// <summary>
    /// Account and session ids are both 32 hex characters. Three different phrasings introduce the
    /// same pair.
    /// </summary>
    [GeneratedRegex(@"(?:(?:Process\s*AddPlayer|Add player)\.\s+|Reserve slot for Coop account\.\s+)AccountId\s+(?<account>[A-Fa-f0-9]{32})\.\s+BLPlayerSessionId\s+(?<session>[A-Fa-f0-9]{32})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex WindRoseReservationRegex();

    [GeneratedRegex(@"(?:Join|Login) request:.*\?BLPlayerSessionId=(?<session>[A-Fa-f0-9]{32})[\?&]Name=(?<name>[^\s\?&]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex WindRoseLoginRegex();

    [GeneratedRegex(@"(?:UE login\.|OnAccountUeLogin|Account connected\.|Client id ReadyToPlay\.).*?AccountId\s+['""]?(?<account>[A-Fa-f0-9]{32})['""]?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex WindRoseAuthoritativeConnectionRegex();

    /// <summary>
    /// The two alternatives share the name and account groups, so a caller reads one set of groups
    /// whichever form matched.
    /// </summary>
    [GeneratedRegex(@"(?:\d+\.\s+Name\s+'(?<name>[^']+)'\.\s+AccountId\s+'(?<account>[A-Fa-f0-9]{32})'\.|ServerAccount\.\s+AccountName\s+'(?<name>[^']+)'\.\s+AccountId\s+(?<account>[A-Fa-f0-9]{32})\.)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex WindRoseAccountSnapshotRegex();

    [GeneratedRegex(@"\bState\s+'(?<state>[A-Za-z][A-Za-z0-9]{0,63})'", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex WindRoseRosterStateRegex();

    [GeneratedRegex(@"Join succeeded:\s*(?<name>.+?)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex WindRoseJoinSucceededRegex();

    [GeneratedRegex(@"(?:DisconnectAccount|Process\s*RemovePlayer|Remove player|Account disconnected).*?AccountId\s+['""]?(?<account>[A-Fa-f0-9]{32})['""]?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex WindRoseDisconnectRegex();

    [GeneratedRegex(@"BLPlayerSessionId\s+(?<session>[A-Fa-f0-9]{32}).*(?:disconnect|removed|closed)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex WindRoseSessionDisconnectRegex();

    /// <summary>
    /// An identity is either a 15 to 20 digit number or a playfab/ token of 6 to 96 characters, and
    /// it must end the line.
    /// </summary>
    [GeneratedRegex(@"Got handshake from client\s+(?<identity>(?:\d{15,20}|playfab/[A-Za-z0-9_-]{6,96}))\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ValheimHandshakeRegex();

    /// <summary>
    /// The ZDOID is a pair of possibly negative integers. The parser excludes 0:0.
    /// </summary>
    [GeneratedRegex(@"Got character ZDOID from\s+(?<name>.+?)\s*:\s*(?<zdo>-?\d+:-?\d+)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ValheimCharacterRegex();

    /// <summary>
    /// Covers both the plain socket form and the PlayFab remote ID form, with the same identity
    /// shapes as the handshake pattern.
    /// </summary>
    [GeneratedRegex(@"Closing (?:socket\s+|PlayFab socket with remote ID\s+)(?<identity>(?:\d{15,20}|playfab/[A-Za-z0-9_-]{6,96}))\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ValheimSocketClosedRegex();

    /// <summary>
    /// Only playfab/ identities can appear in keep-socket lines, so reconnect tracking never arms
    /// for numeric ids.
    /// </summary>
    [GeneratedRegex(@"Keep socket for (?<identity>playfab/[A-Za-z0-9_-]{6,96}), try to reconnect before timeout", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ValheimPlayFabKeepSocketRegex();

    [GeneratedRegex(@"ZRpc timeout detected\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ValheimRpcTimeoutRegex();
}
