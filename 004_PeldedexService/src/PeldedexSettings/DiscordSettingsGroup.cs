/*
 * Backs up and restores the Discord settings group. Capture reads the stored configuration and
 * secrets into JSON. Apply reads that JSON back and saves it through the coordinator, remapping
 * per-server webhooks onto the servers found on this PC. The configuration and the secrets travel
 * as separate elements, so a backup may leave the secrets out.
 */
namespace Peldedex.Service.PeldedexSettings;

using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Peldedex.Core.Discord;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Service.Notifications;

internal sealed record DiscordSettingsSecrets(
    string? BotToken,
    Dictionary<Guid, string> Webhooks,
    string[] Channels,
    string[] Guilds,
    string[] MutatingUsers);

internal sealed class DiscordSettingsGroup(
    PeldedexPaths paths,
    DiscordSecretStore secrets,
    Func<DiscordCoordinator?> coordinator) : IPeldedexSettingsGroup
{
    public string Id => "discord";

    public async Task<CapturedSettingsGroup?> CaptureAsync(CancellationToken cancellationToken)
    {
        // With neither file on disk there is nothing to back up, so the group is left out. If only
        // one file exists, both stores are still read.
        if (!File.Exists(paths.DiscordConfigurationPath) && !File.Exists(paths.DiscordSecretsPath))
            return null;
        var configuration = await new DiscordConfigurationStore(paths)
            .GetAsync(cancellationToken).ConfigureAwait(false);
        var stored = await secrets.GetAsync(cancellationToken).ConfigureAwait(false);
        // Copies each stored collection into a new dictionary or array for the secrets record.
        var secretValues = new DiscordSettingsSecrets(
            stored.BotToken,
            stored.Webhooks.ToDictionary(),
            stored.Channels.ToArray(),
            stored.Guilds.ToArray(),
            stored.MutatingUsers.ToArray());
        return new CapturedSettingsGroup(
            SettingsJson.ToElement(configuration),
            SettingsJson.ToElement(secretValues));
    }

    public async Task<string?> ApplyAsync(
        JsonElement plain,
        JsonElement? secretsElement,
        LocalServerLookup servers,
        CancellationToken cancellationToken)
    {
        // The coordinator is fetched at apply time, and a null result stops the restore with an
        // error.
        var coordinatorInstance = coordinator()
            ?? throw new InvalidOperationException("Discord is not available in this Peldedex Service.");
        var configuration = SettingsJson.Read<DiscordConfiguration>(plain);
        // A backup without secrets saves only the configuration, passing null for each secret
        // value and false as the third argument.
        if (secretsElement is not { } elementSecrets)
        {
            await coordinatorInstance.SaveAsync(
                new SaveDiscordConfigurationPayload(configuration, null, false, null, null, null, null),
                cancellationToken).ConfigureAwait(false);
            return null;
        }
        var values = SettingsJson.Read<DiscordSettingsSecrets>(elementSecrets);
        // With keepEmptyId, an entry keyed by Guid.Empty is kept as it is instead of being looked
        // up. Server ids with no match are counted, not saved.
        var (webhooks, skipped) = SettingsJson.MapServers(values.Webhooks, servers, keepEmptyId: true);
        await coordinatorInstance.SaveAsync(new SaveDiscordConfigurationPayload(
            configuration,
            values.BotToken,
            values.BotToken is null,
            webhooks,
            values.Channels,
            values.Guilds,
            values.MutatingUsers), cancellationToken).ConfigureAwait(false);
        // Gives null when nothing was skipped, otherwise a note telling how many webhooks were
        // left out.
        return SettingsJson.SkippedNote(skipped, "server webhook");
    }
}
