/*
 * Turns game-server log text into player-activity snapshots, each holding a current count, sorted
 * online names, a bounded list of recent join and leave events, and a note explaining where the
 * figures came from. For Icarus, ReadIcarusPlayerActivityAsync reads only the bytes added since
 * the previous call. It keeps per-profile state (offset, file creation time, unfinished trailing
 * line, online map) between calls behind a per-profile gate, then CreateIcarusTrackedSnapshot
 * reconciles the log names with a Steam A2S query. ParsePlayerActivity parses Core Keeper text
 * from scratch on every call. ParseWindRosePlayerActivity can fold new text into a retained
 * WindRosePlayerLogState so several log signals build up across calls. Every identity collection
 * grows through bounded helpers, and a rejected insert sets an overflow flag that withholds
 * log-derived names or the count.
 */
using System;
using System.Linq;

namespace Peldedex.Service;

internal sealed partial class CoreKeeperSupervisor : System.IAsyncDisposable
{
    /// <summary>
    /// Falls back to the A2S-only snapshot when the log is missing, too large to read, or raises an
    /// I/O or access error. Otherwise it parses just the new bytes and builds the snapshot from the
    /// accumulated tracker.
    /// </summary>
    private async System.Threading.Tasks.Task<Peldedex.Core.Ipc.PlayerActivitySnapshot> ReadIcarusPlayerActivityAsync(
        Peldedex.Core.Configuration.ServerProfile profile,
        SteamA2sPlayers queryPlayers,
        System.Threading.CancellationToken cancellationToken)
    {
        var logPath = GetDisplayLogPath(profile);
        if (!System.IO.File.Exists(logPath))
        {
            return CreateIcarusA2sSnapshot(queryPlayers);
        }

        // The tracker is found or created by profile id and outlives this call, so the offset and
        // online names carry over to the next poll. The gate serialises calls for the same profile
        // while other profiles proceed.
        var tracker = _icarusPlayerActivityLogs.GetOrAdd(profile.Id, static _ => new IcarusPlayerActivityLogState());
        // The wait sits before the try, so a cancelled wait never reaches the finally, and Release
        // runs only after a successful acquire.
        await tracker.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A read from offset zero is capped at 70 MiB (73,400,320 bytes). An appended chunk
            // must fit in a single byte array, hence int.MaxValue.
            const long maximumInitialReplayBytes = 70L * 1024 * 1024;
            const long maximumAppendChunkBytes = int.MaxValue;

            // Sharing ReadWrite and Delete lets the game keep writing to the log, or replace it,
            // while it is open here.
            await using var stream = new System.IO.FileStream(
                logPath,
                System.IO.FileMode.Open,
                System.IO.FileAccess.Read,
                System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete,
                bufferSize: 16 * 1024,
                System.IO.FileOptions.Asynchronous);
            var length = stream.Length;
            // The creation time taken from the open handle identifies this file instance, so a log
            // recreated under the same path is detected.
            var createdUtc = System.IO.File.GetCreationTimeUtc(stream.SafeFileHandle);
            // A rescan from the start happens on the first call, when the file was recreated, or
            // when it shrank below the saved offset. Example: with a saved offset of 5,000 and a
            // new length of 1,200, reset is true, offset is 0 and delta is 1,200.
            var reset = !tracker.Initialized ||
                        tracker.FileCreationTimeUtc != createdUtc ||
                        length < tracker.Offset;
            var offset = reset ? 0L : tracker.Offset;
            var delta = length - offset;
            // On either bail-out the tracker is left untouched, so the same check runs again on
            // the next poll.
            if (reset && delta > maximumInitialReplayBytes)
            {
                return CreateIcarusA2sSnapshot(queryPlayers);
            }
            if (delta > maximumAppendChunkBytes)
            {
                return CreateIcarusA2sSnapshot(queryPlayers);
            }

            stream.Position = offset;
            // The cast stays in range because delta was checked against int.MaxValue. A delta of
            // zero gives an empty array and no read.
            var bytes = new byte[(int)delta];
            var readTotal = 0;
            // ReadAsync may return fewer bytes than asked for, so this loops. A zero return ends
            // early, and only readTotal bytes are decoded and counted.
            while (readTotal < bytes.Length)
            {
                var read = await stream.ReadAsync(
                    bytes.AsMemory(readTotal, bytes.Length - readTotal),
                    cancellationToken).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }
                readTotal += read;
            }

