/*
 * Captures SteamCMD console output for a profile operation in a bounded, sanitized line buffer
 * that callers page through by sequence number. SteamConsoleText strips terminal escapes and
 * control characters, replaces any line carrying profile secrets or sign-in material with a fixed
 * notice, hides configured paths, non-anonymous account names and Steam IDs, and caps line length.
 * SteamConsoleSession passes every appended line through that sanitizer, drops consecutive
 * repeats, keeps the newest 1000 under one lock, and advances a running sequence so Read can
 * return only the lines after a caller's last seen number. End stamps the end time once and fires
 * an optional callback, and Restore rebuilds a session from an archive record.
 */
using System.Text.RegularExpressions;
using System.CodeDom.Compiler;
namespace Peldedex.Service.SteamCmd;
internal sealed record SteamUpdateCheckAttempt(Peldedex.Core.Packages.SteamUpdateCheck? Check, SteamUpdateCheckSkip Skip)
{
    internal static SteamUpdateCheckAttempt Skipped(SteamUpdateCheckSkip skip) => new((Peldedex.Core.Packages.SteamUpdateCheck?)null, skip);
    /// <summary>
    /// True for four skip reasons only; NotInstalled, NotSteamGame and any other value are not
    /// reportable.
    /// </summary>
    internal bool IsReportableSkip => Skip is SteamUpdateCheckSkip.NoBuildId or SteamUpdateCheckSkip.SteamCmdMissing or SteamUpdateCheckSkip.SteamCmdBusy or SteamUpdateCheckSkip.ServiceStopping;
    /// <summary>
    /// Any value not listed below, including the one for a check that actually ran, is described as
    /// "checked".
    /// </summary>
    internal static string Describe(SteamUpdateCheckSkip skip) => skip switch
    {
        SteamUpdateCheckSkip.NotInstalled => "not installed",
        SteamUpdateCheckSkip.NotSteamGame => "not a Steam distribution",
        SteamUpdateCheckSkip.NoBuildId => "no installed Steam build is recorded and no appmanifest was found beside the install; reinstall or update the server once to record it",
        SteamUpdateCheckSkip.SteamCmdMissing => "the portable SteamCMD is missing",
        SteamUpdateCheckSkip.SteamCmdBusy => "SteamCMD is busy with an install or update",
        SteamUpdateCheckSkip.ServiceStopping => "Peldedex.Service is stopping",
        _ => "checked",
    };
}
internal static partial class SteamConsoleText
{
    internal const string RedactedLine = "[Peldedex redacted a SteamCMD line containing credential material]";
    internal const string PeldedexPrefix = "[Peldedex] ";
    internal static string Header(string name, uint appId, DateTimeOffset localTime) =>
        $"── {name} ({appId.ToString(System.Globalization.CultureInfo.InvariantCulture)}) · {Clock(localTime)} ──";
    /// <summary>
    /// The format gives a 12-hour clock with no designator, so the suffix is chosen from Hour; for
    /// example 14:05:09 becomes "2:05:09 p.m." and 00:30:00 becomes "12:30:00 a.m.".
    /// </summary>
    internal static string Clock(DateTimeOffset localTime) =>
        localTime.ToString("h:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + (localTime.Hour < 12 ? " a.m." : " p.m.");
    /// <summary>
    /// Escape codes are stripped before the secret and sign-in checks so they cannot split a secret
    /// and hide it from the match. A matching line is replaced whole, not just masked. Empty
    /// secrets are skipped because every string contains the empty string.
    /// </summary>
    internal static string Sanitize(string line, IReadOnlyCollection<string> exactSecrets, IReadOnlyList<(string Path, string Hidden)> hiddenPaths)
    {
        ArgumentNullException.ThrowIfNull(line);
        var text = RemoveControlCharacters(line);
        if (exactSecrets.Any(secret => secret.Length != 0 && text.Contains(secret, StringComparison.Ordinal))
            || SteamSignInRegex().IsMatch(text))
            return RedactedLine;
        // The coordinator's own filter may return the redaction notice, and in that case no
        // further rewriting is applied.
        text = SteamCmdInstallationCoordinator.SanitizeSteamCmdLine(text);
        if (string.Equals(text, RedactedLine, StringComparison.Ordinal))
            return RedactedLine;
        foreach (var (path, hidden) in hiddenPaths)
        {
            if (path.Length == 0)
                continue;
            // Each path is hidden in both its backslash and forward-slash spellings, ignoring
            // case.
            text = text.Replace(path, hidden, StringComparison.OrdinalIgnoreCase);
            text = text.Replace(path.Replace('\\', '/'), hidden, StringComparison.OrdinalIgnoreCase);
        }
        // "Logging in user 'bob'" becomes "Logging in user '[hidden]'", while the name 'anonymous'
        // is left as it is.
        text = SteamAccountRegex().Replace(text, match => string.Equals(match.Groups["name"].Value, "anonymous", StringComparison.OrdinalIgnoreCase)
            ? match.Value
            : match.Groups["lead"].Value + "'[hidden]'");
        // Matches 17-digit IDs starting 7656119 that are not part of a longer digit run, as well
        // as the bracketed [U:n:n] form.
        text = SteamIdRegex().Replace(text, "[Steam ID]");
        // A longer line keeps 511 characters plus the ellipsis, so the result is never more than
        // 512 characters.
        return text.Length <= 512 ? text : string.Concat(text.AsSpan(0, 511), "…");
    }

    /// <summary>
    /// Removes ANSI CSI sequences, turns any remaining control character such as a tab or carriage
    /// return into a space, and trims trailing whitespace. The builder is only used when a control
    /// character is left.
    /// </summary>
    private static string RemoveControlCharacters(string line)
    {
        var withoutTerminalSequences = AnsiEscapeRegex().Replace(line, string.Empty);
        if (!withoutTerminalSequences.Any(char.IsControl))
            return withoutTerminalSequences.TrimEnd();
        var builder = new System.Text.StringBuilder(withoutTerminalSequences.Length);
        foreach (var character in withoutTerminalSequences)
            builder.Append(char.IsControl(character) ? ' ' : character);
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Collects the distinct, non-empty values of game settings whose key contains "password",
    /// "token" or "secret", ignoring case.
    /// </summary>
    internal static IReadOnlyList<string> SecretsOf(Peldedex.Core.Configuration.ServerProfile profile) =>
        [.. profile.GameSettings.Where(setting => !string.IsNullOrEmpty(setting.Value) && (setting.Key.Contains("password", StringComparison.OrdinalIgnoreCase)
            || setting.Key.Contains("token", StringComparison.OrdinalIgnoreCase) || setting.Key.Contains("secret", StringComparison.OrdinalIgnoreCase))).Select(setting => setting.Value).Distinct(StringComparer.Ordinal)];

    [GeneratedRegex(@"\x1B\[[0-9;?]*[ -/]*[@-~]", RegexOptions.CultureInvariant)]
    private static partial Regex AnsiEscapeRegex();
    [GeneratedRegex(@"steam\s*guard|two[- ]factor|auth(?:entication)?\s+code|login\s+key|cached\s+credentials|refresh\s*token", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SteamSignInRegex();
    [GeneratedRegex("(?<lead>Logging (?:in|off) (?:user|current user)\\s+)'(?<name>[^']*)'", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SteamAccountRegex();
    [GeneratedRegex(@"(?<![0-9])7656119[0-9]{10}(?![0-9])|\[U:[0-9]:[0-9]+\]", RegexOptions.CultureInvariant)]
    private static partial Regex SteamIdRegex();
}

internal sealed class SteamConsoleSession
{
    private readonly object _gate = new();
    private readonly IReadOnlyCollection<string> _exactSecrets;
    private readonly IReadOnlyList<(string Path, string Hidden)> _hiddenPaths;
    private readonly Queue<string> _lines = new();
    private readonly TimeProvider _time;
    private readonly Action<SteamConsoleSession>? _ended;
    /// <summary>
    /// Counts every line ever accepted, including those later trimmed from the queue, so the oldest
    /// retained line has sequence _lastSequence - _lines.Count + 1.
    /// </summary>
    private long _lastSequence;
    /// <summary>
    /// Last accepted line, used to drop an immediately repeated line.
    /// </summary>
    private string? _previous;
    private DateTimeOffset? _endedAtUtc;
    internal SteamConsoleSession(Guid profileId, SteamConsoleKind kind, IReadOnlyCollection<string> exactSecrets, IReadOnlyList<(string Path, string Hidden)> hiddenPaths, TimeProvider time, Action<SteamConsoleSession>? ended = null)
    {
        ProfileId = profileId; Kind = kind; _exactSecrets = exactSecrets; _hiddenPaths = hiddenPaths; _time = time; _ended = ended;
        SessionId = Guid.NewGuid(); StartedAtUtc = time.GetUtcNow();
    }
    /// <summary>
    /// Secrets and paths are empty because archived lines were already sanitized. LastSequence is
    /// raised to at least the line count so the first retained sequence never falls below 1. No
    /// callback is kept, so End on a restored session notifies nobody.
    /// </summary>
    private SteamConsoleSession(SteamConsoleArchiveRecord record, TimeProvider time)
    {
        SessionId = record.SessionId; ProfileId = record.ProfileId; Kind = record.Kind; StartedAtUtc = record.StartedAtUtc; _endedAtUtc = record.EndedAtUtc;
        _exactSecrets = []; _hiddenPaths = []; _time = time;
        foreach (var line in record.Lines.TakeLast(1000))
            _lines.Enqueue(line);
        _lastSequence = Math.Max(record.LastSequence, _lines.Count);
        _previous = _lines.LastOrDefault();
    }
    internal static SteamConsoleSession Restore(SteamConsoleArchiveRecord record, TimeProvider time) => new(record, time);
    internal Guid SessionId { get; }
    internal Guid ProfileId { get; }
    internal SteamConsoleKind Kind { get; }
    internal DateTimeOffset StartedAtUtc { get; }
    internal DateTimeOffset? EndedAtUtc { get { lock (_gate) return _endedAtUtc; } }
    internal bool HasLines { get { lock (_gate) return _lastSequence != 0; } }
    internal void Append(string? line)
    {
        // A line made only of control characters passes this check but sanitizes to an empty
        // string, which is caught below.
        if (string.IsNullOrWhiteSpace(line)) return;
        var text = SteamConsoleText.Sanitize(line, _exactSecrets, _hiddenPaths);
        if (text.Length == 0)
            return;
        lock (_gate)
        {
            // Compared under the lock after sanitizing, so repeated progress lines and
            // back-to-back redaction notices collapse into one entry.
            if (string.Equals(_previous, text, StringComparison.Ordinal)) return;
            _previous = text; _lines.Enqueue(text); _lastSequence++;
            while (_lines.Count > 1000) _lines.Dequeue();
        }
    }
    internal void AppendPeldedex(string message) => Append(SteamConsoleText.PeldedexPrefix + message);
    internal void AppendHeader(string name, uint appId) => Append(SteamConsoleText.Header(name, appId, _time.GetLocalNow()));
    internal void End()
    {
        bool transition;
        // Only the first caller sees a null end time; the callback runs once, outside the lock.
        lock (_gate) { transition = _endedAtUtc is null; _endedAtUtc ??= _time.GetUtcNow(); }
        if (transition)
            _ended?.Invoke(this);
    }
    internal (string[] Lines, long LastSequence) Snapshot()
    {
        lock (_gate)
            return ([.. _lines], _lastSequence);
    }
    internal Peldedex.Core.Ipc.SteamConsoleResult Read(long afterSequence, bool wholeOperation = false)
    {
        lock (_gate)
        {
            // Example: with _lastSequence 1200 and 1000 lines kept, first is 201. A normal read
            // after 0 starts at max(1, 201, 951) = 951 and returns 250 lines, while a read after
            // 1190 returns the 10 lines from 1191.
            var first = _lastSequence - _lines.Count + 1;
            var defaultTail = wholeOperation ? 1000 : 250;
            var start = Math.Max(Math.Max(afterSequence + 1, first), _lastSequence - defaultTail + 1);
            var lines = start <= _lastSequence
                ? _lines.Skip(checked((int)(start - first))).ToArray()
                : [];
            if (wholeOperation)
            {
                // Keeps only the newest lines within the 65536 limit, and advances start by the
                // number of lines dropped so it still names the first line returned.
                var bounded = SteamConsoleStore.NewestWithin(lines, 65536);
                start += lines.Length - bounded.Length;
                lines = bounded;
            }
            // An empty result reports FirstSequence one past the last, so a caller's next
            // afterSequence stays correct.
            return new Peldedex.Core.Ipc.SteamConsoleResult
            {
                Available = true, SessionId = SessionId, Running = _endedAtUtc is null,
                StartedAtUtc = StartedAtUtc, EndedAtUtc = _endedAtUtc,
                FirstSequence = lines.Length == 0 ? _lastSequence + 1 : start,
                LastSequence = _lastSequence, Lines = lines,
            };
        }
    }
}
internal sealed record SteamConsoleArchiveRecord
{
    public int SchemaVersion { get; init; } = 1;
    public Guid SessionId { get; init; }
    public Guid ProfileId { get; init; }
    public SteamConsoleKind Kind { get; init; }
    public DateTimeOffset StartedAtUtc { get; init; }
    public DateTimeOffset EndedAtUtc { get; init; }
    public IReadOnlyList<Guid> ActivityIds { get; init; } = [];
    public long LastSequence { get; init; }
    public IReadOnlyList<string> Lines { get; init; } = [];
}
