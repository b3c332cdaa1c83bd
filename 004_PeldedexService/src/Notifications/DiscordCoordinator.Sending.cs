/*
 * Builds the text of server announcements and sends it, and replies to chat commands, through
 * Discord webhooks and the bot REST API. Announcements combine the server profile, live telemetry
 * and the host power schedule, and the join identifier is shown only when it checks out. Requests
 * go through SendAsync, SendWithFileAsync or SendAnonymousAsync, then SendHttpAsync; bot-token
 * calls record attempt and success times under _statusGate. Command replies stay idempotent
 * through a nonce made from the message id and PC name. Mods packs and follow-ups stored with
 * HoldReplyExtras are attached and removed by the next successful ReplyAsync for that message id.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.Persistence;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Hosting;
using Peldedex.Service.Mods;
using Peldedex.Service.Packages;
using Peldedex.Core.Diagnostics;
using Peldedex.Core.Discord;
using Peldedex.Discord;
using Peldedex.Core.Ipc;
using Peldedex.Core.Mods;
using Peldedex.Core.Packages;
using Peldedex.Core.Power;
using Peldedex.Core.Runtime;
using Peldedex.Core.Updates;
using Microsoft.Extensions.Logging;

using System.Globalization;
using System.Collections.Concurrent;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Threading;

namespace Peldedex.Service.Notifications;

internal sealed partial class DiscordCoordinator: PeriodicWorker, IDigestDiscordPoster
{
    /// <summary>
    /// Every condition must hold, and the interval must be exactly 20, 40, 60 or 180 minutes. A
    /// null last heartbeat gives false, so the first heartbeat is never due from here. With a
    /// 60-minute interval, 59 minutes since the last heartbeat is false and 60 minutes is true.
    /// </summary>
    internal static bool IsRunningServerHeartbeatDue(DiscordConfiguration configuration, bool hasOutboundWebhook, ServerState state, DateTimeOffset? lastHeartbeatAtUtc, DateTimeOffset nowUtc) => configuration.Enabled && hasOutboundWebhook && configuration.RunningServerHeartbeatEnabled && configuration.RunningServerHeartbeatIntervalMinutes is 20 or 40 or 60 or 180 && state is ServerState.Running && lastHeartbeatAtUtc is { } lastHeartbeat && nowUtc - lastHeartbeat >= TimeSpan.FromMinutes(configuration.RunningServerHeartbeatIntervalMinutes);

    private static string CreateServerAnnouncementDetails(ServerProfile profile, ServerTelemetryResult telemetry, string? gameVersion, HostPowerStatus power)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(telemetry);
        ArgumentNullException.ThrowIfNull(power);
        // The name falls back from the "server-name" game setting to the profile display name. The
        // world falls back from telemetry to the "world-name" setting and, if both are blank,
        // prints as "Unavailable".
        string? name=profile.GameSettings.GetValueOrDefault("server-name");
        if(string.IsNullOrWhiteSpace(name))
        {
            name=profile.DisplayName;
        }
        string? worldName=telemetry.WorldName;
        if(string.IsNullOrWhiteSpace(worldName))
        {
            worldName=profile.GameSettings.GetValueOrDefault("world-name");
        }
        // With a schedule this reads like "10:00 PM - 6:00 AM", using invariant culture so the
        // AM/PM markers don't depend on the host locale.
        string time=power.Schedule.Enabled?(power.Schedule.SleepLocalTime.ToString("h:mm tt", CultureInfo.InvariantCulture)+" - "+power.Schedule.ExternalWakeTargetLocalTime.ToString("h:mm tt", CultureInfo.InvariantCulture)):"disabled";
        if(power.Override.Enabled)
        {
            time+=" (OVERRIDE ACTIVE - scheduled server stop, Windows sleep, and automatic update check are skipped)";
        }
        string worldLabel=telemetry.WorldDisplayLabel??"world";
        // The connection identifier fragment either ends in "; " or is empty, so the concatenation
        // stays well formed either way.
        return $"server name: {name}; {worldLabel}: {(string.IsNullOrWhiteSpace(worldName)?"Unavailable":worldName)}; "
            +$"version: {(string.IsNullOrWhiteSpace(gameVersion)?profile.Package.PackageVersion:gameVersion)}; "+CreateHeartbeatConnectionIdentifierText(profile, telemetry)
            +$"Players online: {DescribeOnlinePlayerCount(telemetry.PlayerActivity.OnlineCount)}. Daily hours: {time}.";
    }

    internal static DiscordConnectionIdentifier? GetConnectionIdentifier(ServerProfile profile, ServerTelemetryResult telemetry)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(telemetry);
        // Returns null unless the package declares an identifier kind and telemetry reports the
        // matching label, compared ordinally and case-sensitively.
        string? expectedLabel=GetExpectedConnectionIdentifierLabel(profile);
        if(expectedLabel is null||!string.Equals(telemetry.ConnectionIdentifierLabel, expectedLabel, StringComparison.Ordinal))
        {
            return null;
        }
        string? value=telemetry.ConnectionIdentifier?.Trim();
        // Collects the non-blank values of every game setting whose key contains "password" in any
        // case; an identifier containing one of them is withheld.
        string[] passwords=profile.GameSettings
            .Where(setting=>setting.Key.Contains("password", StringComparison.OrdinalIgnoreCase))
            .Select(setting=>setting.Value)
            .Where(secret=>!string.IsNullOrWhiteSpace(secret))
            .ToArray();
        // The value is trimmed first. A join code must be exactly 6 ASCII digits, an invite code 6
        // to 64 ASCII letters or digits, and a game ID 1 to 256 characters with no control
        // characters. Any other label is rejected.
        bool valid=expectedLabel switch
        {
            "Join code"=>value?.Length==6&&value.All(char.IsAsciiDigit),
            "Invite code"=>value?.Length is>=6 and <=64&&value.All(char.IsAsciiLetterOrDigit),
            "Game ID"=>value?.Length is>0 and <=256&&!value.Any(char.IsControl),
            _=>false
        };
        // The null-forgiving value is only read when valid is true, which requires a non-null
        // value.
        return !valid||passwords.Any(password=>value!.Contains(password, StringComparison.Ordinal))?null:new DiscordConnectionIdentifier(expectedLabel, value!);
    }

    internal static string CreateServerStartedText(ServerProfile profile, ServerTelemetryResult telemetry, string? gameVersion, HostPowerStatus power)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return profile.DisplayName+" server has been started. "+CreateServerAnnouncementDetails(profile, telemetry, gameVersion, power);
    }

    internal static string CreateConnectionIdentifierText(string displayName, DiscordConnectionIdentifier connectionIdentifier)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(displayName);
        ArgumentNullException.ThrowIfNull(connectionIdentifier);
        return $"{displayName} {connectionIdentifier.Label}: {connectionIdentifier.Value}.";
    }

    /// <summary>
    /// Produces "Label: value; " for a valid identifier, or "Label: Unavailable; " when the package
    /// expects one that telemetry could not supply. It produces nothing when the package has no
    /// identifier kind.
    /// </summary>
    private static string CreateHeartbeatConnectionIdentifierText(ServerProfile profile, ServerTelemetryResult telemetry)
    {
        DiscordConnectionIdentifier? connectionIdentifier=GetConnectionIdentifier(profile, telemetry);
        if(connectionIdentifier is not null)
        {
            return connectionIdentifier.Label+": "+connectionIdentifier.Value+"; ";
        }

        string? expectedLabel=GetExpectedConnectionIdentifierLabel(profile);
        return expectedLabel is null?string.Empty:expectedLabel+": Unavailable; ";
    }

    private static string? GetExpectedConnectionIdentifierLabel(ServerProfile profile)
    {
        if(profile.Package.ConnectionIdentifierKind is not{} kind)
        {
            return null;
        }
        return GameAdapterConnectionIdentifiers.Label(kind);
    }

    private async Task<DiscordFormattedMessage> CreateServerPresentationAsync(Guid profileId, string message, CancellationToken token, DiscordAlert alert=DiscordAlert.None)
    {
        // The profile may be missing; the static overload then uses the neutral color and null
        // package id and name.
        ServerProfile? profile=await _profileStore.GetAsync(profileId, token).ConfigureAwait(false);
        return await CreateServerPresentationAsync(profile, _runtimeProfileResolver, message, ProductVersion, token, alert, PcName).ConfigureAwait(false);
    }

    internal static async Task<DiscordFormattedMessage> CreateServerPresentationAsync(ServerProfile? profile, GameAdapterRuntimeProfileResolver resolver, string message, string version, CancellationToken token, DiscordAlert alert=DiscordAlert.None, string? pcName=null)
    {
        // The color comes from the projected package color, with the neutral color when no
        // projection is available.
        TrustedPackageColor color=profile is null
            ? TrustedPackageColors.Neutral
            : TrustedPackageColors.GetProjectedOrNeutral(await PackageColorProjection.ResolveAsync(profile, resolver, token).ConfigureAwait(false));
        return DiscordPresentation.Server(profile?.Package.PackageId, profile?.DisplayName, message, version, color, alert, pcName);
    }

    private async Task NotifyWebhookAsync(Guid profileId, string message, DiscordSecrets secrets, CancellationToken token, DiscordAlert alert=DiscordAlert.None)
    {
        // Having no webhook configured is not an error; the notification is silently dropped.
        string? webhook=ServerWebhook(profileId, secrets);
        if(webhook is null)
        {
            return;
        }
        DiscordFormattedMessage presentation=await CreateServerPresentationAsync(profileId, message, token, alert).ConfigureAwait(false);
        await SendWebhookPresentationAsync(webhook, presentation, token).ConfigureAwait(false);
    }

    private static string? ServerWebhook(Guid profileId, DiscordSecrets secrets)
    {
        // Lookup order is the profile's own webhook, then the entry keyed by Guid.Empty, then
        // whichever value the dictionary enumerates first. A blank result counts as none.
        if(!secrets.Webhooks.TryGetValue(profileId, out string? webhook)
            && !secrets.Webhooks.TryGetValue(Guid.Empty, out webhook))
        {
            webhook=secrets.Webhooks.Values.FirstOrDefault();
        }
        return string.IsNullOrWhiteSpace(webhook)?null:webhook;
    }

    private async Task SendWebhookPresentationAsync(string webhook, DiscordFormattedMessage presentation, CancellationToken token)
    {
        using HttpResponseMessage response=await SendAnonymousAsync(
            HttpMethod.Post,
            AddWebhookWait(webhook),
            new { username=presentation.Username, content=presentation.Content, allowed_mentions=new { parse=Array.Empty<string>() } },
            token).ConfigureAwait(false);
        // After waiting out the rate limit, the call still throws below because 429 is not a
        // success status.
        if(response.StatusCode==HttpStatusCode.TooManyRequests)
        {
            await DelayForRateLimitAsync(response, token).ConfigureAwait(false);
        }
        if(!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                "Discord did not accept the webhook notification.",
                inner: null,
                response.StatusCode);
        }
    }

    /// <summary>
    /// Returns false only after a rate-limit wait, so the caller can retry; other non-success
    /// statuses throw.
    /// </summary>
    internal async Task<bool> ReplyAsync(string channelId, string botToken, string sourceMessageId, string nonce, string content, CancellationToken token)
    {
        // A reply with this nonce already exists: report success without sending again.
        if(await HasReplyWithNonceAsync(channelId, botToken, sourceMessageId, nonce, token).ConfigureAwait(false))
        {
            // The reply was already delivered, so any held pack or follow-ups are dropped instead
            // of being sent twice.
            _replyExtras.TryRemove(sourceMessageId, out ModsMessage? _);
            return true;
        }

        // Setting enforce_nonce asks Discord to reject a duplicate message carrying the same
        // nonce. message_reference makes the post a reply to the source message.
        var payload=new
        {
            content,
            nonce,
            enforce_nonce=true,
            message_reference=new { message_id=sourceMessageId, channel_id=channelId },
            allowed_mentions=new { parse=Array.Empty<string>() }
        };
        // Extras stay in the dictionary until a successful send, so a retry after a rate limit
        // still attaches the pack.
        _replyExtras.TryGetValue(sourceMessageId, out ModsMessage? message);
        ServerModClientPackResult? pack=message?.Pack;
        using HttpResponseMessage response=pack is null
            ? await SendAsync(HttpMethod.Post, DiscordApiRoot+"/channels/"+channelId+"/messages", botToken, payload, token).ConfigureAwait(false)
            : await SendWithFileAsync(
                DiscordApiRoot+"/channels/"+channelId+"/messages", botToken, payload,
                pack.FileName, pack.Content,
                "application/x-modrinth-modpack+zip", token).ConfigureAwait(false);
        // Follow-ups are sent only by the call that removed the extras, so concurrent or repeated
        // replies cannot send them twice.
        if(response.IsSuccessStatusCode&&_replyExtras.TryRemove(sourceMessageId, out ModsMessage? confirmed))
        {
            await SendBotFollowUpsAsync(channelId, botToken, confirmed.FollowUps, token).ConfigureAwait(false);
        }
        if(response.StatusCode==HttpStatusCode.TooManyRequests)
        {
            await DelayForRateLimitAsync(response, token).ConfigureAwait(false);
            return false;
        }
        if(!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                "Discord did not accept the command response.",
                inner: null,
                response.StatusCode);
        }
        return true;
    }

    /// <summary>
    /// Looks at up to 50 messages around the source message. A match needs both the same nonce and
    /// a reference back to that source message id.
    /// </summary>
    private async Task<bool> HasReplyWithNonceAsync(string channelId, string botToken, string sourceMessageId, string nonce, CancellationToken token)
    {
        using HttpResponseMessage response=await SendAsync(
            HttpMethod.Get,
            $"{DiscordApiRoot}/channels/{channelId}/messages?around={sourceMessageId}&limit=50",
            botToken,
            null,
            token).ConfigureAwait(false);
        // A failed lookup returns false, which lets ReplyAsync go ahead and send, relying on
        // enforce_nonce to catch duplicates.
        if(!response.IsSuccessStatusCode)
        {
            return false;
        }
        using JsonDocument document=await ReadJsonAsync(response, token).ConfigureAwait(false);
        return document.RootElement.ValueKind==JsonValueKind.Array
            &&document.RootElement.EnumerateArray().Any(message=>
                TryReadString(message, "nonce", out string? replyNonce)
                    &&string.Equals(replyNonce, nonce, StringComparison.Ordinal)
                    &&message.TryGetProperty("message_reference", out JsonElement reference)
                    &&reference.ValueKind==JsonValueKind.Object
                    &&TryReadString(reference, "message_id", out string? replyTo)
                    &&string.Equals(replyTo, sourceMessageId, StringComparison.Ordinal));
    }

    private async Task<HttpResponseMessage> SendAsync(
        HttpMethod method,
        string url,
        string tokenValue,
        object? body,
        CancellationToken token)
    {
        // Attempt and success times are written under _statusGate, the same lock SetState uses for
        // the connection state.
        lock(_statusGate)
        {
            _lastAttempt=Time.GetUtcNow();
        }
        using HttpRequestMessage request=new(method, url);
        request.Headers.Authorization=new AuthenticationHeaderValue("Bot", tokenValue);
        if(body is not null)
        {
            request.Content=System.Net.Http.Json.JsonContent.Create(body);
        }
        HttpResponseMessage response=await SendHttpAsync(request, token).ConfigureAwait(false);
        if(response.IsSuccessStatusCode)
        {
            lock(_statusGate)
            {
                _lastSuccess=Time.GetUtcNow();
            }
        }
        return response;
    }

    private async Task<HttpResponseMessage> SendWithFileAsync(
        string url,
        string? tokenValue,
        object body,
        string fileName,
        byte[] content,
        string contentType,
        CancellationToken token)
    {
        // A null token marks an anonymous post, which skips the Authorization header and leaves
        // the status timestamps unchanged.
        if(tokenValue is not null)
        {
            lock(_statusGate)
            {
                _lastAttempt=Time.GetUtcNow();
            }
        }
        using HttpRequestMessage request=new(HttpMethod.Post, url);
        if(tokenValue is not null)
        {
            request.Headers.Authorization=new AuthenticationHeaderValue("Bot", tokenValue);
        }
        // Discord multipart uploads carry the JSON body in the payload_json part and the
        // attachment in files[0].
        MultipartFormDataContent form=new();
        form.Add(System.Net.Http.Json.JsonContent.Create(body), "payload_json");
        ByteArrayContent file=new(content);
        file.Headers.ContentType=new MediaTypeHeaderValue(contentType);
        form.Add(file, "files[0]", fileName);
        request.Content=form;
        HttpResponseMessage response=await SendHttpAsync(request, token).ConfigureAwait(false);
        if(tokenValue is not null&&response.IsSuccessStatusCode)
        {
            lock(_statusGate)
            {
                _lastSuccess=Time.GetUtcNow();
            }
        }
        return response;
    }

    /// <summary>
    /// Used for webhook posts: no Authorization header and no status timestamps.
    /// </summary>
    private async Task<HttpResponseMessage> SendAnonymousAsync(
        HttpMethod method,
        string url,
        object? body,
        CancellationToken token)
    {
        using HttpRequestMessage request=new(method, url);
        if(body is not null)
        {
            request.Content=System.Net.Http.Json.JsonContent.Create(body);
        }
        return await SendHttpAsync(request, token).ConfigureAwait(false);
    }

    private async Task<HttpResponseMessage> SendHttpAsync(HttpRequestMessage request, CancellationToken token)
    {
        // Without a test handler, the shared client returns once headers arrive, so the body is
        // streamed and ReadJsonAsync has to enforce its own size limit.
        if(TestHandler is null)
        {
            return await Http.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                token).ConfigureAwait(false);
        }
        using HttpMessageInvoker invoker=new(TestHandler, disposeHandler: false);
        return await invoker.SendAsync(request, token).ConfigureAwait(false);
    }

    internal static string AddWebhookWait(string webhook)
    {
        // Rejects any URL that DiscordSafety does not accept as a Discord webhook before anything
        // is sent.
        if(!DiscordSafety.IsDiscordWebhookUri(webhook))
        {
            throw new InvalidDataException("The Discord webhook endpoint is invalid.");
        }
        // wait=true makes Discord reply only after the message is created, so a non-success status
        // reflects a real delivery failure.
        return webhook+"?wait=true";
    }

    private static async Task DelayForRateLimitAsync(HttpResponseMessage response, CancellationToken token)
    {
        // Only the delta form of Retry-After is used; a missing header or a date-form value waits
        // 2 seconds. Waits are capped at 30 seconds, so a Retry-After of 45 seconds waits 30.
        TimeSpan delay=response.Headers.RetryAfter?.Delta??TimeSpan.FromSeconds(2);
        await Task.Delay(
            delay>TimeSpan.FromSeconds(30)?TimeSpan.FromSeconds(30):delay,
            token).ConfigureAwait(false);
    }
    private static async Task<JsonDocument> ReadJsonAsync(HttpResponseMessage response, CancellationToken token)
    {
        // The 1 MiB limit is checked twice: against the declared Content-Length, and again while
        // copying, for responses that declare no length or more data than declared.
        if(response.Content.Headers.ContentLength>1_048_576)
        {
            throw new InvalidDataException("Discord returned an oversized response.");
        }
        await using Stream input=await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        await using MemoryStream output=new();
        byte[] buffer=new byte[81_920];
        while(true)
        {
            int length=await input.ReadAsync(buffer, token).ConfigureAwait(false);
            if(length==0)
            {
                break;
            }
            // A body of exactly 1,048,576 bytes is accepted; one more byte throws.
            if(output.Length+length>1_048_576)
            {
                throw new InvalidDataException("Discord returned an oversized response.");
            }
            await output.WriteAsync(buffer.AsMemory(0, length), token).ConfigureAwait(false);
        }
        return JsonDocument.Parse(output.ToArray());
    }
    /// <summary>
    /// Derives a stable reply nonce from the source message id and the normalized PC name.
    /// </summary>
    private string CreateResponseNonce(string messageId) => CreateResponseNonce(messageId, PcName);

    // Derives a stable reply nonce from the source message id and the
    // normalized PC name.
    internal static string CreateResponseNonce(string messageId, string? pcName) =>"kd-"+Convert
            .ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(messageId+"\n"+DiscordPcSelector.Normalize(pcName))))[..22];

    /// <summary>
    /// An empty user set authorizes everyone, as does a literal "everyone" entry; otherwise the
    /// author id must match exactly.
    /// </summary>
    internal static bool IsAuthorizedUser(IReadOnlySet<string> configuredUsers, string authorId) =>configuredUsers.Count==0||configuredUsers.Contains("everyone")||configuredUsers.Contains(authorId);

    internal static bool TryReadMessage(JsonElement message, out string id, out string author, out string content, out DateTimeOffset createdAt, out bool bot)
    {
        id=author=content=string.Empty;
        createdAt=default;
        bot=false;
        // Webhook-sent messages are skipped. The message id and author id must be snowflakes,
        // content must be at most 2,000 characters, and the timestamp must parse as a
        // DateTimeOffset.
        if(message.ValueKind!=JsonValueKind.Object
            ||message.TryGetProperty("webhook_id", out _)
            ||!TryReadString(message, "id", out id)||!DiscordSafety.IsSnowflake(id)
            ||!TryReadString(message, "content", out content)||content.Length>2_000
            ||!message.TryGetProperty("timestamp", out JsonElement timestamp)
                ||timestamp.ValueKind!=JsonValueKind.String||!timestamp.TryGetDateTimeOffset(out createdAt)
            ||!message.TryGetProperty("author", out JsonElement authorElement)
                ||authorElement.ValueKind!=JsonValueKind.Object||!TryReadString(authorElement, "id", out author)
                ||!DiscordSafety.IsSnowflake(author))
        {
            return false;
        }
        // A missing bot flag means a human author. A present flag that isn't a JSON boolean
        // rejects the whole message.
        if(!authorElement.TryGetProperty("bot", out JsonElement botElement))
        {
            return true;
        }
        if(botElement.ValueKind is not (JsonValueKind.False or JsonValueKind.True))
        {
            return false;
        }
        bot=botElement.GetBoolean();
        return true;
    }
    private static bool TryReadString(JsonElement parent, string name, out string value)
    {
        value=string.Empty;
        // Only JSON strings count; a number or null under the name returns false with an empty
        // value.
        if(parent.TryGetProperty(name, out JsonElement property)
            &&property.ValueKind==JsonValueKind.String
            &&property.GetString() is { } text)
        {
            value=text;
            return true;
        }
        return false;
    }
    private void SetState(DiscordConnectionState state, string detail)
    {
        lock(_statusGate)
        {
            _state=state;
            // The detail goes through DiscordSafety.Present, with a generic message as the
            // fallback.
            _detail=DiscordSafety.Present(detail, "The request could not be completed.");
        }
    }

    // Posts the mods card whenever a mod change is applied; subscribes at
    // most once.
    internal void SubscribeToModChanges(ServerModCoordinator? mods)
    {
        // Interlocked.Exchange makes the subscription happen once even if calls race. Later calls,
        // even with a different coordinator, are ignored.
        if(mods is null||Interlocked.Exchange(ref _modCardSubscribed, 1)!=0)
        {
            return;
        }
        mods.ChangeApplied+=(profile, _, changes)=>PostModsChangeAsync(mods, profile, changes);
    }

    // The post runs under its own timeout; a failed delivery is logged and
    // not retried.
    internal async Task PostModsChangeAsync(ServerModCoordinator mods, ServerProfile profile, IReadOnlyList<ModChange> changes)
    {
        try
        {
            using CancellationTokenSource timeout=new(ModsPostTimeout);
            CancellationToken token=timeout.Token;
            // Configuration is re-read on each change, so disabling Discord takes effect without
            // resubscribing.
            if(!(await _configurationStore.GetAsync(token).ConfigureAwait(false)).Enabled)
            {
                return;
            }
            DiscordSecrets secrets=await _secretStore.GetAsync(token).ConfigureAwait(false);
            string? webhook=ServerWebhook(profile.Id, secrets);
            if(webhook is null)
            {
                return;
            }
            // waitForPack is false here, unlike command replies, so the change post does not wait
            // for a pack.
            ModsMessage message=await ComposeModsAsync(mods, profile.Id, profile.DisplayName, changes, waitForPack: false, token).ConfigureAwait(false);
            await SendWebhookModsAsync(webhook, profile.Id, message, token).ConfigureAwait(false);
        }
        catch(Exception exception)when(exception is HttpRequestException or CryptographicException or IOException or InvalidDataException or InvalidOperationException or OperationCanceledException or JsonException or NotSupportedException or UnauthorizedAccessException)
        {
            LoggerExtensions.LogWarning(_logger, "The Discord mods post was not delivered ({FailureType}).", [exception.GetType().Name]);
        }
    }

    /// <summary>
    /// Composes the mods card and waits for the pack. The pack or follow-ups are kept in
    /// _commandExtras under the command only when there is something to attach or follow up.
    /// </summary>
    private async Task<string> ModsReplyAsync(DiscordCommand command, ServerProfile profile, ServerModCoordinator mods, CancellationToken token)
    {
        ModsMessage message=await ComposeModsAsync(mods, profile.Id, profile.DisplayName, null, waitForPack: true, token).ConfigureAwait(false);
        if(message.Pack is not null||message.FollowUps.Count>0)
        {
            _commandExtras[command]=message;
        }
        return message.Card;
    }

    internal void HoldReplyExtras(string messageId, ModsMessage message)
    {
        // Overwrites any earlier entry for the same message id; the next successful ReplyAsync for
        // that id consumes it.
        _replyExtras[messageId]=message;
    }
}
