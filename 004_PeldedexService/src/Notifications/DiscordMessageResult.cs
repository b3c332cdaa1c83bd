namespace Peldedex.Service.Notifications;

/// <summary>The observable consequence of attempting to submit one Discord message.</summary>
/// <param name="Outcome">Whether Discord accepted the request and did assign an identity.</param>
/// <param name="MessageId">The Discord snowflake, or null for ambiguous/failed attempts.</param>
internal sealed record DiscordMessageResult(
    DiscordMessageOutcome Outcome,
    string? MessageId = null,
    TimeSpan? RetryAfter = null);
