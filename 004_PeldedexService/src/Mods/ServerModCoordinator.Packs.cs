/*
 * Stages Minecraft mod packs, either the newest Modrinth pack version or an imported server pack,
 * and plans and applies the pack's default config files. Pack archives are downloaded into the
 * content store, scanned, and every mod inside is matched by SHA-512 against Modrinth before any
 * mod entry is built. BuildPackStageAsync returns the pack's mods merged with the user's own mods
 * plus a single pack record. PlanConfig compares installed and staged config defaults with the
 * files on disk, and ApplyConfigPlanAsync carries out that plan under the declared config folders.
 * The file also holds the player page token check and reader.
 */
using System.IO.Compression;
using Peldedex.Core.Ipc;
using Peldedex.Core.Mods;
using Peldedex.Core.Packages;
using Peldedex.Core.Persistence;
using Peldedex.Service.Hosting;

namespace Peldedex.Service.Mods;

internal sealed partial class ServerModCoordinator : PeriodicWorker
{
    /// <summary>
    /// Asks Modrinth for versions matching the declared game version and loader, then filters the
    /// results again by exact ordinal match and keeps only versions that have a usable pack file.
    /// The newest release by publish time wins; if there is no release, the newest beta is used.
    /// Versions of any other type are never chosen.
    /// </summary>
    private async Task<ModrinthVersion> FindNewestPackVersionAsync(
        ModContext context,
        string packProjectId,
        CancellationToken cancellationToken)
    {
        var planner = context.RequirePlanner();
        var versions = (await _api.GetProjectVersionsAsync(
            packProjectId,
            context.Declaration.Source.GameVersion,
            context.Declaration.Source.Loader,
            cancellationToken).ConfigureAwait(false))
            .Where(version => version.GameVersions.Contains(context.Declaration.Source.GameVersion, StringComparer.Ordinal)
                && version.Loaders.Contains(context.Declaration.Source.Loader, StringComparer.Ordinal)
                && PackFile(version) is not null)
            .ToArray();
        return versions.Where(version => version.VersionType == "release").MaxBy(version => version.PublishedAtUtc)
            ?? versions.Where(version => version.VersionType == "beta").MaxBy(version => version.PublishedAtUtc);
    }

    private static ModrinthFile? PackFile(ModrinthVersion version)
    {
        // Only .mrpack files with a known size between 1 byte and MaximumPackArchiveBytes count.
        // The primary file is preferred; otherwise a file is used only when it is the sole
        // candidate, so two non-primary packs give null.
        var packs = version.Files.Where(file => file.FileName.EndsWith(".mrpack", StringComparison.OrdinalIgnoreCase)
            && file.Size is > 0 and <= MaximumPackArchiveBytes).ToArray();
        return packs.FirstOrDefault(file => file.Primary) ?? (packs.Length == 1 ? packs[0] : null);
    }

