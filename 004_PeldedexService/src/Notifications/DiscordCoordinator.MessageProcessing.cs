/*
 * Handles one incoming Discord command message from start to finish, and holds the process-wide
 * choice of reply language. ProcessMessageAsync filters and classifies the message and claims a
 * durable receipt for its message id. It then runs the command or recovers an interrupted one,
 * posts the reply, and only after that marks the receipt responded. DiscordLanguage picks English
 * or the embedded Spanish catalog by rereading the UI language setting at most every two seconds,
 * and it reads that setting only after Install supplies paths.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.Discord;
using Peldedex.Core.Persistence;
using Peldedex.Discord;
using Peldedex.Service.Activity;
using Peldedex.Service.Hosting;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Notifications;

/// <summary>
/// Performs Discord command replies only after their control effects finish.
/// </summary>
internal sealed partial class DiscordCoordinator : PeriodicWorker, IDigestDiscordPoster
{
    internal Task ProcessMessageNowAsync(
        System.Text.Json.JsonElement message,
        Peldedex.Core.Discord.DiscordConfiguration configuration,
        string channelId,
        DiscordSecrets secrets,
        CancellationToken token)
    {
        return ProcessMessageAsync(message, configuration, channelId, secrets, token);
    }

    private async Task ProcessMessageAsync(
        JsonElement message,
        Peldedex.Core.Discord.DiscordConfiguration configuration,
        string channelId,
        DiscordSecrets secrets,
        CancellationToken token)
    {
        if (!TryReadCommandMessage(message, Time.GetUtcNow(), out var messageId, out var authorId, out var content))
        {
            return;
        }
        // Wake requests are acted on only while the message is still fresh, so a stale wake
        // message is dropped before any receipt is created.
        if (DiscordCommandParser.IsWakeRequest(content) && !IsFreshWake(message, Time.GetUtcNow()))
        {
            return;
        }

        var registrations = await BuildCommandRegistrationsAsync(token).ConfigureAwait(false);
        DiscordCommand? command = null;
        if (!DiscordCommandParser.TryClassifyForReply(
                content, configuration.CommandPrefix, registrations, out command, PcName))
        {
            return;
        }

        // The receipt is keyed by message id and records a SHA-256 hex digest of the content along
        // with this instance's id. A message that is already answered or in progress stops here,
        // so the command is not run again.
        var (begin, existing) = await _messageReceipts.TryBeginAsync(
            messageId,
            channelId,
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content))),
            _instanceId,
            Time.GetUtcNow(),
            token).ConfigureAwait(false);
        if (begin is DiscordMessageBeginResult.AlreadyResponded or DiscordMessageBeginResult.InProgress)
        {
            return;
        }

        _logger.LogInformation(
            "Accepted Discord command {CommandKind} in namespace {CommandNamespace}",
            command!.Kind,
            command.Namespace);

        DiscordMessageReceipt receipt;
        // A resumed message is never executed again. A receipt already in Responding status reuses
        // its stored reply and nonce; otherwise a fixed warning reply is stored, because the
        // earlier run may already have applied its effects.
        if (begin == DiscordMessageBeginResult.ResumeReply)
        {
            receipt = existing.Status == DiscordMessageReceiptStatus.Responding
                ? existing
                : await _messageReceipts.PrepareReplyAsync(
                    messageId,
                    DiscordPresentation.Manager(
                        "The prior Peldedex command was interrupted and may have taken effect. Review local state before issuing another command.",
                        ProductVersion,
                        PcName).Content,
                    CreateResponseNonce(messageId),
                    _instanceId,
                    Time.GetUtcNow(),
                    token).ConfigureAwait(false);
        }
        else
        {
            receipt = await ExecuteAndPrepareReplyAsync(
                command, secrets, authorId, messageId, configuration.CommandPrefix, registrations, token)
                .ConfigureAwait(false);
        }

        // The reply sends the receipt's stored nonce and content, so a resumed attempt repeats the
        // same reply. If delivery fails, the method exits without marking the receipt responded.
        if (!await ReplyAsync(
                channelId, secrets.BotToken, messageId, receipt.ResponseNonce, receipt.ResponseContent, token)
                .ConfigureAwait(false))
        {
            return;
        }

        await _messageReceipts.MarkRespondedAsync(messageId, Time.GetUtcNow(), token).ConfigureAwait(false);
        _logger.LogInformation(
            "Delivered the durable reply for Discord command {CommandKind} in namespace {CommandNamespace}",
            command.Kind,
            command.Namespace);
    }
}

internal static class DiscordLanguage
{
    /// <summary>
    /// This is how long the cached setting is trusted. For example, if it was read at tick 10,000
    /// ms, a call at 11,500 reuses it and a call at 12,000 rereads it.
    /// </summary>
    private static readonly TimeSpan SettingLifetime = TimeSpan.FromSeconds(2);
    private static readonly Lazy<Core.Localization.CatalogTranslator> Catalog = new(() =>
        Core.Localization.CatalogTranslator.Load(
            typeof(DiscordLanguage).Assembly.GetManifestResourceStream(
                "Peldedex.Service.Localization.es.json"),
            "; ",
            true));
    private static readonly System.Threading.Lock SettingLock = new();
    private static Core.Paths.PeldedexPaths? _paths;
    private static bool _spanish;
    /// <summary>
    /// long.MinValue marks the cache as stale, which forces the next IsSpanish call to reread the
    /// setting.
    /// </summary>
    private static long _settingReadAt = long.MinValue;

    internal static void Install(Core.Paths.PeldedexPaths paths)
    {
        using (SettingLock.EnterScope())
        {
            _paths = paths;
            _settingReadAt = long.MinValue;
        }
        // A delegate is installed rather than a catalog, so each translation checks the current
        // language again.
        DiscordPresentation.Translator = CurrentCatalog;
    }

    internal static void SettingChanged()
    {
        using (SettingLock.EnterScope())
        {
            _settingReadAt = long.MinValue;
        }
    }

    /// <summary>
    /// Returning null for English makes Translate fall back to the original text.
    /// </summary>
    private static Core.Localization.CatalogTranslator? CurrentCatalog() => IsSpanish()
        ? Catalog.Value
        : null;

    internal static string CurrentLanguage() => IsSpanish() ? "es" : "en";

    internal static Core.Localization.CatalogTranslator? SpanishCatalog => Catalog.Value;

    internal static string Translate(string english) =>
        CurrentCatalog()?.Translate(english) ?? english;

    private static bool IsSpanish()
    {
        using (SettingLock.EnterScope())
        {
            var now = Environment.TickCount64;
            // Until Install sets paths, the setting is never read and _spanish stays false, which
            // gives English.
            if (_paths is not null &&
                (_settingReadAt == long.MinValue ||
                    (now - _settingReadAt) >= SettingLifetime.TotalMilliseconds))
            {
                _spanish = Core.Localization.UiLanguageSetting.Read(_paths) == "es";
                _settingReadAt = now;
            }
            return _spanish;
        }
    }
}
