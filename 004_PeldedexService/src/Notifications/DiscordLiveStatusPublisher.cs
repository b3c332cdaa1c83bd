/*
 * Keeps one Discord status message per configured destination up to date with the current game
 * server states. PublishAsync runs under a one-slot semaphore. It first checks throttles and any
 * failure backoff, then renders the snapshot through Build. It reads the persisted message ID from
 * live-status.json and edits that message, or posts a new one when there is no usable ID or the
 * edit reports the message missing or forbidden. A successful write records its fingerprints and
 * time in memory. A failed one sets a backoff until a later time, which both IsDue and
 * PublishAsync honour.
 */
using System.Globalization;
using System.Text.Json;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.Runtime;
using Peldedex.Discord;
using Peldedex.Core.Localization;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Notifications;

/// <summary>Publishes and edits one live status message for the configured monitoring destination.</summary>
internal sealed class DiscordLiveStatusPublisher
{
    /// <summary>
    /// This interval applies only while the destination and the state fingerprint stay the same.
    /// Content can still change in that time, for example player counts or uptime, and this limits
    /// edits driven by such changes to one per minute.
    /// </summary>
    internal static readonly TimeSpan MinimumEditInterval = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Used for every failure except a rate limit that came with a retry time.
    /// </summary>
    internal static readonly TimeSpan FailureBackoff = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Three components, such as "1.4.2". It becomes "unknown" when the assembly has no version.
    /// </summary>
    private static readonly string ProductVersion = typeof(DiscordLiveStatusPublisher).Assembly.GetName().Version?.ToString(3) ?? "unknown";
    /// <summary>
    /// Servers beyond the first 25 in the snapshot are left out of the message.
    /// </summary>
    private const int MaximumFields = 25;

    private readonly PeldedexPaths _paths;
    private readonly IDiscordLiveStatusTransport _transport;
    private readonly TimeProvider _time;
    private readonly ILogger<DiscordLiveStatusPublisher> _logger;
    private readonly AtomicJsonStore _json = new();
    /// <summary>
    /// Serialises PublishAsync, so two overlapping calls cannot both find no stored ID and post two
    /// messages.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// These fields record the last successful write and are set together in Remember.
    /// _blockedUntilUtc is set only by Block.
    /// </summary>
    private string? _lastStateFingerprint;
    private string? _lastContentFingerprint;
    private string? _lastDestinationKey;
    private DateTimeOffset? _lastWriteUtc;
    private DateTimeOffset? _blockedUntilUtc;
    private string _detail = "The live status message has not been posted yet.";

    public DiscordLiveStatusPublisher(
        PeldedexPaths paths,
        IDiscordLiveStatusTransport transport,
        TimeProvider timeProvider,
        ILogger<DiscordLiveStatusPublisher> logger)
    {
        _paths = paths;
        _transport = transport;
        _time = timeProvider;
        _logger = logger;
    }

    internal string PcName { get; init; } = HostPcName.Current;
    /// <summary>
    /// The file holds the destination key and message ID that let an existing message be edited.
    /// </summary>
    private string StatePath => Path.Combine(_paths.DataDirectory, "State", "Discord", "live-status.json");

    /// <summary>Short operator-facing state for health output.</summary>
    public string Detail => Volatile.Read(ref _detail);

    /// <summary>Tests one destination's 60-second edit throttle.</summary>
    public bool IsDue(string stateFingerprint, string destinationKey)
    {
        var now = _time.GetUtcNow();
        // An active backoff is checked first, so it suppresses publishing even when the state has
        // changed.
        if (_blockedUntilUtc is { } blocked && now < blocked) return false;
        if (_lastWriteUtc is not { } writtenAt || _lastDestinationKey != destinationKey ||
            _lastStateFingerprint != stateFingerprint) return true;
        // Example: with the same state written at 10:00:30, a call at 10:01:10 is not yet due, but
        // one at 10:01:30 is.
        var age = now - writtenAt;
        return age >= MinimumEditInterval;
    }

    /// <summary>Posts or edits the message. A stored message ID is reused; a missing one is created once.</summary>
    public async Task PublishAsync(
        DiscordLiveStatusDestination destination,
        DiscordLiveStatusSnapshot snapshot,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!IsDue(snapshot.StateFingerprint, destination.Key)) return;

            var now = _time.GetUtcNow();
            var message = Build(snapshot, now, PcName);
            var content = ContentFingerprint(message);
            // Identical visible content for the same destination is skipped. _lastWriteUtc is left
            // as it was, so later due checks keep passing and keep comparing content.
            if (content == _lastContentFingerprint && destination.Key == _lastDestinationKey) return;

