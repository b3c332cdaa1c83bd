using Microsoft.Extensions.Logging;
using Peldedex.Core.Activity;
using Peldedex.Core.Notifications;
using Peldedex.Core.Paths;
using Peldedex.Core.Packages;
using Peldedex.Core.Persistence;
using Peldedex.Service.Activity;

namespace Peldedex.Service.Notifications;

/// <summary>
/// In-game warnings before a planned stop: the settings (on or off, how many minutes ahead), the
/// countdown messages before a scheduled host sleep, and the owner's own typed messages.
/// </summary>
internal sealed class PlayerWarningCoordinator(
    PeldedexPaths paths,
    IPlayerWarningServers servers,
    ILogger<PlayerWarningCoordinator> logger)
{
    internal static readonly ProgressedChange OwnerMessageChange = new(
        "Sending a message to players",
        ["Check the server", "Send the message"],
        "player-message",
        PeldedexActivityOperation.Notifications,
        "Message to players",
        "The message was sent to the players.");

    private readonly AtomicJsonStore json = new();
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly object sync = new();
    /// <summary>The countdown mark last sent for each planned stop, so each mark goes out once.</summary>
    private (DateTimeOffset Due, int Milestone)? lastSleepWarning;

    internal string SettingsPath => Path.Combine(paths.ConfigDirectory, "player-warnings.json");

    public async Task<PlayerWarningSettings> GetSettingsAsync(CancellationToken cancellationToken)
    {
        try
        {
            return await json.ReadAsync<PlayerWarningSettings>(SettingsPath, cancellationToken).ConfigureAwait(false)
                ?? new PlayerWarningSettings();
        }
        catch (System.Text.Json.JsonException)
        {
            return new PlayerWarningSettings();
        }
    }

    public async Task<PlayerWarningStatusResult> SaveSettingsAsync(PlayerWarningSettings settings, CancellationToken cancellationToken)
    {
        var valid = PlayerWarningSettingsValidator.NormalizeAndValidate(settings);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await json.WriteAsync(SettingsPath, valid, CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }

        return await GetStatusAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<PlayerWarningStatusResult> GetStatusAsync(CancellationToken cancellationToken) =>
        new(await GetSettingsAsync(cancellationToken).ConfigureAwait(false),
            await servers.ListAsync(cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// Before a scheduled sleep at <paramref name="due"/>: when the wait left reaches a countdown
    /// mark (the lead, then 30, 15, 10, 5 and 1 minutes below it), every running server that can
    /// be warned and has players gets the closing message once for that mark.
    /// </summary>
    public async Task SendDueSleepWarningsAsync(DateTimeOffset due, DateTimeOffset now, CancellationToken cancellationToken)
    {
        var settings = await GetSettingsAsync(cancellationToken).ConfigureAwait(false);
        var remaining = due - now;
        if (!settings.Enabled || PlayerWarningPlan.CurrentMilestone(settings.LeadMinutes, remaining) is not { } milestone)
        {
            return;
        }

        lock (sync)
        {
            if (lastSleepWarning == (due, milestone))
            {
                return;
            }

            lastSleepWarning = (due, milestone);
        }

        var message = PlayerWarningPlan.Countdown(PlannedStopReason.HostSleep, PlayerWarningPlan.MinutesLeft(remaining));
        foreach (var server in await servers.ListAsync(cancellationToken).ConfigureAwait(false))
        {
            if (!server.CanWarn)
            {
                continue;
            }

            var state = await servers.GetStateAsync(server.ProfileId, cancellationToken).ConfigureAwait(false);
            // A count that cannot be read still gets the warning; only a known empty server is skipped.
            if (!state.Running || !state.CanWarn || (state.PlayerCountKnown && state.PlayerCount == 0))
            {
                continue;
            }

            if (!await servers.TrySendAsync(server.ProfileId, message, cancellationToken).ConfigureAwait(false))
            {
                logger.LogWarning("The sleep warning could not be sent to {Server}", server.DisplayName);
            }
        }
    }

    /// <summary>The owner's own message to one server's players.</summary>
    public async Task<PlayerMessageResult> SendOwnerMessageAsync(
        SendPlayerMessagePayload payload,
        CancellationToken cancellationToken,
        IOperationSteps? steps = null)
    {
        PlayerMessageRules.Validate(payload);
        steps?.Report(1, OwnerMessageChange.Steps[0]);
        var state = await servers.GetStateAsync(payload.ProfileId, cancellationToken).ConfigureAwait(false);
        if (!state.Exists)
        {
            return new PlayerMessageResult(false, "That server no longer exists.");
        }

        if (!state.CanWarn)
        {
            return new PlayerMessageResult(false, PlayerWarningPlan.ServerDetailCannotWarn);
        }

        if (!state.Running)
        {
            return new PlayerMessageResult(false, "The server is not running, so nobody can read the message.");
        }

        steps?.Report(2, OwnerMessageChange.Steps[1]);
        var text = GameAdapterPackageV2Codec.NormalizePlayerMessageText(payload.Text);
        return await servers.TrySendAsync(payload.ProfileId, text, cancellationToken).ConfigureAwait(false)
            ? new PlayerMessageResult(true, "The message was sent.", text)
            : new PlayerMessageResult(false, "The game did not take the message. Try again in a moment.");
    }
}
