/*
 * Handles the command and text side of a Discord coordinator. It resends replies to bot commands
 * whose handling was interrupted, finds the command channel and server through the shared webhook,
 * and builds the slash-command inventory from the server profiles that can be verified. It checks
 * incoming messages for freshness and command form, runs lifecycle and backup commands through the
 * activity recorder, and formats status, player, heartbeat and maintenance texts. Player join and
 * leave messages come from comparing earlier and current snapshots. One variant holds back
 * disconnect notices for a grace period, so a player who reconnects quickly is not announced
 * twice.
 */
using System.Globalization;
using System.IO;
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Peldedex.Core.Activity;
using Peldedex.Core.Configuration;
using Peldedex.Core.Discord;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.Persistence;
using Peldedex.Core.Power;
using Peldedex.Core.Runtime;
using Peldedex.Discord;
using Peldedex.Service.Activity;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Games;
using Peldedex.Service.Hosting;
using Peldedex.Service.Packages;
using Peldedex.Service.Supervisor;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Notifications;

internal sealed partial class DiscordCoordinator : PeriodicWorker, IDigestDiscordPoster
{
    /// <summary>
    /// Finishes command replies that were recorded but never confirmed as sent. Each receipt is
    /// handled on its own, so one failure does not stop the others.
    /// </summary>
    private async Task ResumePendingRepliesAsync(
        DiscordSecrets secrets,
        IReadOnlyDictionary<string, string> authorizedChannels,
        CancellationToken token)
    {
        // The receipt store is the only source of pending work here, so a receipt stays pending
        // until MarkRespondedAsync succeeds and will be tried again on the next call.
        IReadOnlyList<DiscordMessageReceipt> pending = await _messageReceipts.GetPendingAsync(token).ConfigureAwait(false);
        foreach (DiscordMessageReceipt receipt in pending)
        {
            token.ThrowIfCancellationRequested();
            // Receipts whose channel digest is no longer among the authorized channels are skipped
            // without being changed, so they remain pending.
            if (!authorizedChannels.TryGetValue(receipt.ChannelDigest, out string? channelId))
            {
                continue;
            }

            try
            {
                // A receipt already in Responding is resent with its stored content and
                // nonce, so the retried message is the same one. Any other receipt first has an
                // "interrupted" notice stored, with a nonce derived from its message id, and only
                // then is it sent.
                DiscordMessageReceipt resumable = receipt.Status == DiscordMessageReceiptStatus.Responding
                    ? receipt
                    : await _messageReceipts.PrepareReplyAsync(
                        receipt.MessageId,
                        DiscordPresentation.Manager(
                            "The prior Peldedex command was interrupted and may have taken effect. Review local state before issuing another command.",
                            ProductVersion,
                            PcName).Content,
                        CreateResponseNonce(receipt.MessageId),
                        _instanceId,
                        Time.GetUtcNow(),
                        token).ConfigureAwait(false);
                // A false result from ReplyAsync leaves the receipt in Responding, so the next
                // pass resends the same stored content and nonce.
                if (await ReplyAsync(
                        channelId,
                        secrets.BotToken,
                        resumable.MessageId,
                        resumable.ResponseNonce,
                        resumable.ResponseContent,
                        token).ConfigureAwait(false))
                {
                    await _messageReceipts.MarkRespondedAsync(resumable.MessageId, Time.GetUtcNow(), token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Only cancellation of this call's own token ends the loop; a cancellation from
                // anywhere else falls to the general handler and is logged like any other failure.
                throw;
            }
            catch (Exception exception)
            {
                // Only the exception type name is logged, not its message, and the loop then moves
                // on to the next receipt.
                _logger.LogWarning(
                    "Discord pending command response did not complete ({FailureType}).",
                    exception.GetType().Name);
            }
        }
    }

    /// <summary>
    /// Finds the channel and server where bot commands are accepted by fetching the saved shared
    /// webhook. A GET on a Discord webhook URL returns the webhook object, which carries channel_id
    /// and guild_id. A missing webhook, a non-success response or an object without both ids makes
    /// this throw, so callers must be ready for exceptions.
    /// </summary>
    private async Task<DiscordCommandTarget> ResolveCommandTargetAsync(DiscordSecrets secrets, CancellationToken token)
    {
        // Commands cannot be located without the shared webhook, so this fails before any network
        // call is made.
        if (!TryGetSharedWebhook(secrets, out string webhook))
        {
            throw new InvalidOperationException("Save a valid shared Discord webhook before testing or using bot commands.");
        }

        using HttpResponseMessage response = await SendAnonymousAsync(HttpMethod.Get, webhook, null, token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException("Discord did not return the channel for the saved shared webhook.");
        }

        using JsonDocument document = await ReadJsonAsync(response, token).ConfigureAwait(false);
        return TryReadWebhookCommandTarget(document.RootElement, out DiscordCommandTarget target)
            ? target
            : throw new InvalidDataException("Discord returned a shared webhook without a valid command channel and server.");
    }

    /// <summary>
    /// The shared webhook is the entry stored under Guid.Empty. It is accepted only if
    /// DiscordSafety recognizes it as a Discord webhook URI, and on failure the out value is an
    /// empty string.
    /// </summary>
    private static bool TryGetSharedWebhook(DiscordSecrets secrets, out string webhook)
    {
        if (secrets.Webhooks.TryGetValue(Guid.Empty, out string? value) &&
            DiscordSafety.IsDiscordWebhookUri(value))
        {
            webhook = value;
            return true;
        }

        webhook = string.Empty;
        return false;
    }

    /// <summary>
    /// Requires a JSON object with string channel_id and guild_id values that both pass the
    /// snowflake check. On any failure both outs are left as empty strings.
    /// </summary>
    internal static bool TryReadWebhookCommandTarget(
        JsonElement value,
        out string channelId,
        out string guildId)
    {
        channelId = string.Empty;
        guildId = string.Empty;
        if (value.ValueKind != JsonValueKind.Object ||
            !TryReadString(value, "channel_id", out string? resolvedChannelId) ||
            !TryReadString(value, "guild_id", out string? resolvedGuildId) ||
            !DiscordSafety.IsSnowflake(resolvedChannelId) ||
            !DiscordSafety.IsSnowflake(resolvedGuildId))
        {
            return false;
        }

        channelId = resolvedChannelId;
        guildId = resolvedGuildId;
        return true;
    }

    /// <summary>
    /// Wraps the string overload into a DiscordCommandTarget. When it returns false, target is null
    /// and must not be used.
    /// </summary>
    private static bool TryReadWebhookCommandTarget(JsonElement value, out DiscordCommandTarget target)
    {
        if (TryReadWebhookCommandTarget(value, out string channelId, out string guildId))
        {
            target = new DiscordCommandTarget(channelId, guildId);
            return true;
        }

        target = null!;
        return false;
    }

    /// <summary>
    /// Loads every stored profile and builds registrations from those the runtime resolver accepts.
    /// If listing the profiles throws one of the listed I/O, data or argument exceptions, it logs a
    /// warning and returns an empty inventory, so command registration goes on with no game
    /// commands.
    /// </summary>
    private async Task<IReadOnlyList<DiscordGameCommandRegistration>> BuildCommandRegistrationsAsync(
        CancellationToken token)
    {
        try
        {
            IReadOnlyList<ServerProfile> currentProfiles =
                await _profileStore.ListAsync(token).ConfigureAwait(false);
            return await BuildCommandRegistrationsAsync(
                currentProfiles,
                _runtimeProfileResolver,
                token,
                (id, failure) => _logger.LogWarning(
                    "Discord commands omitted an unverifiable profile {ProfileId} ({FailureType})",
                    id,
                    failure)).ConfigureAwait(false);
        }
        catch (Exception exception) when (
            exception is IOException or InvalidDataException or ArgumentException or
            InvalidOperationException or NotSupportedException)
        {
            _logger.LogWarning(
                "Discord game command inventory is unavailable ({FailureType})",
                exception.GetType().Name);
            return [];
        }
    }

    /// <summary>
    /// Resolves each profile on its own. A profile whose resolution throws one of the listed
    /// exception types is reported through onRejected with its id and exception type name, then
    /// left out. Other exception types propagate and end the whole build.
    /// </summary>
    internal static async Task<IReadOnlyList<DiscordGameCommandRegistration>> BuildCommandRegistrationsAsync(
        IEnumerable<ServerProfile> profiles,
        GameAdapterRuntimeProfileResolver resolver,
        CancellationToken token,
        Action<Guid, string>? onRejected = null)
    {
        List<DiscordGameCommandPackage> packages = [];
        foreach (ServerProfile profile in profiles)
        {
            try
            {
                // The null-resolver check sits inside the per-profile try. With a null resolver
                // every profile is rejected one by one and an empty package list goes to the
                // registry, with no exception escaping.
                ResolvedGameAdapterRuntimeProfile resolved = await (resolver ?? throw new InvalidDataException(
                        "Signed Discord command registration requires the runtime resolver."))
                    .ResolveAsync(profile, token).ConfigureAwait(false);
                packages.Add(ProjectDiscordCommandPackage(resolved));
            }
            catch (Exception exception) when (
                exception is IOException or InvalidDataException or ArgumentException or
                InvalidOperationException or NotSupportedException)
            {
                onRejected?.Invoke(profile.Id, exception.GetType().Name);
            }
        }
        return DiscordGameCommandRegistry.Create(packages);
    }

    /// <summary>
    /// Reduces a resolved profile to the four facts command registration uses: package id, backup
    /// and restore support, whether distribution is SteamCmd, and whether the manifest declares
    /// mods (any non-null Mods section counts).
    /// </summary>
    internal static DiscordGameCommandPackage ProjectDiscordCommandPackage(
        ResolvedGameAdapterRuntimeProfile resolved) => new(
            resolved.Profile.Package.PackageId,
            resolved.CompiledPackageV2.Capabilities.SupportsBackupRestore,
            resolved.CompiledPackageV2.Manifest.Distribution.Kind == GameAdapterDistributionKind.SteamCmd,
            resolved.CompiledPackageV2.Manifest.Mods is not null);

    /// <summary>
    /// A wake message counts as fresh when it parses and its timestamp is no older than
    /// WakeReplyWindow before now.
    /// </summary>
    internal static bool IsFreshWake(JsonElement message, DateTimeOffset now)
    {
        return TryReadMessage(message, out _, out _, out _, out DateTimeOffset timestamp, out bool containsNickname) &&
            timestamp >= now - WakeReplyWindow;
    }

    /// <summary>
    /// Gives the wake listener the bot token, and the command channel id when asked for it. Returns
    /// null when Discord or bot commands are disabled, the token is blank, or no valid shared
    /// webhook is saved. Without resolveChannel the channel id is empty and no network call is
    /// made. With it, errors from ResolveCommandTargetAsync propagate.
    /// </summary>
    internal async Task<(string Token, string ChannelId)?> GetWakeListenerAccessAsync(
        bool resolveChannel,
        CancellationToken token)
    {
        DiscordConfiguration configuration = await _configurationStore.GetAsync(token).ConfigureAwait(false);
        if (!configuration.Enabled || !configuration.BotCommandsEnabled)
        {
            return null;
        }

        DiscordSecrets secrets = await _secretStore.GetAsync(token).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(secrets.BotToken) || !TryGetSharedWebhook(secrets, out _))
        {
            return null;
        }

        if (!resolveChannel)
        {
            return (secrets.BotToken, string.Empty);
        }

        DiscordCommandTarget target = await ResolveCommandTargetAsync(secrets, token).ConfigureAwait(false);
        return (secrets.BotToken, target.ChannelId);
    }

    /// <summary>
    /// A message is treated as a command only if it parses, does not contain the nickname, is at
    /// most five minutes older than now, and starts with '!' once leading whitespace is removed.
    /// For example, "  !game status" passes, while a seven-minute-old message does not.
    /// </summary>
    internal static bool TryReadCommandMessage(
        JsonElement message,
        DateTimeOffset now,
        out string id,
        out string author,
        out string content)
    {
        return TryReadMessage(message, out id, out author, out content, out DateTimeOffset timestamp, out bool containsNickname) &&
            !containsNickname &&
            timestamp >= now.AddMinutes(-5) &&
            content.TrimStart().StartsWith('!');
    }

    /// <summary>
    /// Wraps a lifecycle action in an activity record that starts before the action runs. On
    /// success the activity is completed with a line such as "Alpha: running." and that line is
    /// returned with the profile id. On failure the exception is recorded on the activity and
    /// rethrown, so the caller still sees it.
    /// </summary>
    private async Task<(Guid? TargetId, string Status)> ExecuteDiscordProfileActivityAsync(
        ServerProfile profile,
        PeldedexActivityOperation operation,
        Func<Task<ServerStatus>> execute,
        CancellationToken token)
    {
        PeldedexActivityItem activity = await _activityRecorder.BeginAsync(
            profile,
            operation,
            token,
            PeldedexActivityOrigin.DiscordCommand).ConfigureAwait(false);
        try
        {
            ServerStatus status = await execute().ConfigureAwait(false);
            string message = profile.DisplayName + ": " + Describe(status.State) + ".";
            await _activityRecorder.CompleteOperationAsync(
                activity,
                message,
                PeldedexActivityStatus.Succeeded,
                ActivityDetailText.ServerLifecycle(
                    profile.DisplayName,
                    PeldedexActivityOrigin.DiscordCommand,
                    status.State,
                    status.DesiredState)).ConfigureAwait(false);
            return (profile.Id, message);
        }
        catch (Exception exception)
        {
            await _activityRecorder.CompleteExceptionAsync(activity, exception)
                .ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Runs a backup for the profile under a ServerBackup activity record. It returns a summary
    /// such as "Alpha: backup created (12 files).", and on failure it records the exception on the
    /// activity and rethrows it.
    /// </summary>
    private async Task<(Guid? TargetId, string Status)> ExecuteDiscordBackupAsync(
        ServerProfile profile,
        CancellationToken token)
    {
        PeldedexActivityItem activity = await _activityRecorder.BeginAsync(
            profile,
            PeldedexActivityOperation.ServerBackup,
            token,
            PeldedexActivityOrigin.DiscordCommand).ConfigureAwait(false);
        try
        {
            CreateServerBackupResult result = await _backups.CreateAsync(profile.Id, token)
                .ConfigureAwait(false);
            await _activityRecorder.CompleteBackupAsync(activity, result)
                .ConfigureAwait(false);
            // The null-forgiving Backup access assumes a completed CreateAsync always carries a
            // backup.
            return (
                profile.Id,
                $"{profile.DisplayName}: backup created ({result.Backup!.FileCount} files)."
            );
        }
        catch (Exception exception)
        {
            await _activityRecorder.CompleteExceptionAsync(activity, exception)
                .ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Builds one sentence about an update run. For example, a skipped backup, an installation
    /// state of Installed and a restart give "X: no saved world to back up, package update
    /// completed (Installed); version result: …, and the server restarted." The version part comes
    /// from the activity recorder's outcome description.
    /// </summary>
    private static string DescribeMaintenanceResult(GameMaintenanceResult result)
    {
        StringBuilder description = new();
        description.Append(result.BackupSkipped
            ? $"{result.DisplayName}: no saved world to back up, package update completed"
            : $"{result.DisplayName}: backup created ({result.BackupFileCount} files), package update completed");
        description.Append($" ({result.Installation.State}); version result: ");
        description.Append(PeldedexActivityRecorder.DescribeUpdateVersionOutcome(
            result.PreviousSteamBuildId,
            result.Installation.SteamBuildId,
            result.PreviousGameVersion,
            result.InstalledGameVersion));
        description.Append(result.Restarted
            ? ", and the server restarted."
            : ".");
        return description.ToString();
    }

    /// <summary>
    /// Chooses the server a command targets. A number selects by 1-based position, so 2 with three
    /// servers returns servers[1]. With no number, a single server is returned directly. Otherwise
    /// reply lists the choices and null is returned. An empty list returns null with no reply.
    /// </summary>
    internal static ServerProfile? PickGameServer(
        IReadOnlyList<ServerProfile> servers,
        int? serverNumber,
        out string? reply,
        string prefix)
    {
        reply = null;
        if (servers.Count == 0)
        {
            return null;
        }

        if (serverNumber is int selected)
        {
            // A number larger than the server count is not returned as a server; it falls through
            // to the numbered listing below.
            if (selected <= servers.Count)
            {
                return servers[selected - 1];
            }
        }
        else if (servers.Count == 1)
        {
            return servers[0];
        }

        // The game name comes from the first server's package, so every entry in the list is
        // expected to belong to the same game.
        string game = DiscordSafety.Present(servers[0].Package.DisplayName, "The request could not be completed.");
        // For three servers and prefix "!x" the example reads "!x 3 status"; a null prefix uses
        // "!game" instead.
        string example = (prefix ?? "!game") + " " +
            servers.Count.ToString(CultureInfo.InvariantCulture) + " status";
        // The single-server header is only reached when a number was given but exceeds the one
        // server.
        string header = servers.Count == 1
            ? game + " has 1 server, so it needs no number."
            : $"{game} has {servers.Count} servers. Put the server's number after the prefix, for example {example}.";
        reply = header + "\n" + string.Join("\n", servers.Select((server, index) =>
            $"{index + 1}: {DiscordSafety.Present(server.DisplayName, "The request could not be completed.")}"));
        return null;
    }

    /// <summary>
    /// Reads the profile, its persisted status and a telemetry snapshot in sequence, then formats
    /// them. Any of these reads can throw through to the caller.
    /// </summary>
    private async Task<string> StatusTextAsync(Guid id, CancellationToken token)
    {
        ServerProfile profile = await _profileStore.GetAsync(id, token).ConfigureAwait(false);
        ServerStatus status = await _supervisor.GetPersistedStatusAsync(id, token).ConfigureAwait(false);
        ServerTelemetryResult telemetry = await _supervisor.GetTelemetrySnapshotAsync(id, token).ConfigureAwait(false);
        return CreateStatusText(profile, status, telemetry);
    }

    private async Task<string> PlayerTextAsync(Guid id, CancellationToken token)
    {
        ServerProfile profile = await _profileStore.GetAsync(id, token).ConfigureAwait(false);
        ServerTelemetryResult telemetry = await _supervisor.GetTelemetrySnapshotAsync(id, token).ConfigureAwait(false);
        return CreatePlayerText(profile, telemetry);
    }

    /// <summary>
    /// For example: "Status: Alpha is running. Desired state: Running. Players online: 3." The
    /// desired state is shown as the enum name, not through Describe.
    /// </summary>
    internal static string CreateStatusText(
        ServerProfile profile,
        ServerStatus status,
        ServerTelemetryResult telemetry)
    {
        return
            $"Status: {profile.DisplayName} is {Describe(status.State)}. " +
            $"Desired state: {status.DesiredState}. " +
            $"Players online: {DescribeOnlinePlayerCount(telemetry.PlayerActivity.OnlineCount)}.";
    }

    internal static string CreatePlayerText(ServerProfile profile, ServerTelemetryResult telemetry)
    {
        return
            $"Players online for {profile.DisplayName}: " +
            $"{DescribeOnlinePlayerCount(telemetry.PlayerActivity.OnlineCount)}.";
    }

    /// <summary>
    /// Missing telemetry is not an in-game count of zero.
    /// </summary>
    private static string DescribeOnlinePlayerCount(int? onlineCount)
    {
        return onlineCount is null
            ? "Unavailable"
            : Math.Max(0, onlineCount.Value).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Any state other than Stopped or Running reads as "unavailable", the same word used when
    /// telemetry is missing.
    /// </summary>
    private static string Describe(ServerState state) => state switch
    {
        ServerState.Stopped => "stopped",
        ServerState.Running => "running",
        _ => "unavailable"
    };

    /// <summary>
    /// Turns a change between two observations into announcements. A transition into Running
    /// reports only the start, and a transition into Stopped reports only the stop; player changes
    /// are ignored in both cases. Player messages come only when both observations are Running and
    /// both player lists are reliable. Otherwise the result is empty.
    /// </summary>
    internal static IReadOnlyList<string> CreateObservedMessages(
        string displayName,
        ServerState priorState,
        ServerState currentState,
        bool priorPlayerEvidenceReliable,
        bool currentPlayerEvidenceReliable,
        IEnumerable<string> priorOnlinePlayerNames,
        IEnumerable<string> currentOnlinePlayerNames,
        int? currentOnlineCount
    )
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(displayName);
        ArgumentNullException.ThrowIfNull(priorOnlinePlayerNames);
        ArgumentNullException.ThrowIfNull(currentOnlinePlayerNames);

        if (currentState == ServerState.Running && priorState != ServerState.Running)
        {
            return [displayName + " server has been started."];
        }

        if (currentState == ServerState.Stopped && priorState != ServerState.Stopped)
        {
            return [displayName + " server has been stopped."];
        }

        if (currentState != ServerState.Running ||
            priorState != ServerState.Running ||
            !priorPlayerEvidenceReliable ||
            !currentPlayerEvidenceReliable)
        {
            return [];
        }

        // Names are compared without case. So prior {Ann, bob} and current {BOB, Cy} give "Cy"
        // connected and then "Ann" disconnected, and bob is unchanged.
        HashSet<string> prior = priorOnlinePlayerNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
        HashSet<string> current = currentOnlinePlayerNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The reported count is preferred over the list size and clamped at zero. Every message in
        // one call carries the same count.
        int onlineCount = Math.Max(0, currentOnlineCount ?? current.Count);
        List<string> messages = [];
        messages.AddRange(current
            .Except(prior, StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .Select(player => DiscordPresentation.PlayerConnected(player, onlineCount)));
        messages.AddRange(prior
            .Except(current, StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .Select(player => DiscordPresentation.PlayerDisconnected(player, onlineCount)));
        return messages;
    }

    /// <summary>
    /// Produces Icarus join and leave messages with a grace period for disconnects. A player who
    /// vanishes is put in pending with the time of first absence. Only after
    /// IcarusPlayerHandoffGracePeriod has passed without a return is a disconnect announced. The
    /// returned announced and pending sets are meant to be passed back in on the next call.
    /// </summary>
    internal static IcarusPlayerMessageResult CoalesceIcarusPlayerMessages(
        IEnumerable<string> announcedOnlinePlayerNames,
        IReadOnlyDictionary<string, DateTimeOffset> pendingDisconnects,
        IEnumerable<string> currentOnlinePlayerNames,
        int? currentOnlineCount,
        DateTimeOffset nowUtc
    )
    {
        ArgumentNullException.ThrowIfNull(announcedOnlinePlayerNames);
        ArgumentNullException.ThrowIfNull(pendingDisconnects);
        ArgumentNullException.ThrowIfNull(currentOnlinePlayerNames);

        HashSet<string> announced = announcedOnlinePlayerNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
        HashSet<string> current = currentOnlinePlayerNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The pending map is copied with a case-insensitive comparer. Input keys that differ only
        // by case would collide, and the constructor would throw ArgumentException.
        Dictionary<string, DateTimeOffset> pending = new(
            pendingDisconnects,
            StringComparer.OrdinalIgnoreCase);
        List<string> messages = [];
        int displayedOnlineCount = Math.Max(0, currentOnlineCount ?? current.Count);

        foreach (string player in current.Order(StringComparer.OrdinalIgnoreCase))
        {
            // A player who returns while pending is silently taken out of pending. Because they
            // were never removed from announced, no new connect message is sent.
            bool wasPending = pending.Remove(player);
            if (!wasPending && announced.Add(player))
            {
                messages.Add(DiscordPresentation.PlayerConnected(player, displayedOnlineCount));
            }
        }

        // TryAdd keeps the existing timestamp for a player already pending, so the grace period
        // counts from the first missed snapshot, not the latest.
        foreach (string player in announced.Except(current, StringComparer.OrdinalIgnoreCase).ToArray())
        {
            pending.TryAdd(player, nowUtc);
        }

        // Expiry uses >=, so a player missing exactly the grace period is announced as
        // disconnected now. Entries are ordered by name so the messages come out in a stable
        // order.
        foreach (KeyValuePair<string, DateTimeOffset> item in pending
            .Where(item => !current.Contains(item.Key) && nowUtc - item.Value >= IcarusPlayerHandoffGracePeriod)
            .OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase)
            .ToArray())
        {
            // Removing the player from announced as well means a later return counts as a fresh
            // connection and gets a connect message.
            pending.Remove(item.Key);
            announced.Remove(item.Key);
            messages.Add(DiscordPresentation.PlayerDisconnected(item.Key, displayedOnlineCount));
        }

        return new IcarusPlayerMessageResult(messages, announced, pending);
    }

    /// <summary>
    /// Prefixes the shared announcement details with "Heartbeat: &lt;name&gt; is online;". A null
    /// profile throws before anything is formatted.
    /// </summary>
    internal static string CreateHeartbeatText(
        ServerProfile profile,
        ServerTelemetryResult telemetry,
        string? gameVersion,
        HostPowerStatus power)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return "Heartbeat: " + profile.DisplayName + " is online; " +
            CreateServerAnnouncementDetails(profile, telemetry, gameVersion, power);
    }
}
