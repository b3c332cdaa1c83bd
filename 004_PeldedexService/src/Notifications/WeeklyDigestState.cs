namespace Peldedex.Service.Notifications;

// persisted latest Weekly Digest workflow state. It helps combine Discord and E-Mail delivery into
// one Scheduled delivery while still retrying candidates that have not finished.
internal sealed record WeeklyDigestState
{
    // bumping this should migrate or intentionally overwrite older persisted state.
    public int SchemaVersion { get; init; } = 1;

    // planned baseline. Handled baselines update LastHandledDueUtc.
    public DateTimeOffset? BaselineDueUtc { get; init; }

    // completed baseline occurrence. Catch-up digests should not be combined with this value.
    public DateTimeOffset? LastHandledDueUtc { get; init; }

    // ChatDigest and MailDigest must share this value for Card and E-Mail delivery to combine.
    public DateTimeOffset? PendingDueUtc { get; init; }

    // one finished channel should skip on retry, while the unfinished one retries.
    // and a one-time send should also avoid repeating the successful Card twice and vice versa.
    public bool PendingDiscordDone { get; init; }

    /// <summary>
    /// E-mail counterpart of the flag above. It defaults to false, so newly created state treats
    /// e-mail as unfinished until a send marks it done.
    /// </summary>
    public bool PendingEmailDone { get; init; }

    // result timestamp for observability / checking if a test-scoped digest was already sent
    public DateTimeOffset? LastSentAtUtc { get; init; }

    /// <summary>
    /// Stays null until a result is set. Like every property here it is init-only, so a new result
    /// means creating a new state copy, for example with a with expression.
    /// </summary>
    public string? LastResult { get; init; }

    // distinguishes test-scoped and production digests, some sink might have different composition
    public bool LastSentManually { get; init; }

    // used to add "Today" in the test-scoped digest, etc.
    public string? LastDigestText { get; init; }
}
