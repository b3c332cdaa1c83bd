/*
 * Bridges the server manager to Discord as a periodic worker. Each cycle reads the Discord
 * configuration and secrets, observes managed servers when outbound webhooks exist, and, when bot
 * commands are on, polls one command channel with the bot token and processes its recent messages.
 * Server, manager and digest notifications go out through saved webhooks: manager messages fan out
 * to every distinct webhook, while digests and the live status message use a single digest
 * webhook. StartingAsync hooks this class into the sleep scheduler, wake relay and supervisor
 * before posting a startup message, and StopAsync posts a stop message before the base worker
 * stops. Connection state, detail and timestamps are shared between cycles and status queries, and
 * _cycleDelay carries each cycle's chosen wait into NextDelay.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Globalization;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Peldedex.Core.Configuration;
using Peldedex.Core.Discord;
using Peldedex.Core.Ipc;
using Peldedex.Core.Persistence;
using Peldedex.Core.Power;
using Peldedex.Core.Runtime;
using Peldedex.Discord;
using Peldedex.Service.Games;
using Peldedex.Service.HostPower;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Mods;
using Peldedex.Service.Packages;
using Peldedex.Service.Supervisor;
using Peldedex.Service.Activity;
using Peldedex.Service.SteamCmd;
using Peldedex.Service.Hosting;

namespace Peldedex.Service.Notifications;

internal sealed partial class DiscordCoordinator : PeriodicWorker, IDigestDiscordPoster
{
    private readonly DiscordConfigurationStore _configurationStore;
    private readonly DiscordSecretStore _secretStore;
    private readonly DiscordMessageReceiptStore _messageReceipts;
    private readonly ServerProfileStore _profileStore;
    private readonly GameServerSupervisor _supervisor;
    private readonly CoreKeeperBackupCoordinator _backups;
    private readonly SteamCmdInstallationCoordinator _installations;
    private readonly GamePackageMaintenanceCoordinator _gameMaintenance;
    private readonly HostPowerCoordinator _hostPower;
    private readonly HostSleepScheduler _sleepScheduler;
    private readonly ServerManagementCoordinator _management;
    private readonly PeldedexActivityRecorder _activityRecorder;
    private readonly ILogger<DiscordCoordinator> _logger;
    /// <summary>
    /// These three collaborators are optional; when the live status publisher is null,
    /// DescribeLiveStatus reports it as unavailable and PublishLiveStatusAsync returns without
    /// doing anything.
    /// </summary>
    private readonly GameAdapterRuntimeProfileResolver? _runtimeProfileResolver;
    private readonly DiscordLiveStatusPublisher? _liveStatus;
    private readonly ServerModCoordinator? _serverMods;

    /// <summary>
    /// Base of every Discord REST URL; PollAsync appends the channel messages path to it.
    /// </summary>
    internal const string DiscordApiRoot = "https://discord.com/api/v10";

    /// <summary>
    /// Guards the connection state fields so GetStatusAsync reads state, detail and both timestamps
    /// as one consistent set.
    /// </summary>
    private readonly object _statusGate = new();
    private readonly Dictionary<Guid, ObservedDiscordServer> _observedServers;
    private readonly Guid _instanceId = Guid.NewGuid();
    /// <summary>
    /// Counts failed cycles in a row; OnRunFailed increments it to grow the backoff and PollAsync
    /// sets it back to zero after a full poll, both through Interlocked.
    /// </summary>
    private int _consecutiveTransportFailures;
    private DiscordConnectionState _state = DiscordConnectionState.Disabled;
    private string _detail = "Discord integration is disabled.";
    private DateTimeOffset? _lastAttempt;
    private DateTimeOffset? _lastSuccess;
    /// <summary>
    /// Wait before the next cycle as returned by NextDelay: RunOnceAsync sets it to the configured
    /// poll interval and OnRunFailed replaces it with a backoff.
    /// </summary>
    private TimeSpan _cycleDelay = DefaultCycleDelay;

    internal const string NoModdedServerReply = "No server here uses mods.";
    internal const string SeveralModdedServersLine = "More than one server uses mods. Ask for one:";
    internal const string ClientPackBeingPreparedLine = "The client pack is being prepared. Ask again shortly.";
    /// <summary>
    /// 8 * 1024 * 1024 = 8,388,608 bytes.
    /// </summary>
    internal const int MaximumAttachmentBytes = 8 * 1024 * 1024;

    private const int ModsCardCharacters = 1400;

    /// <summary>
    /// Message flag value 4, which Discord's API defines as suppressing link embeds on a message.
    /// </summary>
    private const int SuppressEmbedsFlag = 1 << 2;

    private int _modCardSubscribed;
    /// <summary>
    /// Keyed by reference identity, so two command records with equal values still get separate
    /// entries.
    /// </summary>
    private readonly ConcurrentDictionary<DiscordCommand, ModsMessage> _commandExtras =
        new(ReferenceEqualityComparer.Instance);
    private readonly ConcurrentDictionary<string, ModsMessage> _replyExtras =
        new(StringComparer.Ordinal);

    internal const int NamePrefixReserve = 45;

    public DiscordCoordinator(DiscordConfigurationStore configurationStore, DiscordSecretStore secretStore, DiscordMessageReceiptStore messageReceipts, ServerProfileStore profileStore, GameServerSupervisor supervisor, CoreKeeperBackupCoordinator backups, SteamCmdInstallationCoordinator installations, GamePackageMaintenanceCoordinator gameMaintenance, HostPowerCoordinator hostPower, HostSleepScheduler sleepScheduler, ServerManagementCoordinator management, PeldedexActivityRecorder activityRecorder, TimeProvider timeProvider, ILogger<DiscordCoordinator> logger, GameAdapterRuntimeProfileResolver? runtimeProfileResolver = null, DiscordLiveStatusPublisher? liveStatus = null, ServerModCoordinator? serverMods = null) : base(timeProvider)
    {
        _configurationStore = configurationStore;
        _secretStore = secretStore;
        _messageReceipts = messageReceipts;
        _profileStore = profileStore;
        _supervisor = supervisor;
        _backups = backups;
        _installations = installations;
        _gameMaintenance = gameMaintenance;
        _hostPower = hostPower;
        _sleepScheduler = sleepScheduler;
        _management = management;
        _activityRecorder = activityRecorder;
        _logger = logger;
        _runtimeProfileResolver = runtimeProfileResolver;
        _liveStatus = liveStatus;
        _serverMods = serverMods;
        _observedServers = new Dictionary<Guid, ObservedDiscordServer>();
    }

    internal HttpMessageHandler? TestHandler { get; init; }
    /// <summary>
    /// Host name passed into every manager and digest presentation.
    /// </summary>
    internal string PcName { get; init; } = HostPcName.Current;

    /// <summary>
    /// The stop message is sent first; NotifyLifecycleAsync catches every exception and gives up
    /// after ten seconds, so base.StopAsync is still reached.
    /// </summary>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        await NotifyLifecycleAsync("Peldedex Dedicated Server Manager stopped.", cancellationToken).ConfigureAwait(false);
        await base.StopAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<DiscordStatusResult> GetStatusAsync(CancellationToken token)
    {
        var configuration = await _configurationStore.GetAsync(token).ConfigureAwait(false);
        var secrets = await _secretStore.GetAsync(token).ConfigureAwait(false);
        // An "everyone" entry is reported as zero users, e.g. {"everyone", "a"} gives 0 while
        // {"a", "b"} gives 2.
        var userCount = secrets.MutatingUsers.Contains("everyone") ? 0 : secrets.MutatingUsers.Count;
        lock (_statusGate)
        {
            return new DiscordStatusResult(
                configuration,
                !string.IsNullOrWhiteSpace(secrets.BotToken),
                secrets.Webhooks.Count,
                secrets.Channels.Count,
                secrets.Guilds.Count,
                userCount,
                _state,
                _detail,
                _lastAttempt,
                _lastSuccess,
                "Bot tokens, webhook URLs, derived Discord destinations, and user allowlists are stored locally with Windows DPAPI and are never displayed, logged, or included in diagnostics.",
                configuration.LiveStatusEnabled ? DescribeLiveStatus(configuration, secrets) : null);
        }
    }

    /// <summary>
    /// Checks run in order: no publisher in this host, then outbound messages off, then no digest
    /// webhook; only when all pass is the publisher's own detail shown.
    /// </summary>
    private string DescribeLiveStatus(DiscordConfiguration configuration, DiscordSecrets secrets)
    {
        if (_liveStatus is null)
        {
            return "The live status message is unavailable in this isolated service host.";
        }

        if (!configuration.Enabled)
        {
            return "Turn on Discord outbound messages for the live status message.";
        }
        return ResolveLiveStatusDestination(secrets) is null
            ? "Save the shared webhook for the live status message."
            : _liveStatus.Detail;
    }

    /// <summary>
    /// Uses the same webhook choice as digests, so the live status message goes where digests go;
    /// with no usable webhook the result is null.
    /// </summary>
    internal static DiscordLiveStatusDestination? ResolveLiveStatusDestination(DiscordSecrets secrets)
    {
        var webhook = GetDigestWebhook(secrets.Webhooks);
        return webhook is null ? null : DiscordLiveStatusDestination.ForWebhook(webhook);
    }

    /// <summary>
    /// Heartbeat lines are posted only while the live status message is off, since that message
    /// already carries running-server state.
    /// </summary>
    internal static bool ShouldPostHeartbeatLine(
        DiscordConfiguration configuration, bool hasOutboundWebhook, ServerState state, DateTimeOffset? lastHeartbeatAtUtc, DateTimeOffset nowUtc)
        => !configuration.LiveStatusEnabled
            && IsRunningServerHeartbeatDue(configuration, hasOutboundWebhook, state, lastHeartbeatAtUtc, nowUtc);

    /// <summary>
    /// Discord renders &lt;t:seconds:f&gt; and &lt;t:seconds:t&gt; as local full date and short
    /// time; invariant culture keeps the Unix seconds free of culture-specific formatting.
    /// </summary>
    internal static string CreateLiveStatusNextLine(HostPowerStatus power)
    {
        if (power.Override.Enabled)
        {
            // An active override deliberately ignores the scheduled window.
            return "Schedule override active: the next scheduled sleep is skipped.";
        }
        // A disabled schedule, an all-day schedule or a missing next sleep time are all shown as
        // always on.
        if (!power.Schedule.Enabled || power.Schedule.AllDay || power.Schedule.NextSleepLocal is not { } sleep)
        {
            return "Always on: no scheduled sleep.";
        }
        return $"Next sleep: <t:{sleep.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture)}:f> (servers stop and back up first). " +
            $"Back at <t:{power.Schedule.NextExternalWakeTargetLocal.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture)}:t>.";
    }

    /// <summary>
    /// Builds one live status row per observed server and publishes only when the publisher says
    /// the snapshot is due for this destination.
    /// </summary>
    private async Task PublishLiveStatusAsync(DiscordSecrets secrets, IReadOnlyList<(ServerProfile Profile, ServerTelemetryResult Telemetry)> observed, CancellationToken token)
    {
        if (_liveStatus is null || ResolveLiveStatusDestination(secrets) is not { } destination)
        {
            return;
        }
        var servers = observed.Select(item =>
        {
            var identifier = GetConnectionIdentifier(item.Profile, item.Telemetry);
            var activity = item.Telemetry.PlayerActivity;
            return new DiscordLiveStatusServer(
                item.Profile.DisplayName,
                item.Telemetry.State,
                activity.IsReliable ? activity.OnlineCount : null,
                item.Telemetry.MaximumPlayers,
                item.Telemetry.Uptime,
                identifier?.Label,
                identifier?.Value);
        }).ToArray();
        // The due check runs on a snapshot with an empty next line, so host power status is only
        // fetched when a publish will actually happen.
        var preliminary = new DiscordLiveStatusSnapshot(servers, string.Empty);
        if (!_liveStatus.IsDue(preliminary.StateFingerprint, destination.Key))
        {
            return;
        }
        var power = await _hostPower.GetStatusAsync(token).ConfigureAwait(false);
        await _liveStatus.PublishAsync(destination, preliminary with { NextLine = CreateLiveStatusNextLine(power) }, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Saves configuration, then secrets, then resets the live status publisher and the connection
    /// state, and returns the fresh status.
    /// </summary>
    public async Task<DiscordStatusResult> SaveAsync(SaveDiscordConfigurationPayload payload, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // Replacing and clearing the token in one request is contradictory, so it is rejected
        // before anything is written.
        if (payload.ClearBotToken && payload.BotToken is not null)
        {
            throw new InvalidDataException("A Discord token cannot be replaced and cleared in one request.");
        }
        await _configurationStore.SaveAsync(payload.Configuration, token).ConfigureAwait(false);
        await _secretStore.SaveAsync(payload, token).ConfigureAwait(false);
        _liveStatus?.Reset();
        // Integration counts as enabled if either outbound messages or bot commands are on; the
        // next cycle refines the Idle state.
        var enabled = payload.Configuration.Enabled || payload.Configuration.BotCommandsEnabled;
        SetState(enabled ? DiscordConnectionState.Idle : DiscordConnectionState.Disabled, enabled
            ? "Discord settings were saved. The bridge will connect when complete authorization is configured."
            : "Discord integration is disabled.");
        return await GetStatusAsync(token).ConfigureAwait(false);
    }

    internal Task NotifyServerAsync(Guid profileId, string message, CancellationToken token)
        => NotifyServerAlertAsync(profileId, message, DiscordAlert.None, token);

    /// <summary>
    /// Sends a message for one server only when outbound messages are on; delivery failures of the
    /// listed kinds are logged by type name only and swallowed, while cancellation of the caller's
    /// token is rethrown.
    /// </summary>
    internal async Task NotifyServerAlertAsync(Guid profileId, string message, DiscordAlert alert, CancellationToken token)
    {
        try
        {
            var configuration = await _configurationStore.GetAsync(token).ConfigureAwait(false);
            if (!configuration.Enabled)
            {
                return;
            }
            var secrets = await _secretStore.GetAsync(token).ConfigureAwait(false);
            await NotifyWebhookAsync(profileId, message, secrets, token, alert).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception exception) when (exception is HttpRequestException or CryptographicException or IOException or InvalidDataException)
        {
            _logger.LogWarning("A Discord webhook notification was not delivered ({FailureType}).", exception.GetType().Name);
        }
    }

    /// <summary>
    /// Sends one manager presentation to each distinct non-blank webhook.
    /// </summary>
    internal async Task NotifyManagerAsync(string message, CancellationToken token)
    {
        try
        {
            var configuration = await _configurationStore.GetAsync(token).ConfigureAwait(false);
            if (!configuration.Enabled)
            {
                return;
            }
            var secrets = await _secretStore.GetAsync(token).ConfigureAwait(false);
            var presentation = DiscordPresentation.Manager(message, ProductVersion, PcName);
            foreach (var webhook in GetManagerWebhooks(secrets.Webhooks))
            {
                // Each webhook has its own catch, so one failed send does not stop the rest; the
                // outer catch covers reading configuration and secrets.
                try
                {
                    await SendWebhookPresentationAsync(webhook, presentation, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception exception) when (exception is HttpRequestException or InvalidDataException)
                {
                    _logger.LogWarning("A Discord manager webhook notification was not delivered ({FailureType}).", exception.GetType().Name);
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception exception) when (exception is HttpRequestException or CryptographicException or IOException or InvalidDataException)
        {
            _logger.LogWarning("A Discord manager notification was not delivered ({FailureType}).", exception.GetType().Name);
        }
    }

    /// <summary>
    /// True only when outbound messages are on and a digest webhook can be chosen.
    /// </summary>
    public async Task<bool> IsOutboundReadyAsync(CancellationToken cancellationToken)
    {
        var configuration = await _configurationStore.GetAsync(cancellationToken).ConfigureAwait(false);
        return configuration.Enabled
            && GetDigestWebhook((await _secretStore.GetAsync(cancellationToken).ConfigureAwait(false)).Webhooks) is not null;
    }

    /// <summary>
    /// Unlike the notify methods, this throws when outbound is off or no webhook exists, so the
    /// caller learns the digest was not sent. Parts go out as separate messages in list order, and
    /// a failed part stops the remaining ones.
    /// </summary>
    public async Task PostDigestAsync(IReadOnlyList<string> parts, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(parts);
        var configuration = await _configurationStore.GetAsync(cancellationToken).ConfigureAwait(false);
        if (!configuration.Enabled)
        {
            throw new InvalidDataException("Outbound Discord messages are off.");
        }
        var secrets = await _secretStore.GetAsync(cancellationToken).ConfigureAwait(false);
        var webhook = GetDigestWebhook(secrets.Webhooks) ?? throw new InvalidDataException("No Discord webhook is saved.");
        foreach (var part in parts)
        {
            await SendWebhookPresentationAsync(
                webhook,
                DiscordPresentation.Digest(part, ProductVersion, PcName),
                cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The Guid.Empty entry is the shared digest slot; if it is missing or blank, the first manager
    /// webhook in enumeration order is used, e.g. {Empty: " ", X: "u1"} gives "u1". With no usable
    /// entry the result is null.
    /// </summary>
    internal static string? GetDigestWebhook(IReadOnlyDictionary<Guid, string> webhooks)
        => webhooks.TryGetValue(Guid.Empty, out var digest) && !string.IsNullOrWhiteSpace(digest)
            ? digest
            : GetManagerWebhooks(webhooks).FirstOrDefault();

    /// <summary>
    /// Blank URLs are dropped and duplicates removed ordinally, so several profiles sharing one
    /// webhook get a single message.
    /// </summary>
    internal static IReadOnlyList<string> GetManagerWebhooks(IReadOnlyDictionary<Guid, string> webhooks)
        => webhooks.Values.Where(webhook => !string.IsNullOrWhiteSpace(webhook)).Distinct(StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Builds the startup text with server count and command help; if local state cannot be read,
    /// it falls back to a plain started message.
    /// </summary>
    private async Task<string> CreateStartupMessageAsync(CancellationToken token)
    {
        try
        {
            var profiles = await _profileStore.ListAsync(token).ConfigureAwait(false);
            var configuration = await _configurationStore.GetAsync(token).ConfigureAwait(false);
            var registrations = await BuildCommandRegistrationsAsync(token).ConfigureAwait(false);
            return CreateStartupCommandText(profiles.Count, configuration.CommandPrefix, registrations);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or CryptographicException)
        {
            _logger.LogWarning("Discord startup presentation could not read local state ({FailureType}).", exception.GetType().Name);
            return "Peldedex Dedicated Server Manager started.";
        }
    }

    /// <summary>
    /// Help is rendered as for a Help command in the manager namespace, using the manager prefix
    /// and every game registration.
    /// </summary>
    internal static string CreateStartupCommandText(int configuredServers, string managerPrefix, IReadOnlyList<DiscordGameCommandRegistration> registrations)
        => $"Peldedex Dedicated Server Manager started. Installed servers: {configuredServers}.\n"
            + DiscordGameCommandRegistry.Help(new DiscordCommand(DiscordCommandKind.Help, DiscordCommandNamespace.Manager, null, null, null), managerPrefix, registrations);

    /// <summary>
    /// Links a ten-second limit to the host token so startup and shutdown never wait long on
    /// Discord; every failure, including the timeout, is only logged.
    /// </summary>
    private async Task NotifyLifecycleAsync(string message, CancellationToken hostToken)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(hostToken);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            await NotifyManagerAsync(message, timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("A Discord lifecycle notification did not complete before shutdown continued.");
        }
        catch (Exception exception)
        {
            _logger.LogWarning("A Discord lifecycle notification did not complete ({FailureType}).", exception.GetType().Name);
        }
    }

    /// <summary>
    /// Interval is the default delay, while NextDelay returns whatever the last cycle or failure
    /// chose.
    /// </summary>
    protected override TimeSpan Interval => DefaultCycleDelay;
    protected override TimeSpan NextDelay(bool lastRunFailed) => _cycleDelay;
    /// <summary>
    /// Handlers are registered before the startup message so scheduler, wake relay and supervisor
    /// events can reach Discord from the start. Returns false only if stopping is requested while
    /// the startup text is built.
    /// </summary>
    protected override async Task<bool> StartingAsync(CancellationToken stoppingToken)
    {
        _sleepScheduler.SetNotificationHandler(NotifyManagerAsync);
        _hostPower.WakeRelay?.SetDiscordAccess(GetWakeListenerAccessAsync);
        _supervisor.SetUnexpectedExitNotificationHandler(NotifyServerAlertAsync);
        SubscribeToModChanges(_serverMods);
        string startupMessage;
        try
        {
            startupMessage = await CreateStartupMessageAsync(stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            return false;
        }
        catch (Exception exception)
        {
            _logger.LogWarning("Discord startup presentation did not complete ({FailureType}).", exception.GetType().Name);
            startupMessage = "Peldedex Dedicated Server Manager started.";
        }
        await NotifyLifecycleAsync(startupMessage, stoppingToken).ConfigureAwait(false);
        return true;
    }
    /// <summary>
    /// Failed cycles back off exponentially: 5 * 2^n seconds with n capped at 6 and the result
    /// capped at 300, so 1 failure gives 10s, 3 gives 40s, 5 gives 160s and 6 or more gives 300s.
    /// </summary>
    protected override void OnRunFailed(Exception exception)
    {
        _logger.LogWarning("Discord bridge cycle did not complete ({FailureType}).", exception.GetType().Name);
        SetState(DiscordConnectionState.Unavailable, "Discord is temporarily unavailable. Server management continues normally.");
        var failures = Math.Min(6, Interlocked.Increment(ref _consecutiveTransportFailures));
        _cycleDelay = TimeSpan.FromSeconds(Math.Min(300, 5 * (1 << failures)));
    }
    /// <summary>
    /// Each cycle first reads the poll interval, then observes servers if outbound is possible,
    /// then checks bot token and shared webhook before polling commands.
    /// </summary>
    protected override async Task RunOnceAsync(CancellationToken stoppingToken)
    {
        _cycleDelay = DefaultCycleDelay;
        var configuration = await _configurationStore.GetAsync(stoppingToken).ConfigureAwait(false);
        _cycleDelay = TimeSpan.FromSeconds(configuration.PollIntervalSeconds);
        // With both outbound messages and bot commands off, nothing else is read this cycle.
        if (!configuration.Enabled && !configuration.BotCommandsEnabled)
        {
            SetState(DiscordConnectionState.Disabled, "Discord integration is disabled.");
            return;
        }
        var secrets = await _secretStore.GetAsync(stoppingToken).ConfigureAwait(false);
        // Server observation needs outbound messages on and at least one webhook; it does not
        // depend on bot commands.
        if (configuration.Enabled && secrets.Webhooks.Count > 0)
        {
            await ObserveManagedServersAsync(configuration, secrets, stoppingToken).ConfigureAwait(false);
        }
        if (!configuration.BotCommandsEnabled)
        {
            SetState(
                secrets.Webhooks.Count > 0 ? DiscordConnectionState.Idle : DiscordConnectionState.NotConfigured,
                secrets.Webhooks.Count > 0
                    ? "Discord outbound notifications are configured. Bot commands are disabled."
                    : "Add the shared outbound webhook before Discord notifications can be delivered.");
            return;
        }
        if (string.IsNullOrWhiteSpace(secrets.BotToken))
        {
            SetState(DiscordConnectionState.NotConfigured, "Add a bot token before authenticated Discord commands can run.");
            return;
        }
        // Bot commands take their channel from the shared webhook, so polling without it cannot
        // find a target.
        if (!TryGetSharedWebhook(secrets, out _))
        {
            SetState(DiscordConnectionState.NotConfigured, "Add the shared Discord webhook before bot commands can derive their channel.");
            return;
        }
        await PollAsync(configuration, secrets, stoppingToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Polls the command channel once: pending replies are resumed first, then the latest 25
    /// messages are fetched and each is processed.
    /// </summary>
    internal async Task PollAsync(DiscordConfiguration configuration, DiscordSecrets secrets, CancellationToken token)
    {
        var target = await ResolveCommandTargetAsync(secrets, token).ConfigureAwait(false);
        // The resolved command channel is the only target that pending replies may be resumed
        // into.
        var validTargets = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [DiscordMessageReceiptStore.CreateChannelDigest(target.ChannelId)] = target.ChannelId
        };
        await ResumePendingRepliesAsync(secrets, validTargets, token).ConfigureAwait(false);
        using var response = await SendAsync(HttpMethod.Get, DiscordApiRoot + "/channels/" + target.ChannelId + "/messages?limit=25", secrets.BotToken!, null, token).ConfigureAwait(false);
        // Rate limiting waits and ends the cycle without resetting the failure counter.
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
        {
            await DelayForRateLimitAsync(response, token).ConfigureAwait(false);
            return;
        }
        // Other HTTP failures mark the bridge unavailable but do not throw, so OnRunFailed does
        // not run and the normal poll interval stays in effect.
        if (!response.IsSuccessStatusCode)
        {
            SetState(DiscordConnectionState.Unavailable, "Discord is temporarily unavailable. Server management continues normally.");
            return;
        }
        using var document = await ReadJsonAsync(response, token).ConfigureAwait(false);
        if (document.RootElement.ValueKind != JsonValueKind.Array)
        {
            // A non-array body throws, which sends the cycle through OnRunFailed and its backoff.
            throw new InvalidDataException("Discord returned an invalid command-channel message list.");
        }
        // Discord lists messages newest first; reversing processes them oldest first, in the order
        // they were written.
        foreach (var element in document.RootElement.EnumerateArray().Reverse())
        {
            await ProcessMessageAsync(
                element,
                configuration,
                target.ChannelId,
                secrets,
                token).ConfigureAwait(false);
        }
        // Only a complete poll clears the failure count and marks the bridge connected.
        Interlocked.Exchange(ref _consecutiveTransportFailures, 0);
        SetState(DiscordConnectionState.Connected, "Discord bot commands are connected to the shared webhook channel and limited to the configured user authorization.");
    }
}
