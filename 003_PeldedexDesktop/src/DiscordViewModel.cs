/*
 * Holds the Discord section's display state and turns a DiscordStatusResult from the service pipe
 * into placeholders, a badge, a status sentence and the test button's availability.
 * ReadStatusAsync, SaveAsync and the test request all go through shell.Client. Present is the one
 * place that maps a result onto the bindable properties, and PresentUnavailable covers a service
 * that cannot be reached. TestAsync and Present share the _testRunning flag, so the test button
 * stays off while a probe is in flight. SaveLiveStatusAsync reads the current configuration before
 * saving, so only the live-status switch changes.
 */
using Peldedex.Core.Discord;
using Peldedex.Core.Ipc;

namespace Peldedex.Desktop;

/// <summary>
/// Presentation state for Discord integration; saved secrets are never
/// exposed, only described by placeholders.
/// </summary>
internal sealed class DiscordViewModel : ViewModelBase
{
    private readonly IDesktopShell shell;

    /// <summary>
    /// These are the values shown before the first status arrives; the two placeholders match what
    /// Present sets when nothing is saved.
    /// </summary>
    public DiscordViewModel(IDesktopShell shell)
    {
        this.shell = shell;
        _webhookPlaceholder = "https://discord.com/api/webhooks/000000000000000000/EXAMPLE_WEBHOOK_DO_NOT_USE";
        _botTokenPlaceholder = "BotToken.EXAMPLE_DO_NOT_USE";
        _statusText = "Discord status is loading…";
        _badgeText = "Checking";
        _liveStatusText = "The live status message is off.";
        _testProgress = OperationProgressView.Hidden;
    }

    /// <summary>
    /// True when the last presented status reported at least one configured webhook.
    /// </summary>
    private bool _hasSavedWebhook;
    public bool HasSavedWebhook
    {
        get => _hasSavedWebhook;
        private set => SetProperty(ref _hasSavedWebhook, value);
    }

    private string _webhookPlaceholder;
    public string WebhookPlaceholder
    {
        get => _webhookPlaceholder;
        private set => SetProperty(ref _webhookPlaceholder, value);
    }

    private string _botTokenPlaceholder;
    public string BotTokenPlaceholder
    {
        get => _botTokenPlaceholder;
        private set => SetProperty(ref _botTokenPlaceholder, value);
    }

    private string _statusText;
    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    private string _badgeText;
    public string BadgeText
    {
        get => _badgeText;
        private set => SetProperty(ref _badgeText, value);
    }

    /// <summary>
    /// Null until the first Present or PresentUnavailable call picks a tone.
    /// </summary>
    private DiscordBadgeTone? _badgeTone;
    public DiscordBadgeTone? BadgeTone
    {
        get => _badgeTone;
        private set => SetProperty(ref _badgeTone, value);
    }

    private bool _canTest;
    public bool CanTest
    {
        get => _canTest;
        private set => SetProperty(ref _canTest, value);
    }

    private string _liveStatusText;
    public string LiveStatusText
    {
        get => _liveStatusText;
        private set => SetProperty(ref _liveStatusText, value);
    }

    private OperationProgressView _testProgress;
    public OperationProgressView TestProgress
    {
        get => _testProgress;
        private set => SetProperty(ref _testProgress, value);
    }

    public Task<DiscordStatusResult> ReadStatusAsync() => shell.Client.SendAsync<DiscordStatusResult>(PipeOperation.GetDiscordStatus);

    public Task<DiscordStatusResult> SaveAsync(SaveDiscordConfigurationPayload payload)
        => shell.Client.SendAsync<SaveDiscordConfigurationPayload, DiscordStatusResult>(PipeOperation.SaveDiscordConfiguration, payload);

    public void Present(DiscordStatusResult status)
    {
        // Placeholders only say whether a secret exists; the saved webhook and token values are
        // never copied into the view model.
        HasSavedWebhook = status.ConfiguredWebhookCount > 0;
        WebhookPlaceholder = HasSavedWebhook
            ? "Saved webhook — enter a replacement to change it"
            : "https://discord.com/api/webhooks/000000000000000000/EXAMPLE_WEBHOOK_DO_NOT_USE";
        BotTokenPlaceholder = status.HasBotToken
            ? "Saved bot token — enter a replacement to change it"
            : "BotToken.EXAMPLE_DO_NOT_USE";
        // Outbound delivery and inbound commands share one webhook
        // integration. Live status is a separate opt-in capability, so it
        // does not count as configured on its own.
        bool configured = status.Configuration.Enabled || status.Configuration.BotCommandsEnabled;
        PresentBadge(status.ConnectionState, configured);
        // With zero configured user IDs the summary names the whole shared webhook channel as
        // authorised; otherwise it gives the count, so 3 becomes "3 explicit user ID(s)".
        string authorization = status.ConfiguredMutatingUserCount == 0
            ? "everyone in the shared webhook channel"
            : $"{status.ConfiguredMutatingUserCount} explicit user ID(s)";
        // A configured integration in the Idle state reads "Not checked"; an unconfigured one
        // reads "Not configured" whatever its connection state.
        string state = configured
            ? status.ConnectionState == DiscordConnectionState.Idle
                ? "Not checked"
                : status.ConnectionState.ToString()
            : "Not configured";
        StatusText = $"{state}: {status.ConnectionDetail} Token: {(status.HasBotToken ? "configured" : "not configured")}; " +
            $"webhooks: {status.ConfiguredWebhookCount}; command destination: derived from shared webhook; authorization: {authorization}.";
        // Each prerequisite is true when its feature is off; enabled outbound delivery needs at
        // least one webhook.
        bool deliveryNeedsWebhook = !status.Configuration.Enabled || status.ConfiguredWebhookCount > 0;
        // && binds tighter than ||, so enabled bot commands need both a bot token and a webhook; a
        // token with zero webhooks leaves the test disabled. CanTest also reads _testRunning, so
        // the Present call made inside TestAsync keeps the button off.
        bool inboundCredentialsPresent = !status.Configuration.BotCommandsEnabled || status.HasBotToken && status.ConfiguredWebhookCount > 0;
        // Only offer the connectivity probe when something is actually wired
        // up; testing Discord as an empty integration just reports "not configured".
        CanTest = !_testRunning && configured && deliveryNeedsWebhook && inboundCredentialsPresent;
        LiveStatusText = DiscordLiveStatusPresentation.Describe(status);
    }

