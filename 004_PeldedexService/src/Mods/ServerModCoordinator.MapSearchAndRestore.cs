/*
 * Covers three jobs for a server profile: Workshop map lookups, the players' mod page view, and
 * rolling mods back to a restore point. Map search resolves the profile's compiled package to find
 * a map-list setting with a Workshop app id and tags. It then either checks one referenced item or
 * searches the directory. Restore stops the server, may restore the world backup, and applies the
 * point while the server is held stopped. It then writes the set with a raised generation and may
 * restart and wait for Game Ready.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Peldedex.Core.Ipc;
using Peldedex.Core.Mods;
using Peldedex.Core.Packages;
using Peldedex.Core.Runtime;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
namespace Peldedex.Service.Mods;

internal sealed partial class ServerModCoordinator : PeriodicWorker
{
    public async Task<WorkshopMapSearchResult> FindWorkshopMapsAsync(FindWorkshopMapsPayload payload, CancellationToken cancellationToken)
    {
        var runtime = await _resolveProfile(payload.ProfileId, cancellationToken).ConfigureAwait(false);
        // The first setting with the MapList policy, an app id and a tag list decides both values.
        // A profile with no compiled package, or a package without such a setting, is rejected.
        var setting = runtime.CompiledPackageV2?.Manifest.Settings.FirstOrDefault(setting =>
                setting.CharacterPolicy == GameAdapterCharacterPolicy.MapList
                && setting.WorkshopMapsAppId.HasValue
                && setting.WorkshopMapTags != null)
            ?? throw new NotSupportedException("This server's game package does not take Workshop maps.");

        var appId = setting.WorkshopMapsAppId!.Value;
        var tags = setting.WorkshopMapTags;

        if (!string.IsNullOrWhiteSpace(payload.Reference))
        {
            var reference = payload.Reference.Trim();
            // The Steam client parser is tried first. If it finds no id, a trimmed reference
            // beginning "workshop/" is read by the map list's own id extraction.
            var id = SteamWorkshopApiClient.ParseItemReference(payload.Reference)
                ?? (reference.StartsWith("workshop/", StringComparison.Ordinal) ? GameAdapterMapList.WorkshopId(reference) : null)
                ?? throw new ArgumentException("That is not a Steam Workshop link or ID.");

            var workshop = _workshop ?? throw new InvalidOperationException("Steam Workshop lookups are not available in this Peldedex.");
            var found = await workshop.GetItemsAsync([id], cancellationToken).ConfigureAwait(false);
            var item = found.FirstOrDefault() ?? throw new InvalidOperationException($"Steam has no Workshop item {id}.");
            // A banned item fails before the app check. An item made for another app is refused
            // because the server could not load it as a map.
            if (item.Banned)
                throw new InvalidOperationException($"Steam has removed Workshop item {id}.");
            if (item.ConsumerAppId != appId)
                throw new InvalidOperationException($"Workshop item {id} is not for this game, so the server cannot load it as a map.");

            // A direct reference returns at most one item and skips any tag check. The tags are
            // still returned alongside it.
            return new WorkshopMapSearchResult(
                payload.ProfileId,
                [new WorkshopMapItem(item.PublishedFileId, item.Title, item.Description, item.UpdatedAtUtc)],
                tags);
        }

        var tag = payload.Tag;
        // A null tag means no mode filter. Any other tag must match one of the package's tags
        // exactly, compared ordinally and so case-sensitively.
        if (tag != null && !tags.Contains(tag, StringComparer.Ordinal))
            throw new ArgumentException("That game mode is not one of this game's map tags.");

        var items = await FromDirectoryAsync(
            () => SearchWorkshopMapsAsync(appId, tags, payload, cancellationToken),
            cancellationToken).ConfigureAwait(false);

        // Directory results whose id is not numeric are dropped, so only ids the map list can use
        // are returned.
        return new WorkshopMapSearchResult(
            payload.ProfileId,
            items
                .Where(item => ModSetRules.IsNumericId(item.Id))
                .Select(item => new WorkshopMapItem(item.Id, item.Title, item.Summary, item.UpdatedAtUtc))
                .ToArray(),
            tags);
    }

    private async Task<ServerPlayerModsItem> BuildPlayerModsAsync(
        ModContext context,
        ModSetDocument set,
        IReadOnlyList<ServerModItem> items,
        CancellationToken cancellationToken)
    {
        var page = await ReadPlayerPageAsync(context, cancellationToken).ConfigureAwait(false);
        // Without a portal, the share reports a fixed unavailable reason.
        var portal = PlayerPagePortal == null
            ? new PlayerPagePortalInfo(null, "The players' page is not available here.")
            : await PlayerPagePortal.GetAsync(cancellationToken).ConfigureAwait(false);

        var enabled = page?.Enabled ?? false;
        // A link is built only when the page is enabled, the portal has no unavailable reason, and
        // it gives a base URL. For example, an enabled page with a portal reason set still reports
        // enabled but has a null URL.
        var url = enabled && portal.UnavailableReason == null && portal.BaseUrl is { } baseUrl
            ? PlayerPageUrl(baseUrl, page!.Token)
            : null;
        var share = new ServerPlayerShareItem(enabled, url, portal.UnavailableReason);

        return PlayerModsPresentation.Build(
            context.Declaration.PlayerDownloads,
            context.Provider,
            context.Declaration.LoaderDisplayName,
            context.Declaration.Source.GameVersion ?? string.Empty,
            set.Mods,
            items,
            share);
    }

    private async Task<(bool Success, string Message)> RestorePointAsync(
        ModContext context,
        ModRestorePointManifest point,
        bool restoreWorld,
        bool startAfter)
    {
        var profileId = context.Profile.Id;
        // The restore steps take no cancellation token from a caller, so none can cut them off
        // between the world restore and the set write.
        var cancellationToken = CancellationToken.None;
        try
        {
            var status = await _lifecycle.GetStatusAsync(profileId, cancellationToken).ConfigureAwait(false);
            // The server is stopped when its state is not Stopped, or when a process id is still
            // known despite a Stopped state.
            if (status.State != ServerState.Stopped || status.ProcessId.HasValue)
                await _lifecycle.StopAsync(profileId, cancellationToken).ConfigureAwait(false);

            // The world is restored only when asked for and when the point recorded a backup id.
            // Otherwise only mods are restored.
            if (restoreWorld && point.WorldBackupId != null)
                await _lifecycle.RestoreWorldBackupAsync(profileId, point.WorldBackupId, cancellationToken).ConfigureAwait(false);

            // The set is read first so the apply step sees it, and so its other fields survive
            // when the point's mods and packs are written back.
            var set = await context.Store.ReadSetAsync(cancellationToken).ConfigureAwait(false);
            await _lifecycle.ExecuteWhileStoppedAsync(
                profileId,
                token => ApplyRestorePointAsync(context, point, set, token),
                cancellationToken).ConfigureAwait(false);

            await context.Store.WriteSetAsync(
                set with { Mods = point.Mods, Packs = point.Packs, Generation = set.Generation + 1 },
                cancellationToken).ConfigureAwait(false);
            // The stored intent is removed only after the new set has been written.
            context.Store.DeleteIntent();

            if (!startAfter)
                return (true, string.Empty);

            var check = await StartAndWaitForReadyAsync(context, cancellationToken).ConfigureAwait(false);
            // Once the restore itself has succeeded, every start verdict still reports success;
            // only the message differs. Each message begins with a space so it can follow other
            // text.
            return check.Verdict switch
            {
                StartVerdict.Ready => (true, " The server is back to Game Ready."),
                StartVerdict.Failed => (true, $" The server did not reach Game Ready afterwards either: {check.Failure}"),
                _ => (true, " The server was stopped before it reached Game Ready again."),
            };
        }
        catch (Exception ex)
        {
            // Any failure along the way is logged and returned as Success false with its message,
            // not thrown.
            _logger.LogError(ex, "Restoring mods for profile {ProfileId} failed", profileId);
            return (false, ex.Message);
        }
    }

    private enum StartVerdict { Ready, Failed, StoppedOnPurpose, ServiceShutdown, NotInstalled, NothingToCheck }
}
