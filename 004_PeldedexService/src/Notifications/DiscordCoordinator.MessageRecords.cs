/*
 * Declares two immutable records nested in the coordinator: one groups message strings with an
 * online-name set and per-name timestamps, the other pairs a card string with a client pack result
 * and follow-up strings.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Persistence;
using Peldedex.Core.Runtime;
using Peldedex.Discord;
using Peldedex.Service.Hosting;

namespace Peldedex.Service.Notifications;

internal sealed partial class DiscordCoordinator : PeriodicWorker, IDigestDiscordPoster
{
    /// <summary>
    /// All three members are typed as read-only interfaces.
    /// </summary>
    internal sealed record IcarusPlayerMessageResult(
        IReadOnlyList<string> Messages,
        IReadOnlySet<string> AnnouncedOnlinePlayerNames,
        IReadOnlyDictionary<string, DateTimeOffset> PendingDisconnects);

    /// <summary>
    /// Record equality compares FollowUps by reference, not by list contents.
    /// </summary>
    internal sealed record ModsMessage(
        string Card,
        ServerModClientPackResult Pack,
        IReadOnlyList<string> FollowUps);
}