            // Resetting only after the read succeeded means an exception while opening or reading
            // leaves the previous tracker state in place.
            if (reset)
            {
                tracker.Reset(createdUtc);
            }

            var text = System.Text.Encoding.UTF8.GetString(bytes, 0, readTotal);
            ApplyIcarusPlayerLogChunk(tracker, text);
            // The offset advances by the bytes actually read, so the next call resumes exactly
            // where this read stopped.
            tracker.Offset = offset + readTotal;

            return CreateIcarusTrackedSnapshot(tracker, queryPlayers);
        }
        catch (System.Exception exception) when (exception is System.IO.IOException or System.UnauthorizedAccessException)
        {
            return CreateIcarusA2sSnapshot(queryPlayers);
        }
        finally
        {
            tracker.Gate.Release();
        }
    }

    /// <summary>
    /// Prepends the unfinished line kept from the previous chunk and processes only complete lines.
    /// The unterminated tail is saved in PendingText for the next chunk.
    /// </summary>
    private static void ApplyIcarusPlayerLogChunk(IcarusPlayerActivityLogState tracker, string text)
    {
        var buffered = tracker.PendingText + text;
        var lastLineEnd = buffered.LastIndexOfAny(new[] { '\r', '\n' });
        if (lastLineEnd < 0)
        {
            // With no line break at all, the buffer is kept only while it is no longer than
            // MaximumReadinessMarkerCharacters. Past that it is dropped, so one endless line
            // cannot grow without limit.
            tracker.PendingText = buffered.Length <= MaximumReadinessMarkerCharacters
                ? buffered
                : "";
            return;
        }

        // Everything up to and including the last CR or LF counts as complete. Example: "a\nb"
        // gives lastLineEnd 1, complete text "a\n" and pending "b".
        var completeTextLength = lastLineEnd + 1;
        if (buffered[lastLineEnd] == '\r' &&
            completeTextLength < buffered.Length &&
            buffered[completeTextLength] == '\n')
        {
            completeTextLength++;
        }

        tracker.PendingText = buffered[completeTextLength..];
        using var reader = new System.IO.StringReader(buffered[..completeTextLength]);
        while (reader.ReadLine() is { } line)
        {
            var joined = IcarusPlayerJoinedRegex().Match(line);
            if (joined.Success)
            {
                var id = joined.Groups["id"].Value;
                var name = NormalizePlayerName(joined.Groups["name"].Value, id);
                // Only a join for an id not already online records a Joined event. A repeat join
                // for an online id just refreshes the stored name.
                var wasAbsent = !tracker.Online.ContainsKey(id);
                if (!TrySetBounded(tracker.Online, id, name, MaximumTrackedPlayerIdentities))
                {
                    // A rejected bounded insert marks overflow, which empties the log names in
                    // every later snapshot built from this tracker.
                    tracker.Overflowed = true;
                }
                else if (wasAbsent)
                {
                    AddRecent(tracker.Recent, new Peldedex.Core.Ipc.PlayerActivityEvent("Joined", name, id, null));
                }

                continue;
            }

            var left = IcarusPlayerLeftRegex().Match(line);
            if (left.Success)
            {
                var id = left.Groups["id"].Value;
                // A leave for an id never seen joining is still recorded, named from its id.
                var name = tracker.Online.Remove(id, out var known) ? known : $"Player {id}";
                AddRecent(tracker.Recent, new Peldedex.Core.Ipc.PlayerActivityEvent("Left", name, id, null));
            }
        }
    }

    /// <summary>
    /// Log names are used alone when there is no A2S result. Otherwise the A2S reported count wins,
    /// and names are published only if some list matches that count exactly.
    /// </summary>
    private static Peldedex.Core.Ipc.PlayerActivitySnapshot CreateIcarusTrackedSnapshot(
        IcarusPlayerActivityLogState tracker,
        SteamA2sPlayers queryPlayers)
    {
        var logNames = tracker.Overflowed
            ? Array.Empty<string>()
            : tracker.Online.Values
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .Order(System.StringComparer.OrdinalIgnoreCase)
                .ToArray();
        if (queryPlayers is null)
        {
            // Without A2S data, an overflowed tracker has nothing reliable to report, so it defers
            // to CreateIcarusA2sSnapshot(null).
            return tracker.Overflowed
                ? CreateIcarusA2sSnapshot(null)
                : new Peldedex.Core.Ipc.PlayerActivitySnapshot(
                logNames.Length,
                    logNames,
                    tracker.Recent.ToArray(),
                true,
                    "Derived from Icarus's bootstrapped current-run connected-player log; appended log entries are tracked live.");
        }

        // A negative reported count is clamped to zero.
        var count = System.Math.Max(0, queryPlayers.ReportedCount);
        var queryNames = queryPlayers.Names
            .Where(static name => !string.IsNullOrWhiteSpace(name))
            .Distinct(System.StringComparer.OrdinalIgnoreCase)
            .Order(System.StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Names come from A2S if its list length equals the count, else from the log if that
        // matches, else from the deduplicated union. Take(count + 1) is just enough to detect an
        // oversized union. Example: count 3, A2S [A, B], log [B, C] gives union A, B, C, which is
        // used; log [B, C, D] gives 4 names, which is rejected.
        var names = queryNames.Length == count
            ? queryNames
            : logNames.Length == count
                ? logNames
                : queryNames
                    .Concat(logNames)
                    .Distinct(System.StringComparer.OrdinalIgnoreCase)
                    .Order(System.StringComparer.OrdinalIgnoreCase)
                    .Take(count + 1)
                    .ToArray();
        // On any mismatch the count is published with no names rather than a list of the wrong
        // size.
        if (names.Length != count)
        {
            names = Array.Empty<string>();
        }

        return new Peldedex.Core.Ipc.PlayerActivitySnapshot(
            count,
            names,
            tracker.Recent.ToArray(),
            true,
            "Current Icarus count comes from localhost Steam A2S; names are reconciled from the bootstrapped current-run log and live additions/removals.");
    }

    /// <summary>
    /// Replays the whole text on each call with fresh collections. The server state only picks the
    /// snapshot form, checked in order: not running, incomplete run log, overflow, then the derived
    /// count. A stopped server still shows recent events.
    /// </summary>
    internal static Peldedex.Core.Ipc.PlayerActivitySnapshot ParsePlayerActivity(
        string text,
        bool hasCompleteRunLog,
        Peldedex.Core.Runtime.ServerState state)
    {
        System.ArgumentNullException.ThrowIfNull(text);
        var online = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);
        var recent = new System.Collections.Generic.Queue<Peldedex.Core.Ipc.PlayerActivityEvent>();
        var overflowed = false;
        using (var reader = new System.IO.StringReader(text))
        {
            while (reader.ReadLine() is { } line)
            {
                var join = PlayerJoinRegex().Match(line);
                if (join.Success)
                {
                    var id = join.Groups["id"].Value;
                    var name = NormalizePlayerName(join.Groups["name"].Value, id);
                    // There is no already-online check here, so any repeat join that TrySetBounded
                    // accepts is logged as Joined again.
                    if (!TrySetBounded(online, id, name, MaximumTrackedPlayerIdentities))
                    {
                        overflowed = true;
                    }
                    else
                    {
                        AddRecent(recent, new Peldedex.Core.Ipc.PlayerActivityEvent("Joined", name, id));
                    }

                    continue;
                }

                var leave = PlayerLeaveRegex().Match(line);
                if (!leave.Success)
                {
                    continue;
                }

                var leftId = leave.Groups["id"].Value;
                // A leave for an unknown id is still recorded, named from its id.
                var leftName = online.Remove(leftId, out var known) ? known : $"Player {leftId}";
                AddRecent(recent, new Peldedex.Core.Ipc.PlayerActivityEvent("Left", leftName, leftId));
            }

            if (state != Peldedex.Core.Runtime.ServerState.Running)
            {
                return new Peldedex.Core.Ipc.PlayerActivitySnapshot(
                    0,
                    Array.Empty<string>(),
                    recent.ToArray(),
                    true,
                    "The server is stopped; recent join and leave evidence is retained from its last run.");
            }

            // Without the run's beginning, players who connected earlier would be missing from the
            // map, so the count is null and flagged unavailable.
            if (!hasCompleteRunLog)
            {
                return new Peldedex.Core.Ipc.PlayerActivitySnapshot(
                    null,
                    Array.Empty<string>(),
                    recent.ToArray(),
                    false,
                    "Current player count is unavailable because the beginning of this run is outside Peldedex's bounded log window.");
            }

            if (overflowed)
            {
                return new Peldedex.Core.Ipc.PlayerActivitySnapshot(
                    null,
                    Array.Empty<string>(),
                    recent.ToArray(),
                    false,
                    "Current Core Keeper player count is unavailable because the bounded identity parser reached its safety limit.");
            }

            // Names are sorted case-insensitively but not deduplicated, so two ids sharing a name
            // both appear.
            return new Peldedex.Core.Ipc.PlayerActivitySnapshot(
                online.Count,
                online.Values.OrderBy(static name => name, System.StringComparer.OrdinalIgnoreCase).ToArray(),
                recent.ToArray(),
                true,
                "Derived from Core Keeper's current-run connect/disconnect log evidence.");
        }
    }

    /// <summary>
    /// An account appears online only when Complete runs. That needs a candidate name from the
    /// account-snapshot line plus verification: either a ready signal, or both a reservation and a
    /// login. All collections are taken from retainedState and changed in place, so passing the
    /// same object on later calls continues the earlier state; a null argument makes this a
    /// one-shot parse.
    /// </summary>
    internal static Peldedex.Core.Ipc.PlayerActivitySnapshot ParseWindRosePlayerActivity(
        string text,
        bool hasCompleteRunLog,
        Peldedex.Core.Runtime.ServerState state,
        WindRosePlayerLogState? retainedState = null)
    {
        System.ArgumentNullException.ThrowIfNull(text);
        retainedState ??= new WindRosePlayerLogState();
        var sessionToAccount = retainedState.SessionToAccount;
        var reservations = retainedState.Reservations;
        var logins = retainedState.Logins;
        var ready = retainedState.Ready;
        var candidates = retainedState.Candidates;
        var online = retainedState.Online;
        var recent = retainedState.Recent;
        var overflowed = retainedState.Overflowed;

        // Example: an account that is reserved and logged in but not ready is verified; one that
        // is only reserved is not.
        bool IsVerified(string account) =>
            ready.Contains(account) ||
            (reservations.Contains(account) && logins.Contains(account));

        void Complete(string accountId, string candidateName)
        {
            var completedName = NormalizePlayerName(candidateName, accountId);
            if (!accountId.StartsWith("name:", System.StringComparison.OrdinalIgnoreCase))
            {
                // Retain fixed per-client identities until farewell; a same-name candidate
                // transition must not masquerade as that client's leave event.
                online.Remove($"name:{completedName}");
            }
            // An account already online only has its name refreshed, so a second signal produces
            // no duplicate Joined event.
            if (online.ContainsKey(accountId))
            {
                online[accountId] = completedName;
                return;
            }
            if (!TrySetBounded(online, accountId, completedName, MaximumTrackedPlayerIdentities))
            {
                overflowed = true;
                return;
            }
            AddRecent(
                recent,
                new Peldedex.Core.Ipc.PlayerActivityEvent("Joined", completedName, accountId));
        }

        using (var reader = new System.IO.StringReader(text))
        {
            while (reader.ReadLine() is { } line)
            {
                var reservation = WindRoseReservationRegex().Match(line);
                if (reservation.Success)
                {
                    // Every branch upper-cases account ids, so each collection keys the same
                    // account identically.
                    var accountId = reservation.Groups["account"].Value.ToUpperInvariant();
                    var session = reservation.Groups["session"].Value.ToLowerInvariant();
                    // A reservation only records the session and the account. It never completes a
                    // player by itself.
                    if (!TrySetBounded(sessionToAccount, session, accountId, MaximumTrackedPlayerIdentities) ||
                        !TryAddBounded(reservations, accountId, MaximumTrackedPlayerIdentities))
                    {
                        overflowed = true;
                    }
                    continue;
                }

                var login = WindRoseLoginRegex().Match(line);
                // A login whose session was never reserved fails this test and falls through to
                // the later patterns.
                if (login.Success &&
                    sessionToAccount.TryGetValue(login.Groups["session"].Value, out var loginAccount))
                {
                    if (!TryAddBounded(logins, loginAccount, MaximumTrackedPlayerIdentities))
                    {
                        overflowed = true;
                    }
                    else if (candidates.TryGetValue(loginAccount, out var loginName) &&
                        IsVerified(loginAccount))
                    {
                        Complete(loginAccount, loginName);
                    }
                    continue;
                }

                // This signal marks the account ready. It completes at once only if a candidate
                // name is already known; otherwise a later snapshot line completes it through
                // IsVerified.
                var chatReady = WindRoseAuthoritativeConnectionRegex().Match(line);
                if (chatReady.Success)
                {
                    var accountId = chatReady.Groups["account"].Value.ToUpperInvariant();
                    if (!TryAddBounded(ready, accountId, MaximumTrackedPlayerIdentities))
                    {
                        overflowed = true;
                        continue;
                    }
                    if (candidates.TryGetValue(accountId, out var readyName))
                    {
                        Complete(accountId, readyName);
                    }
                    continue;
                }

                var candidate = WindRoseAccountSnapshotRegex().Match(line);
                if (candidate.Success)
                {
                    var accountId = candidate.Groups["account"].Value.ToUpperInvariant();
                    var name = candidate.Groups["name"].Value.Trim();
                    if (!TrySetBounded(candidates, accountId, name, MaximumTrackedPlayerIdentities))
                    {
                        overflowed = true;
                        continue;
                    }

                    // The roster state comes from the same line. ReadyToPlay verifies and
                    // completes at once, SaidFarewell tears the account down, and any other state
                    // completes only if the account is already verified.
                    var roster = WindRoseRosterStateRegex().Match(line);
                    var rosterState = roster.Success ? roster.Groups["state"].Value : "";
                    if (string.Equals(rosterState, "ReadyToPlay", System.StringComparison.OrdinalIgnoreCase))
                    {
                        if (!TryAddBounded(ready, accountId, MaximumTrackedPlayerIdentities))
                        {
                            overflowed = true;
                        }
                        else
                        {
                            Complete(accountId, name);
                        }
                    }
                    else if (string.Equals(rosterState, "SaidFarewell", System.StringComparison.OrdinalIgnoreCase))
                    {
                        // Farewell reports Left only if the account itself was online. It then
                        // clears any name: entry, all per-account evidence, and every session
                        // mapped to the account.
                        if (online.Remove(accountId, out var previousName))
                        {
                            AddRecent(recent,
                                new Peldedex.Core.Ipc.PlayerActivityEvent("Left", previousName, accountId));
                        }
                        online.Remove($"name:{name}");
                        reservations.Remove(accountId);
                        logins.Remove(accountId);
                        ready.Remove(accountId);
                        candidates.Remove(accountId);
                        foreach (var session in sessionToAccount
                                     .Where(pair => string.Equals(
                                         pair.Value,
                                         accountId,
                                         System.StringComparison.OrdinalIgnoreCase))
                                     .Select(static pair => pair.Key)
                                     .ToArray())
                        {
                            sessionToAccount.Remove(session);
                        }
                    }
                    else if (IsVerified(accountId))
                    {
                        Complete(accountId, name);
                    }
                    continue;
                }

                var joinSucceeded = WindRoseJoinSucceededRegex().Match(line);
                if (joinSucceeded.Success)
                {
                    var joinedName = joinSucceeded.Groups["name"].Value.Trim();
                    // A join line carries only a name, so it is tied to an account only when
                    // exactly one candidate has that name. Take(2) is enough to detect ambiguity;
                    // two candidates named Sam leave the line ignored.
                    var matches = candidates
                        .Where(pair => string.Equals(
                            pair.Value.Trim(),
                            joinedName,
                            System.StringComparison.OrdinalIgnoreCase))
                        .Select(static pair => pair.Key)
                        .Take(2)
                        .ToArray();
                    if (matches.Length == 1)
                    {
                        var accountId = matches[0];
                        if (!TryAddBounded(ready, accountId, MaximumTrackedPlayerIdentities))
                        {
                            overflowed = true;
                        }
                        else
                        {
                            Complete(accountId, joinedName);
                        }
                    }
                    continue;
                }

                var disconnect = WindRoseDisconnectRegex().Match(line);
                if (!disconnect.Success)
                {
                    // A session-only disconnect is rewritten into the account form by matching a
                    // synthetic "AccountId ..." string, so both paths share the teardown below.
                    // The pattern needs 32 hex characters, so a mapped id of any other shape
                    // yields no match and the line is skipped.
                    var sessionDisconnect = WindRoseSessionDisconnectRegex().Match(line);
                    if (sessionDisconnect.Success &&
                        sessionToAccount.TryGetValue(sessionDisconnect.Groups["session"].Value, out var accountId))
                    {
                        disconnect = System.Text.RegularExpressions.Regex.Match(
                            $"AccountId {accountId}",
                            @"AccountId\s+(?<account>[A-Fa-f0-9]{32})",
                            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
                    }
                }
                if (!disconnect.Success)
                {
                    continue;
                }

                var disconnectedId = disconnect.Groups["account"].Value.ToUpperInvariant();
                if (online.Remove(disconnectedId, out var disconnectedName))
                {
                    AddRecent(
                        recent,
                        new Peldedex.Core.Ipc.PlayerActivityEvent("Left", disconnectedName, disconnectedId));
                }
                else if (candidates.TryGetValue(disconnectedId, out var candidateName) &&
                    online.Remove($"name:{candidateName}", out var displayedName))
                {
                    AddRecent(
                        recent,
                        new Peldedex.Core.Ipc.PlayerActivityEvent("Left", displayedName, disconnectedId));
                }

                // All evidence and sessions for the account are dropped even when nothing was
                // online, so a reconnect must be verified from scratch.
                reservations.Remove(disconnectedId);
                logins.Remove(disconnectedId);
                ready.Remove(disconnectedId);
                candidates.Remove(disconnectedId);
                foreach (var session in sessionToAccount
                             .Where(pair => string.Equals(pair.Value, disconnectedId, System.StringComparison.OrdinalIgnoreCase))
                             .Select(static pair => pair.Key)
                             .ToArray())
                {
                    sessionToAccount.Remove(session);
                }
            }

            // Only the overflow flag needs writing back, because the collections were already
            // changed in place. It persists for later calls that share this state.
            retainedState.Overflowed = overflowed;

            // The same precedence as the Core Keeper parser applies: not running, then incomplete
            // run log, then overflow, then the derived count.
            if (state != Peldedex.Core.Runtime.ServerState.Running)
            {
                return new Peldedex.Core.Ipc.PlayerActivitySnapshot(
                    0,
                    Array.Empty<string>(),
                    recent.ToArray(),
                    true,
                    "The server is stopped; recent WindRose player evidence is retained from its last log.");
            }

            if (!hasCompleteRunLog)
            {
                return new Peldedex.Core.Ipc.PlayerActivitySnapshot(
                    null,
                    Array.Empty<string>(),
                    recent.ToArray(),
                    false,
                    "Current WindRose player count is unavailable because the beginning of the run is outside Peldedex's bounded log window.");
            }

            if (overflowed)
            {
                return new Peldedex.Core.Ipc.PlayerActivitySnapshot(
                    null,
                    Array.Empty<string>(),
                    recent.ToArray(),
                    false,
                    "Current WindRose player count is unavailable because the bounded identity parser reached its safety limit.");
            }

            return new Peldedex.Core.Ipc.PlayerActivitySnapshot(
                online.Count,
                online.Values.OrderBy(static name => name, System.StringComparer.OrdinalIgnoreCase).ToArray(),
                recent.ToArray(),
                true,
                "Derived from WindRose's multi-signal account and connection log evidence.");
        }
    }
}
