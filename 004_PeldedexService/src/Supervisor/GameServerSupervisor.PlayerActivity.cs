/*
 * Manages the game-server log files of a supervised profile and works out who is online from log
 * text. It keeps only the newest full-debug log files, finds which log file to show for a profile,
 * waits on output capture, and hands sanitizing and secret collection to helper types. It also
 * trims a byte count so that it ends on a whole UTF-8 character. Three static parsers read log
 * text line by line and try their regexes in a fixed order. They track identities in bounded
 * collections and return a PlayerActivitySnapshot whose count is 0 when the server is stopped, and
 * null when the start of the run is missing, a limit was reached or the evidence is ambiguous. The
 * WindRose parser can keep its tracking state across calls.
 */
using System.Security.Principal;
using System.Runtime.Versioning;
using System.Collections.Concurrent;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.Diagnostics;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Runtime;
using Peldedex.Discord;
using Peldedex.Service.RemotePortal;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Supervisor;

internal sealed partial class GameServerSupervisor : IAsyncDisposable
{
    /// <summary>
    /// Keeps the newest files matching "stem-*.log", up to 9 files and 70 MiB in total, and deletes
    /// the rest. An IOException, UnauthorizedAccessException or InvalidDataException at any step
    /// ends the prune silently, leaving any files not yet reached untouched.
    /// </summary>
    private static void PruneFullDebugGameLogHistory(string directory, string stem)
    {
        try
        {
            // Runs before any file is listed, so an exception raised here ends the method before
            // any deletion.
            OwnedArtifactRetention.EnsurePlainPath(directory, directory);
            // Sorts newest first by last write time, with ties broken by name in descending
            // ordinal order, so the retention budget goes to the most recent logs.
            var ownedFiles = Directory.EnumerateFiles(directory, stem + "-*.log", SearchOption.TopDirectoryOnly)
                .Select(path => new FileInfo(path))
                .OrderByDescending(info => info.LastWriteTimeUtc)
                .ThenByDescending(info => info.Name, StringComparer.Ordinal)
                .ToArray();
            const long RetentionBytes = 70L * 1024L * 1024L;
            const int RetentionFiles = 9;
            long retainedBytes = 0;
            var retainedFiles = 0;
            foreach (var file in ownedFiles)
            {
                // Reparse points are neither deleted nor counted against the file or byte budget.
                if ((file.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    continue;
                }
                // The test runs for each file on its own and does not stop at the first miss. With
                // files of 30, 30, 20 and 5 MiB, newest first, the first two are kept (60 MiB),
                // the 20 MiB file is deleted because 80 > 70, and the 5 MiB file is still kept at
                // 65 MiB.
                var retain = retainedFiles < RetentionFiles && retainedBytes + file.Length <= RetentionBytes;
                if (!retain)
                {
                    // If this delete throws, the catch below ends the whole loop, so older files
                    // stay for a later prune.
                    File.Delete(file.FullName);
                    continue;
                }
                retainedFiles++;
                retainedBytes += file.Length;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
        }
    }

    /// <summary>
    /// Returns null and logs a warning when the profile's package cannot be resolved or checked
    /// (InvalidDataException or ArgumentException). Any other exception, including cancellation,
    /// reaches the caller.
    /// </summary>
    private async Task<string?> TryGetDiagnosticGameLogPathAsync(
        ServerProfile profile,
        CancellationToken cancellationToken)
    {
        try
        {
            return await GetSchemaV2DisplayLogPathAsync(profile, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
            when (ex is InvalidDataException or ArgumentException)
        {
            _logger.LogWarning(
                ex,
                "Diagnostics left out the game log of profile {ProfileId} because its profile could not be verified",
                profile.Id);
            return null;
        }
    }

    /// <summary>
    /// Picks the log path in this order: the manifest's primary log path, then the first probe that
    /// reads a log file and has a non-blank relative path, and last a launcher log under
    /// Logs/Servers/{profile id}/. The chosen path is resolved against the root.
    /// </summary>
    private async Task<string> GetSchemaV2DisplayLogPathAsync(
        ServerProfile profile,
        CancellationToken cancellationToken)
    {
        var runtime = await ResolveSchemaV2RuntimeAsync(profile, cancellationToken)
            .ConfigureAwait(false);
        // A missing compiled package becomes an InvalidDataException, which
        // TryGetDiagnosticGameLogPathAsync turns into a null path.
        var package = runtime.CompiledPackageV2
            ?? throw new InvalidDataException("The resolved schema-v2 game package is unavailable.");
        var probe = package.Manifest.Probes.FirstOrDefault(probe =>
            probe.SourceKind == GameAdapterProbeSourceKind.LogFile
            && !string.IsNullOrWhiteSpace(probe.SourceRelativePath));
        // The presentation path wins even when a log-file probe also exists.
        var relativePath = package.Manifest.Presentation.PrimaryLogRelativePath
            ?? probe?.SourceRelativePath;
        if (relativePath is null)
        {
            return _paths.ResolveRootRelative(
                $"Logs/Servers/{profile.Id:D}/{profile.Package.PackageId}-launcher.log");
        }
        // Swaps the "{profile-id}" placeholder for the profile GUID in hyphenated D format, so
        // each profile of the same package gets its own log path.
        return _paths.ResolveRootRelative(
            relativePath.Replace(
                "{profile-id}",
                profile.Id.ToString("D"),
                StringComparison.Ordinal));
    }

    /// <summary>
    /// Any exception from the capture task, cancellation included, is logged as an error and never
    /// rethrown, so callers can await this without a try block.
    /// </summary>
    private async Task AwaitOutputPumpAsync(Task outputPump, Guid profileId)
    {
        try
        {
            await outputPump;
        }
        catch (Exception exception)
        {
            _logger.LogError(
                exception,
                "Game-server output capture failed for profile {ProfileId}",
                profileId);
        }
    }

    internal static string? SanitizeLogLine(string? line, string? transientPassword = null)
        => GameServerLogTail.SanitizeLogLine(line, transientPassword);

    /// <summary>
    /// Builds a new GameServerDiagnosticSecrets for each call, from the configured providers, the
    /// password cleaner and the logger.
    /// </summary>
    private Task<DiagnosticSecretSnapshot> GetDiagnosticSecretsAsync(
        IReadOnlyCollection<ServerProfile> profiles,
        CancellationToken cancellationToken)
        => new GameServerDiagnosticSecrets(_diagnosticSecretProviders, _remoteStartPasswordCleaner, _logger)
            .CollectAsync(profiles, cancellationToken);

    private static IReadOnlyList<string> GetProfileGameSecrets(ServerProfile profile)
        => GameServerDiagnosticSecrets.GetProfileGameSecrets(profile);

    /// <summary>
    /// Returns how many leading bytes of bytes[0..count) end on a whole UTF-8 character. An
    /// unfinished multibyte sequence at the end is cut off so that it is not decoded half-read. A
    /// count of 0 skips the loop and returns 0.
    /// </summary>
    internal static int CompleteUtf8Length(byte[] bytes, int count)
    {
        // Looks at most 3 bytes back and never before index 0, because a 4-byte sequence has at
        // most 3 bytes after its lead byte.
        for (var trailingBytes = 1; trailingBytes <= Math.Min(3, count); trailingBytes++)
        {
            var value = bytes[count - trailingBytes];
            // Continuation bytes (10xxxxxx) are skipped while the scan moves back to find the lead
            // byte.
            if ((value & 0xC0) == 0x80)
            {
                continue;
            }
            // Reads the sequence length from the lead byte. A byte that fits none of the patterns
            // counts as length 1 and is kept.
            var expectedBytes = (value & 0x80) == 0 ? 1
                : (value & 0xE0) == 0xC0 ? 2
                : (value & 0xF0) == 0xE0 ? 3
                : (value & 0xF8) == 0xF0 ? 4 : 1;
            // For bytes ending E2 82 with count 5, the lead E2 is found at trailingBytes 2 and
            // expects 3 bytes, which is more than 2, so 3 is returned. A trailing E2 82 AC expects
            // 3, which is 3 or fewer, so count is returned unchanged.
            return expectedBytes <= trailingBytes ? count : count - trailingBytes;
        }
        // Reached when all the bytes checked are continuation bytes; the count is then returned as
        // it is.
        return count;
    }

    internal static PlayerActivitySnapshot ParsePlayerActivity(
        string text,
        bool hasCompleteRunLog,
        ServerState state)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Maps each joined identity to its display name using ordinal comparison.
        var online = new Dictionary<string, string>(StringComparer.Ordinal);
        var recent = new Queue<PlayerActivityEvent>();
        var identityLimitReached = false;
        using var reader = new StringReader(text);
        while (reader.ReadLine() is { } line)
        {
            var joined = PlayerJoinRegex().Match(line);
            if (joined.Success)
            {
                var identity = joined.Groups["id"].Value;
                var name = NormalizePlayerName(joined.Groups["name"].Value, identity);
                // When the bounded insert fails, the join is not recorded in the recent events and
                // the final count is reported as unavailable.
                if (!TrySetBounded(online, identity, name, MaximumTrackedPlayerIdentities))
                {
                    identityLimitReached = true;
                    continue;
                }
                AddRecent(recent, new PlayerActivityEvent("Joined", name, identity));
                continue;
            }

            var left = PlayerLeaveRegex().Match(line);
            if (!left.Success)
            {
                continue;
            }

            var leaveIdentity = left.Groups["id"].Value;
            // A leave for an identity never seen joining is still recorded. For identity 42 the
            // name becomes "Player 42".
            var departedName = online.Remove(leaveIdentity, out var existing)
                ? existing
                : "Player " + leaveIdentity;
            AddRecent(recent, new PlayerActivityEvent("Left", departedName, leaveIdentity));
        }

        // The checks run in a fixed order. A stopped server reports 0 whatever the log says,
        // before log completeness or the identity limit are considered.
        if (state != ServerState.Running)
        {
            return new PlayerActivitySnapshot(
                0,
                [],
                recent.ToArray(),
                true,
                "The server is stopped; recent join and leave evidence is retained from its last run.");
        }
        if (!hasCompleteRunLog)
        {
            return new PlayerActivitySnapshot(
                null,
                Array.Empty<string>(),
                recent.ToArray(),
                false,
                "Current player count is unavailable because the beginning of this run is outside Peldedex's bounded log window.");
        }
        // The identity limit only matters once the server is running and the log covers the whole
        // run.
        return identityLimitReached
            ? new PlayerActivitySnapshot(null, Array.Empty<string>(), recent.ToArray(), false, "Current Core Keeper player count is unavailable because the bounded identity parser reached its safety limit.")
            : new PlayerActivitySnapshot(
                online.Count,
                online.Values.OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToArray(),
                recent.ToArray(),
                true,
                "Derived from Core Keeper's current-run connect/disconnect log evidence.");
    }

    /// <summary>
    /// Puts together several kinds of signal. Reservations map a session to an account, logins on a
    /// known session mark a login, authoritative connections mark the account ready, and account
    /// snapshots give candidate names and roster state. Join-succeeded lines match by name, and
    /// disconnects come by account or by session. An account goes online only when it has a
    /// candidate name and is ready or both reserved and logged in. All collections live in
    /// retainedState, so later calls can continue from earlier text.
    /// </summary>
    internal static PlayerActivitySnapshot ParseWindRosePlayerActivity(
        string text, bool hasCompleteRunLog, ServerState state, WindRosePlayerLogState? retainedState = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        // With no retained state, a fresh one makes the call stand alone.
        retainedState ??= new WindRosePlayerLogState();
        var sessionToAccount = retainedState.SessionToAccount;
        var reservations = retainedState.Reservations;
        var logins = retainedState.Logins;
        var ready = retainedState.Ready;
        var candidates = retainedState.Candidates;
        var online = retainedState.Online;
        var recent = retainedState.Recent;
        var limitReached = retainedState.Overflowed;
        // Being ready is enough on its own. Otherwise the account must be both reserved and logged
        // in.
        bool Complete(string account)
            => ready.Contains(account) || (reservations.Contains(account) && logins.Contains(account));
        // Before an account-keyed entry is added, any "name:" entry with the same trimmed name is
        // removed so the player is not counted twice. An account already online only gets its name
        // updated and no new Joined event. A failed bounded insert sets the overflow flag.
        void Add(string account, string name)
        {
            var trimmed = NormalizePlayerName(name, account);
            if (!account.StartsWith("name:", StringComparison.OrdinalIgnoreCase))
            {
                online.Remove("name:" + trimmed);
            }
            if (online.ContainsKey(account))
            {
                online[account] = trimmed;
                return;
            }
            if (!TrySetBounded(online, account, trimmed, MaximumTrackedPlayerIdentities))
            {
                limitReached = true;
                return;
            }
            AddRecent(recent, new PlayerActivityEvent("Joined", trimmed, account));
        }
        using var reader = new StringReader(text);
        while (reader.ReadLine() is { } line)
        {
            var reservation = WindRoseReservationRegex().Match(line);
            if (reservation.Success)
            {
                // Accounts are stored in upper case and sessions in lower case so that later
                // lookups match however the log writes them.
                var account = reservation.Groups["account"].Value.ToUpperInvariant();
                var session = reservation.Groups["session"].Value.ToLowerInvariant();
                // Because of the && short-circuit, a failed session insert skips the reservation
                // insert; either failure marks overflow.
                if (TrySetBounded(sessionToAccount, session, account, MaximumTrackedPlayerIdentities)
                    && TryAddBounded(reservations, account, MaximumTrackedPlayerIdentities))
                {
                    continue;
                }

                limitReached = true;
                continue;
            }

            var login = WindRoseLoginRegex().Match(line);
            // A login on a session that was never reserved does not match here and goes on to be
            // tried against the later patterns.
            if (login.Success
                && sessionToAccount.TryGetValue(login.Groups["session"].Value, out var loginAccount))
            {
                if (!TryAddBounded(logins, loginAccount, MaximumTrackedPlayerIdentities))
                {
                    limitReached = true;
                    continue;
                }
                // A login only brings an account online when a candidate name is already known and
                // the account now counts as complete.
                if (candidates.TryGetValue(loginAccount, out var loginName) && Complete(loginAccount))
                {
                    Add(loginAccount, loginName);
                }
                continue;
            }
            // An authoritative connection marks the account ready on its own, with no reservation
            // or login needed.
            var authoritative = WindRoseAuthoritativeConnectionRegex().Match(line);
            if (authoritative.Success)
            {
                var account = authoritative.Groups["account"].Value.ToUpperInvariant();
                if (!TryAddBounded(ready, account, MaximumTrackedPlayerIdentities))
                {
                    limitReached = true;
                    continue;
                }
                if (candidates.TryGetValue(account, out var authoritativeName))
                {
                    Add(account, authoritativeName);
                }
                continue;
            }
            // A snapshot line always refreshes the candidate name. Its roster state then decides
            // what follows: ReadyToPlay brings the account online, SaidFarewell removes it
            // entirely, and any other state, or none (an empty string), adds it only if it is
            // already complete.
            var snapshot = WindRoseAccountSnapshotRegex().Match(line);
            if (snapshot.Success)
            {
                var account = snapshot.Groups["account"].Value.ToUpperInvariant();
                var accountName = snapshot.Groups["name"].Value.Trim();
                if (!TrySetBounded(candidates, account, accountName, MaximumTrackedPlayerIdentities))
                {
                    limitReached = true;
                    continue;
                }
                var stateMatch = WindRoseRosterStateRegex().Match(line);
                var rosterState = stateMatch.Success ? stateMatch.Groups["state"].Value : string.Empty;
                if (string.Equals(rosterState, "ReadyToPlay", StringComparison.OrdinalIgnoreCase))
                {
                    if (!TryAddBounded(ready, account, MaximumTrackedPlayerIdentities))
                    {
                        limitReached = true;
                        continue;
                    }
                    Add(account, accountName);
                }
                else if (string.Equals(rosterState, "SaidFarewell", StringComparison.OrdinalIgnoreCase))
                {
                    // A Left event is recorded only if the account was online. Its "name:" entry,
                    // every tracking set and every session mapped to it are then cleared, so later
                    // lines on those sessions are ignored.
                    if (online.Remove(account, out var gracefulName))
                    {
                        AddRecent(recent, new PlayerActivityEvent("Left", gracefulName, account));
                    }
                    online.Remove("name:" + accountName);
                    reservations.Remove(account);
                    logins.Remove(account);
                    ready.Remove(account);
                    candidates.Remove(account);
                    // The matching sessions are copied to an array first, because removing entries
                    // while enumerating the dictionary would throw.
                    foreach (var staleSession in sessionToAccount.Where(pair => string.Equals(pair.Value, account, StringComparison.OrdinalIgnoreCase)).Select(pair => pair.Key).ToArray())
                    {
                        sessionToAccount.Remove(staleSession);
                    }
                }
                else if (Complete(account))
                {
                    Add(account, accountName);
                }
                continue;
            }
            var joinSucceeded = WindRoseJoinSucceededRegex().Match(line);
            if (joinSucceeded.Success)
            {
                var joinedName = joinSucceeded.Groups["name"].Value.Trim();
                // Take(2) is enough to tell one match from many. The name is bound only when
                // exactly one candidate has it (trimmed, case-insensitive); zero or several
                // matches are ignored.
                var matches = candidates.Where(pair => string.Equals(pair.Value.Trim(), joinedName, StringComparison.OrdinalIgnoreCase)).Select(pair => pair.Key).Take(2).ToArray();
                if (matches.Length == 1)
                {
                    if (!TryAddBounded(ready, matches[0], MaximumTrackedPlayerIdentities))
                    {
                        limitReached = true;
                        continue;
                    }
                    Add(matches[0], joinedName);
                }
                continue;
            }
            // A disconnect that names no account but has a known session is turned into a match on
            // "AccountId <account>", so both kinds of disconnect share the handling below.
            var disconnect = WindRoseDisconnectRegex().Match(line);
            if (!disconnect.Success)
            {
                var sessionDisconnect = WindRoseSessionDisconnectRegex().Match(line);
                if (sessionDisconnect.Success
                    && sessionToAccount.TryGetValue(sessionDisconnect.Groups["session"].Value, out var disconnectedAccount))
                {
                    disconnect = System.Text.RegularExpressions.Regex.Match(
                        "AccountId " + disconnectedAccount,
                        @"AccountId\s+(?<account>[A-Fa-f0-9]{32})",
                        System.Text.RegularExpressions.RegexOptions.CultureInvariant);
                }
            }
            if (disconnect.Success)
            {
                var account = disconnect.Groups["account"].Value.ToUpperInvariant();
                // Tries the account key first, then the "name:" entry for the account's candidate
                // name. Tracking is cleared whether or not a Left event was recorded.
                if (online.Remove(account, out var departedName))
                {
                    AddRecent(recent, new PlayerActivityEvent("Left", departedName, account));
                }
                else if (candidates.TryGetValue(account, out var disconnectedName)
                    && online.Remove("name:" + disconnectedName, out var alternateName))
                {
                    AddRecent(recent, new PlayerActivityEvent("Left", alternateName, account));
                }
                reservations.Remove(account);
                logins.Remove(account);
                ready.Remove(account);
                candidates.Remove(account);
                foreach (var staleSession in sessionToAccount.Where(pair => string.Equals(pair.Value, account, StringComparison.OrdinalIgnoreCase)).Select(pair => pair.Key).ToArray())
                {
                    sessionToAccount.Remove(staleSession);
                }
            }
        }

        // The overflow flag starts from the retained state and is never reset here, so once a
        // limit is hit, later calls with the same state keep reporting the count as unavailable.
        retainedState.Overflowed = limitReached;

        // The same order of outcomes as the first parser: stopped, then incomplete log, then
        // overflow.
        if (state != ServerState.Running)
        {
            return new PlayerActivitySnapshot(0, [], recent.ToArray(), true,
                "The server is stopped; recent WindRose player evidence is retained from its last log.");
        }
        if (!hasCompleteRunLog)
        {
            return new PlayerActivitySnapshot(null, [], recent.ToArray(), false,
                "Current WindRose player count is unavailable because the beginning of the run is outside Peldedex's bounded log window.");
        }
        return limitReached
            ? new PlayerActivitySnapshot(null, [], recent.ToArray(), false,
                "Current WindRose player count is unavailable because the bounded identity parser reached its safety limit.")
            : new PlayerActivitySnapshot(online.Count,
                online.Values.OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToArray(),
                recent.ToArray(), true,
                "Derived from WindRose's multi-signal account and connection log evidence.");
    }

    /// <summary>
    /// Handshakes queue identities as pending. A character line with a non-zero object id binds the
    /// single pending identity to that character name. Keep-socket lines mark an identity as the
    /// target for an RPC timeout, RPC disconnects drop the identity seen most recently, and socket
    /// closes drop the identity they name. Zero-connection heartbeats let the parser report 0 even
    /// without the start of the run.
    /// </summary>
    internal static PlayerActivitySnapshot ParseValheimPlayerActivity(
        string text, bool hasCompleteRunLog, ServerState state)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The queue keeps handshake order and the set gives case-insensitive membership checks;
        // both must always hold the same identities.
        var pending = new Queue<string>();
        var pendingSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var online = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var recent = new Queue<PlayerActivityEvent>();
        var limitReached = false;
        var ambiguous = false;
        string? bootstrapCandidate = null;
        string? recentPlayFabIdentity = null;
        int recentPlayFabIdentityLine = -1;
        // Rebuilds the queue without the identity. It returns early when the set did not hold it.
        void RemovePending(string identity)
        {
            if (!pendingSet.Remove(identity) || pending.Count == 0)
            {
                return;
            }
            var remaining = pending.Where(candidate => !string.Equals(candidate, identity, StringComparison.OrdinalIgnoreCase)).ToArray();
            pending.Clear();
            foreach (var candidate in remaining)
            {
                pending.Enqueue(candidate);
            }
        }
        // Also forgets the most recent identity when it matches, so a later RPC disconnect cannot
        // remove it a second time.
        void RemoveIdentity(string identity)
        {
            RemovePending(identity);
            if (online.Remove(identity, out var departedName))
            {
                AddRecent(recent, new PlayerActivityEvent("Left", departedName, identity));
            }
            if (string.Equals(recentPlayFabIdentity, identity, StringComparison.OrdinalIgnoreCase))
            {
                recentPlayFabIdentity = null;
                recentPlayFabIdentityLine = -1;
            }
        }
        // Line numbers of the last player signal and the last empty heartbeat, used by the
        // incomplete-log fallback.
        var lastPlayerSignalLine = -1;
        var lastEmptyConnectionLine = -1;
        var lineNumber = 0;
        using var reader = new StringReader(text);
        while (reader.ReadLine() is { } line)
        {
            lineNumber++;
            var handshake = ValheimHandshakeRegex().Match(line);
            if (handshake.Success)
            {
                lastPlayerSignalLine = lineNumber;
                var identity = handshake.Groups["identity"].Value;
                recentPlayFabIdentity = identity;
                recentPlayFabIdentityLine = lineNumber;
                // A repeated handshake is not queued again, but it still becomes the most recent
                // identity.
                if (!pendingSet.Contains(identity))
                {
                    if (pendingSet.Count >= MaximumTrackedPlayerIdentities)
                    {
                        limitReached = true;
                        continue;
                    }
                    pendingSet.Add(identity);
                    pending.Enqueue(identity);
                }
                continue;
            }
            var reconnect = ValheimPlayFabKeepSocketRegex().Match(line);
            if (reconnect.Success)
            {
                lastPlayerSignalLine = lineNumber;
                var identity = reconnect.Groups["identity"].Value;
                if (!online.ContainsKey(identity))
                {
                    if (!pendingSet.Contains(identity))
                    {
                        // A stale or client-initiated keepalive must never
                        // create a player. Only an identity already awaiting
                        // the character commit may be retained.
                        continue;
                    }
                }
                // This identity is the one a later RPC timeout removes.
                bootstrapCandidate = identity;
                recentPlayFabIdentity = identity;
                recentPlayFabIdentityLine = lineNumber;
                continue;
            }
            if (ValheimRpcTimeoutRegex().IsMatch(line))
            {
                if (bootstrapCandidate is not null)
                {
                    RemoveIdentity(bootstrapCandidate);
                    bootstrapCandidate = null;
                }
                continue;
            }
            if (ValheimRpcDisconnectRegex().IsMatch(line))
            {
                if (recentPlayFabIdentity is not null && lineNumber - recentPlayFabIdentityLine <= 80)
                {
                    RemoveIdentity(recentPlayFabIdentity);
                }
                continue;
            }
            var character = ValheimCharacterRegex().Match(line);
            // A character whose object id is "0:0" is ignored completely.
            if (character.Success && character.Groups["zdo"].Value != "0:0")
            {
                lastPlayerSignalLine = lineNumber;
                // Binding needs exactly one pending identity. Otherwise the count becomes
                // unavailable for the rest of the parse.
                if (pendingSet.Count != 1)
                {
                    ambiguous = true;
                    continue;
                }
                string? identity = null;
                // Entries already online are dropped from the set and skipped. If that leaves
                // nothing, the line counts as ambiguous.
                while (pending.Count > 0)
                {
                    var candidate = pending.Dequeue();
                    if (!pendingSet.Remove(candidate) || online.ContainsKey(candidate))
                    {
                        continue;
                    }
                    identity = candidate;
                    break;
                }
                if (identity is null)
                {
                    ambiguous = true;
                    continue;
                }
                var name = NormalizePlayerName(character.Groups["name"].Value, identity);
                recentPlayFabIdentity = identity;
                recentPlayFabIdentityLine = lineNumber;
                // A Joined event is recorded only for a new identity, but the name is always
                // written so a renamed character updates.
                if (!online.ContainsKey(identity))
                {
                    AddRecent(recent, new PlayerActivityEvent("Joined", name, identity));
                }
                if (!TrySetBounded(online, identity, name, MaximumTrackedPlayerIdentities))
                {
                    limitReached = true;
                }
                continue;
            }
            var emptyConnections = ValheimZeroConnectionsHeartbeatRegex().IsMatch(line);
            if (emptyConnections)
            {
                lastEmptyConnectionLine = lineNumber;
                continue;
            }
            var socketClose = ValheimSocketClosedRegex().Match(line);
            if (socketClose.Success)
            {
                RemoveIdentity(socketClose.Groups["identity"].Value);
            }
        }

        if (state != ServerState.Running)
        {
            return new PlayerActivitySnapshot(0, [], recent.ToArray(), true,
                "The server is stopped; recent Valheim join and leave evidence is retained from its last run.");
        }
        if (!hasCompleteRunLog)
        {
            if (lastEmptyConnectionLine > lastPlayerSignalLine)
            {
                return new PlayerActivitySnapshot(0, [], recent.ToArray(), true,
                    "Derived from Valheim's current Connections 0 server heartbeat after the last observed player signal.");
            }
            return new PlayerActivitySnapshot(null, [], recent.ToArray(), false,
                "Current Valheim player count is unavailable because the beginning of this run is outside Peldedex's bounded log window.");
        }
        // An overflow is reported before ambiguity.
        if (limitReached)
        {
            return new PlayerActivitySnapshot(null, [], recent.ToArray(), false,
                "Current Valheim player count is unavailable because the bounded identity parser reached its safety limit.");
        }
        if (ambiguous)
        {
            return new PlayerActivitySnapshot(null, [], recent.ToArray(), false,
                "Current Valheim player count is unavailable because character-ready evidence could not be bound to exactly one pending closeable handshake identity.");
        }
        return new PlayerActivitySnapshot(online.Count,
            online.Values.OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToArray(),
            recent.ToArray(), true,
            "Derived from Valheim's current-run handshake, character-ready and socket-close log evidence, including reviewed PlayFab reconnect and timeout records.");
    }
}
