/*
 * Evaluates an adapter package's signed probes against a server's files, ports and queries. When a
 * run is adopted, CapturePostAdoptionBoundary records each watched file's presence, length, hash
 * and identity. EvaluateAsync later observes every probe against that boundary, so current-run
 * probes read only what was written after it, and Fold turns the observations into readiness, a
 * player roster and the world name. Stall counts ride along: console rules keep their running
 * misses in the boundary under its lock, and log rules recount their literal on each sample. A
 * probe that cannot be read becomes Unavailable rather than failing the whole evaluation.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Service.GameAdapters;

namespace Peldedex.Service;

/// <summary>
/// The per-run side of the probe engine: it fixes the watched sources when a run is adopted and
/// evaluates the signed probes against what changed since then.
/// </summary>
internal sealed partial class GameAdapterV2ProbeEngine
{
    /// <summary>
    /// The longest world-name capture Fold accepts; it is passed with each capture to
    /// IsSafeDisplayCapture.
    /// </summary>
    private const int MaximumCaptureLength = 128;
    private readonly PeldedexPaths _paths;
    private readonly ISteamA2sPlayerQuery _steamA2sPlayerQuery;
    private readonly ISteamA2sInfoQuery _steamA2sInfoQuery;

    internal GameAdapterV2ProbeEngine(
        PeldedexPaths paths,
        ISteamA2sPlayerQuery steamA2sPlayerQuery,
        ISteamA2sInfoQuery steamA2sInfoQuery)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _steamA2sPlayerQuery = steamA2sPlayerQuery ?? throw new ArgumentNullException(nameof(steamA2sPlayerQuery));
        _steamA2sInfoQuery = steamA2sInfoQuery ?? throw new ArgumentNullException(nameof(steamA2sInfoQuery));
    }

    /// <summary>
    /// Snapshots every file source the signed probes watch. Native identities the caller already
    /// holds (keyed by ordinal relative path) are used instead of reading them again.
    /// </summary>
    internal GameAdapterV2RunProbeBoundary CapturePostAdoptionBoundary(
        ResolvedGameAdapterRuntimeProfile resolved,
        CancellationToken cancellationToken,
        DateTimeOffset? verifiedProcessStartedAtUtc = null,
        IReadOnlyDictionary<string, NativeProbeFileIdentity>? nativeIdentities = null)
    {
        ArgumentNullException.ThrowIfNull(resolved);
        // Only a package with a compiled schema-v2 manifest carries probes; anything else is
        // rejected as invalid data.
        var package = resolved.CompiledPackageV2
            ?? throw new InvalidDataException("Probe evaluation requires a signed schema-v2 adapter.");
        var sources = ImmutableDictionary.CreateBuilder<ProbeSourceKey, ProbeSourceBoundary>();
        foreach (var probe in package.Manifest.Probes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only file-backed probes with a path get a boundary entry; port queries have nothing
            // to snapshot.
            if (!IsFileSource(probe.SourceKind) || probe.SourceRelativePath is null)
            {
                continue;
            }
            var key = new ProbeSourceKey(probe.SourceKind, probe.SourceRelativePath);
            // Several probes may watch the same file; the first one snapshots it and the rest
            // share that entry.
            if (sources.ContainsKey(key))
            {
                continue;
            }
            string path = ResolveSourcePath(resolved.Profile, probe.SourceRelativePath);
            if (!File.Exists(path))
            {
                // Recording absence matters later: a current-run path probe matches only a source
                // that was absent here, and ReadSince reads a file created after this point from
                // its start.
                sources[key] = new ProbeSourceBoundary(
                    ProbeSourceBoundaryState.Absent, null, 0, [], [], true);
                continue;
            }
            // A caller-held identity is looked up by the probe's relative path as written, before
            // the {profile-id} substitution.
            NativeProbeFileIdentity? identity = nativeIdentities is not null &&
                nativeIdentities.TryGetValue(probe.SourceRelativePath, out var known)
                    ? known
                    : ReadNativeLogFileIdentity(_paths, path);
            // The whole file is read once. Its length becomes the offset later current-run reads
            // start from, and its hash fills two fields of the boundary.
            byte[] content = ReadShared(path);
            ImmutableArray<byte> hash = [.. SHA256.HashData(content)];
            sources[key] = new ProbeSourceBoundary(
                ProbeSourceBoundaryState.Present,
                identity,
                content.Length,
                hash,
                hash,
                content.Length == 0 || content[^1] == (byte)'\n',
                File.GetLastWriteTimeUtc(path));
        }
        // Binds the boundary to this profile and this adapter archive: the SHA-256 of the profile
        // id in D format, a newline, then the archive hash.
        ImmutableArray<byte> binding = [.. SHA256.HashData(Encoding.UTF8.GetBytes(
            resolved.Profile.Id.ToString("D") + "\n" + package.ArchiveSha256))];
        return new GameAdapterV2RunProbeBoundary(
            binding, sources.ToImmutable(), verifiedProcessStartedAtUtc, isPostAdoption: true);
    }

    /// <summary>
    /// Observes each signed probe once and folds the observations into readiness, players and the
    /// world name.
    /// </summary>
    internal async Task<GameAdapterV2ProbeEvaluation> EvaluateAsync(
        ResolvedGameAdapterRuntimeProfile resolved,
        GameAdapterV2RunProbeBoundary boundary,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(resolved);
        ArgumentNullException.ThrowIfNull(boundary);
        var package = resolved.CompiledPackageV2
            ?? throw new InvalidDataException("Probe evaluation requires a signed schema-v2 adapter.");
        var observations = ImmutableDictionary.CreateBuilder<string, GameAdapterV2ProbeObservation>(StringComparer.Ordinal);
        foreach (var probe in package.Manifest.Probes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Probes are observed one after another; a later probe with a repeated id would
            // replace the earlier observation.
            observations[probe.Id] = await ObserveAsync(resolved.Profile, probe, boundary, cancellationToken)
                .ConfigureAwait(false);
        }
        // Stall counts are taken after all observations, so console rules can see whether their
        // probe matched in this sample.
        return Fold(package.Manifest.Readiness, package.Manifest.Players, observations.ToImmutable(),
            CountStalls(resolved.Profile, package.Manifest, boundary, observations));
    }

    /// <summary>
    /// Cumulative counts for the package's stall rules, keyed by rule id. A log rule counts this
    /// run's lines of its log that hold the literal; a console rule counts this run's queries of its
    /// probe without a usable answer, once the probe first answered. A rule with nothing to read
    /// gets no count.
    /// </summary>
    private Dictionary<string, long>? CountStalls(
        ServerProfile profile,
        GameAdapterPackageV2Manifest manifest,
        GameAdapterV2RunProbeBoundary boundary,
        IReadOnlyDictionary<string, GameAdapterV2ProbeObservation> observations)
    {
        if (manifest.StallRules is not { Count: > 0 } rules)
        {
            return null;
        }
        var counts = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var rule in rules)
        {
            if (rule.ProbeId is { } probeId)
            {
                bool answered = observations.TryGetValue(probeId, out var seen) && seen.State == GameAdapterV2ProbeObservationState.Matched;
                // The miss table lives on the boundary and persists across evaluations, so updates
                // go under its gate.
                lock (boundary.StallGate)
                {
                    // A console rule starts counting only from the first sample in which its probe
                    // matched; before that no entry exists and unanswered samples are skipped.
                    // After that, each unanswered sample adds one and answered ones leave the
                    // count unchanged, so matched, missed, missed gives 0, 1, 2.
                    if (boundary.ConsoleStallMisses.TryGetValue(rule.Id, out long misses) || answered)
                    {
                        counts[rule.Id] = boundary.ConsoleStallMisses[rule.Id] = misses + (answered ? 0 : 1);
                    }
                }
                continue;
            }
            // The log is found through a current-run file probe on the same relative path, so only
            // text written during this run is counted.
            var log = manifest.Probes.FirstOrDefault(probe => probe.CurrentRunOnly && IsFileSource(probe.SourceKind)
                && string.Equals(probe.SourceRelativePath, rule.SourceRelativePath, StringComparison.Ordinal));
            try
            {
                if (log is not null && rule.Literal is { } literal && ReadSince(profile, log, boundary) is { } text)
                {
                    // Counts lines, not occurrences: a line holding the literal twice counts once.
                    // The count is recomputed from the run's whole text on each sample, which
                    // makes it cumulative.
                    counts[rule.Id] = text.Split('\n').Count(line => line.Contains(literal, StringComparison.Ordinal));
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // An unreadable log gives no count this sample, as an unreadable probe gives no evidence.
            }
        }
        // An empty dictionary, rather than null, means rules exist but none had anything to count.
        return counts;
    }

    /// <summary>
    /// Unconfirmed-only readiness never claims Ready. Otherwise a matched failure probe wins, then
    /// the ready probes by their declared match (All or Any); anything else stays Unconfirmed.
    /// </summary>
    internal static GameAdapterV2ProbeEvaluation Fold(
        GameAdapterReadinessDefinition readiness,
        GameAdapterPlayerDefinition players,
        ImmutableDictionary<string, GameAdapterV2ProbeObservation> observations,
        IReadOnlyDictionary<string, long>? stallCounts = null)
    {
        // A probe with no observation counts as Unavailable, so unknown ids never throw.
        GameAdapterV2ProbeObservationState StateOf(string id) =>
            observations.TryGetValue(id, out var observation)
                ? observation.State
                : GameAdapterV2ProbeObservationState.Unavailable;
        // Evidence means at least one ready probe gave any answer, matched or not. It decides
        // between Unconfirmed and Unavailable when no other case applies.
        bool evidence = readiness.ReadyProbeIds.Any(id => StateOf(id) != GameAdapterV2ProbeObservationState.Unavailable);
        GameAdapterV2ProbeReadinessState state;
        string message;
        if (readiness.UnconfirmedOnly)
        {
            (state, message) = (GameAdapterV2ProbeReadinessState.Unconfirmed, readiness.UnconfirmedMessage);
        }
        else if (readiness.FailureProbeIds.Any(id => StateOf(id) == GameAdapterV2ProbeObservationState.Matched))
        {
            (state, message) = (GameAdapterV2ProbeReadinessState.Failure, readiness.UnconfirmedMessage);
        }
        else if (readiness.ReadyProbeIds.Count > 0 && (readiness.ReadyProbeMatch == GameAdapterReadyProbeMatch.Any
            ? readiness.ReadyProbeIds.Any(id => StateOf(id) == GameAdapterV2ProbeObservationState.Matched)
            : readiness.ReadyProbeIds.All(id => StateOf(id) == GameAdapterV2ProbeObservationState.Matched)))
        {
            (state, message) = (GameAdapterV2ProbeReadinessState.Ready, readiness.ReadyMessage);
        }
        else
        {
            (state, message) = (evidence
                ? GameAdapterV2ProbeReadinessState.Unconfirmed
                : GameAdapterV2ProbeReadinessState.Unavailable, readiness.UnconfirmedMessage);
        }

        // Captures from missing probes are skipped; the rest are concatenated in the order the ids
        // are listed.
        ImmutableArray<string> Captures(IEnumerable<string> ids) =>
            [.. ids.Where(observations.ContainsKey).SelectMany(id => observations[id].CapturedValues)];
        var joins = Captures(players.JoinProbeIds);
        var leaves = Captures(players.LeaveProbeIds);
        bool eventsAvailable = players.JoinProbeIds.Concat(players.LeaveProbeIds)
            .Any(id => StateOf(id) != GameAdapterV2ProbeObservationState.Unavailable);
        int? currentPlayers = null;
        ImmutableArray<string> names = [];
        bool? reliable = null;
        // A matched current-players probe wins over join and leave events. Its names are taken as
        // given, and the count is reliable only when it equals the number of names, so a count of
        // 3 with two names gives false.
        if (players.CurrentPlayersProbeId is { } currentId &&
            observations.TryGetValue(currentId, out var current) &&
            current.State == GameAdapterV2ProbeObservationState.Matched)
        {
            currentPlayers = current.ReportedPlayerCount;
            names = current.PlayerNames;
            reliable = current.ReportedPlayerCount is { } count && count == current.PlayerNames.Length;
        }
        else if (eventsAvailable)
        {
            // A roster from events: each join adds the name once, each later leave removes it.
            var roster = new List<string>();
            // Joins A, B, A and leave A give roster B, count 1. A leave for a name that never
            // joined is ignored by Remove.
            foreach (var join in joins.Where(join => !roster.Contains(join, StringComparer.Ordinal)))
            {
                roster.Add(join);
            }
            foreach (var leave in leaves)
            {
                roster.Remove(leave);
            }
            names = [.. roster];
            currentPlayers = roster.Count;
        }
        // The world name is the last capture that passes IsSafeDisplayCapture within the length
        // limit, or null when none does.
        string? worldName = players.WorldNameProbeId is { } worldId && observations.TryGetValue(worldId, out var world)
            ? world.CapturedValues.LastOrDefault(value => IsSafeDisplayCapture(value, MaximumCaptureLength))
            : null;
        string? joinMetadata = players.JoinMetadataProbeId is { } metadataId &&
            observations.TryGetValue(metadataId, out var metadata)
                ? metadata.CapturedValues.LastOrDefault()
                : null;
        // A snapshot exists only when a count was found. For an event roster, reliability follows
        // whether any event probe answered.
        PlayerActivitySnapshot? activity = currentPlayers is null
            ? null
            : new PlayerActivitySnapshot(currentPlayers, names, [], reliable ?? eventsAvailable, message);
        return new GameAdapterV2ProbeEvaluation(
            state, message, evidence, currentPlayers, names, joinMetadata!, worldName!, eventsAvailable,
            joins, leaves, activity!, observations, reliable) { StallCounts = stallCounts };
    }

    private async Task<GameAdapterV2ProbeObservation> ObserveAsync(
        ServerProfile profile,
        GameAdapterProbeDefinition probe,
        GameAdapterV2RunProbeBoundary boundary,
        CancellationToken cancellationToken)
    {
        try
        {
            switch (probe.MatchKind)
            {
                case GameAdapterProbeMatchKind.SteamA2sResponding:
                {
                    // Any returned reply counts as a match. A failure to answer surfaces as a
                    // socket or timeout exception, which becomes Unavailable below.
                    var reply = await _steamA2sPlayerQuery.QueryLocalAsync(ProbePort(profile, probe), cancellationToken)
                        .ConfigureAwait(false);
                    return Observation(probe, GameAdapterV2ProbeObservationState.Matched, [], reply.ReportedCount, [.. reply.Names]);
                }
                case GameAdapterProbeMatchKind.SteamA2sInfoResponding:
                {
                    // The info reply supplies only a count, so no names are recorded.
                    var reply = await _steamA2sInfoQuery.QueryLocalAsync(ProbePort(profile, probe), cancellationToken)
                        .ConfigureAwait(false);
                    return Observation(probe, GameAdapterV2ProbeObservationState.Matched, [], reply.ReportedCount, []);
                }
                case GameAdapterProbeMatchKind.PathExists:
                {
                    var key = new ProbeSourceKey(probe.SourceKind, probe.SourceRelativePath ?? "");
                    string path = ResolveSourcePath(profile, probe.SourceRelativePath!);
                    bool exists = File.Exists(path) || Directory.Exists(path);
                    // A current-run probe matches only a path that was absent when the run began.
                    bool matched = exists && (!probe.CurrentRunOnly ||
                        boundary.Sources.TryGetValue(key, out var at) && at.State == ProbeSourceBoundaryState.Absent);
                    return Observation(probe, matched ? GameAdapterV2ProbeObservationState.Matched : GameAdapterV2ProbeObservationState.NotMatched, [], null, []);
                }
                case GameAdapterProbeMatchKind.TextPattern or GameAdapterProbeMatchKind.TextPrefix:
                {
                    string? text = ReadSince(profile, probe, boundary);
                    if (text is null)
                    {
                        return Observation(probe, GameAdapterV2ProbeObservationState.NotMatched, [], null, []);
                    }
                    // A prefix probe joins its parts' values literally, ignoring their kinds, and
                    // anchors them at any line start. It has no capture group, so it yields no
                    // captures.
                    var pattern = probe.MatchKind == GameAdapterProbeMatchKind.TextPrefix
                        ? new Regex("^" + Regex.Escape(string.Concat(probe.Pattern.Select(part => part.Value))), RegexOptions.Multiline)
                        : BuildPattern(profile, probe.Pattern);
                    var captures = new List<string>();
                    bool matched = false;
                    // Every match is scanned, so captures accumulate in file order; Fold later
                    // takes the last one for the world name.
                    foreach (Match match in pattern.Matches(text))
                    {
                        matched = true;
                        if (match.Groups["capture"].Success)
                        {
                            captures.Add(match.Groups["capture"].Value.Trim());
                        }
                    }
                    return Observation(probe, matched ? GameAdapterV2ProbeObservationState.Matched : GameAdapterV2ProbeObservationState.NotMatched, [.. captures], null, []);
                }
                case GameAdapterProbeMatchKind.JsonPointer:
                {
                    string path = ResolveSourcePath(profile, probe.SourceRelativePath!);
                    if (!File.Exists(path))
                    {
                        return Observation(probe, GameAdapterV2ProbeObservationState.NotMatched, [], null, []);
                    }
                    // Malformed JSON throws JsonException, which is caught below and reported as
                    // Unavailable rather than NotMatched.
                    using var document = JsonDocument.Parse(ReadShared(path));
                    string? value = ReadPointer(document.RootElement, probe.JsonPointer ?? "");
                    return Predicate(probe, value);
                }
                case GameAdapterProbeMatchKind.IniKey:
                {
                    string path = ResolveSourcePath(profile, probe.SourceRelativePath!);
                    // A missing INI file gives a null value, which Predicate reports as
                    // NotMatched.
                    return Predicate(probe, File.Exists(path) ? ReadIni(Encoding.UTF8.GetString(ReadShared(path)), probe.IniSection, probe.IniKey) : null);
                }
                default:
                    // Game-specific parsers are not evaluated here; their probes give no evidence.
                    return Observation(probe, GameAdapterV2ProbeObservationState.Unavailable, [], null, []);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or JsonException or InvalidDataException or System.Net.Sockets.SocketException or TimeoutException)
        {
            return Observation(probe, GameAdapterV2ProbeObservationState.Unavailable, [], null, []);
        }
    }

    private static GameAdapterV2ProbeObservation Observation(
        GameAdapterProbeDefinition probe,
        GameAdapterV2ProbeObservationState state,
        ImmutableArray<string> captures,
        int? reportedPlayers,
        ImmutableArray<string> names) =>
        new(probe.Id, probe.Result, state, captures, reportedPlayers, names);

    private static GameAdapterV2ProbeObservation Predicate(GameAdapterProbeDefinition probe, string? value)
    {
        // Null never matches. Capture predicates check the same shape as their plain forms;
        // Hexadecimal32, for example, accepts exactly 32 hex digits in either case.
        bool matched = value is not null && probe.ValuePredicate switch
        {
            GameAdapterProbeValuePredicate.Equals => string.Equals(value, probe.ExpectedValue, StringComparison.Ordinal),
            GameAdapterProbeValuePredicate.Exists => true,
            GameAdapterProbeValuePredicate.NonEmptyText or GameAdapterProbeValuePredicate.CaptureText => value.Trim().Length > 0,
            GameAdapterProbeValuePredicate.AsciiToken or GameAdapterProbeValuePredicate.CaptureAsciiToken =>
                value.Length > 0 && value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_' or '.'),
            GameAdapterProbeValuePredicate.Hexadecimal32 or GameAdapterProbeValuePredicate.CaptureHexadecimal32 =>
                value.Length == 32 && value.All(char.IsAsciiHexDigit),
            _ => false,
        };
        // Length bounds apply only when a maximum is set. With minimum 3 and maximum 8, abcdefghij
        // is rejected; a maximum of zero disables both bounds.
        if (matched && probe.MaximumLength > 0 && (value!.Length < probe.MinimumLength || value.Length > probe.MaximumLength))
        {
            matched = false;
        }
        bool capture = probe.ValuePredicate is GameAdapterProbeValuePredicate.CaptureText
            or GameAdapterProbeValuePredicate.CaptureAsciiToken or GameAdapterProbeValuePredicate.CaptureHexadecimal32;
        return Observation(probe,
            matched ? GameAdapterV2ProbeObservationState.Matched : GameAdapterV2ProbeObservationState.NotMatched,
            matched && capture ? [value!] : [], null, []);
    }

    /// <summary>
    /// The text written since the boundary for a current-run probe (the whole file for a file
    /// created during the run, or when the file shrank), or the whole file otherwise.
    /// </summary>
    private string? ReadSince(ServerProfile profile, GameAdapterProbeDefinition probe, GameAdapterV2RunProbeBoundary boundary)
    {
        string path = ResolveSourcePath(profile, probe.SourceRelativePath!);
        if (!File.Exists(path))
        {
            return null;
        }
        byte[] content = ReadShared(path);
        int start = 0;
        // The boundary offset is used only when the file was present at the boundary and has not
        // shrunk below it. With a boundary length of 500 and the file now at 800 bytes, the last
        // 300 are read; at 200 bytes, all 200 are read.
        if (probe.CurrentRunOnly &&
            boundary.Sources.TryGetValue(new ProbeSourceKey(probe.SourceKind, probe.SourceRelativePath!), out var at) &&
            at.State == ProbeSourceBoundaryState.Present && at.Length <= content.Length)
        {
            start = (int)at.Length;
        }
        return Encoding.UTF8.GetString(content, start, content.Length - start);
    }

    private static Regex BuildPattern(ServerProfile profile, IReadOnlyList<GameAdapterPatternPart> parts)
    {
        var builder = new StringBuilder();
        bool captured = false;
        foreach (var part in parts)
        {
            // Each part becomes one regex fragment. Literals and setting values are escaped, and a
            // list setting becomes an alternation of its comma-separated items. A missing port or
            // an empty list becomes (?!), which never matches, so the whole probe cannot match.
            builder.Append(part.Kind switch
            {
                GameAdapterPatternPartKind.Literal => Regex.Escape(part.Value),
                GameAdapterPatternPartKind.Setting => Regex.Escape(profile.GameSettings.GetValueOrDefault(part.Value) ?? ""),
                GameAdapterPatternPartKind.SettingListItem => "(?:" + string.Join("|",
                    (profile.GameSettings.GetValueOrDefault(part.Value) ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                        .Select(Regex.Escape).DefaultIfEmpty("(?!)")) + ")",
                GameAdapterPatternPartKind.Port => profile.Network.Ports.TryGetValue(part.Value, out int port) ? port.ToString(System.Globalization.CultureInfo.InvariantCulture) : "(?!)",
                GameAdapterPatternPartKind.Capture when !captured => "(?<capture>[^\\r\\n]+?)",
                GameAdapterPatternPartKind.Capture => "[^\\r\\n]+?",
                GameAdapterPatternPartKind.Ipv4Address => "\\d{1,3}(?:\\.\\d{1,3}){3}",
                GameAdapterPatternPartKind.IpEndPoint => "\\d{1,3}(?:\\.\\d{1,3}){3}:\\d{1,5}",
                GameAdapterPatternPartKind.Digits => "\\d+",
                GameAdapterPatternPartKind.AnyText => "[^\\r\\n]*?",
                _ => throw new InvalidDataException("The signed probe pattern part is unsupported."),
            });
            captured |= part.Kind == GameAdapterPatternPartKind.Capture;
        }
        // A capture at the end of the pattern runs to the end of its line.
        return new Regex(builder.Append(captured && parts[^1].Kind == GameAdapterPatternPartKind.Capture ? "(?=\\r?$)" : "").ToString(),
            RegexOptions.Multiline | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
    }

    private static string? ReadPointer(JsonElement element, string pointer)
    {
        // Undoes JSON Pointer escaping, ~1 before ~0, so ~01 becomes ~1 and not /. The empty token
        // before the first slash is skipped, so an empty pointer returns the root.
        foreach (string token in pointer.Split('/').Skip(1).Select(token => token.Replace("~1", "/").Replace("~0", "~")))
        {
            if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(token, out var next))
            {
                element = next;
            }
            else if (element.ValueKind == JsonValueKind.Array && int.TryParse(token, out int index) && index >= 0 && index < element.GetArrayLength())
            {
                element = element[index];
            }
            else
            {
                return null;
            }
        }
        // Strings come back unquoted; numbers, booleans, objects and arrays come back as raw JSON
        // text, such as 42 or true.
        return element.ValueKind switch
        {
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Null or JsonValueKind.Undefined => null,
            _ => element.GetRawText(),
        };
    }

    private static string? ReadIni(string text, string? section, string? key)
    {
        string current = "";
        // Section and key names compare case-insensitively, and the first match wins, so [Server]
        // followed by Port = 7777 returns 7777. Keys before any header match only when section is
        // null or empty, and lines starting with = are skipped.
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                current = line[1..^1].Trim();
            }
            else if (line.IndexOf('=') is > 0 and var equals &&
                string.Equals(current, section ?? "", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(line[..equals].Trim(), key, StringComparison.OrdinalIgnoreCase))
            {
                return line[(equals + 1)..].Trim();
            }
        }
        return null;
    }

    /// <summary>
    /// The signed offset is added to the profile's assigned port, so port 7000 with offset 1
    /// queries 7001. An unassigned port id throws invalid data, which ObserveAsync reports as
    /// Unavailable.
    /// </summary>
    private static int ProbePort(ServerProfile profile, GameAdapterProbeDefinition probe) =>
        probe.PortId is not null && profile.Network.Ports.TryGetValue(probe.PortId, out int port)
            ? port + probe.PortOffset
            : throw new InvalidDataException("The probe's signed port is not assigned.");

    /// <summary>
    /// The {profile-id} token is replaced with the profile id before the path is resolved under the
    /// root, so one manifest serves every profile.
    /// </summary>
    private string ResolveSourcePath(ServerProfile profile, string relativePath) =>
        Path.GetFullPath(_paths.ResolveRootRelative(
            relativePath.Replace("{profile-id}", profile.Id.ToString("D"), StringComparison.Ordinal)));

    private static bool IsFileSource(GameAdapterProbeSourceKind kind) => kind is GameAdapterProbeSourceKind.LogFile
        or GameAdapterProbeSourceKind.JsonFile or GameAdapterProbeSourceKind.IniFile
        or GameAdapterProbeSourceKind.FileSystemPath or GameAdapterProbeSourceKind.TextFile
        or GameAdapterProbeSourceKind.TextPrefix;

    private static byte[] ReadShared(string path)
    {
        // Read, write and delete sharing lets the game server keep the file open while it is read;
        // the whole file is loaded into memory.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }
}
