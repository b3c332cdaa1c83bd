/*
 * Records that carry server live status into a Discord webhook post and track the posted message.
 * A snapshot holds per-server rows and a trailing line. A message builds an anonymous object
 * shaped like the webhook JSON body. The state record keeps the destination key and message id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using Peldedex.Core.Runtime;
using Peldedex.Discord;

namespace Peldedex.Service.Notifications;

internal sealed record DiscordLiveStatusServer(
    string Name,
    ServerState State,
    int? OnlinePlayers,
    int? MaximumPlayers,
    TimeSpan? Uptime,
    string JoinLabel,
    string JoinValue);

internal sealed record DiscordLiveStatusSnapshot(
    IReadOnlyList<DiscordLiveStatusServer> Servers,
    string NextLine)
{
    public string StateFingerprint =>
        string.Join(
            '\n',
            Servers.Select(server => $"{server.Name}\u001F{server.State}"));
}

internal sealed record DiscordLiveStatusMessage(
    string Title,
    string Description,
    IReadOnlyList<(string Name, string Value)> Fields,
    string Footer,
    DateTimeOffset UpdatedAtUtc,
    string? PcName = null)
{
    /// <summary>
    /// Both shapes send one embed and an empty mention parse list, so embed text pings nobody.
    /// </summary>
    public object ToWebhookBody(bool includeUsername)
    {
        if (!includeUsername)
        {
            return new
            {
                embeds = new object[] { Embed() },
                allowed_mentions = new { parse = Array.Empty<string>() },
            };
        }

        return new
        {
            username = DiscordPresentation.WebhookUsernameFor(PcName),
            embeds = new object[] { Embed() },
            allowed_mentions = new { parse = Array.Empty<string>() },
        };
    }

    private object Embed() =>
        new
        {
            title = Title,
            description = Description,
            color = 0xA76ADA,
            fields = Fields.Select(field => new { name = field.Name, value = field.Value, inline = false })
                .ToArray(),
            footer = new { text = Footer },
            timestamp = UpdatedAtUtc.UtcDateTime.ToString(
                "yyyy-MM-ddTHH:mm:ss.fffZ",
                CultureInfo.InvariantCulture),
        };
}

internal sealed record DiscordLiveStatusState
{
    public int SchemaVersion { get; init; } = 1;
    public string? DestinationKey { get; init; }
    public string? MessageId { get; init; }
    public DateTimeOffset? UpdatedAtUtc { get; init; }
}
