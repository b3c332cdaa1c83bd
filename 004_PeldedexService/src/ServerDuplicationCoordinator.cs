using Peldedex.Core.Activity;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Service.Activity;
using Peldedex.Service.Supervisor;

namespace Peldedex.Service;

/// <summary>
/// Duplicates a managed server: a new server of the source's package under the new name, with the
/// source's own settings when asked. The activity row stands on the source server, which is where the
/// Desktop's duplicate window looks for its progress.
/// </summary>
internal sealed class ServerDuplicationCoordinator(
    GameServerSupervisor supervisor,
    BuiltInGamePackageRegistry packages,
    PeldedexActivityRecorder activityRecorder)
{
    public async Task<DuplicateGameServerResult> DuplicateAsync(
        DuplicateGameServerPayload payload,
        PeldedexActivityOrigin origin,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(payload);
        var source = await supervisor.GetProfileAsync(payload.SourceProfileId, cancellationToken).ConfigureAwait(false);
        var activity = await activityRecorder.BeginAsync(source, PeldedexActivityOperation.ServerDuplicate, cancellationToken, origin).ConfigureAwait(false);
        try
        {
            activity = await activityRecorder.ReportProgressAsync(activity, $"Adding {payload.ServerName}.", 10).ConfigureAwait(false);
            var added = await packages.AddAsync(
                new AddGameServerPayload(source.Package.PackageId, payload.ServerName, payload.Settings),
                cancellationToken).ConfigureAwait(false);
            var profile = added.Profile;
            var settingsCopied = false;
            if (payload.CopySettings && source.GameSettings.Count > 0)
            {
                // The values the request names win over the source's.
                var settings = new Dictionary<string, string>(source.GameSettings, StringComparer.OrdinalIgnoreCase);
                foreach (var (key, value) in payload.Settings ?? new Dictionary<string, string>())
                {
                    settings[key] = value;
                }
                profile = profile with { GameSettings = settings };
                await supervisor.SaveProfileAsync(profile, cancellationToken).ConfigureAwait(false);
                settingsCopied = true;
            }
            var message = $"{payload.ServerName} was added as a copy of {source.DisplayName} ({source.Package.DisplayName})"
                + (settingsCopied ? " with its settings." : ".")
                + (payload.World == DuplicateWorldChoice.NewWorld ? " It starts with a new world." : " It starts with a new world; restore a backup of " + source.DisplayName + " to it to carry the world over.");
            await activityRecorder.CompleteOperationAsync(activity, message).ConfigureAwait(false);
            return new DuplicateGameServerResult(profile, false, false, false, message);
        }
        catch (Exception exception)
        {
            await activityRecorder.CompleteExceptionAsync(activity, exception).ConfigureAwait(false);
            throw;
        }
    }
}
