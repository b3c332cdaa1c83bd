/*
 * Adds, updates, checks and downloads server mods that come from CurseForge or the Steam Workshop,
 * and expands the references a curator types into Workshop item ids. The update, update-check and
 * download paths all read Steam metadata through GetWorkshopItemsAsync, which batches and
 * deduplicates the ids. Entries are records rebuilt with `with` or spread into new arrays, so each
 * method returns a new list and leaves the one passed in unchanged. A Workshop version id is
 * Steam's update time in Unix seconds. An empty Sha512 with Size 0 marks an entry whose files
 * still have to be fetched.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Peldedex.Core.Activity;
using Peldedex.Core.Configuration;
using Peldedex.Core.Mods;
using Peldedex.Core.Packages;
using Peldedex.Service.Activity;
using Peldedex.Service.Hosting;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Mods;

internal sealed partial class ServerModCoordinator : PeriodicWorker
{
    /// <summary>
    /// Adds the mod a CurseForge project id or page link names. The entry
    /// carries no file hash or size yet; those come with its first download.
    /// </summary>
    private async Task<IReadOnlyList<ModSetEntry>> AddCurseForgeAsync(
        ModContext context,
        IReadOnlyList<ModSetEntry> current,
        string reference,
        CancellationToken cancellationToken)
    {
        // The provider is checked first, so a non-CurseForge game is refused before the reference
        // is parsed at all.
        if (context.Provider != GameAdapterModSourceProviderKind.CurseForge)
        {
            throw new ModPlanningException("This game's mods do not come from CurseForge.");
        }

        // A web page names the project inside its URL, so the pasted
        // address is read too. Anything else must be the project id.
        var typed = reference.Trim();
        // Plain text counts as an id only when ModSetRules.IsNumericId accepts it and it has at
        // most ten characters. An eleven-digit number falls through, and because it does not
        // mention curseforge.com it ends in the error below.
        string? projectId = ModSetRules.IsNumericId(typed) && typed.Length <= 10
            ? typed
            : null;
        // Link parsing runs only on text that mentions curseforge.com, compared without regard to
        // case.
        if (
            projectId is null
            && typed.Contains("curseforge.com", StringComparison.OrdinalIgnoreCase)
        )
        {
            // Match returns the leftmost digit run that sits between separators. For
            // ".../projects/238222" that gives "238222".
            var match = CurseForgeIdInLink.Match(typed);
            if (match.Success)
            {
                projectId = match.Groups[1].Value;
            }
        }
        if (projectId is null)
        {
            // Reached both for text that is not a number and for a CurseForge link that has no
            // numeric segment.
            throw new ModPlanningException(
                "Enter the mod's Project ID. It is shown in the About Project "
                    + "box on the mod's CurseForge page."
            );
        }
        // Duplicates are found by ordinal ProjectId equality alone, whatever the entry's Source.
        if (current.Any(mod => mod.ProjectId == projectId))
        {
            throw new ModPlanningException("That mod is already in the list.");
        }
        // The count is checked before the append, so a list that already holds 200 entries is
        // refused and the list never grows past 200.
        if (current.Count >= 200)
        {
            throw new ModPlanningException(
                $"A server can have at most {200} mods."
            );
        }

        // This fallback title stays when there is no directory, when the lookup throws, or when
        // the reply lacks this id.
        var title = "CurseForge project " + projectId;
        if (_directory is not null)
        {
            // Only the four listed exception types are logged and swallowed, so the mod is still
            // added without a title. Any other exception propagates.
            try
            {
                var options = await _directory!.GetCurseForgeItemsAsync([projectId], cancellationToken).ConfigureAwait(false);
                var found = options.FirstOrDefault(item => item.Id == projectId);
                if (found is not null)
                {
                    title = found.Title;
                }
            }
            catch (Exception error) when (
                error is HttpRequestException or JsonException
                    or InvalidDataException or TaskCanceledException
            )
            {
                _logger.LogInformation(
                    error,
                    "The mod directory could not name CurseForge project {ProjectId}",
                    projectId
                );
            }
        }

        // VersionId "server" and VersionNumber "newest" are fixed placeholders, and the slug and
        // file name reuse the id. Both side requirements start as Optional.
        return [.. current, new ModSetEntry
        {
            Source = ModSourceKind.CurseForge, ProjectId = projectId,
            Slug = projectId, Title = title,
            VersionId = "server", VersionNumber = "newest", FileName = projectId,
            Sha512 = string.Empty, Size = 0,
            ClientSide = ModSideRequirement.Optional,
            ServerSide = ModSideRequirement.Optional,
        }];
    }

    /// <summary>
    /// Points one listed mod at its newest Workshop revision. Steam's
    /// update time in Unix seconds is the version id and its UTC calendar
    /// date is the version number. The hash and size are cleared so the
    /// files are taken again.
    /// </summary>
    private async Task<IReadOnlyList<ModSetEntry>> UpdateWorkshopAsync(
        ModContext context,
        IReadOnlyList<ModSetEntry> current,
        string projectId,
        CancellationToken cancellationToken)
    {
        // Every provider other than CurseForge is treated as Workshop here. The entry's own Source
        // is not checked.
        if (context.Provider == GameAdapterModSourceProviderKind.CurseForge)
        {
            throw new ModPlanningException(
                "ARK: Survival Ascended takes the newest version of every mod each time it starts."
            );
        }
        // FindIndex takes the first entry with this ProjectId.
        var index = current.ToList().FindIndex(a => a.ProjectId == projectId);
        if (index < 0)
        {
            throw new ModPlanningException("That mod is not in the list.");
        }
        var mod = current[index];
        var items = await GetWorkshopItemsAsync([projectId], cancellationToken).ConfigureAwait(false);
        if (!items.TryGetValue(projectId, out var item))
        {
            throw new ModPlanningException("Steam no longer shows " + mod.Title + ".");
        }
        var version = item.UpdatedAtUtc.ToUnixTimeSeconds()
            .ToString(CultureInfo.InvariantCulture);
        // An unchanged version is refused only when the entry already has a hash. An entry that
        // was never downloaded can be re-pointed at the same revision.
        if (version == mod.VersionId && mod.Sha512.Length > 0)
        {
            throw new ModPlanningException(mod.Title + " is already the newest version.");
        }
        // The copy lets the entry at this index be replaced without touching the caller's list.
        var entries = current.ToArray();
        entries[index] = mod with
        {
            Title = item.Title,
            VersionId = version,
            VersionNumber = item.UpdatedAtUtc.UtcDateTime
                .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Sha512 = string.Empty,
            Size = 0,
        };
        return entries;
    }

    /// <summary>
    /// Lists the Workshop mods whose revision on Steam is newer than the
    /// one installed.
    /// </summary>
    private async Task<IReadOnlyList<ModUpdateAvailable>> FindWorkshopUpdatesAsync(
        IReadOnlyList<ModSetEntry> mods,
        CancellationToken cancellationToken)
    {
        // All Workshop ids are fetched together, so one batched lookup serves the whole loop
        // below.
        var ids = mods.Where(mod => mod.Source == ModSourceKind.SteamWorkshop)
            .Select(mod => mod.ProjectId)
            .ToArray();
        var items = await GetWorkshopItemsAsync(ids, cancellationToken).ConfigureAwait(false);
        var updates = new List<ModUpdateAvailable>();
        foreach (var mod in mods.Where(mod => mod.Source == ModSourceKind.SteamWorkshop))
        {
            // An update needs the item in Steam's reply, a VersionId that parses as a long, and a
            // strictly later Steam time. Entries that fail any of these are skipped without an
            // error.
            if (
                items.TryGetValue(mod.ProjectId, out var item)
                && long.TryParse(mod.VersionId, out var installed)
                && item.UpdatedAtUtc.ToUnixTimeSeconds() > installed
            )
            {
                // The new version id has the same Unix-seconds form that UpdateWorkshopAsync
                // stores. The label reads "Workshop" followed by a day, short month name and year.
                updates.Add(new ModUpdateAvailable(
                    mod.ProjectId,
                    item.UpdatedAtUtc.ToUnixTimeSeconds()
                        .ToString(CultureInfo.InvariantCulture),
                    "Workshop " + item.UpdatedAtUtc.UtcDateTime
                        .ToString("d MMM yyyy", CultureInfo.InvariantCulture)
                ));
            }
        }
        return updates;
    }

    private async Task<ModSetEntry?> DownloadWorkshopItemAsync(
        ModContext context,
        ModSetEntry mod,
        Func<string, Task> progress,
        CancellationToken cancellationToken)
    {
        // A missing downloader fails before any network call is made.
        var downloader = _downloader
            ?? throw new InvalidOperationException(
                "Workshop downloads are not available in this Peldedex."
            );
        // Metadata is read again so that an item that was removed, banned, or belongs to another
        // app id is refused before downloading.
        var items = await GetWorkshopItemsAsync([mod.ProjectId], cancellationToken).ConfigureAwait(false);
        if (
            !items.TryGetValue(mod.ProjectId, out var item)
            || item.ConsumerAppId != WorkshopAppId(context)
            || item.Banned
        )
        {
            throw new InvalidOperationException(
                "Steam no longer offers " + mod.Title + " for this game."
            );
        }
        // The downloader returns the hash and size of the files it wrote into _content. The
        // version recorded below comes from the metadata read before the download.
        var (hash, size) = await downloader.DownloadAsync(
            WorkshopAppId(context),
            mod.ProjectId,
            _content,
            progress,
            cancellationToken
        ).ConfigureAwait(false);
        return mod with
        {
            Title = item.Title,
            VersionId = item.UpdatedAtUtc.ToUnixTimeSeconds()
                .ToString(CultureInfo.InvariantCulture),
            VersionNumber = item.UpdatedAtUtc.UtcDateTime
                .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Sha512 = hash,
            Size = size,
        };
    }

    private async Task<Dictionary<string, SteamWorkshopItem>> GetWorkshopItemsAsync(
        IReadOnlyList<string> ids,
        CancellationToken cancellationToken)
    {
        var result = new Dictionary<string, SteamWorkshopItem>(StringComparer.Ordinal);
        // Ids are deduplicated ordinally and sent in groups of at most 100. For example, 250
        // distinct ids become three requests of 100, 100 and 50.
        foreach (var chunk in ids.Distinct(StringComparer.Ordinal).Chunk(100))
        {
            foreach (var item in await Workshop.GetItemsAsync(chunk, cancellationToken).ConfigureAwait(false))
            {
                // Items are keyed by PublishedFileId, so a requested id that Steam does not return
                // is simply absent from the dictionary.
                result[item.PublishedFileId] = item;
            }
        }
        return result;
    }

    /// <summary>
    /// Each reference a curator typed, expanded. A Workshop collection is
    /// replaced by the items it contains, everything else stays as typed
    /// and is looked up afterwards. The collection's own id is returned
    /// only when it was the single reference typed.
    /// </summary>
    private async Task<(IReadOnlyList<string> References, string? CollectionId)>
        ExpandReferencesAsync(
            IReadOnlyList<string> references,
            CancellationToken cancellationToken)
    {
        var ids = new List<string>();
        string? collectionId = null;
        foreach (var reference in references)
        {
            // Each reference is first tried as a collection, and a null reply means it is kept as
            // an ordinary reference. This makes one call per reference, one after another.
            var children = await Workshop.GetCollectionAsync(reference, cancellationToken)
                .ConfigureAwait(false);
            if (children is null)
            {
                // The Contains check keeps first-seen order and drops repeats.
                if (!ids.Contains(reference))
                {
                    ids.Add(reference);
                }
                continue;
            }
            // When several collections are typed, the first one seen is kept.
            collectionId ??= reference;
            // The filter is evaluated lazily against the growing list, so a child repeated within
            // the same collection is also added only once.
            foreach (var child in children.Where(child => !ids.Contains(child)))
            {
                ids.Add(child);
            }
        }
        // The limit applies after expansion, so a single collection with 201 items is refused.
        if (ids.Count > 200)
        {
            throw new ModPlanningException(
                $"That is more than {200} items."
            );
        }
        // For example, typing one collection returns its id, while typing that collection plus
        // another item returns null.
        return (ids, references.Count == 1 ? collectionId : null);
    }

    /// <summary>
    /// Splits on whitespace, commas and semicolons and keeps only the first 50 pieces before
    /// parsing, so pieces that fail to parse still count toward the 50. Pieces that
    /// ParseItemReference rejects are dropped, and the rest are deduplicated ordinally.
    /// </summary>
    private static IReadOnlyList<string> SplitReferences(string text) =>
        [..text.Split([' ', ',', ';', '\n', '\r', '\t'], StringSplitOptions.RemoveEmptyEntries)
            .Take(50)
            .Select(SteamWorkshopApiClient.ParseItemReference)
            .Where(id => id is not null)
            .Select(id => id!)
            .Distinct(StringComparer.Ordinal)];

    /// <summary>
    /// Everything a mod operation needs, resolved once. Only Modrinth
    /// games have a planner, so that is the one place it is required.
    /// </summary>
    private sealed record ModContext(
        ServerProfile Profile,
        GameAdapterModsDefinition Declaration,
        IModDeployment Deployment,
        IReadOnlyList<ModConfigPath> ConfigPaths,
        ModServerStore Store,
        ModSetPlanner? Planner)
    {
        public GameAdapterModSourceProviderKind Provider => Declaration.Source.Provider;

        public bool IsModrinth => Provider == GameAdapterModSourceProviderKind.Modrinth;

        /// <summary>
        /// Operations that work only for Modrinth call this method, and it throws for any game that
        /// has no planner.
        /// </summary>
        public ModSetPlanner RequirePlanner() =>
            Planner ?? throw new ModPlanningException(
                "This game's mods do not come from Modrinth."
            );
    }

    /// <summary>Whether the mods were safe to start the server with.</summary>
    private sealed record StartCheck(
        StartVerdict Verdict,
        string? Failure,
        DateTimeOffset? StartedAtUtc)
    {
        /// <summary>
        /// These two verdicts mean no check actually ran, as opposed to a check that passed or
        /// failed.
        /// </summary>
        public bool NotChecked =>
            Verdict is StartVerdict.NotInstalled or StartVerdict.NothingToCheck;
    }

    internal static readonly TimeSpan CachePruneBusyMinimumAge = TimeSpan.FromMinutes(30);
    internal static readonly TimeSpan CachePruneIdleMinimumAge = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan WatchInterval = TimeSpan.FromSeconds(15);

    /// <summary>
    /// These three step names go into ClientPackChange as its steps.
    /// </summary>
    internal static readonly IReadOnlyList<string> ClientPackSteps =
        ["Read the mod list", "Look up files on Modrinth", "Write the client pack"];

    internal static readonly ProgressedChange ClientPackChange = new(
        "Building the client pack",
        ClientPackSteps,
        null,
        PeldedexActivityOperation.BuildClientPack,
        "Build a client pack",
        "The client pack was built."
    );

    /// <summary>
    /// Matches an id of one to ten digits with no leading zero, bounded by the start or end of the
    /// text or by a URL separator. Matching that takes longer than 200 ms throws
    /// RegexMatchTimeoutException.
    /// </summary>
    private static readonly Regex CurseForgeIdInLink = new(
        // Project pages carry the id as a path segment.
        @"(?:^|[/=?&])([1-9][0-9]{0,9})(?:$|[/?&#])",
        RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(200)
    );
}
