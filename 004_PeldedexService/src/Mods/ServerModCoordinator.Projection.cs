/*
 * Builds the read-only picture of one server's mods for the mods screen. It reads the mod set,
 * history, restore points and intent from the server's store and joins them with state held in
 * memory, keyed by profile id: the progress of a running change, the cached update snapshot and
 * the last message. While a change runs, folder inspection is skipped and the progress text
 * replaces the pending timing text. A staged pack change, its config merge plan and any blocking
 * problems are folded into the what-will-change and problem lists. Smaller helpers turn versions,
 * notes, source names and request origins into display text, turn mod-source failures into
 * readable messages, and guard edits with a per-server gate and idle or stopped checks.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Peldedex.Core.Activity;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Mods;
using Peldedex.Core.Packages;
using Peldedex.Core.Runtime;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Hosting;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Mods;

/// <summary>
/// Manages a server's mods. The mod set, its history and the restore points live in the
/// server's store; only short-lived state is held here — the mod source's update snapshot,
/// the changes running right now, a gate per server and the last message.
/// </summary>
internal sealed partial class ServerModCoordinator : PeriodicWorker
{
    /// <summary>
    /// The four store reads run one after another. No lock is taken here, so the result reflects
    /// whatever the store and the in-memory dictionaries held at each read.
    /// </summary>
    private async Task<ServerModsResult> ProjectAsync(
        ModContext context, CancellationToken cancellationToken)
    {
        var profileId = context.Profile.Id;
        var document = await context.Store.ReadSetAsync(cancellationToken).ConfigureAwait(false);
        var history = await context.Store.ReadHistoryAsync(cancellationToken).ConfigureAwait(false);
        var restorePoints = await context.Store.ListRestorePointsAsync(cancellationToken).ConfigureAwait(false);
        var intent = await context.Store.ReadIntentAsync(cancellationToken).ConfigureAwait(false);
        // An entry in _running means a change is in progress for this server; its value is the
        // progress text, which is used below as both the pending due text and the result's
        // progress.
        var running = _running.TryGetValue(profileId, out var progress);
        ModFolderInspection inspection;
        if (running)
        {
            // The deployment is caring for the folders; Inspect would report its own half-done
            // work as changed files, which is not true and would offer to fix it.
            inspection = new ModFolderInspection(
                Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>());
        }
        else
        {
            try
            {
                // An InvalidDataException from inspection does not fail the whole view; it becomes
                // a single entry holding the error message, so the screen still loads.
                inspection = await context.Deployment.InspectAsync(
                    document.Mods, cancellationToken).ConfigureAwait(false);
            }
            catch (InvalidDataException error)
            {
                inspection = new ModFolderInspection(
                    new[] { error.Message }, Array.Empty<string>(), Array.Empty<string>());
            }
        }

        // With no cached snapshot, default leaves Updates null, so the mapper gets an empty lookup
        // and the result's CheckedAt is null.
        var updates = _updates.TryGetValue(profileId, out var snapshot) ? snapshot : default;
        var mapper = new ItemMapper
        {
            updateById = (updates.Updates ?? Array.Empty<ModUpdateAvailable>())
                .ToDictionary(update => update.ProjectId, StringComparer.Ordinal),
            context = context,
            running = running
        };

        ServerModPendingApplyItem? pending = null;
        if (document.PendingApply != null)
        {
            // Only whether a rollback restore point is set is passed on, as a flag; the id itself
            // is not shown.
            var apply = document.PendingApply;
            // While running, the progress text is shown. For WhenEmpty the waiting text is used,
            // falling back to "Starting shortly." when there is none.
            var due = running
                ? progress!
                : apply.Timing == ModApplyTiming.WhenEmpty
                    ? await WaitingForAsync(profileId, cancellationToken).ConfigureAwait(false) ?? "Starting shortly."
                    : "Starting shortly.";
            pending = new ServerModPendingApplyItem(
                apply.Timing, apply.RequestedAtUtc, apply.RequestedBy,
                apply.RollbackRestorePointId != null, apply.RestoreWorld, due);
        }

        // Config merges are computed once: the rows to decide on, and the summary line of
        // the same comparison, which the what-will-change list needs anyway.
        IReadOnlyList<ServerModConfigItem>? configChanges = null;
        // Each difference between the live set and the staged set becomes one described line; with
        // nothing staged the list starts empty.
        var changes = document.Staged == null
            ? new List<string>()
            : ModSetRules.Diff(document.Mods, document.Staged).Select(ModSetRules.Describe).ToList();
        if (document.Staged != null && document.StagedPacks != null)
        {
            // The one sentence about the pack (spec 31.2).
            var to = document.StagedPacks.FirstOrDefault();
            var from = document.Packs.FirstOrDefault();
            // Only the first pack on each side is compared. For example, from "X 1.0" to "X 1.1"
            // gives "Update X 1.0 → 1.1", and from none to "Y 2" gives "Install the mod pack Y 2".
            // It is inserted at index 0 so the pack sentence leads the list.
            changes.Insert(0, from == null && to == null
                ? "Change the mod pack"
                : from == null
                    ? $"Install the mod pack {to!.Title} {to.VersionNumber}"
                    : to == null
                        ? $"Remove the mod pack {from.Title}"
                        : from.Title == to.Title
                            ? $"Update {to.Title} {from.VersionNumber} → {to.VersionNumber}"
                            : $"Replace {from.Title} with {to.Title} {to.VersionNumber}");
            try
            {
                // If reading the config files fails with an IO or data error, configChanges stays
                // null and an explanatory line is added to the changes instead.
                var merges = PlanConfig(context, document);
                // The rows the user decides on: files both sides changed, answered or not. The
                // summary line still counts every merge.
                configChanges = merges
                    .Where(item => item.Action == ModConfigMergeAction.Conflict || item.Choice != null)
                    .Select(item => new ServerModConfigItem(item.Key, item.RelativePath, item.Action, item.Choice))
                    .ToArray();
                // The summary line is added only when there is at least one merge of any action.
                if (merges.Count > 0) changes.Add(ModPackConfigMerge.Describe(merges));
            }
            catch (Exception error) when (error is IOException or InvalidDataException)
            {
                changes.Add("Peldedex could not compare the pack's config files: " + error.Message);
            }
        }
        else if (document.Staged != null && changes.Count == 0)
            changes.Add("Download the newest copies from the Workshop");
        // Blocking problems are checked only on the staged set. The config conflict line below is
        // added to the same list.
        var problems = document.Staged == null
            ? new List<string>()
            : ModSetRules.FindBlockingProblems(document.Staged).ToList();
        if (configChanges != null && configChanges.Any(item => item.Action == ModConfigMergeAction.Conflict))
            problems.Add("Choose Keep mine or Take new for every config file marked as needing your choice.");
        // Live items are mapped first because the player view is built from them along with the
        // document.
        var items = document.Mods.Select(mapper.ToItem).ToArray();
        var players = await BuildPlayerModsAsync(context, document, items, cancellationToken).ConfigureAwait(false);
        var historyView = new HistoryView { running = running };
        // Unknown files are reported only when the deployment says they block a start. The
        // intent's restore point is shown only when no change runs. The pack features depend on a
        // Modrinth source with folder deployment. The staged pack is mapped against the staged
        // set, or against the live set when nothing is staged.
        return new ServerModsResult(
            profileId, true, null,
            context.Declaration.LoaderDisplayName,
            context.Declaration.Source.GameVersion ?? string.Empty,
            SourceName(context.Provider),
            document.Generation,
            items,
            document.Staged?.Select(mapper.ToItem).ToArray(),
            changes, problems,
            (context.Deployment.UnknownFilesBlockStart ? inspection.UnknownFiles : Array.Empty<string>()),
            inspection.ChangedFiles, inspection.MissingFiles,
            pending,
            running ? progress : null,
            !running && intent != null ? intent.RestorePointId : null,
            players.Required,
            history.Records.Select(historyView.ToItem).ToArray(),
            restorePoints.Select(RestorePointItem).ToArray(),
            updates.Updates != null ? updates.CheckedAt : null,
            _lastMessage.TryGetValue(profileId, out var message) ? message : null,
            context.Provider,
            context.Declaration.LoadOrder,
            SupportsPacks: context.IsModrinth
                && context.Declaration.Deployment == GameAdapterModDeploymentKind.Folder,
            CanPinVersions: context.Provider != GameAdapterModSourceProviderKind.CurseForge,
            Pack: mapper.ToPackItem(document.Packs.FirstOrDefault(), document.Mods),
            StagedPack: document.StagedPacks == null ? null
                : mapper.ToPackItem(document.StagedPacks.FirstOrDefault(), document.Staged ?? document.Mods),
            ConfigChanges: configChanges,
            Siblings: await ListSiblingsAsync(context, cancellationToken).ConfigureAwait(false),
            Players: players);
    }

    /// <summary>
    /// Lists every mod title in the restore point, flags whether a world backup was kept, and names
    /// only the first pack.
    /// </summary>
    private static ServerModRestorePointItem RestorePointItem(ModRestorePointManifest point) => new(
        point.Id, point.CreatedAtUtc, point.Label, point.Mods.Count,
        point.Mods.Select(mod => mod.Title).ToArray(), point.ConfigFileCount,
        point.WorldBackupId != null, point.Packs.FirstOrDefault()?.Title);

    /// <summary>
    /// The servers of the same game on this Peldedex, for the mod strip. Best effort and at
    /// most sixteen: a failure ends the listing with what was found so far.
    /// </summary>
    private async Task<IReadOnlyList<ServerModSiblingItem>> ListSiblingsAsync(
        ModContext context, CancellationToken cancellationToken)
    {
        var result = new List<ServerModSiblingItem>();
        try
        {
            var profileIds = await _listProfiles(cancellationToken).ConfigureAwait(false);
            foreach (var id in profileIds)
            {
                // The count is checked before resolving, so profiles that are skipped for another
                // game or for having no mods section do not use up the sixteen places.
                if (result.Count >= 16) break;
                var resolved = await _resolveProfile(id, cancellationToken).ConfigureAwait(false);
                if (resolved.Profile.Package.PackageId != context.Profile.Package.PackageId) continue;
                // Profiles whose compiled manifest declares no mods are left out of the strip.
                if (resolved.CompiledPackageV2?.Manifest.Mods is null) continue;
                // The current server reuses its open store; others get a fresh context from Create
                // just to read their set.
                var store = id == context.Profile.Id
                    ? context.Store
                    : Create(resolved).Store;
                var document = await store.ReadSetAsync(cancellationToken).ConfigureAwait(false);
                // The mod count leaves out mods that belong to a pack; the pack is shown as its
                // title and version.
                result.Add(new ServerModSiblingItem(
                    id, resolved.Profile.DisplayName, document.Mods.Count(mod => mod.PackId is null),
                    document.Packs.FirstOrDefault() is { } pack
                        ? $"{pack.Title} {pack.VersionNumber}" : null));
            }
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // Context for the strip only; the mods screen stays true without it.
            _logger.LogDebug(error, "Listing servers of the same game for the mod strip failed");
        }

        return result;
    }

    /// <summary>
    /// A Workshop VersionId of "0" shows as "Workshop 1 Jan 1970". A Workshop VersionId that does
    /// not parse as a number falls through to VersionNumber.
    /// </summary>
    private static string DisplayVersion(ModSetEntry mod) => mod.Source switch
    {
        // The Workshop's version is its upload time, shown as a date.
        ModSourceKind.SteamWorkshop when long.TryParse(mod.VersionId, out var updated) =>
            "Workshop " + DateTimeOffset.FromUnixTimeSeconds(updated).UtcDateTime
                .ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture),
        ModSourceKind.CurseForge => "newest at each start",
        _ => mod.VersionNumber
    };

    /// <summary>
    /// Returns null rather than an empty list when no note applies. A Workshop entry without a hash
    /// yet is noted as downloading at apply time.
    /// </summary>
    private static IReadOnlyList<string>? Notes(ModContext context, ModSetEntry mod)
    {
        var notes = new List<string>();
        if (mod.Source == ModSourceKind.SteamWorkshop && mod.Sha512.Length == 0)
            notes.Add("Downloads when you apply");
        if (mod.Source == ModSourceKind.CurseForge)
            notes.Add("The server downloads it when it starts");
        return notes.Count > 0 ? notes : null;
    }

    /// <summary>
    /// Every provider other than the two named ones is shown as Modrinth.
    /// </summary>
    private static string SourceName(GameAdapterModSourceProviderKind provider) => provider switch
    {
        GameAdapterModSourceProviderKind.SteamWorkshop => "Steam Workshop",
        GameAdapterModSourceProviderKind.CurseForge => "CurseForge",
        _ => "Modrinth"
    };

    /// <summary>
    /// Network, timeout and parse failures become InvalidOperationException with user-facing text,
    /// and the original is kept as the inner exception. A TaskCanceledException raised because the
    /// caller cancelled passes through unchanged; only one raised without that cancellation is
    /// treated as a timeout.
    /// </summary>
    private static async Task<T> FromSourceAsync<T>(Func<Task<T>> call, CancellationToken cancellationToken)
    {
        try { return await call().ConfigureAwait(false); }
        catch (HttpRequestException error)
        {
            throw new InvalidOperationException(
                "Peldedex could not get an answer from the mod source. Check the internet connection and try again. "
                + $"({error.Message})", error);
        }
        catch (TaskCanceledException error) when (!cancellationToken.IsCancellationRequested)
        {
            throw new InvalidOperationException(
                "The mod source did not answer in time. Try again later.", error);
        }
        catch (JsonException error)
        {
            throw new InvalidOperationException(
                "The mod source sent an answer Peldedex could not read. Nothing was changed.", error);
        }
    }

    /// <summary>
    /// Fills every list with empty values so the screen can render the reason alone. By position,
    /// SupportsPacks is false and CanPinVersions is true here.
    /// </summary>
    private static ServerModsResult Unsupported(Guid profileId, string reason) => new(
        profileId, false, reason, string.Empty, string.Empty, string.Empty, 0,
        Array.Empty<ServerModItem>(), null, Array.Empty<string>(), Array.Empty<string>(),
        Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(), null, null, null,
        Array.Empty<ServerModItem>(), Array.Empty<ServerModHistoryItem>(),
        Array.Empty<ServerModRestorePointItem>(), null, null,
        default(GameAdapterModSourceProviderKind), default(GameAdapterModLoadOrder),
        false, true, null, null, null, null, null);

    /// <summary>Editing waits while a mod change for this server runs or is queued.</summary>
    private void RequireIdle(Guid profileId, ModSetDocument document)
    {
        // Checks _running first, so a running change is reported ahead of a queued one.
        if (_running.ContainsKey(profileId))
            throw new InvalidOperationException("A mod change is running. Wait for it to finish.");
        // A queued change would no longer match if the selection moved first; cancel the
        // queue to change it.
        if (document.PendingApply != null)
            throw new InvalidOperationException("A mod change is waiting to run. Cancel it first to make other changes.");
    }

    /// <summary>
    /// Both conditions are required: a Stopped state with a process id still attached also refuses.
    /// For example, the action "apply mods" gives "Stop &lt;name&gt; to apply mods."
    /// </summary>
    private async Task RequireStoppedAsync(ServerProfile profile, string action, CancellationToken cancellationToken)
    {
        var status = await _lifecycle.GetStatusAsync(profile.Id, cancellationToken).ConfigureAwait(false);
        if (status.State != ServerState.Stopped || status.ProcessId.HasValue)
            throw new InvalidOperationException($"Stop {profile.DisplayName} to {action}.");
    }

    /// <summary>
    /// One SemaphoreSlim per server is created on first use and kept, so actions for the same
    /// server run one at a time while different servers run in parallel. The gate is released in
    /// finally even when the action throws. It is not reentrant, so calling this again for the same
    /// server from inside the action would wait forever.
    /// </summary>
    private async Task WithGateAsync(Guid profileId, Func<Task> action, CancellationToken cancellationToken)
    {
        var gate = _gates.GetOrAdd(profileId, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { await action().ConfigureAwait(false); }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Builds the page address from the slug, which the Workshop form uses as the file id. Any
    /// source other than the two named ones gets the Modrinth form.
    /// </summary>
    private static string ProjectUrl(ModSourceKind source, string slug) => source switch
    {
        ModSourceKind.SteamWorkshop => $"https://steamcommunity.com/sharedfiles/filedetails/?id={slug}",
        ModSourceKind.CurseForge => $"https://www.curseforge.com/projects/{slug}",
        _ => $"https://modrinth.com/mod/{slug}"
    };

    /// <summary>
    /// Matches the exact labels only; any other requester text, in any other spelling or case, is
    /// counted as System.
    /// </summary>
    private static PeldedexActivityOrigin OriginOf(string requestedBy) => requestedBy switch
    {
        "Desktop" => PeldedexActivityOrigin.Desktop,
        "Local Web" => PeldedexActivityOrigin.LocalWeb,
        "Remote Portal" => PeldedexActivityOrigin.RemotePortal,
        _ => PeldedexActivityOrigin.System
    };
}
