using Peldedex.Core.Discord;
using Peldedex.Service.Activity;

namespace Peldedex.Service.Notifications;

internal sealed partial class DiscordCoordinator
{
    /// <summary>
    /// The end-to-end test behind TestDiscordConnection, in TestChange's steps: the saved settings,
    /// a message through the shared webhook when outbound messages are on, then the command channel
    /// and one poll of it when bot commands are on. The status after it is the answer.
    /// </summary>
    public async Task<DiscordStatusResult> TestAsync(CancellationToken token, IOperationSteps? steps = null)
    {
        steps?.Report(1, $"{TestChange.Steps[0]}…");
        var configuration = await _configurationStore.GetAsync(token).ConfigureAwait(false);
        var secrets = await _secretStore.GetAsync(token).ConfigureAwait(false);
        if (configuration.Enabled)
        {
            steps?.Report(2, $"{TestChange.Steps[1]}…");
            await NotifyManagerAsync("Peldedex Discord test: outbound messages reach this channel.", token).ConfigureAwait(false);
        }
        if (configuration.BotCommandsEnabled && !string.IsNullOrWhiteSpace(secrets.BotToken) && TryGetSharedWebhook(secrets, out _))
        {
            steps?.Report(3, $"{TestChange.Steps[2]}…");
            steps?.Report(4, $"{TestChange.Steps[3]}…");
            await PollAsync(configuration, secrets, token).ConfigureAwait(false);
        }
        return await GetStatusAsync(token).ConfigureAwait(false);
    }
}
