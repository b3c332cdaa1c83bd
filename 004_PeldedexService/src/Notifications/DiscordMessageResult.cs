namespace Peldedex.Service.Notifications;

/// <summary>The observable consequence of attempting to submit one Discord message.</summary>
/// <param name="Outcome">Whether Discord accepted the request and did assign an identity.</param>
/// <param name="MessageId">The Discord snowflake, or null for ambiguous/failed attempts.</param>
internal sealed record DiscordMessageResult(
    DiscordMessageOutcome Outcome,
    string? MessageId = null,
    TimeSpan? RetryAfter = null)
{
    internal static DiscordMessageResult Success { get; } = new(DiscordMessageOutcome.Ok);
    internal static DiscordMessageResult MessageUnavailable { get; } = new(DiscordMessageOutcome.Missing);
    internal static DiscordMessageResult WebhookUnavailable { get; } = new(DiscordMessageOutcome.Forbidden);
    internal static DiscordMessageResult TransientFailure { get; } = new(DiscordMessageOutcome.Failed);
    internal static DiscordMessageResult MalformedResponse { get; } = new(DiscordMessageOutcome.Failed);
    internal static DiscordMessageResult RateLimited(TimeSpan? retryAfter) => new(DiscordMessageOutcome.RateLimited, null, retryAfter);
    internal static DiscordMessageResult Sent(string? messageId) => new(DiscordMessageOutcome.Ok, messageId);
}
