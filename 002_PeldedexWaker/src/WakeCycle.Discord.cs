/*
 * DiscordLookAsync fetches up to 20 of a channel's messages. It keeps each one that has a valid
 * id, hasn't been handled, is recent enough and is a wake meant for this PC. It then bursts once
 * and posts a reply to the first such message. The result carries the wake outcome, the wake error
 * and a separate problem text for Discord itself. Network and JSON problems become that problem
 * text, while the caller's own cancellation propagates.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using Peldedex.Core.Discord;

namespace Peldedex.Waker;

// The Discord half of a round: read a paired channel's latest messages,
// and answer a fresh "!wake" meant for this PC (or for every PC) with a
// wake and a reply in the channel.
public sealed partial class WakeCycle
{
    private async Task<(WakeOutcome Heard, string? Error, string? Problem)> DiscordLookAsync(string channel, CancellationToken cancellation)
    {
        string text;
        try
        {
            using var request = NewDiscordRequest(HttpMethod.Get, $"channels/{channel}/messages?limit=20", null);
            using var response = await http.SendAsync(request, cancellation).ConfigureAwait(false);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                // Any status other than 200 is reported with its number, and the body is never
                // read.
                return (WakeOutcome.None, null, "Discord answered " + (int)response.StatusCode);
            }
            text = await response.Content.ReadAsStringAsync(cancellation).ConfigureAwait(false);
        }
        catch (Exception failure) when (failure is HttpRequestException or IOException
            || failure is OperationCanceledException && !cancellation.IsCancellationRequested)
        {
            // An OperationCanceledException counts as a problem only while the caller's token
            // isn't cancelled, as with an HttpClient timeout. A real cancellation propagates.
            return (WakeOutcome.None, null, failure.GetType().Name);
        }

        string? asking = null;
        try
        {
            using var document = JsonDocument.Parse(text);
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                return (WakeOutcome.None, null, "Discord's answer was not understood");
            }
            foreach (var message in document.RootElement.EnumerateArray())
            {
                // A missing or non-string id becomes empty, which fails the number parse below, so
                // that message is skipped.
                var id = message.TryGetProperty("id", out var idValue) && idValue.ValueKind == JsonValueKind.String
                    ? idValue.GetString() ?? string.Empty : string.Empty;
                var content = message.TryGetProperty("content", out var contentValue) && contentValue.ValueKind == JsonValueKind.String
                    ? contentValue.GetString() : null;
                // A message id carries its own time: milliseconds since the Discord epoch in the
                // bits above 22.
                if (!ulong.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out var snowflake)
                    || handledMessages.Contains(id))
                {
                    continue;
                }
                // The shifted bits give milliseconds since the Discord epoch, and adding
                // DiscordEpochMilliseconds turns that into Unix milliseconds. For example, an id
                // whose upper bits hold 1000 was sent one second after the Discord epoch.
                var sent = DateTimeOffset.FromUnixTimeMilliseconds((long)(snowflake >> 22) + DiscordEpochMilliseconds);
                // A skipped message isn't recorded as handled, so it is looked at again next round
                // until it ages out.
                if (time.GetUtcNow() - sent > DiscordMessageAge || !DiscordPcSelector.IsWakeFor(content, pairing.PcName))
                {
                    continue;
                }
                // Recorded ids stop the same message from waking the PC twice in later rounds. The
                // list holds at most 50 ids, and the earliest one added is dropped first.
                handledMessages.Add(id);
                if (handledMessages.Count > 50)
                {
                    handledMessages.RemoveAt(0);
                }
                // Every qualifying message is marked handled, but only the first in the returned
                // order is answered. Several fresh wakes in one fetch therefore give a single
                // burst and a single reply.
                asking ??= id;
            }
        }
        catch (JsonException)
        {
            return (WakeOutcome.None, null, "Discord's answer was not understood");
        }

        if (asking is null)
        {
            return (WakeOutcome.None, null, null);
        }
        // Burst returns null when the wake went out, or the error text otherwise.
        var error = Burst();
        var name = DiscordPcSelector.Display(pairing.PcName) ?? WakerText.UnnamedPc;
        var reply = error is null
            ? string.Format(CultureInfo.CurrentCulture, WakerText.DiscordSent, name)
            : string.Format(CultureInfo.CurrentCulture, WakerText.DiscordNotSent, name, error);
        string? problem = null;
        try
        {
            // message_reference makes the post a threaded reply to the message that asked.
            var json = JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["content"] = reply,
                ["message_reference"] = new Dictionary<string, string> { ["message_id"] = asking },
            });
            using var request = NewDiscordRequest(HttpMethod.Post, $"channels/{channel}/messages", json);
            using var response = await http.SendAsync(request, cancellation).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                problem = "Discord refused the reply (" + (int)response.StatusCode + ")";
            }
        }
        catch (Exception failure) when (failure is HttpRequestException or IOException
            || failure is OperationCanceledException && !cancellation.IsCancellationRequested)
        {
            problem = failure.GetType().Name;
        }
        // The outcome reflects only the wake. A failed reply shows up solely as the problem text.
        return (error is null ? WakeOutcome.Sent : WakeOutcome.Failed, error, problem);
    }
}
