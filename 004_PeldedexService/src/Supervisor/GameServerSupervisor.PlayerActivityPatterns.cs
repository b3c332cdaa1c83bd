/*
 * Turns Icarus log text into a player activity snapshot, combining join and leave lines with an
 * optional Steam A2S player query. ParseIcarusPlayerActivity reads the text once, keeping a
 * bounded map of joined user ids and the last twelve join or leave events. It then picks the count
 * and name list from the server state, whether the query answered, whether the log covers the
 * whole run, and whether the identity cap was hit. The file also declares generated regexes for
 * several games' log lines, a pre-launch check that refuses to start a duplicate server process,
 * and a reader that validates the update handoff manifest.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using Peldedex.Core.Ipc;
using Peldedex.Core.Runtime;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.SelfUpdate;
using Peldedex.Service.Updates;

namespace Peldedex.Service.Supervisor;

internal sealed partial class GameServerSupervisor : IAsyncDisposable
{
    /// <summary>
    /// The snapshot is built positionally from a count, a name list, the recent events, a flag and
    /// an explanation, and each of the three return paths fills these differently.
    /// </summary>
    internal static PlayerActivitySnapshot ParseIcarusPlayerActivity(
        string text,
        bool hasCompleteRunLog,
        ServerState state,
        SteamA2sPlayers? queryPlayers)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Keys are user ids compared ordinally and values are the most recent normalized name seen
        // for that id.
        var joined = new Dictionary<string, string>(StringComparer.Ordinal);
        // AddRecent keeps this at twelve events or fewer, so only the tail of a long log survives.
        var recent = new Queue<PlayerActivityEvent>();
        // Becomes true once a new id is refused at the cap, and from then on the log alone can no
        // longer give a trustworthy count.
        var identityLimitReached = false;
        using (var reader = new StringReader(text))
        {
            while (reader.ReadLine() is { } line)
            {
                var join = IcarusPlayerJoinedRegex().Match(line);
                if (join.Success)
                {
                    var id = join.Groups["id"].Value;
                    var name = NormalizePlayerName(join.Groups["name"].Value, id);
                    var wasPresent = joined.ContainsKey(id);
                    // A known id can always be renamed, but a new id beyond
                    // MaximumTrackedPlayerIdentities is dropped with no event recorded.
                    if (!TrySetBounded(joined, id, name, MaximumTrackedPlayerIdentities))
                    {
                        identityLimitReached = true;
                        continue;
                    }

                    // When a join repeats for an id that is still present, only its name is
                    // updated and no second Joined event is added.
                    if (!wasPresent)
                    {
                        AddRecent(recent, new PlayerActivityEvent("Joined", name, id, null));
                    }

                    continue;
                }

                var left = IcarusPlayerLeftRegex().Match(line);
                if (left.Success)
                {
                    var id = left.Groups["id"].Value;
                    // A leave for an id that was never recorded, or was refused at the cap, is
                    // still logged, under the name "Player <id>".
                    var name = joined.Remove(id, out var existingName)
                        ? existingName
                        : "Player " + id;
                    AddRecent(recent, new PlayerActivityEvent("Left", name, id, null));
                }
            }
        }

        // When the server is not running, the count is zero and no names are given, whatever the
        // query returned, but recent events are kept.
        if (state != ServerState.Running)
        {
            return new(
                0,
                [],
                recent.ToArray(),
                true,
                "The server is stopped; recent Icarus join and leave evidence is retained from its last run.");
        }

        if (queryPlayers is not null)
        {
            // A negative reported count is clamped to 0.
            var reportedCount = Math.Max(0, queryPlayers.ReportedCount);
            var queryNames = queryPlayers.Names
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Order(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // Log names are offered only when the log starts at the beginning of the run and no
            // identity was refused.
            string[] windowNames = hasCompleteRunLog && !identityLimitReached
                ? joined.Values.Distinct(StringComparer.OrdinalIgnoreCase)
                    .Order(StringComparer.OrdinalIgnoreCase).ToArray()
                : [];
            // The query names win if they match the count, then the log names. Otherwise the two
            // lists are merged and cut to one more than the count, so an oversized merge stays
            // unequal. Example: count 2, query [A], log [B, C] gives merge A, B, C with length 3,
            // so no names are published.
            var names = queryNames.Length == reportedCount
                ? queryNames
                : windowNames.Length == reportedCount
                    ? windowNames
                    : queryNames.Concat(windowNames)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .Order(StringComparer.OrdinalIgnoreCase)
                        .Take(reportedCount + 1)
                        .ToArray();
            // Names are published only when their number equals the reported count. Otherwise the
            // count stands alone with an empty list.
            if (names.Length != reportedCount)
            {
                names = [];
            }

            return new(
                reportedCount,
                names,
                recent.ToArray(),
                true,
                "Derived from Icarus's current-run connected-player log and localhost Steam A2S player query.");
        }

        // With no query, the log gives the count and names only if it is complete and under the
        // cap. Names here are not de-duplicated, so two ids sharing a name both appear. If the log
        // fails either condition, the count is null and the message checks the incomplete-log case
        // first.
        return new(
            hasCompleteRunLog && !identityLimitReached ? joined.Count : null,
            hasCompleteRunLog && !identityLimitReached
                ? joined.Values.Order(StringComparer.OrdinalIgnoreCase).ToArray()
                : [],
            recent.ToArray(),
            hasCompleteRunLog && !identityLimitReached,
            hasCompleteRunLog && !identityLimitReached
                ? "Derived from Icarus's current-run connected-player log evidence; Steam A2S is temporarily unavailable."
                : !hasCompleteRunLog
                    ? "Current Icarus player count is unavailable because the beginning of this run is outside Peldedex's bounded log window and Steam A2S did not answer."
                    : "Current Icarus player count is unavailable because the bounded identity parser reached its safety limit.");
    }

    /// <summary>
    /// Trims the name and falls back to "Player &lt;id&gt;" when it is empty or holds any control
    /// character. Longer names are cut to their first 128 characters, so a 200-character name keeps
    /// 128.
    /// </summary>
    private static string NormalizePlayerName(string value, string playerId)
    {
        var name = value.Trim();
        if (name.Length == 0 || name.Any(char.IsControl))
        {
            return "Player " + playerId;
        }

        return name.Length <= 128 ? name : name[..128];
    }

    /// <summary>
    /// Drops the oldest event before adding when twelve are held, so the 13th event pushes out the
    /// 1st.
    /// </summary>
    private static void AddRecent(Queue<PlayerActivityEvent> recent, PlayerActivityEvent item)
    {
        if (recent.Count == 12)
        {
            recent.Dequeue();
        }

        recent.Enqueue(item);
    }

    /// <summary>
    /// Returns true for a value already present even when the set is full. A new value is added
    /// only while Count is below maximum, so with maximum 0 it always returns false.
    /// </summary>
    private static bool TryAddBounded<T>(HashSet<T> values, T value, int maximum)
    {
        if (values.Contains(value))
        {
            return true;
        }

        return values.Count < maximum && values.Add(value);
    }

    /// <summary>
    /// Adds or replaces only while the bound remains within its safety cap.
    /// Existing entries are always replaceable, so a long log that revisits a
    /// known player can never be mistaken for a bound overflow.
    /// </summary>
    private static bool TrySetBounded<TKey, TValue>(
        Dictionary<TKey, TValue> values, TKey key, TValue value, int maximum)
        where TKey : notnull
    {
        // Example: with maximum 2 and ids A and B stored, setting A succeeds, while setting C
        // returns false and leaves the dictionary unchanged.
        if (!values.ContainsKey(key) && values.Count >= maximum)
        {
            return false;
        }

        values[key] = value;
        return true;
    }

    [GeneratedRegex("^\\[userid:(?<id>\\d+)\\]\\s+player\\s+(?<name>.+?)\\s+connected\\s+islocalplayer=",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex PlayerJoinRegex();

    [GeneratedRegex("Disconnected from userid:\\s*(?<id>\\d+)\\s+with reason",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex PlayerLeaveRegex();

    /// <summary>
    /// The id must be 5 to 20 digits. The lazy name capture followed by \s*$ leaves trailing
    /// whitespace out of the name.
    /// </summary>
    [GeneratedRegex("LogConnectedPlayers:\\s+Display:\\s+AddConnectedPlayer\\s*-\\s*UserId:\\s*(?<id>[0-9]{5,20})\\s*\\|\\s*PlayerName:\\s*(?<name>.+?)\\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex IcarusPlayerJoinedRegex();

    [GeneratedRegex("LogConnectedPlayers:\\s+Display:\\s+RemoveConnectedPlayer\\s*-\\s*UserId:\\s*(?<id>[0-9]{5,20})",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex IcarusPlayerLeftRegex();

    /// <summary>
    /// An optional bracketed timestamp and thread prefix is allowed. The port must be 1 to 5 digits
    /// with no leading zero.
    /// </summary>
    [GeneratedRegex("^(?:\\[\\d{4}\\.\\d{2}\\.\\d{2}-\\d{2}\\.\\d{2}\\.\\d{2}:\\d{3}\\]\\[ {0,3}\\d{1,3}\\])?LogNet: Name:GameNetDriver Def:GameNetDriver R5NetDriver_\\d{1,10} IpNetDriver listening on port (?<port>[1-9]\\d{0,4})$",
        RegexOptions.CultureInvariant)]
    private static partial Regex WindRoseDirectListenerRegex();

    /// <summary>
    /// Matches only the prefix of the same line shape, so it also accepts listener lines that the
    /// full pattern rejects.
    /// </summary>
    [GeneratedRegex("^(?:\\[\\d{4}\\.\\d{2}\\.\\d{2}-\\d{2}\\.\\d{2}\\.\\d{2}:\\d{3}\\]\\[ {0,3}\\d{1,3}\\])?LogNet: Name:GameNetDriver",
        RegexOptions.CultureInvariant)]
    private static partial Regex WindRoseDirectListenerCandidateRegex();

    [GeneratedRegex("^(?:\\[\\d{4}\\.\\d{2}\\.\\d{2}-\\d{2}\\.\\d{2}\\.\\d{2}:\\d{3}\\]\\[ {0,3}\\d{1,3}\\])?R5LogCoopProxy:[ \\t]+\\[\\d{6}\\][ \\t]+(?:UR5CoopProxyServer|\\.\\.\\.opProxyServer)::SetIsReadyForHostOwnerConnect {4}Host server is ready for owner to connect\\. Semaphore null(?:[ \\t]+\\[[A-Za-z]:\\\\[^\\]\\r\\n]{1,768}\\\\R5CoopProxyServer\\.cpp:\\d{1,5}\\])?[ \\t]*$",
        RegexOptions.CultureInvariant)]
    private static partial Regex WindRoseHostReadyRegex();

    /// <summary>
    /// The account and session captures must each be exactly 32 hex characters.
    /// </summary>
    [GeneratedRegex("(?:(?:Process\\s*AddPlayer|Add player)\\.\\s+|Reserve slot for Coop account\\.\\s+)AccountId\\s+(?<account>[A-Fa-f0-9]{32})\\.\\s+BLPlayerSessionId\\s+(?<session>[A-Fa-f0-9]{32})",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex WindRoseReservationRegex();

    [GeneratedRegex("(?:Join|Login) request:.*\\?BLPlayerSessionId=(?<session>[A-Fa-f0-9]{32})[\\?&]Name=(?<name>[^\\s\\?&]+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex WindRoseLoginRegex();

    [GeneratedRegex("(?:UE login\\.|OnAccountUeLogin|Account connected\\.|Client id ReadyToPlay\\.).*?AccountId\\s+['\"]?(?<account>[A-Fa-f0-9]{32})['\"]?",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex WindRoseAuthoritativeConnectionRegex();

    [GeneratedRegex("(?:\\d+\\.\\s+Name\\s+'(?<name>[^']+)'\\.\\s+AccountId\\s+'(?<account>[A-Fa-f0-9]{32})'\\.|ServerAccount\\.\\s+AccountName\\s+'(?<name>[^']+)'\\.\\s+AccountId\\s+(?<account>[A-Fa-f0-9]{32})\\.)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex WindRoseAccountSnapshotRegex();

    [GeneratedRegex("\\bState\\s+'(?<state>[A-Za-z][A-Za-z0-9]{0,63})'",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex WindRoseRosterStateRegex();

    [GeneratedRegex("Join succeeded:\\s*(?<name>.+?)\\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex WindRoseJoinSucceededRegex();

    [GeneratedRegex("(?:DisconnectAccount|Process\\s*RemovePlayer|Remove player|Account disconnected).*?AccountId\\s+['\"]?(?<account>[A-Fa-f0-9]{32})['\"]?",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex WindRoseDisconnectRegex();

    [GeneratedRegex("BLPlayerSessionId\\s+(?<session>[A-Fa-f0-9]{32}).*(?:disconnect|removed|closed)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex WindRoseSessionDisconnectRegex();

    /// <summary>
    /// The identity is either 15 to 20 digits or "playfab/" followed by 6 to 96 word or dash
    /// characters, and it must end the line.
    /// </summary>
    [GeneratedRegex("Got handshake from client\\s+(?<identity>(?:\\d{15,20}|playfab/[A-Za-z0-9_-]{6,96}))\\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ValheimHandshakeRegex();

    [GeneratedRegex("Got character ZDOID from\\s+(?<name>.+?)\\s*:\\s*(?<zdo>-?\\d+:-?\\d+)\\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ValheimCharacterRegex();

    [GeneratedRegex("Closing (?:socket\\s+|PlayFab socket with remote ID\\s+)(?<identity>(?:\\d{15,20}|playfab/[A-Za-z0-9_-]{6,96}))\\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ValheimSocketClosedRegex();

    [GeneratedRegex("Keep socket for (?<identity>playfab/[A-Za-z0-9_-]{6,96}), try to reconnect before timeout",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ValheimPlayFabKeepSocketRegex();

    [GeneratedRegex("ZRpc timeout detected\\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ValheimRpcTimeoutRegex();

    [GeneratedRegex("^\\s*RPC_Disconnect\\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ValheimRpcDisconnectRegex();

    /// <summary>
    /// Matches a heartbeat reporting zero connections, whatever the ZDOS number is.
    /// </summary>
    [GeneratedRegex(@"\bConnections\s+0\s+ZDOS:\d+\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ValheimZeroConnectionsHeartbeatRegex();

    [GeneratedRegex("\\b(?:Session\\s+\"[^\"\\r\\n]{1,128}\"\\s+with|server\\s+\"[^\"\\r\\n]{1,128}\"\\s+that\\s+has)\\s+join\\s+code\\s+(?<code>\\d{6})\\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ValheimJoinCodeRegex();

    /// <summary>
    /// Beyond the six-digit code, this captures the address and port of a session line that ends
    /// with "is active".
    /// </summary>
    [GeneratedRegex(@"\bSession\s+""[^""\r\n]{1,128}""\s+with\s+join\s+code\s+(?<code>\d{6})\s+and\s+IP\s+(?<address>[^\s\r\n]{1,255}?):(?<port>\d{1,5})\s+is\s+active\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ValheimReadySessionRegex();

    /// <summary>
    /// Throws InvalidOperationException to block a launch in three cases: the process query reports
    /// a trusted untracked process, the query could not inspect processes, or anything is still
    /// running under one of the plan's install folders.
    /// </summary>
    private void RefuseSchemaV2UntrackedDuplicate(GameAdapterV2ProcessLaunchPlan plan)
    {
        // Names are file names without extension, with empty names dropped and duplicates removed
        // ignoring case.
        var names = plan.ManagedExecutablePaths
            .Select(path => Path.GetFileNameWithoutExtension(path) ?? string.Empty)
            .Where(name => name.Length != 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // A candidate counts only if its full path equals one of the plan's paths ignoring case,
        // so a same-named executable elsewhere is not a match.
        var allowed = plan.ManagedExecutablePaths.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var state = _untrackedGameProcessQuery.GetState(
            names,
            candidate => allowed.Contains(Path.GetFullPath(candidate)));
        if (state == UntrackedGameProcessState.TrustedProcessFound)
        {
            throw new InvalidOperationException(
                "A signed adapter process from this installation is already running outside Peldedex's ownership record.");
        }

        if (state == UntrackedGameProcessState.InspectionFailed)
        {
            throw new InvalidOperationException(
                "Peldedex could not safely inspect a signed adapter process before start, so it refused a possible duplicate server.");
        }

        // Each distinct install folder is checked in turn, and the first one with running
        // processes throws, listing their distinct names.
        foreach (var installDirectory in plan.ManagedExecutablePaths
            .Select(Path.GetDirectoryName)
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var stillRunning = InstallFolderProcesses.RunningUnder(installDirectory);
            if (stillRunning is { Count: > 0 })
            {
                throw new InvalidOperationException(
                    string.Join(", ", stillRunning.Distinct(StringComparer.OrdinalIgnoreCase))
                        + " is still running from this server's game folder, so Peldedex did not start a second copy. Wait for it to end, or end it in Task Manager, then start the server again.");
            }
        }
    }

    /// <summary>
    /// Returns null when no handoff is stored. Throws InvalidDataException when the handoff belongs
    /// to another root or repeats a profile id.
    /// </summary>
    private async Task<ServiceUpdateHandoffManifest?> ReadCurrentRootUpdateHandoffAsync(
        CancellationToken cancellationToken)
    {
        var handoff = await _updateHandoffStore.ReadAsync(cancellationToken).ConfigureAwait(false);
        if (handoff is null)
        {
            return null;
        }

        // Duplicates are found by comparing the distinct id count with the total. For example, ids
        // [p1, p1, p2] give 2 against 3, so the handoff is rejected.
        if (!_updateHandoffStore.IsForCurrentRoot(handoff)
            || handoff.RunningServers.Select(status => status.ProfileId).Distinct().Count()
            != handoff.RunningServers.Count)
        {
            throw new InvalidDataException(
                "The Service update handoff was not created by this exact portable root or contains duplicate profile identities.");
        }

        return handoff;
    }
}
