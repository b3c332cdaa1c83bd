/*
 * Carries a Discord configuration to save, with optional token, webhooks and allow-lists.
 * ClearBotToken is a flag separate from a null BotToken.
 */
using System.Collections.Generic;

namespace Peldedex.Core.Discord;

public sealed record SaveDiscordConfigurationPayload(
    DiscordConfiguration Configuration,
    string? BotToken = null,
    bool ClearBotToken = false,
    IReadOnlyDictionary<Guid, string>? WebhookUrls = null,
    IReadOnlyList<string>? AllowedChannelIds = null,
    IReadOnlyList<string>? AllowedGuildIds = null,
    IReadOnlyList<string>? AllowedMutatingUserIds = null);
