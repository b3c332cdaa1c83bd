using System.Text.Json;
using Peldedex.Core.Ipc;
using Peldedex.Core.Mods;
using Peldedex.Core.Packages;
using Peldedex.Service.Activity;
using Peldedex.Service.Hosting;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Mods;

internal sealed partial class ServerModCoordinator : PeriodicWorker
{
    /// <summary>
    /// All trailing slashes are trimmed, so a portal address ending in "/" still gives a single
    /// slash before index.php.
    /// </summary>
    internal static string PlayerPageUrl(string portalUrl, string token) =>
        portalUrl.TrimEnd('/') + "/index.php?players=" + token;

    /// <summary>
    /// Turns the page on, off or to a new link. The token is kept unless there is none yet or a new link
    /// is asked for, so only a new link stops the old address from working.
    /// </summary>
    public async Task<ServerModsResult> SavePlayerShareAsync(SaveServerModPlayerSharePayload payload, CancellationToken cancellationToken)
    {
        ModContext context = await ResolveAsync(payload.ProfileId, cancellationToken).ConfigureAwait(false);
        ModPlayerPageDocument? current = await ReadPlayerPageAsync(context, cancellationToken).ConfigureAwait(false);

        // The portal is checked only when turning the page on, so it can always be turned off.
        // With no portal client, no check is made.
        if (payload.Enabled && PlayerPagePortal is not null)
        {
            PlayerPagePortalInfo portal = await PlayerPagePortal.GetAsync(cancellationToken).ConfigureAwait(false);
            if (portal.UnavailableReason is { } reason)
            {
                throw new InvalidOperationException(reason);
            }
        }

        // 16 random bytes give a 32-character lowercase hex token. Turning the page off or on
        // again keeps the old token, so old links work again once the page is back on.
        string token = current is null || payload.NewLink
            ? Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant()
            : current.Token;
        // The store directory is created first, so the first save for a profile can write its
        // file.
        Directory.CreateDirectory(context.Store.Directory);
        await _playerPageJson.WriteAsync(
            Path.Combine(context.Store.Directory, PlayerPageFileName), new ModPlayerPageDocument(payload.Enabled, token), cancellationToken).ConfigureAwait(false);
        // The caller gets the whole mod state again, including the saved page setting.
        return await GetAsync(payload.ProfileId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The one <c>.mrpack</c> players install, built from what Modrinth gives those hashes: the file, the
    /// address its bytes are served from and the hashes that let both sides check it.
    /// </summary>
    public async Task<ServerModClientPackResult> BuildClientPackAsync(
        Guid profileId, CancellationToken cancellationToken, IOperationSteps? steps = null)
    {
        steps?.Report(1, "Reading the mod list…");
        ModContext context = await ResolveAsync(profileId, cancellationToken).ConfigureAwait(false);
        // Besides the checks, the pattern binds the loader version and key that the pack build
        // below needs.
        if (context.Declaration.PlayerDownloads != GameAdapterModPlayerDownloads.ClientPack
            || context.Declaration.Source.LoaderVersion is not { } loaderVersion
            || GameAdapterPackageV2Codec.ModrinthClientPackDependencyKey(context.Declaration.Source.Loader) is not { } loaderKey)
        {
            throw new InvalidOperationException(
                "This game has no client pack. Players get its mods as the Mods players need section says.");
        }

        // This one read gives both the generation used for the cache and the mods packed.
        ModSetDocument set = await context.Store.ReadSetAsync(cancellationToken).ConfigureAwait(false);

        // The pack is rebuilt only when the list changes, which the generation says without looking.
        if (_clientPacks.TryGetValue(profileId, out (long Generation, ServerModClientPackResult Pack) cached)
            && cached.Generation == set.Generation)
        {
            // A cached pack still reports step 3, so progress ends on the same step as a fresh
            // build.
            steps?.Report(3, "Writing the client pack…");
            return cached.Pack;
        }

        // Only enabled Modrinth mods that players need go into the pack.
        ModSetEntry[] mods = [.. set.Mods.Where(mod => mod.Enabled && mod.Source == ModSourceKind.Modrinth
            && ModrinthClientPack.IsForPlayers(mod.ClientSide))];
        // An empty selection is a refusal, not an empty pack.
        if (mods.Length == 0)
        {
            throw new InvalidOperationException("Players need no extra mods for this server, so there is no client pack to make.");
        }

        steps?.Report(2, "Looking up files on Modrinth…");
        // All hashes go in one lookup.
        IReadOnlyDictionary<string, ModrinthVersion> byHash = await _api
            .LookupHashesAsync([.. mods.Select(mod => mod.Sha512)], cancellationToken).ConfigureAwait(false);
        var files = new List<ModrinthClientPackFile>(mods.Length);
        foreach (ModSetEntry mod in mods)
        {
            // A version can hold several files, so the file is matched by this mod's own SHA-512.
            ModrinthFile? file = byHash.TryGetValue(mod.Sha512, out ModrinthVersion? version)
                ? version.Files.FirstOrDefault(candidate => candidate.Sha512 == mod.Sha512)
                : null;
            string? sha1 = file?.Sha1;
            // A null here covers both an unknown hash and a version without the matching file.
            if (sha1 is null)
            {
                // Without Modrinth's file there is nothing players could download.
                throw new InvalidOperationException(
                    $"Modrinth no longer lists {mod.Title} {mod.VersionNumber}, so players could not download it. Update or remove it first.");
            }

            files.Add(new ModrinthClientPackFile(
                mod.FileName, file!.Url!, sha1, mod.Sha512, mod.Size, mod.ClientSide, mod.ServerSide));
        }

        steps?.Report(3, "Writing the client pack…");
        // The generation is the pack's version, written in invariant digits. Generation 42 becomes
        // "42".
        byte[] bytes = ModrinthClientPack.Build(
            context.Profile.DisplayName + " (players)",
            set.Generation.ToString(System.Globalization.CultureInfo.InvariantCulture),
            context.Declaration.Source.GameVersion ?? throw new InvalidOperationException("The game package names no game version."),
            loaderKey,
            loaderVersion,
            files);
        var result = new ServerModClientPackResult(
            profileId, ModrinthClientPack.FileNameFor(context.Profile.DisplayName), bytes, files.Count);
        // Each profile holds one cached pack, and a newer generation replaces it.
        _clientPacks[profileId] = (set.Generation, result);
        return result;
    }

    /// <summary>
    /// The cached pack for this version of the list, or nothing. Without one, the build starts once in the
    /// background, so the caller never waits for the download.
    /// </summary>
    internal ServerModClientPackResult? CachedClientPackOrStartBuild(
        Guid profileId, long generation, bool retryIfUnreachable = false)
    {
        if (_clientPacks.TryGetValue(profileId, out (long Generation, ServerModClientPackResult Pack) cached)
            && cached.Generation == generation)
        {
            return cached.Pack;
        }

        // The same generation here means a build is running or has ended for this list. A retry is
        // allowed only when that build failed with no refusal.
        if (_clientPackBuilds.TryGetValue(profileId, out long started) && started == generation)
        {
            // A build for this list has already started. Only a build that failed without a refusal, such
            // as an unreachable source, is started again, and only when a retry is asked for.
            if (!retryIfUnreachable
                || !_clientPackFailures.TryGetValue(profileId, out (long Generation, string? Refusal) failed)
                || failed.Generation != generation
                || failed.Refusal is not null)
            {
                return null;
            }
        }

        // The last failure is cleared before the new build, so ClientPackRefusal shows nothing
        // while it runs.
        _clientPackFailures.TryRemove(profileId, out _);
        // The generation is recorded before the task starts, so another call for the same list
        // returns null instead of starting a second build.
        _clientPackBuilds[profileId] = generation;
        _ = Task.Run(async () =>
        {
            try
            {
                // The build runs with no token because it outlives the call that started it.
                await BuildClientPackAsync(profileId, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception) when (
                exception is InvalidOperationException or HttpRequestException or IOException or InvalidDataException
                    or TaskCanceledException or JsonException)
            {
                // A list that cannot be packed for players keeps the reason; other failures keep none.
                _clientPackFailures[profileId] = (generation, exception is InvalidOperationException ? exception.Message : null);
                _logger.LogInformation(exception, "The client pack for server {ProfileId} could not be made", profileId);
            }
        });
        return null;
    }

    /// <summary>
    /// Why the client pack for this version of the list could not be made, when a build for this version
    /// has already failed with a reason. Null while it has not failed or has not been tried.
    /// </summary>
    internal string? ClientPackRefusal(Guid profileId, long generation) =>
        _clientPackFailures.TryGetValue(profileId, out (long Generation, string? Refusal) failure) && failure.Generation == generation
            ? failure.Refusal
            : null;

    /// <summary>
    /// The going token and the page, for the server's players. Null when the arrangement does not apply
    /// or the page is off.
    /// </summary>
    internal async Task<(string Token, ServerModsResult Mods)?> GetPlayerPageAsync(Guid profileId, CancellationToken cancellationToken)
    {
        ModContext context;
        try
        {
            context = await ResolveAsync(profileId, cancellationToken).ConfigureAwait(false);
        }
        catch (NotSupportedException)
        {
            // A profile ResolveAsync does not support has no page. Other failures pass through.
            return null;
        }

        ModPlayerPageDocument? page = await ReadPlayerPageAsync(context, cancellationToken).ConfigureAwait(false);
        if (page is not { Enabled: true })
        {
            return null;
        }

        string token = page.Token;
        ServerModsResult mods = await GetAsync(profileId, cancellationToken).ConfigureAwait(false);
        return (token, mods);
    }

    /// <summary>
    /// The Steam Workshop client, or an error when this build has none.
    /// </summary>
    private ISteamWorkshopApi Workshop =>
        _workshop ?? throw new InvalidOperationException(
            "Steam Workshop lookups are not available in this Peldedex.");

    /// <summary>
    /// A package without a Workshop app makes every lookup, list and add that needs it fail here.
    /// </summary>
    private long WorkshopAppId(ModContext context) =>
        context.Declaration.Source.WorkshopAppId
        ?? throw new InvalidDataException("The package declares no Workshop app.");

    /// <summary>
    /// Pasted Workshop links or plain numeric IDs. A link to a collection is expanded one level into its
    /// children. The result stays suggestions: Add still checks each item and skips the ones it cannot add.
    /// </summary>
    private async Task<ServerModSearchResult> LookUpWorkshopAsync(
        ModContext context, string query, HashSet<string> installed, HashSet<string> staged, CancellationToken cancellationToken)
    {
        IReadOnlyList<string> references = SplitReferences(query);
        if (references.Count == 0)
        {
            throw new InvalidOperationException(
                "Paste a Steam Workshop link (steamcommunity.com/sharedfiles/filedetails/?id=…) or an item or collection ID.");
        }

        (IReadOnlyList<string> ids, string? collectionId) = await ExpandReferencesAsync(references, cancellationToken).ConfigureAwait(false);
        Dictionary<string, SteamWorkshopItem> items = await GetWorkshopItemsAsync(ids, cancellationToken).ConfigureAwait(false);
        long appId = WorkshopAppId(context);
        // Every ID keeps a row in the order given, even one Steam does not show, so the picker can
        // say why.
        ServerModSearchItem[] shown = [.. ids.Select(id =>
        {
            items.TryGetValue(id, out SteamWorkshopItem? item);
            // A missing item is reported first, then one for another game, then a banned one. Only
            // the first problem that applies is shown.
            string? problem = item is null ? "Steam does not show this item (private, removed or not a Workshop item)."
                : item.ConsumerAppId != appId ? "This Workshop item is for another game."
                : item.Banned ? "Steam has banned this item."
                : null;
            return new ServerModSearchItem(
                id, id,
                item?.Title ?? "Workshop item " + id,
                item?.Description ?? string.Empty,
                ModSideRequirement.Unknown, ModSideRequirement.Unknown, item?.Subscriptions ?? 0L,
                installed.Contains(id), staged.Contains(id),
                problem,
                ProjectUrl(ModSourceKind.SteamWorkshop, id),
                item?.UpdatedAtUtc,
                item is null ? null : ["Check the Workshop page for items this one requires."]);
        })];

        return new ServerModSearchResult(context.Profile.Id, query, shown, ServerModSearchKind.Mods, collectionId);
    }

    /// <summary>
    /// The mod directory behind popular lists and search, or an error when this build has none.
    /// </summary>
    private IModDirectoryApi ModDirectory =>
        _directory ?? throw new InvalidOperationException("Peldedex's mod directory is not available in this Peldedex.");

    /// <summary>
    /// True when the search text is only Workshop references (URL or id, space or comma separated) — those
    /// belong to the reference lookup rather than the directory.
    /// </summary>
    private static bool IsOnlyReferences(string text) =>
        text.Split([' ', ',', ';', '\n', '\r', '\t'], StringSplitOptions.RemoveEmptyEntries)
            .All(token => SteamWorkshopApiClient.ParseItemReference(token) is not null);

    /// <summary>
    /// A directory call that could not be answered says so in the console's own words; a cancellation the
    /// caller asked for passes through unchanged.
    /// </summary>
    private static async Task<T> FromDirectoryAsync<T>(Func<Task<T>> call, CancellationToken cancellationToken)
    {
        try
        {
            return await call().ConfigureAwait(false);
        }
        catch (Exception exception) when (
            exception is HttpRequestException or JsonException or InvalidDataException
            || exception is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // A TaskCanceledException the caller did not ask for, such as an HTTP timeout, counts
            // as the directory not answering. The caller's own cancellation is not caught.
            throw new InvalidOperationException(
                "Peldedex's mod list on peldedex.ca did not answer, so popular lists and search are unavailable " +
                "right now. You can still paste a mod's link or ID. (" + exception.Message + ")", exception);
        }
    }

    private async Task<ServerModSearchResult> ListWorkshopAsync(
        ModContext context, SearchServerModsPayload payload, HashSet<string> installed, HashSet<string> staged, CancellationToken cancellationToken)
    {
        IReadOnlyList<ModDirectoryItem> items = await ModDirectory
            .ListWorkshopAsync(WorkshopAppId(context), payload.Query, payload.Sort, cancellationToken).ConfigureAwait(false);
        return new ServerModSearchResult(context.Profile.Id, payload.Query, [.. items.Select(item =>
        {
            var hints = new List<string>();
            if (item.RequiredIds.Count > 0)
            {
                hints.Add($"Needs {item.RequiredIds.Count} other Workshop item(s); Peldedex adds them");
            }

            return new ServerModSearchItem(
                item.Id, item.Id, item.Title, item.Summary,
                ModSideRequirement.Unknown, ModSideRequirement.Unknown, item.Popularity,
                installed.Contains(item.Id), staged.Contains(item.Id),
                item.AppId is null || item.AppId == WorkshopAppId(context) ? null : "This Workshop item is for another game.",
                ProjectUrl(ModSourceKind.SteamWorkshop, item.Id),
                item.UpdatedAtUtc,
                hints.Count == 0 ? null : hints);
        })], payload.Kind);
    }

    private async Task<ServerModSearchResult> ListCurseForgeAsync(
        ModContext context, SearchServerModsPayload payload, HashSet<string> installed, HashSet<string> staged, CancellationToken cancellationToken)
    {
        IReadOnlyList<ModDirectoryItem> items = await ModDirectory
            .ListCurseForgeAsync(payload.Query, payload.Sort, cancellationToken).ConfigureAwait(false);
        return new ServerModSearchResult(context.Profile.Id, payload.Query, [.. items.Select(item =>
            new ServerModSearchItem(
                item.Id, item.Id, item.Title, item.Summary,
                ModSideRequirement.Unknown, ModSideRequirement.Unknown, item.Popularity,
                installed.Contains(item.Id), staged.Contains(item.Id), null,
                ProjectUrl(ModSourceKind.CurseForge, item.Id),
                item.UpdatedAtUtc,
                item.Crossplay == false ? ["PC only: console players can't join with it"] : null))], payload.Kind);
    }

    /// <summary>
    /// Required-item links from the mod directory, asked 50 at a time. Empty when there is no directory
    /// or it could not be reached.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, IReadOnlyList<string>>> WorkshopRequirementsAsync(
        long appId, IReadOnlyList<string> ids, CancellationToken cancellationToken)
    {
        // No directory or no IDs means no call at all.
        if (_directory is null || ids.Count == 0)
        {
            return new Dictionary<string, IReadOnlyList<string>>();
        }

        try
        {
            var result = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
            // Batches of 50. For example, 120 IDs make three calls of 50, 50 and 20.
            foreach (string[] chunk in ids.Chunk(50))
            {
                foreach (ModDirectoryItem item in await _directory.GetWorkshopItemsAsync(appId, chunk, cancellationToken).ConfigureAwait(false))
                {
                    if (item.RequiredIds.Count > 0)
                    {
                        // Only items that need something are kept, so a missing key means no known
                        // requirement.
                        result[item.Id] = item.RequiredIds;
                    }
                }
            }

            return result;
        }
        catch (Exception exception) when (
            exception is HttpRequestException or JsonException or InvalidDataException or TaskCanceledException)
        {
            // Requirements are a hint for the picker; the add still checks Steam per item.
            _logger.LogInformation(exception, "The mod directory could not list required Workshop items");
            return new Dictionary<string, IReadOnlyList<string>>();
        }
    }

    private async Task<IReadOnlyList<ModSetEntry>> AddWorkshopAsync(
        ModContext context, IReadOnlyList<ModSetEntry> current, string reference, CancellationToken cancellationToken)
    {
        if (context.Provider != GameAdapterModSourceProviderKind.SteamWorkshop)
        {
            throw new ModPlanningException("This game's mods do not come from the Steam Workshop.");
        }

        IReadOnlyList<string> references = SplitReferences(reference);
        if (references.Count == 0)
        {
            throw new ModPlanningException("That is not a Steam Workshop link or ID.");
        }

        (IReadOnlyList<string> picked, string? collectionId) = await ExpandReferencesAsync(references, cancellationToken).ConfigureAwait(false);
        long appId = WorkshopAppId(context);

        // Items the picks require, as the mod directory names them, are added too, up to two rounds deep.
        // The ones that cannot be added are skipped below.
        var ids = picked.ToList();
        var dependencies = new List<string>();
        // Round 0 finds what the picks need and round 1 what those need. Needs found after that
        // are not followed. The loop stops early once a round adds nothing.
        for (int round = 0; round < 2; round++)
        {
            IReadOnlyDictionary<string, IReadOnlyList<string>> requirements =
                await WorkshopRequirementsAsync(appId, [.. ids.Where(id => current.All(mod => mod.ProjectId != id))], cancellationToken).ConfigureAwait(false);
            bool added = false;
            foreach ((string id, IReadOnlyList<string> needs) in requirements)
            {
                foreach (string need in needs.Where(need => !ids.Contains(need) && current.All(mod => mod.ProjectId != need)))
                {
                    // Each requirement goes in just before the item that needs it, so requirements
                    // come first in the list. If A needs B, [A] becomes [B, A]. The Contains check
                    // stops two items that need the same one from adding it twice.
                    ids.Insert(ids.IndexOf(id), need);
                    dependencies.Add(need);
                    added = true;
                }
            }

            if (!added)
            {
                break;
            }
        }

        // This cap counts expanded collections and added requirements, before any details are
        // read.
        if (ids.Count > 200)
        {
            throw new ModPlanningException("That is more than 200 items.");
        }

        // One batched details read for the whole list.
        Dictionary<string, SteamWorkshopItem> items = await GetWorkshopItemsAsync(ids, cancellationToken).ConfigureAwait(false);

        var list = current.ToList();
        var noGrants = new List<string>();
        foreach (string id in ids)
        {
            // This check uses the growing list, so an ID given twice is added once.
            if (list.Any(mod => mod.ProjectId == id))
            {
                continue;
            }

            if (!items.TryGetValue(id, out SteamWorkshopItem? item) || item.ConsumerAppId != appId || item.Banned)
            {
                noGrants.Add(id);
                continue;
            }

            // A Workshop item has no file hash here; its update time stands in for the version.
            list.Add(new ModSetEntry
            {
                Source = ModSourceKind.SteamWorkshop,
                ProjectId = id,
                Slug = id,
                Title = item.Title,
                VersionId = item.UpdatedAtUtc.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture),
                VersionNumber = item.UpdatedAtUtc.UtcDateTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                FileName = id,
                Sha512 = string.Empty,
                Size = 0,
                ClientSide = ModSideRequirement.Unknown,
                ServerSide = ModSideRequirement.Unknown,
                AddedAsDependency = dependencies.Contains(id),
                CollectionId = collectionId is not null && picked.Contains(id) ? collectionId : null,
            });
        }

        if (list.Count == current.Count)
        {
            // When none of the items could be added, the message speaks of blocked items as soon
            // as any were skipped, even if others were already in the list.
            throw new ModPlanningException(noGrants.Count > 0
                ? "None of those items can be added: they are private, removed, banned or for another game."
                : "Those items are already in the list.");
        }

        // This cap counts the whole list, current mods plus the new ones.
        if (list.Count > 200)
        {
            throw new ModPlanningException("A server can have at most 200 mods.");
        }

        if (noGrants.Count > 0)
        {
            // The count covers every skipped item, but at most five IDs are named. Eight skipped
            // items give "Skipped 8 item(s)…" and five IDs.
            _lastMessage[context.Profile.Id] = $"Skipped {noGrants.Count} item(s) that are private, removed, banned or for another game: {string.Join(", ", noGrants.Take(5))}.";
        }

        return list;
    }
}