    private async Task<(IReadOnlyList<ModSetEntry> Mods, IReadOnlyList<ModPackRecord> Packs)>
        StageModrinthPackAsync(
            ModContext context,
            IReadOnlyList<ModSetEntry> current,
            IReadOnlyList<ModPackRecord> currentPacks,
            string projectId,
            CancellationToken cancellationToken)
    {
        var planner = context.RequirePlanner();
        var project = (await _api.GetProjectsAsync([projectId], cancellationToken).ConfigureAwait(false))
            .SingleOrDefault()
            ?? throw new ModPlanningException("Modrinth has no such mod pack.");
        var version = await FindNewestPackVersionAsync(context, project.Id, cancellationToken).ConfigureAwait(false)
            ?? throw new ModPlanningException(
                $"{project.Title} has no version for Minecraft " +
                $"{context.Declaration.Source.GameVersion} on {context.Declaration.LoaderDisplayName}.");
        // Only the first current pack is compared, and a matching version id stops the stage with
        // an error instead of reinstalling the same version.
        var existing = currentPacks.FirstOrDefault();
        if (existing is not null && existing.VersionId == version.Id)
        {
            throw new ModPlanningException(project.Title + " " + version.VersionNumber + " is already installed.");
        }
        // The null-forgiving operator holds because FindNewestPackVersionAsync keeps only versions
        // for which PackFile returns a file.
        var file = PackFile(version)!;
        var source = await _api.OpenDownloadAsync(file, cancellationToken).ConfigureAwait(false);
        await using (source)
        {
            // The archive is stored under its SHA-512 with the pack size cap, and the scan below
            // then reads it back from the content store path.
            await _content.AddAsync(source, file.Sha512, file.Size, cancellationToken,
                MaximumPackArchiveBytes).ConfigureAwait(false);
        }
        var scan = await ScanPackAsync(context, _content.GetPath(file.Sha512), cancellationToken).ConfigureAwait(false);
        // The pack id is derived from the project id, so "AbC123" becomes "mr-abc123", and
        // reinstalling the same project keeps the same pack id.
        var id = "mr-" + project.Id.ToLowerInvariant();
        var record = new ModPackRecord
        {
            Id = id,
            Origin = ModPackOrigin.ModrinthPack,
            Title = project.Title,
            VersionNumber = version.VersionNumber,
            ProjectId = project.Id,
            VersionId = version.Id,
            Slug = project.Slug,
            ArchiveSha512 = file.Sha512,
            ArchiveSize = file.Size
        };
        return await BuildPackStageAsync(context, current, record, scan, _content.GetPath(file.Sha512), cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<ServerModsResult> ImportServerPackAsync(
        ImportServerModPackPayload payload,
        CancellationToken cancellationToken)
    {
        var context = await ResolveAsync(payload.ProfileId, cancellationToken).ConfigureAwait(false);
        // Only Modrinth-sourced profiles that deploy mods into a folder can take a server pack;
        // any other profile is rejected before any work is done.
        if (!context.IsModrinth || context.Declaration.Deployment != GameAdapterModDeploymentKind.Folder)
        {
            throw new InvalidOperationException("Server packs are for Minecraft servers.");
        }
        // The pack is read and staged before the mod set is projected.
        await FromSourceAsync<bool>(async () =>
        {
            return await new PackImport { owner = this, payload = payload, context = context, cancellationToken = cancellationToken }.RunAsync().ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
        // The result comes from projecting the profile after the import has finished.
        return await ProjectAsync(context, cancellationToken).ConfigureAwait(false);
    }

    private async Task<ModPackScan> ScanPackAsync(
        ModContext context,
        string archive,
        CancellationToken cancellationToken)
    {
        // Both the unpack folder and the config roots come from PackLayout, so config files in the
        // archive are matched to indexes in the declaration's config list.
        var (folder, configRoots) = PackLayout(context);
        ModPackScan scan;
        try
        {
            scan = await ModPackArchive.ScanAsync(
                archive,
                folder,
                context.Declaration.FileExtension,
                configRoots,
                cancellationToken).ConfigureAwait(false);
        }
        catch (InvalidDataException exception)
        {
            // Archive format errors are rethrown as planning errors so that the message reaches
            // the user.
            throw new ModPlanningException(exception.Message);
        }
        // A loader or game version that the pack does not state is not checked; only a stated
        // value that differs stops the scan.
        if (scan.Loader is not null
            && !string.Equals(scan.Loader, context.Declaration.Source.Loader, StringComparison.Ordinal))
        {
            throw new ModPlanningException(
                $"This pack is made for {LoaderName(scan.Loader)}{(scan.LoaderVersion is null ? "" : " " + scan.LoaderVersion)}" +
                $"{(scan.GameVersion is null ? "" : " on Minecraft " + scan.GameVersion)}. Peldedex runs this " +
                $"server on {context.Declaration.LoaderDisplayName} for Minecraft {context.Declaration.Source.GameVersion}, " +
                $"and has no package for that loader yet.");
        }
        if (scan.GameVersion is not null
            && !string.Equals(scan.GameVersion, context.Declaration.Source.GameVersion, StringComparison.Ordinal))
        {
            throw new ModPlanningException(
                $"This pack is made for Minecraft {scan.GameVersion}. This server runs Minecraft " +
                $"{context.Declaration.Source.GameVersion}.");
        }
        // A pack that is otherwise valid but contains no files of the declared mod extension is
        // rejected.
        if (scan.Mods.Count == 0)
        {
            throw new ModPlanningException("Peldedex found no mods in this pack.");
        }
        return scan;
    }

    /// <summary>
    /// Known loader ids get a display name for messages, and any other id is shown as given.
    /// </summary>
    private static string LoaderName(string loader) => loader switch
    {
        "neoforge" => "NeoForge",
        "forge" => "Forge",
        "fabric" => "Fabric",
        "quilt" => "Quilt",
        _ => loader
    };

    private static (string Folder, IReadOnlyList<string> ConfigRoots) PackLayout(ModContext context)
    {
        var declaration = context.Declaration;
        // Config roots are declared as paths within the game's folder; a pack stores them relative to
        // the folder it unpacks into, which is one level up.
        var gameFolder = declaration.ContentRelativePath[..declaration.ContentRelativePath.LastIndexOf('/')];
        var configRoots = declaration.ConfigRelativePaths.Select(path =>
            path.StartsWith(gameFolder + "/", StringComparison.Ordinal) ? path[(gameFolder.Length + 1)..] : null)
            .ToArray();
        return (declaration.ContentRelativePath[(declaration.ContentRelativePath.LastIndexOf('/') + 1)..],
            configRoots!)!;
    }

    private async Task<(IReadOnlyList<ModSetEntry> Mods, IReadOnlyList<ModPackRecord> Packs)> BuildPackStageAsync(
        ModContext context,
        IReadOnlyList<ModSetEntry> current,
        ModPackRecord record,
        ModPackScan scan,
        string archive,
        CancellationToken cancellationToken)
    {
        var planner = context.RequirePlanner();
        // All mod hashes are looked up in one request, and any hash that Modrinth does not know
        // stops the whole stage before anything is copied. The message lists at most eight file
        // names.
        var hashes = scan.Mods.Select(mod => mod.Sha512).ToArray();
        var known = await _api.LookupHashesAsync(hashes, cancellationToken).ConfigureAwait(false);
        var unverified = scan.Mods.Where(mod => !known.ContainsKey(mod.Sha512)).Select(mod => mod.FileName).ToArray();
        if (unverified.Length != 0)
        {
            throw new ModPlanningException(
                $"{unverified.Length} mod file(s) in this pack are not on Modrinth, so Peldedex cannot check where they came from: " +
                string.Join(", ", unverified.Take(8)) + (unverified.Length > 8 ? ", …" : string.Empty) +
                ". Nothing was installed.");
        }
        // Indexing known is safe here because the check above has already confirmed that every
        // hash is present.
        var wrongLoader = scan.Mods.Where(mod => !known[mod.Sha512].Loaders.Contains(
            context.Declaration.Source.Loader, StringComparer.Ordinal)).Select(mod => mod.FileName).ToArray();
        if (wrongLoader.Length != 0)
        {
            throw new ModPlanningException(
                $"These mods are not made for {context.Declaration.LoaderDisplayName}: " +
                string.Join(", ", wrongLoader.Take(8)) + ". Nothing was installed.");
        }
        // Projects are fetched once for the distinct project ids, and a project missing from the
        // reply is reported per file inside the loop.
        var projects = (await _api.GetProjectsAsync(
            known.Values.Select(version => version.ProjectId).Distinct(StringComparer.Ordinal).ToArray(),
            cancellationToken).ConfigureAwait(false)).ToDictionary(project => project.Id, StringComparer.Ordinal);
        var packMods = new List<ModSetEntry>();
        using (var zip = ModPackArchive.OpenZip(archive))
        {
            foreach (var candidate in scan.Mods)
            {
                var version = known[candidate.Sha512];
                if (!projects.TryGetValue(version.ProjectId, out var project))
                {
                    throw new ModPlanningException("Modrinth no longer lists the project for " + candidate.FileName + ".");
                }
                // Two files that resolve to the same Modrinth project are rejected instead of
                // being installed side by side.
                if (packMods.Any(mod => mod.ProjectId == project.Id))
                {
                    throw new ModPlanningException("The pack includes " + project.Title + " twice.");
                }
                // The version's file list is searched for the same SHA-512, so the download URL
                // recorded on the entry is the file that was actually verified.
                var file = version.Files.First(m => m.Sha512 == candidate.Sha512);
                // Bytes are copied from the zip only when the scan gave an archive path that still
                // exists in the zip, with each file capped at 128 MiB. Otherwise the entry relies
                // on its DownloadUrl.
                if (candidate.ArchivePath is { } path && zip.GetEntry(path) is { } entry)
                {
                    await using var source = entry.Open();
                    await _content.AddAsync(source, candidate.Sha512, candidate.Size, cancellationToken,
                        128L * 1024 * 1024).ConfigureAwait(false);
                }
                // Pack mods are marked with the pack id, and their required and incompatible lists
                // are emptied.
                packMods.Add(planner.CreateEntry(project, version, asDependency: false) with
                {
                    FileName = candidate.FileName,
                    Sha512 = candidate.Sha512,
                    Size = candidate.Size,
                    DownloadUrl = file.Url,
                    PackId = record.Id,
                    RequiredProjectIds = [],
                    IncompatibleProjectIds = []
                });
            }
            var configs = new List<ModPackConfigFile>();
            foreach (var config in scan.Configs)
            {
                // Zero-byte config files are not put in the store; ApplyConfigPlanAsync writes
                // them as empty files directly from their recorded size.
                if (config.Size > 0)
                {
                    await using var source = zip.GetEntry(config.ArchivePath)!.Open();
                    await _content.AddAsync(source, config.Sha512, config.Size, cancellationToken,
                        128L * 1024 * 1024).ConfigureAwait(false);
                }
                configs.Add(new ModPackConfigFile
                {
                    RelativePath = config.RelativePath,
                    ConfigRootIndex = config.ConfigRootIndex,
                    Sha512 = config.Sha512,
                    Size = config.Size
                });
            }
            // The record gets the config defaults and the scan's ignored-path summary while the
            // zip is still open.
            record = record with
            {
                ConfigDefaults = configs,
                IgnoredPaths = scan.IgnoredExamples,
                IgnoredCount = scan.IgnoredCount
            };
        }
        // Every mod from an earlier pack (PackId set) is dropped. A user-added mod is kept only if
        // no pack mod shares its project id or its file name, compared case-insensitively.
        var kept = current.Where(mod => mod.PackId is null
            && packMods.All(packMod => packMod.ProjectId != mod.ProjectId
                && !packMod.FileName.Equals(mod.FileName, StringComparison.OrdinalIgnoreCase))).ToList();
        // Pack mods come first. The 200-mod limit is checked on the merged list, so 180 pack mods
        // plus 25 kept mods fails.
        var mods = packMods.Concat(kept).ToArray();
        if (mods.Length > 200)
        {
            throw new ModPlanningException("A server can have at most 200 mods.");
        }
        return (mods, [record]);
    }

    /// <summary>
    /// When nothing is staged the plan is empty. Otherwise each distinct config key from installed
    /// and staged defaults is hashed on disk once, and the hashes are passed to
    /// ModPackConfigMerge.Plan along with the user's saved choices.
    /// </summary>
    private IReadOnlyList<ModConfigMergeItem> PlanConfig(ModContext context, ModSetDocument set)
    {
        if (set.StagedPacks is null)
        {
            return [];
        }
        var installed = set.Packs.SelectMany(pack => pack.ConfigDefaults).ToArray();
        var staged = set.StagedPacks.SelectMany(pack => pack.ConfigDefaults).ToArray();
        var currentHashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in installed.Concat(staged))
        {
            var path = ModPackConfigMerge.KeyOf(file.ConfigRootIndex, file.RelativePath);
            // Keys are compared case-insensitively, so a file listed by both the installed and the
            // staged pack is hashed only once. Files that do not exist on disk get no hash entry.
            if (!currentHashes.ContainsKey(path))
            {
                var location = ConfigFilePath(context, file);
                if (File.Exists(location))
                {
                    // The hash is awaited synchronously because this method is not async.
                    currentHashes[path] = ModContentStore.HashFileAsync(location, CancellationToken.None)
                        .GetAwaiter().GetResult();
                }
            }
        }
        return ModPackConfigMerge.Plan(installed, staged, currentHashes, set.ConfigChoices);
    }

    private static string ConfigFilePath(ModContext context, ModPackConfigFile file)
    {
        // The root index must name a config path that this context declares; an out-of-range index
        // is treated as bad pack data.
        if (file.ConfigRootIndex < 0 || file.ConfigRootIndex >= context.ConfigPaths.Count)
        {
            throw new InvalidDataException("A pack config file points at a config folder this package does not declare.");
        }
        var root = Path.GetFullPath(context.ConfigPaths[file.ConfigRootIndex].FullPath);
        var path = Path.GetFullPath(Path.Combine(root, file.RelativePath.Replace('/', Path.DirectorySeparatorChar)));
        // The separator is appended so that a root of ".../config" does not accept
        // ".../config2/x". The root itself is also refused, so only files strictly inside it pass.
        if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("A pack config file points outside its config folder.");
        }
        return path;
    }

    private async Task ApplyConfigPlanAsync(
        ModContext context,
        IReadOnlyList<ModConfigMergeItem> plan,
        CancellationToken cancellationToken)
    {
        foreach (var item in plan)
        {
            // Every item's path is resolved and bounds-checked through ConfigFilePath before it is
            // written or deleted.
            var path = ConfigFilePath(context, new ModPackConfigFile
            {
                RelativePath = item.RelativePath,
                ConfigRootIndex = item.ConfigRootIndex,
                Sha512 = item.NewDefault?.Sha512 ?? new string('0', 128)
            });
            switch (item.Action)
            {
                case ModConfigMergeAction.TakeNew:
                    var file = item.NewDefault!;
                    // A zero-size default is written as an empty file after creating its folder,
                    // because zero-size configs are never placed in the content store.
                    if (file.Size == 0)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                        await File.WriteAllBytesAsync(path, [], cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        // Non-empty defaults are copied out of the content store by their hash and
                        // size.
                        await WorkshopBundle.CopyOutAsync(_content, new WorkshopBundleFile(item.RelativePath,
                            file.Size, file.Sha512), path, cancellationToken).ConfigureAwait(false);
                    }
                    break;
                case ModConfigMergeAction.Remove:
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                    break;
                case ModConfigMergeAction.Conflict:
                    // An unresolved conflict stops the apply at that item, and any items handled
                    // before it stay applied.
                    throw new InvalidOperationException(item.RelativePath + " needs your choice before the pack can be applied.");
            }
        }
    }

    internal IPlayerPagePortal? PlayerPagePortal { get; init; }

    /// <summary>
    /// A token is valid only when it is exactly 32 characters of lowercase hexadecimal, so
    /// uppercase letters or any other length fail.
    /// </summary>
    internal static bool IsPlayerPageToken(string? value) =>
        value is { Length: 32 } && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    private async Task<ModPlayerPageDocument?> ReadPlayerPageAsync(ModContext context, CancellationToken cancellationToken)
    {
        var document = await _playerPageJson.ReadAsync<ModPlayerPageDocument>(
            Path.Combine(context.Store.Directory, PlayerPageFileName),
            cancellationToken).ConfigureAwait(false);
        // A stored player page whose token fails the format check is treated the same as a missing
        // file.
        return document is not null && IsPlayerPageToken(document.Token) ? document : null;
    }
}
