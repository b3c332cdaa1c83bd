/*
 * Sends live status messages to a Discord webhook over HTTPS and turns each HTTP reply into a
 * DiscordMessageResult the publisher can act on. PostAsync and EditAsync only build the URL and
 * the body, then hand off to SendAsync. SendAsync maps status codes to results and, for a post,
 * reads the new message ID from the reply. ReadRetryAfterAsync supplies the wait for a 429 reply,
 * used on both paths.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Peldedex.Discord;

namespace Peldedex.Service.Notifications;

/// <summary>HTTPS transport. Responses without a valid ID remain ambiguous instead of being duplicated.</summary>
internal sealed class DiscordLiveStatusHttpTransport : IDiscordLiveStatusTransport
{
    /// <summary>
    /// One shared client serves every call from every instance. A request that takes longer than 15
    /// seconds is cancelled by the client instead of blocking the caller.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// The POST path needs a reply body, because SendAsync looks for the new message's "id" in it.
    /// </summary>
    public Task<DiscordMessageResult> PostAsync(DiscordLiveStatusDestination destination,
        DiscordLiveStatusMessage message,
        CancellationToken cancellationToken) => SendAsync(
        HttpMethod.Post,
        DiscordCoordinator.AddWebhookWait(destination.WebhookUrl),
        message.ToWebhookBody(true), cancellationToken);

    public Task<DiscordMessageResult> EditAsync(DiscordLiveStatusDestination destination,
        string messageId, DiscordLiveStatusMessage message,
        CancellationToken cancellationToken)
    {
        // Editing must address the webhook's message endpoint. Any query string from the
        // configured creation URL is deliberately removed; the required token remains in the path.
        var editUrl = new Uri(destination.WebhookUrl).GetLeftPart(UriPartial.Path).TrimEnd('/') +
                      "/messages/" + messageId;
        // PATCH replaces the existing message. The body is built with the flag set to false, where
        // the POST path passes true.
        return SendAsync(HttpMethod.Patch, editUrl, message.ToWebhookBody(false), cancellationToken);
    }

    private static async Task<DiscordMessageResult> SendAsync(HttpMethod method, string url, object body,
        CancellationToken cancellationToken)
    {
        // The request and the response are both disposed when the method returns, on every path.
        using var request = new HttpRequestMessage(method, url)
        {
            Content = JsonContent.Create(body)
        };
        using var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Edit replies are mapped on their own. A 404 means the message is gone, and only an exact
        // 200 counts as success. Any other code, including other 2xx codes such as 204, becomes a
        // transient failure.
        if (method != HttpMethod.Post)
            return response.StatusCode == System.Net.HttpStatusCode.NotFound ? DiscordMessageResult.MessageUnavailable
                : response.StatusCode switch
                {
                    System.Net.HttpStatusCode.OK => DiscordMessageResult.Success,
                    System.Net.HttpStatusCode.TooManyRequests => DiscordMessageResult.RateLimited(
                        await ReadRetryAfterAsync(response, cancellationToken).ConfigureAwait(false)),
                    System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden =>
                        DiscordMessageResult.WebhookUnavailable,
                    _ => DiscordMessageResult.TransientFailure
                };
        // For a post, a 429 and a 401/403 are checked before the general success test. A 404 or a
        // 5xx falls through to TransientFailure.
        if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            return DiscordMessageResult.RateLimited(await ReadRetryAfterAsync(response, cancellationToken).ConfigureAwait(false));
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            return DiscordMessageResult.WebhookUnavailable;
        if (!response.IsSuccessStatusCode) return DiscordMessageResult.TransientFailure;
        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
            // A missing "id" gives null, and IsSnowflake then rejects it. A success reply without
            // a usable ID is reported as malformed, not as sent.
            var id = document.RootElement.TryGetProperty("id", out var value) ? value.GetString() : null;
            return DiscordSafety.IsSnowflake(id) ? DiscordMessageResult.Sent(id) : DiscordMessageResult.MalformedResponse;
        }
        catch (JsonException)
        {
            return DiscordMessageResult.MalformedResponse;
        }
    }

    private static async Task<TimeSpan?> ReadRetryAfterAsync(HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        // A Retry-After header given as a delta wins. Only when there is none is the JSON body
        // read.
        if (response.Headers.RetryAfter?.Delta is { } header) return header;
        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
            // A body of {"retry_after": 2.5} gives 2.5 seconds. A missing or non-numeric field
            // gives null, and the publisher then falls back to its own backoff.
            return document.RootElement.TryGetProperty("retry_after", out var value) && value.TryGetDouble(out var seconds)
                ? TimeSpan.FromSeconds(seconds) : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