    public void PresentUnavailable()
    {
        StatusText = "Discord status is unavailable until Peldedex Service is ready.";
        // This uses the default configured=true, so both tone and text come out as Unavailable.
        PresentBadge(DiscordConnectionState.Unavailable);
    }

    // Tone + chip word for the at-a-glance status; an unconfigured
    // integration is inert, which reads as neutral rather than failed.
    private void PresentBadge(DiscordConnectionState state, bool configured = true)
    {
        // Connected and Unavailable take priority over the configured flag; otherwise an
        // unconfigured integration gets NotConfigured and any other state of a configured one gets
        // Warning.
        BadgeTone = state == DiscordConnectionState.Connected ? DiscordBadgeTone.Connected
            : state == DiscordConnectionState.Unavailable ? DiscordBadgeTone.Unavailable
            : !configured ? DiscordBadgeTone.NotConfigured
            : DiscordBadgeTone.Warning;
        // Idle on a configured integration reads "Not checked", and other states use their enum
        // name. With configured=false, even Unavailable reads "Not configured" while the tone
        // above stays Unavailable.
        BadgeText = state is DiscordConnectionState.Connected ? "Connected"
            : !configured ? "Not configured"
            : state == DiscordConnectionState.Idle ? "Not checked"
            : state.ToString();
    }

    /// <summary>
    /// Set only by TestAsync; it blocks overlapping tests and feeds CanTest in Present.
    /// </summary>
    private bool _testRunning;

    public Task TestAsync(Func<Task> refresh)
    {
        // The UI wrapper only begins the operation; the progress watcher reads
        // the currently-running step while the test request is in flight.
        return shell.RunUiOperationAsync(async () =>
        {
            // A second click that gets through before CanTest updates returns without sending
            // another request.
            if (_testRunning)
            {
                return;
            }

            _testRunning = true;
            CanTest = false;
            shell.Feedback("Testing Discord…", FeedbackKind.Info);
            // The chip is replaced with a running label; Present and the later refresh put a real
            // badge back.
            BadgeText = OperationProgressPresentationRules.RunningChip("Testing Discord");
            TestProgress = OperationProgressPresentationRules.Starting();
            try
            {
                // The watcher hands an operation id to the test request and takes
                // ReadOperationProgressAsync as its progress source; each update is folded into
                // TestProgress. ConfigureAwait(true) resumes on the UI context that the bound
                // setters need.
                DiscordStatusResult status = await OperationProgressWatcher.RunAsync(
                    operationId => shell.Client.SendAsync<object?, DiscordStatusResult>(PipeOperation.TestDiscordConnection, null, operationId),
                    shell.Client.ReadOperationProgressAsync,
                    update => TestProgress = OperationProgressPresentationRules.Next(TestProgress, update)).ConfigureAwait(true);
                // Present runs while _testRunning is still true, so CanTest stays false until the
                // refresh in finally.
                Present(status);
                shell.Feedback(
                    status.ConnectionState == DiscordConnectionState.Connected
                        ? "Discord end-to-end test passed. Check the configured Discord destination for the Peldedex test message."
                        : status.ConnectionDetail,
                    status.ConnectionState == DiscordConnectionState.Connected ? FeedbackKind.Success : FeedbackKind.Error);
            }
            finally
            {
                TestProgress = OperationProgressView.Hidden;
                _testRunning = false;
                // This runs even when the request throws. The progress view hides and the flag
                // clears first, so a status presented by refresh can enable the test button again.
                await refresh().ConfigureAwait(true);
            }
        });
    }

    // Flips only the live status setting, carrying every other field
    // through. Null on failure.
    public async Task<DiscordStatusResult?> SaveLiveStatusAsync(bool wanted)
    {
        try
        {
            // Reading first means the save sends the service's current configuration with only
            // LiveStatusEnabled replaced.
            DiscordStatusResult current = await ReadStatusAsync().ConfigureAwait(true);
            DiscordStatusResult saved = await SaveAsync(new SaveDiscordConfigurationPayload(
                current.Configuration with { LiveStatusEnabled = wanted },
                null, false, null, null, null, null)).ConfigureAwait(true);
            shell.Feedback("Discord live status settings saved.", FeedbackKind.Success);
            return saved;
        }
        catch (Exception exception)
        {
            // A failure in either the read or the save is reported and becomes null, so callers
            // must treat null as nothing saved.
            shell.Feedback($"Discord live status settings were not saved: {exception.Message}", FeedbackKind.Error);
            return null;
        }
    }
}

// Pure wording for the live-status line.
internal static class DiscordLiveStatusPresentation
{
    /// <summary>
    /// Trim removes the trailing space when LiveStatusDetail is empty.
    /// </summary>
    internal static string Describe(DiscordStatusResult status)
        => status.Configuration.LiveStatusEnabled
            ? ("Live status in the shared webhook's channel; heartbeat lines are not posted while it is on. "
                + status.LiveStatusDetail).Trim()
            : "The live status message is off; running-server heartbeat lines are posted as set above.";
}