            // A missing, corrupt or unknown-schema state file reads as null, which leads to a
            // fresh post.
            var state = await ReadStateAsync(cancellationToken).ConfigureAwait(false);
            // A stored ID is reused only for the destination that created it. A changed webhook
            // key gets a new message.
            if (state?.DestinationKey == destination.Key && state.MessageId is { } id)
            {
                var result = await _transport
                    .EditAsync(destination, id, message, cancellationToken)
                    .ConfigureAwait(false);
                if (result.Outcome == DiscordMessageOutcome.Ok)
                {
                    Remember(destination, snapshot, content, now, "The live status message was updated");
                    return;
                }
                // Only Missing or Forbidden go on to post a fresh message. Rate limits and other
                // failures back off and keep the stored ID for a later edit.
                if (result.Outcome is not (DiscordMessageOutcome.Missing or
                    DiscordMessageOutcome.Forbidden))
                {
                    Block(result, now, "Discord did not accept the live status edit");
                    return;
                }
                _logger.LogInformation(
                    "The Discord live status message is gone or no longer editable ({Outcome}); posting a fresh one",
                    result.Outcome);
            }

            var posted = await _transport
                .PostAsync(destination, message, cancellationToken)
                .ConfigureAwait(false);
            // A post counts only when it returns a non-empty message ID, because that ID is what
            // makes later edits possible.
            if (posted.Outcome != DiscordMessageOutcome.Ok || string.IsNullOrEmpty(posted.MessageId))
            {
                Block(posted, now, "Discord did not accept the live status message");
                return;
            }

