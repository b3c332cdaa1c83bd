/*
 * Runs one poll of the Portal per RunOnceAsync call. It sends a GET carrying the pairing key and
 * device name, then reads the JSON answer for the poll cadence, the sleep state and any wake
 * request. For a new, unexpired request it posts a received report, sends one packet burst through
 * the send delegate, and posts a sent-or-failed report. Handled request ids and the time of the
 * last burst live on the instance, so one WakeCycle must be reused across polls for the
 * once-per-request and 30-second rules to hold. Ordinary network and parse failures become a
 * NotAnswering result, and only the caller's cancellation escapes.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;

namespace Peldedex.Waker;

// One round with the Portal: ask whether to wake, send an asked wake once
// per request, and report it. The request is claimed at the Portal before
// the packet goes out, and the outcome is reported after.
//
// While the PC looks asleep the paired Discord channels are looked at too,
// at most every five seconds; what they heard counts only when the Portal's
// own answer did not already lead to a sent or a failed wake.
public sealed partial class WakeCycle
{
    /// <summary>
    /// NewRequest sends both headers on every Portal request, the GET poll and each POST report
    /// alike.
    /// </summary>
    public const string KeyHeader = "X-Peldedex-Wake-Key";
    public const string DeviceHeader = "X-Peldedex-Wake-Device";
    public const int MaxDeviceLength = 40;
    public const string DiscordCommand = "!wake";
    private const long DiscordEpochMilliseconds = 1420070400000L;
    public static readonly TimeSpan BurstSpacing = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan DiscordSpacing = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan DiscordMessageAge = TimeSpan.FromSeconds(120);
    public static readonly Uri DiscordApi = new("https://discord.com/api/v10/");

    private readonly HttpClient http;
    private readonly WakePairing pairing;
    /// <summary>
    /// Receives the pairing's hardware address and returns null on success, or an error text that
    /// Burst passes back and the report carries.
    /// </summary>
    private readonly Func<byte[], string?> send;
    private readonly TimeProvider time;
    private readonly string device;
    private readonly Uri discord;
    /// <summary>
    /// Ids of wake requests already acted on, kept to the 50 most recent by RunOnceAsync.
    /// </summary>
    private readonly List<string> handled = [];
    private readonly List<string> handledMessages = [];
    /// <summary>
    /// MinValue means the first burst is never held back by the spacing check.
    /// </summary>
    private DateTimeOffset lastBurst = DateTimeOffset.MinValue;
    private DateTimeOffset lastDiscordLook = DateTimeOffset.MinValue;

    public WakeCycle(HttpClient http, WakePairing pairing, Func<byte[], string?> send, string deviceName, TimeProvider? time = null, Uri? discordApi = null)
    {
        this.discord = discordApi ?? DiscordApi;
        this.http = http;
        this.pairing = pairing;
        this.send = send;
        this.time = time ?? TimeProvider.System;
        // A 50-character machine name, for example, is sent as its first 40 characters only.
        this.device = deviceName.Length > MaxDeviceLength ? deviceName[..MaxDeviceLength] : deviceName;
    }

    /// <summary>
    /// Starts at 5 and is replaced from each answer's pollSeconds, when that field is a number.
    /// </summary>
    public int PollSeconds { get; private set; } = 5;

    // One request, never an exception for an ordinary failure. Cancellation is
    // the caller's own signal (app quitting, pairing removed) and propagates.
    public async Task<CycleResult> RunOnceAsync(CancellationToken cancellation)
    {
        string text;
        try
        {
            using var request = NewRequest(HttpMethod.Get, null);
            using var response = await http.SendAsync(request, cancellation).ConfigureAwait(false);
            // A 404 means the Portal does not know this pairing, so it gets its own answer and the
            // caller can tell it apart from an outage.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return new CycleResult(PortalAnswer.UnknownPairing, null, WakeOutcome.None, null, false, null);
            }
            if (response.StatusCode != HttpStatusCode.OK)
            {
                return NotAnswering("the Portal answered " + (int)response.StatusCode);
            }
            text = await response.Content.ReadAsStringAsync(cancellation).ConfigureAwait(false);
        }
        catch (Exception failure) when (failure is HttpRequestException or IOException
            || failure is OperationCanceledException && !cancellation.IsCancellationRequested)
        {
            // An OperationCanceledException while the caller's token is not cancelled comes from
            // the HttpClient timeout, and it is treated like any other network failure.
            return NotAnswering(failure.GetType().Name);
        }

        bool asleep;
        bool asked;
        string requestId;
        string expires;
        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return NotAnswering("the Portal's answer was not understood");
            }
            if (root.TryGetProperty("pollSeconds", out var poll) && poll.ValueKind == JsonValueKind.Number
                && poll.TryGetDouble(out var seconds))
            {
                // The value is clamped and then truncated: 0.5 gives 2, 7.9 gives 7 and 300 gives
                // 60.
                PollSeconds = (int)Math.Clamp(seconds, 2, 60);
            }
            // Anything but a JSON true counts as false, including a missing field or the string
            // "true".
            asleep = root.TryGetProperty("hostAsleep", out var host) && host.ValueKind == JsonValueKind.True;
            asked = root.TryGetProperty("wake", out var wake) && wake.ValueKind == JsonValueKind.True;
            // If requestId is missing, Text yields an empty string, and the wake branch below is
            // skipped.
            requestId = Text(root, "requestId");
            expires = Text(root, "expiresUtc");
        }
        catch (JsonException)
        {
            return NotAnswering("the Portal's answer was not understood");
        }

        var outcome = WakeOutcome.None;
        string? error = null;
        if (asked && requestId.Length > 0 && !handled.Contains(requestId))
        {
            // The id is remembered before the expiry check, so an expired request is not looked at
            // again. It is also remembered before the reports and the send, so each request gets
            // at most one burst even if those fail.
            handled.Add(requestId);
            if (handled.Count > 50)
            {
                // The oldest id is dropped first, so an id that 50 newer ones have pushed out
                // would be acted on again if the Portal offered it once more.
                handled.RemoveAt(0);
            }

            // A missing or unparsable expiresUtc counts as expired, and a timestamp without an
            // offset is read as UTC.
            if (!DateTimeOffset.TryParse(expires, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var stops)
                || stops < time.GetUtcNow())
            {
                outcome = WakeOutcome.Expired;
            }
            else
            {
                // The received report goes out before the burst to claim the request at the
                // Portal. ReportAsync swallows network failures, so the packet still goes out if
                // this report is lost.
                await ReportAsync(new Dictionary<string, object?> { ["requestId"] = requestId, ["received"] = true },
                    cancellation).ConfigureAwait(false);
                error = Burst();
                var report = new Dictionary<string, object?>
                {
                    ["requestId"] = requestId,
                    ["sent"] = error is null,
                };
                if (error is null)
                {
                    // On success the report carries the MagicPacket.Repeats count; on failure it
                    // carries the error text instead.
                    report["packets"] = MagicPacket.Repeats;
                }
                else
                {
                    report["error"] = error;
                }
                await ReportAsync(report, cancellation).ConfigureAwait(false);
                outcome = error is null ? WakeOutcome.Sent : WakeOutcome.Failed;
            }
        }

        // Only while the PC looks asleep are the Discord channels looked at.
        bool viaDiscord = false;
        string? discordProblem = null;
        // Discord is looked at no more than once per 5 seconds, whatever the Portal cadence; with
        // a 2-second cadence, about every third cycle looks.
        if (asleep && pairing.HasDiscord && time.GetUtcNow() - lastDiscordLook >= DiscordSpacing)
        {
            // The timestamp is taken before the channel requests, so the spacing counts from when
            // a look starts.
            lastDiscordLook = time.GetUtcNow();
            foreach (var channel in pairing.DiscordChannels)
            {
                var (heard, packet, why) = await DiscordLookAsync(channel, cancellation).ConfigureAwait(false);
                // Only the first channel problem of this look is kept.
                discordProblem ??= why;
                // A Discord result replaces the outcome only when the Portal gave None or Expired.
                // After a channel yields Sent or Failed, later channels no longer override it.
                if (heard != WakeOutcome.None && outcome is not (WakeOutcome.Sent or WakeOutcome.Failed))
                {
                    outcome = heard;
                    error = packet;
                    viaDiscord = true;
                }
            }
        }

        return new CycleResult(PortalAnswer.Watching, asleep, outcome, error, viaDiscord, discordProblem);
    }

    // Not earlier than 30 s after this process's last packet, whatever channel asked: a wake request
    // and a human's command might both see the event.
    private string? Burst()
    {
        var now = time.GetUtcNow();
        // This spacing applies to every burst, whether the Portal or Discord asked for it.
        if (now - lastBurst < BurstSpacing)
        {
            return "a wake signal was already sent less than 30 seconds ago";
        }
        // lastBurst is set before send runs, so a failed send also holds back the next burst for
        // 30 seconds.
        lastBurst = now;
        return send(pairing.HardwareAddress);
    }

    private HttpRequestMessage NewDiscordRequest(HttpMethod method, string path, string? json)
    {
        var request = new HttpRequestMessage(method, new Uri(discord, path));
        // Discord bot authentication, using the token carried by the pairing.
        request.Headers.TryAddWithoutValidation("Authorization", "Bot " + pairing.DiscordToken);
        if (json != null)
        {
            request.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
        }
        return request;
    }

    private HttpRequestMessage NewRequest(HttpMethod method, string? json)
    {
        var request = new HttpRequestMessage(method, pairing.Url);
        request.Headers.TryAddWithoutValidation(KeyHeader, pairing.Key);
        request.Headers.TryAddWithoutValidation(DeviceHeader, device);
        if (json != null)
        {
            request.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
        }
        return request;
    }

    /// <summary>
    /// The response status is ignored and network failures are swallowed, so a lost report never
    /// stops a cycle; the caller's cancellation still propagates.
    /// </summary>
    private async Task ReportAsync(Dictionary<string, object?> what, CancellationToken cancellation)
    {
        try
        {
            using var request = NewRequest(HttpMethod.Post, JsonSerializer.Serialize(what));
            using var response = await http.SendAsync(request, cancellation).ConfigureAwait(false);
        }
        catch (Exception error) when (error is HttpRequestException or IOException
            || error is OperationCanceledException && !cancellation.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// A string gives its value, and a number gives its raw text, so 42 gives "42". A boolean, an
    /// object, null or a missing field gives an empty string.
    /// </summary>
    private static string Text(JsonElement root, string name)
        => root.TryGetProperty(name, out var value)
            ? value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty
            : value.ValueKind == JsonValueKind.Number ? value.GetRawText() : string.Empty
            : string.Empty;

    /// <summary>
    /// The reason travels in the Error slot, and the sleep state is null because nothing was
    /// learned.
    /// </summary>
    private static CycleResult NotAnswering(string why)
        => new(PortalAnswer.NotAnswering, null, WakeOutcome.None, why, false, null);
}
