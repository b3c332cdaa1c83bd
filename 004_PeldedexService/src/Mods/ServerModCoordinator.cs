/*
 * Keeps each game server's mod list in step with its mod sources: a profile id is resolved into a
 * mod context whose per-server store holds the applied set, a staged set and restore points, and
 * search, staging and update calls all read or rewrite that store. Edits to one server are
 * serialised through a per-profile semaphore held in _gates, and the per-profile dictionaries
 * below carry running work, cached update checks and client pack state between calls. Downloaded
 * files live in one shared cache that PruneUnusedCacheAsync clears of anything no server's applied
 * set, staged set or restore point still names. The constructor registers AdmitStartAsync with the
 * lifecycle so that server starts pass through this coordinator.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Mods;
using Peldedex.Core.Packages;
using Peldedex.Core.Persistence;
using Peldedex.Service.Activity;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Hosting;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Mods;

internal sealed partial class ServerModCoordinator : PeriodicWorker
{
    /// <summary>
    /// Turns a profile id into a runtime profile; the public constructor builds it from the profile
    /// store and throws KeyNotFoundException for an unknown id.
    /// </summary>
    private readonly Func<Guid, CancellationToken, Task<ResolvedGameAdapterRuntimeProfile>> _resolveProfile;
    private readonly Func<CancellationToken, Task<IReadOnlyList<Guid>>> _listProfiles;
    private readonly IServerModLifecycle _lifecycle;
    private readonly PeldedexActivityRecorder _activity;
    private readonly Peldedex.Core.Paths.PeldedexPaths _paths;
    private readonly IModrinthApi _api;
    /// <summary>
    /// These three sources may be null; the internal constructor defaults them to null when a
    /// caller leaves them out.
    /// </summary>
    private readonly ISteamWorkshopApi? _workshop;
    private readonly ISteamWorkshopDownloader? _downloader;
    private readonly IModDirectoryApi? _directory;
    private readonly ILogger<ServerModCoordinator> _logger;
    /// <summary>
    /// Copied from the base worker's Time, so scheduling and cache ages use one clock, which is
    /// TimeProvider.System when none is given.
    /// </summary>
    private readonly TimeProvider _time;
    /// <summary>
    /// Shared by every server under DataDirectory/ModCache; PruneUnusedCacheAsync hands it the set
    /// of SHA-512 hashes still in use.
    /// </summary>
    private readonly ModContentStore _content;
    // Resource packs and shaders are plain zips of textures and 3D models; anything that
    // large is an archive bomb that would fill the disk hosting every running server.
    private const long MaximumPackArchiveBytes = 512L * 1024 * 1024;

    // The state a player's client shows while the pack builds.
    internal const string ClientPackTitle = "Building the client pack";
    private const string PlayerPageFileName = "players-page.json";

    /// <summary>
    /// Gathers every hash named by any server's applied set, staged set and restore points, then
    /// lets the content store delete the rest that are old enough; returns how many files went.
    /// </summary>
    public async Task<int> PruneUnusedCacheAsync(CancellationToken cancellationToken = default)
    {
        // Counts as busy when any profile has an entry in _running or when any gate's count is
        // zero, meaning an edit currently holds it; this picks which minimum age the prune uses.
        var busy = !_running.IsEmpty || _gates.Values.Any(static gate => gate.CurrentCount == 0);
        // Hashes are compared exactly, so ordinal comparison is used.
        var referenced = new HashSet<string>(StringComparer.Ordinal);
        var servers = _paths.ResolveRootRelative("Data/Servers");
        // Each server keeps its lists in a directory of its own, so every one has to be looked at.
        const string layout = "Data/Servers/{profile-id}/Peldedex-Mods";
        // Takes everything after the last '/', which is "Peldedex-Mods". That is the name of the
        // per-server state directory under each server folder.
        var stateName = layout[(layout.LastIndexOf('/') + 1)..];
        if (Directory.Exists(servers))
        {
            foreach (var server in Directory.EnumerateDirectories(servers))
            {
                var state = Path.Combine(server, stateName);
                // A server folder without a state directory has no mod lists and adds nothing to
                // the referenced set.
                if (!Directory.Exists(state))
                {
                    continue;
                }

                var store = new ModServerStore(state);
                var document = await store.ReadSetAsync(cancellationToken).ConfigureAwait(false);
                await AddReferencesAsync(document.Mods, document.Packs).ConfigureAwait(false);
                // Staged lists may be null and are then treated as empty; counting them keeps the
                // downloads an unsaved change depends on.
                await AddReferencesAsync(
                    document.Staged ?? [],
                    document.StagedPacks ?? []).ConfigureAwait(false);
                // Restore points are counted too, so rolling back to one never finds its files
                // deleted.
                var restorePoints = await store.ListRestorePointsAsync(cancellationToken)
                    .ConfigureAwait(false);
                foreach (var point in restorePoints)
                {
                    await AddReferencesAsync(point.Mods, point.Packs).ConfigureAwait(false);
                }
            }
        }

        // The minimum age is handed over with the current UTC time so the store can compare each
        // file's age itself.
        var deleted = _content.PruneUnreferenced(
            referenced,
            busy ? CachePruneBusyMinimumAge : CachePruneIdleMinimumAge,
            _time.GetUtcNow().UtcDateTime);
        if (deleted > 0)
        {
            _logger.LogInformation(
                "Deleted {Count} cached mod files no server uses", deleted);
        }

        return deleted;

        // Adds both mod file hashes and pack archive hashes, since the cache holds both kinds.
        async Task AddReferencesAsync(
            IReadOnlyList<ModSetEntry> entries,
            IReadOnlyList<ModPackRecord> packs)
        {
            referenced.UnionWith(entries.Select(static entry => entry.Sha512));
            referenced.UnionWith(packs.Select(static pack => pack.ArchiveSha512));
        }
    }

    /// <summary>
    /// Adapts the profile store and resolver into the two delegates the internal constructor takes;
    /// note that workshop, downloader and directory move after logger and time to match that
    /// signature.
    /// </summary>
    public ServerModCoordinator(
        ServerProfileStore profiles,
        GameAdapterRuntimeProfileResolver resolver,
        IServerModLifecycle lifecycle,
        PeldedexActivityRecorder activity,
        Peldedex.Core.Paths.PeldedexPaths paths,
        IModrinthApi api,
        ISteamWorkshopApi? workshop,
        ISteamWorkshopDownloader? downloader,
        IModDirectoryApi? directory,
        ILogger<ServerModCoordinator> logger,
        TimeProvider? time = null,
        IPlayerPagePortal? playerPagePortal = null)
        : this(
            async (profileId, cancellationToken) =>
            {
                // An id the store does not know fails here rather than resolving a null profile.
                var profile = await profiles.GetAsync(profileId, cancellationToken).ConfigureAwait(false)
                              ?? throw new KeyNotFoundException("The requested server profile was not found.");
                return await resolver.ResolveAsync(profile, cancellationToken).ConfigureAwait(false);
            },
            async cancellationToken => (await profiles.ListAsync(cancellationToken).ConfigureAwait(false))
                .Select(static profile => profile.Id).ToArray(),
            lifecycle,
            activity,
            paths,
            api,
            logger,
            time,
            workshop,
            downloader,
            directory)
    {
        // Set after the chained constructor has run; only this constructor assigns the player page
        // portal.
        PlayerPagePortal = playerPagePortal;
    }

    /// <summary>
    /// Init-only, so it can be set in an object initializer but not changed afterwards.
    /// </summary>
    internal TimeSpan ReadyPollInterval { get; init; } = TimeSpan.FromSeconds(3);

    /// <summary>
    /// One semaphore per profile id; WithGateAsync takes it so two edits to the same server never
    /// interleave their read and write of the set.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _gates = new();
    /// <summary>
    /// Any entry here marks the coordinator as busy for cache pruning.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, string> _running = new();
    /// <summary>
    /// The newest update check for each profile with the time it ran; UpdateAllAsync refreshes it
    /// as a side effect.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, (DateTimeOffset CheckedAt, IReadOnlyList<ModUpdateAvailable> Updates)> _updates = new();
    private readonly ConcurrentDictionary<Guid, string> _lastMessage = new();
    private readonly ConcurrentDictionary<Guid, Task> _executions = new();
    private readonly Peldedex.Core.Persistence.AtomicJsonStore _playerPageJson = new();

    private readonly ConcurrentDictionary<Guid, (long PackId, ServerModClientPackResult Result)> _clientPacks = new();
    private readonly ConcurrentDictionary<Guid, long> _clientPackBuilds = new();

    // The failure for the build the instance's state names, so the record degrades to the held previous
    // build with the reason it would not move, without reading the build directory on every poll.
    private readonly ConcurrentDictionary<Guid, (long Started, string Reason)> _clientPackFailures = new();

    /// <summary>
    /// Takes the profile lookup as delegates, so it can run without a profile store or resolver;
    /// the base worker gets the supplied clock or the system one.
    /// </summary>
    internal ServerModCoordinator(
        Func<Guid, CancellationToken, Task<ResolvedGameAdapterRuntimeProfile>> resolveProfile,
        Func<CancellationToken, Task<IReadOnlyList<Guid>>> listProfiles,
        IServerModLifecycle lifecycle,
        PeldedexActivityRecorder activity,
        Peldedex.Core.Paths.PeldedexPaths paths,
        IModrinthApi api,
        ILogger<ServerModCoordinator> logger,
        TimeProvider? time = null,
        ISteamWorkshopApi? workshop = null,
        ISteamWorkshopDownloader? downloader = null,
        IModDirectoryApi? directory = null)
        : base(time ?? TimeProvider.System)
    {
        _resolveProfile = resolveProfile;
        _listProfiles = listProfiles;
        _lifecycle = lifecycle;
        _activity = activity;
        _paths = paths;
        _api = api;
        _workshop = workshop;
        _downloader = downloader;
        _directory = directory;
        _logger = logger;
        _time = Time;
        _content = new ModContentStore(Path.Combine(paths.DataDirectory, "ModCache"));
        // Done at construction, so start admission goes through this instance from the moment it
        // exists.
        lifecycle.SetStartAdmission(AdmitStartAsync);
    }

    public event Func<ServerProfile, IReadOnlyList<ModSetEntry>, IReadOnlyList<ModChange>, Task>? ChangeApplied;
    /// <summary>
    /// A game that does not support mods becomes an Unsupported result rather than an exception;
    /// other failures still propagate.
    /// </summary>
    public async Task<ServerModsResult> GetAsync(Guid profileId, CancellationToken cancellationToken)
    {
        ModContext context;
        try
        {
            context = await ResolveAsync(profileId, cancellationToken).ConfigureAwait(false);
        }
        catch (NotSupportedException exception)
        {
            return Unsupported(profileId, exception.Message);
        }

        return await ProjectAsync(context, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerModSearchResult> SearchAsync(Guid profileId, string query, CancellationToken cancellationToken)
    {
        return await SearchAsync(
            new SearchServerModsPayload(profileId, query),
            cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerModSearchResult> SearchAsync(
        SearchServerModsPayload payload,
        CancellationToken cancellationToken)
    {
        var context = await ResolveAsync(payload.ProfileId, cancellationToken).ConfigureAwait(false);
        var set = await context.Store.ReadSetAsync(cancellationToken).ConfigureAwait(false);
        // Project ids of the applied set, used to flag hits that are already installed.
        var installed = set.Mods.Select(static mod => mod.ProjectId).ToHashSet(StringComparer.Ordinal);
        // Ids already installed are removed here, so a hit is flagged as installed or as staged
        // but never as both.
        var staged = (set.Staged ?? [])
            .Select(static mod => mod.ProjectId)
            .Where(id => !installed.Contains(id))
            .ToHashSet(StringComparer.Ordinal);
        // Workshop and CurseForge games return from inside this switch; every other provider falls
        // through to the Modrinth browse below.
        switch (context.Provider)
        {
            case GameAdapterModSourceProviderKind.SteamWorkshop:
                // A query made up only of workshop references is looked up item by item; any other
                // query goes to the directory listing.
                if (SplitReferences(payload.Query).Count > 0 && IsOnlyReferences(payload.Query))
                {
                    return await FromSourceAsync(
                        () => LookUpWorkshopAsync(context, payload.Query, installed, staged, cancellationToken),
                        cancellationToken).ConfigureAwait(false);
                }

                return await FromDirectoryAsync(
                    () => ListWorkshopAsync(context, payload, installed, staged, cancellationToken),
                    cancellationToken).ConfigureAwait(false);
            case GameAdapterModSourceProviderKind.CurseForge:
                return await FromDirectoryAsync(
                    () => ListCurseForgeAsync(context, payload, installed, staged, cancellationToken),
                    cancellationToken).ConfigureAwait(false);
            default:
                break;
        }

        var gameVersion = context.Declaration.Source.GameVersion;
        var loader = context.Declaration.Source.Loader;
        // Pack searches compare each hit only with the first applied pack and the first staged
        // pack.
        if (payload.Kind == ServerModSearchKind.Packs)
        {
            var packs = await FromSourceAsync(
                () => _api.BrowseAsync(
                    payload.Query, gameVersion, loader, packs: true,
                    payload.Sort, cancellationToken),
                cancellationToken).ConfigureAwait(false);
            var installedPack = set.Packs.FirstOrDefault();
            return new ServerModSearchResult(
                payload.ProfileId,
                payload.Query,
                packs.Select(hit => new ServerModSearchItem(
                    hit.ProjectId, hit.Slug, hit.Title, hit.Description, hit.ClientSide, hit.ServerSide,
                    hit.Downloads,
                    installedPack?.ProjectId == hit.ProjectId, set.StagedPacks?.FirstOrDefault()?.ProjectId == hit.ProjectId,
                    hit.ServerSide == ModSideRequirement.Unsupported
                        ? "A client pack: nothing in it runs on a server" : null,
                    "https://modrinth.com/modpack/" + hit.Slug)).ToArray(),
                ServerModSearchKind.Packs);
        }

        // With packs false, the browse returns individual mods for the declared game version and
        // loader.
        var hits = await FromSourceAsync(
            () => _api.BrowseAsync(payload.Query, gameVersion, loader, false, payload.Sort, cancellationToken),
            cancellationToken).ConfigureAwait(false);
        var results = hits.Select(hit => new ServerModSearchItem(
                hit.ProjectId, hit.Slug, hit.Title, hit.Description, hit.ClientSide, hit.ServerSide, hit.Downloads,
                installed.Contains(hit.ProjectId), staged.Contains(hit.ProjectId),
                // Surfaced before the player adds it, because a client-only mod is the single most
                // common reason a modded server fails to start with strange bugs instead of a crash.
                hit.ServerSide == ModSideRequirement.Unsupported
                    ? "Only runs on players' computers" : null,
                ProjectUrl(ModSourceKind.Modrinth, hit.Slug))).ToArray();
        return new ServerModSearchResult(payload.ProfileId, payload.Query, results);
    }

    /// <summary>
    /// Goes through FromSourceAsync, the same wrapper search uses around provider calls.
    /// </summary>
    public async Task<ServerModsResult> StageAsync(StageServerModChangePayload payload, CancellationToken cancellationToken)
    {
        var accepted = await FromSourceAsync(() => StageCoreAsync(payload, cancellationToken), cancellationToken)
            .ConfigureAwait(false);

        return accepted;
    }

    /// <summary>
    /// The context is resolved before the gate is taken, and the result is projected only after the
    /// gate is released.
    /// </summary>
    private async Task<ServerModsResult> StageCoreAsync(StageServerModChangePayload payload, CancellationToken cancellationToken)
    {
        var context = await ResolveAsync(payload.ProfileId, cancellationToken).ConfigureAwait(false);
        await WithGateAsync(payload.ProfileId, () => new StageEdit
        {
            coordinator = this,
            context = context,
            payload = payload,
            cancellationToken = cancellationToken
        }.StageAsync(), cancellationToken).ConfigureAwait(false);
        return await ProjectAsync(context, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes the proposed list as the staged set, unless it matches what is already applied.
    /// </summary>
    private static async Task WriteStagedAsync(
        ModContext context,
        ModSetDocument document,
        IReadOnlyList<ModSetEntry> next,
        IReadOnlyList<ModPackRecord> nextPacks,
        CancellationToken cancellationToken)
    {
        // A change that brings back exactly what is applied cancels out, instead of leaving an open
        // change that still has to be saved for nothing to happen.
        var packsChanged = !PacksEqual(document.Packs, nextPacks);
        // A revert needs no diff, equal packs and the same hash at each position; for example,
        // disabling a mod and then enabling it again leaves Staged null.
        var reverted = ModSetRules.Diff(document.Mods, next).Count == 0 && !packsChanged &&
                       next.Zip(document.Mods).All(static pair => pair.First.Sha512 == pair.Second.Sha512);
        // Only the staged fields change; the applied Mods and Packs in the document are written
        // back as they were read.
        await context.Store.WriteSetAsync(
                document with
                {
                    Staged = reverted ? null : next,
                    StagedPacks = reverted || !packsChanged ? null : nextPacks,
                    // Choices go with a staged pack change; without one they are dropped.
                    ConfigChoices = reverted || !packsChanged ? null : document.ConfigChoices
                },
                cancellationToken)
            .ConfigureAwait(false);
    }

    // Only what is downloaded and used decides whether two sets are the same: labels and source are
    // project identity, and an identity rename must not turn an unchanged pack into a pending change.
    private static bool PacksEqual(IReadOnlyList<ModPackRecord> left, IReadOnlyList<ModPackRecord> right) =>
        left.Count == right.Count && left.Zip(right).All(static pair =>
            pair.First.Id == pair.Second.Id && pair.First.ArchiveSha512 == pair.Second.ArchiveSha512);

    /// <summary>
    /// An id missing from the list passes; the action word fills the message, so "remove" reads "X
    /// comes with the mod pack. Update or remove the pack to remove it."
    /// </summary>
    private static void RequireNotPackOwned(IReadOnlyList<ModSetEntry> list, string projectId, string action)
    {
        var mod = list.FirstOrDefault(mod => mod.ProjectId == projectId);
        if (mod is not null && mod.PackId is not null)
        {
            throw new ModPlanningException(
                mod.Title + " comes with the mod pack. Update or remove the pack to " + action + " it.");
        }
    }

    /// <summary>
    /// Returns a new array in which only the matching entry's Enabled flag differs; throws when no
    /// entry has the id.
    /// </summary>
    private static IReadOnlyList<ModSetEntry> SetEnabledInList(
        IReadOnlyList<ModSetEntry> list,
        string projectId,
        bool enabled)
    {
        if (list.All(mod => mod.ProjectId != projectId))
        {
            throw new ModPlanningException("That mod is not in the list.");
        }

        return list.Select(mod => mod.ProjectId == projectId ? mod with { Enabled = enabled } : mod).ToArray();
    }

    /// <summary>
    /// Refused for games without a load order; otherwise removes the entry and reinserts it at the
    /// clamped index.
    /// </summary>
    private static IReadOnlyList<ModSetEntry> Move(
        ModContext context,
        IReadOnlyList<ModSetEntry> list, string projectId, int index)
    {
        if (context.Declaration.LoadOrder == GameAdapterModLoadOrder.None)
        {
            throw new ModPlanningException("This game sorts its mods itself; the order cannot be changed.");
        }

        var ordered = list.ToList();
        var currentIndex = ordered.FindIndex(mod => mod.ProjectId == projectId);
        if (currentIndex < 0)
        {
            throw new ModPlanningException("That mod is not in the list.");
        }

        var entry = ordered[currentIndex];
        ordered.RemoveAt(currentIndex);
        // The index is clamped against the list after removal: with three mods, moving the first
        // to index 10 gives Count 2, so it lands last; a negative index puts it first.
        ordered.Insert(Math.Clamp(index, 0, ordered.Count), entry);
        return ordered;
    }

    /// <summary>
    /// Finds updates, caches them for the profile, then applies each one in turn, passing the list
    /// returned by one step into the next.
    /// </summary>
    private async Task<IReadOnlyList<ModSetEntry>> UpdateAllAsync(
        ModContext context,
        IReadOnlyList<ModSetEntry> current,
        CancellationToken cancellationToken)
    {
        var updates = await FindUpdatesAsync(context, current, cancellationToken).ConfigureAwait(false);
        _updates[context.Profile.Id] = (_time.GetUtcNow(), updates);
        // Mods that came with a pack are left out, since they change only through the pack.
        var mine = updates.Where(update => current.Any(mod => mod.ProjectId == update.ProjectId && mod.PackId is null)).ToArray();
        // Providers without update support yield an empty list, so they also end here with this
        // message.
        if (mine.Length == 0)
        {
            throw new ModPlanningException("Every mod you added is already the newest version.");
        }

        foreach (var update in mine)
        {
            // Modrinth updates go through the planner; any other provider that reached this point
            // takes the workshop path.
            current = context.IsModrinth
                ? await context.RequirePlanner().UpdateAsync(current, update.ProjectId, cancellationToken)
                    .ConfigureAwait(false)
                : await UpdateWorkshopAsync(context, current, update.ProjectId, cancellationToken)
                    .ConfigureAwait(false);
        }

        return current;
    }

    /// <summary>
    /// Modrinth and Steam Workshop have their own lookups; every other provider reports no updates.
    /// </summary>
    private async Task<IReadOnlyList<ModUpdateAvailable>> FindUpdatesAsync(
        ModContext context,
        IReadOnlyList<ModSetEntry> mods,
        CancellationToken cancellationToken) => context.Provider switch
    {
        GameAdapterModSourceProviderKind.Modrinth =>
            await context.RequirePlanner().FindUpdatesAsync(mods, cancellationToken).ConfigureAwait(false),
        GameAdapterModSourceProviderKind.SteamWorkshop =>
            await FindWorkshopUpdatesAsync(mods, cancellationToken).ConfigureAwait(false),
        _ => []
    };
}
