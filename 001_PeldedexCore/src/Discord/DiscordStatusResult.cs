namespace Peldedex.Core.Discord;

/// <summary>
/// Everything the subscriber's Discord page shows, in one read: the worker's
/// current verdict about the link, the configuration, and counts (never the
/// targets themselves).
/// </summary>
public sealed record DiscordStatusResult(
    DiscordConfiguration Configuration,
    bool HasBotToken,
    int ConfiguredWebhookCount,
    int ConfiguredChannelCount,
    int ConfiguredGuildCount,
    int ConfiguredMutatingUserCount,
    DiscordConnectionState ConnectionState,
    string? ConnectionDetail,
    System.DateTimeOffset? LastAttemptAtUtc,
    System.DateTimeOffset? LastSuccessAtUtc,
    string SecurityNotice,
    string? LiveStatusDetail = null);