            // The new ID is saved before the in-memory state changes. If the write throws,
            // Remember is skipped and the next due call posts again.
            await _json.WriteAsync(
                    StatePath,
                    new DiscordLiveStatusState
                    {
                        DestinationKey = destination.Key, MessageId = posted.MessageId, UpdatedAtUtc = now
                    },
                    cancellationToken)
                .ConfigureAwait(false);
            Remember(destination, snapshot, content, now, "The live status message was posted");
        }
        finally
        {
            // Released on every path, including early returns and exceptions.
            _gate.Release();
        }
    }

    /// <summary>Clears the edit throttle and any failure backoff.</summary>
    public void Reset()
    {
        // The destination key and state fingerprint are kept. With no last write time the next
        // IsDue is true, and with no content fingerprint the content check cannot skip.
        _lastWriteUtc = null;
        _lastContentFingerprint = null;
        _blockedUntilUtc = null;
    }

    internal static DiscordLiveStatusMessage Build(
        DiscordLiveStatusSnapshot snapshot,
        DateTimeOffset nowUtc,
        string? pcName = null)
    {
        // With no translator, or no catalog, each text is used unchanged.
        var catalog = DiscordPresentation.Translator?.Invoke();
        string T(string text) => catalog?.Translate(text) ?? text;
        var fields = snapshot.Servers.Take(MaximumFields)
            .Select(server => (
                Bound(Marker(server.State) + " " + server.Name, 256),
                Bound(ServerLine(server, T), 1024)))
            .ToList();
        // An empty server list still gets a placeholder field, so the message always has at least
        // one field.
        if (fields.Count == 0)
            fields.Add((T("No game servers"), T("Peldedex manages no game servers yet.")));

        return new DiscordLiveStatusMessage(T("Peldedex server status"),
            Bound(snapshot.NextLine, 512),
            fields,
            DiscordPresentation.Footer(pcName, "Peldedex V" + ProductVersion + " · " + T("Last updated")), nowUtc, pcName);
    }

    private static string ServerLine(DiscordLiveStatusServer server, Func<string, string> t)
    {
        var parts = new List<string?> { t(server.State.ToString()) };
        if (server.State == ServerState.Running)
        {
            // Produces "3/16 players", "3 players" when there is no maximum, or "?/16 players"
            // when the count is unknown.
            parts.Add((server.OnlinePlayers?.ToString(CultureInfo.InvariantCulture) ?? "?") +
                (server.MaximumPlayers is { } maximum ? "/" + maximum.ToString(CultureInfo.InvariantCulture) : string.Empty) +
                         " " + t("players"));
            if (server.Uptime is { } uptime) parts.Add(t("up") + " " + FormatUptime(uptime));
        }

        // For example: "Running · 3/16 players · up 2 h 5 min".
        var text = string.Join(" · ", parts);
        if (server.State == ServerState.Running && !string.IsNullOrWhiteSpace(server.JoinValue))
            text += $"\n{t(server.JoinLabel ?? "Join")}: `{server.JoinValue.Replace("`", "'", StringComparison.Ordinal)}`";
        return text;
    }

    /// <summary>Formats a positive uptime duration in whole minutes, hours, or days.</summary>
    internal static string FormatUptime(TimeSpan uptime)
    {
        // 27 hours gives "1 d 3 h", 90 minutes gives "1 h 30 min", and 45 seconds gives "0 min". A
        // negative duration also gives "0 min", because negative Minutes is raised to zero.
        return uptime.TotalDays >= 1
            ? FormattableString.Invariant($"{(int)uptime.TotalDays} d {uptime.Hours} h")
            : uptime.TotalHours >= 1
                ? FormattableString.Invariant($"{(int)uptime.TotalHours} h {uptime.Minutes} min")
                : FormattableString.Invariant($"{Math.Max(0, uptime.Minutes)} min");
    }

    private static string Marker(ServerState state) => state switch
    {
        ServerState.Running => "🟢",
        ServerState.Starting or ServerState.Updating or ServerState.Stopping => "🟡",
        ServerState.Error => "🔴",
        _ => "⚫"
    };

    private static string Bound(string value, int maximum)
    {
        // A zero-width space after each "@" stops Discord from treating text such as @everyone as
        // a mention. This happens before the length check, so the inserted characters count toward
        // the limit.
        var sanitized = DiscordSafety.Present(value, "—").Replace("@", "@\u200B", StringComparison.Ordinal);
        // A 300-character value with a limit of 256 keeps 255 characters plus "…", which gives
        // exactly 256.
        return sanitized.Length <= maximum ? sanitized
            : sanitized[..(maximum - 1)] + "…";
    }
    /// <summary>
    /// The fingerprint covers the title, the description and the fields, but not the footer or the
    /// timestamp. A change in the update time alone therefore does not count as new content.
    /// </summary>
    private static string ContentFingerprint(DiscordLiveStatusMessage message) =>
        message.Title + "\n" + message.Description + "\n" + string.Join("\n",
            message.Fields.Select(field => field.Item1 + "\u001F" + field.Item2));

    private void Remember(
        DiscordLiveStatusDestination destination,
        DiscordLiveStatusSnapshot snapshot,
        string content,
        DateTimeOffset now,
        string detail)
    {
        _lastDestinationKey = destination.Key;
        _lastStateFingerprint = snapshot.StateFingerprint;
        _lastContentFingerprint = content;
        _lastWriteUtc = now;
        // Any success clears an earlier backoff.
        _blockedUntilUtc = null;
        _detail = detail + " at " + now.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture) + ".";
    }

    private void Block(DiscordMessageResult result, DateTimeOffset now, string detail)
    {
        // A retry time of 0.2 seconds becomes 1 second and 7200 seconds becomes 3600. A rate limit
        // without a retry time, and every other failure, wait five minutes.
        var wait = result.Outcome == DiscordMessageOutcome.RateLimited && result.RetryAfter is { } retryAfter
            ? TimeSpan.FromSeconds(Math.Clamp(retryAfter.TotalSeconds, 1, 3600)) : FailureBackoff;
        _blockedUntilUtc = now + wait;
        // Example: a 2.3-second wait is shown as "3 s".
        _detail = result.Outcome == DiscordMessageOutcome.RateLimited
            ? "Discord asked Peldedex to slow down; the live status message resumes in " +
              Math.Ceiling(wait.TotalSeconds).ToString(CultureInfo.InvariantCulture) + " s."
            : $"{detail} ({result.Outcome}); Peldedex tries again in five minutes. Check the shared webhook.";
        _logger.LogWarning("Discord live status was not published ({Outcome}); next attempt after {Wait}",
            result.Outcome, wait);
    }

    private async Task<DiscordLiveStatusState?> ReadStateAsync(CancellationToken cancellationToken)
    {
        try
        {
            var state = await _json.ReadAsync<DiscordLiveStatusState>(StatePath, cancellationToken).ConfigureAwait(false);
            // A state file is usable only with schema version 1 and either no ID or an ID that
            // passes the snowflake check. Anything else is treated as no state.
            return state?.SchemaVersion == 1 && (state.MessageId is null || DiscordSafety.IsSnowflake(state.MessageId))
                ? state : null;
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException or IOException)
        {
            return null;
        }
    }
}
