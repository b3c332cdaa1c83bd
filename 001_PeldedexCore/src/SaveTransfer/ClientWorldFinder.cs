/*
 * Turns an adapter's declared save locations into concrete folders on this machine, and then into
 * worlds with file lists, total sizes and latest write times. ResolveFolders maps each location's
 * base to a local folder and splits its relative path. Expand then walks that path one segment at
 * a time, letting token segments match child folders and recording any player folder or Steam id
 * they capture. FindWorlds passes each resolved folder to FindWorldsIn, which reads it according
 * to the world shape: folder worlds go through CollectFolderFiles, and loose files go through
 * GroupFileWorlds. Links are refused or skipped, and listings are sorted case-insensitively so
 * results come out in a stable order.
 */
using System.Globalization;
using Peldedex.Core.IO;
using Peldedex.Core.Packages;

namespace Peldedex.Core.SaveTransfer;

/// <summary>Finds local saved worlds from declarations carried by an adapter.</summary>
public static class ClientWorldFinder
{
    /// <summary>
    /// Caps how many child folders, taken in case-insensitive order, a single token segment tries
    /// at each level of Expand.
    /// </summary>
    const int MaximumTokenFolders = 256;
    /// <summary>
    /// Upper bound on worlds returned by FindWorlds across all resolved folders together.
    /// </summary>
    const int MaximumWorlds = 500;

    public static IReadOnlyList<ResolvedSaveFolder> ResolveFolders(
        ClientTransferDeclaration declaration,
        ClientUserFolders folders,
        SteamInstallation? steam)
    {
        ArgumentNullException.ThrowIfNull(declaration);
        ArgumentNullException.ThrowIfNull(folders);

        var found = new List<ResolvedSaveFolder>();
        for (var locationIndex = 0; locationIndex < declaration.Locations.Count; locationIndex++)
        {
            var location = declaration.Locations[locationIndex];
            // The Steam app id only matters for GameInstall bases.
            var basePath = BasePath(location.Base, folders, steam, declaration.ClientSteamAppId);
            if (basePath is null || !Directory.Exists(basePath))
            {
                continue; // an adapter may map several platforms; the right base is
                          // often absent on this client
            }
            // Matching starts at segment 0 with no player folder, Steam id or any-folder name
            // captured yet.
            Expand(
                basePath,
                SplitLocation(location.RelativePath),
                0,
                new Match(null, null, null),
                location,
                locationIndex,
                found);
        }
        // A folder reached by several locations is kept once, compared case-insensitively. GroupBy
        // keeps source order, so the entry from the lowest location index wins.
        return found
            .GroupBy(folder => folder.Path, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToArray();
    }

    /// <summary>The local folder for a declared base. Null when this client
    /// doesn't have that base at all (another platform, or nothing to search).</summary>
    public static string? BasePath(
        GameAdapterClientSaveBase kind,
        ClientUserFolders folders,
        SteamInstallation? steam,
        long? appId) => kind switch
        {
            GameAdapterClientSaveBase.LocalAppData => folders.LocalAppData,
            GameAdapterClientSaveBase.LocalLow => folders.LocalLow,
            GameAdapterClientSaveBase.RoamingAppData => folders.RoamingAppData,
            GameAdapterClientSaveBase.Documents => folders.Documents,
            GameAdapterClientSaveBase.SavedGames
                => Path.Combine(folders.UserProfile, "Saved Games"),
            GameAdapterClientSaveBase.UserProfile => folders.UserProfile,
            GameAdapterClientSaveBase.SteamUserdata
                => steam is null ? null : Path.Combine(steam.SteamRoot, "userdata"),
            GameAdapterClientSaveBase.GameInstall
                => appId is { } id ? steam?.FindApp(id) is { FullyInstalled: true } app
                    ? app.InstallDirectory : null : null,
            _ => null,
        };

    /// <summary>
    /// Each folder is read whole, so the list can overshoot before the loop stops, and Take trims
    /// it afterwards. Example: 480 worlds, then a folder with 40, gives 520; the loop breaks and
    /// 500 are returned.
    /// </summary>
    public static IReadOnlyList<ClientWorld> FindWorlds(
        ClientTransferDeclaration declaration,
        ClientUserFolders folders,
        SteamInstallation? steam)
    {
        var worlds = new List<ClientWorld>();
        foreach (var folder in ResolveFolders(declaration, folders, steam))
        {
            worlds.AddRange(FindWorldsIn(folder, declaration.World));
            if (worlds.Count >= MaximumWorlds) break;
        }
        return worlds.Take(MaximumWorlds).ToArray();
    }

    /// <summary>
    /// This is a lazy iterator, so nothing is read from disk until the caller enumerates it. Shapes
    /// other than Folder, FileSet and SingleFile yield no worlds.
    /// </summary>
    public static IEnumerable<ClientWorld> FindWorldsIn(
        ResolvedSaveFolder folder,
        GameAdapterClientWorldDefinition world)
    {
        switch (world.Shape)
        {
            case GameAdapterClientWorldShape.Folder:
                // Each non-link subdirectory is a candidate world. It is excluded by its bare name
                // and kept only if it holds the declared marker file.
                foreach (var directory in SafeDirectories(folder.Path))
                {
                    var name = Path.GetFileName(directory);
                    if (IsExcluded(world, name)) continue;
                    if (world.MarkerFile is not null &&
                        !File.Exists(Path.Combine(directory, world.MarkerFile))) continue;
                    yield return CollectFolder(name, folder, directory, world);
                }
                yield break;

            case GameAdapterClientWorldShape.FileSet:
            case GameAdapterClientWorldShape.SingleFile:
                // Subfolder names are offered as worlds only when WorldFolders is set, and
                // excluded names are already dropped here.
                var folderNames = world.WorldFolders == true
                    ? SafeDirectories(folder.Path).Select(Path.GetFileName)
                        .Where(name => !IsExcluded(world, name!)).ToArray()
                    : Array.Empty<string?>();

                foreach (var (name, add, byFile) in GroupFileWorlds(
                    SafeFiles(folder.Path).Select(Path.GetFileName).OfType<string>(),
                    folderNames.OfType<string>().ToArray(),
                    world))
                {
                    // Loose member files keep their bare file names as relative paths.
                    var sources = add
                        .Select(member => new SaveTransferSource(
                            member,
                            Path.Combine(folder.Path, member)))
                        .ToList();

                    string? problem = null;
                    // When a same-named world folder exists, its files join under "name/..."
                    // paths. Exclusion globs inside that folder see paths relative to the folder,
                    // without the name prefix.
                    if (byFile)
                    {
                        var (files, warning) = CollectFolderFiles(
                            Path.Combine(folder.Path, name), world);
                        sources.AddRange(files.Select(file => file with
                        {
                            RelativePath = name + "/" + file.RelativePath,
                        }));
                        // An empty folder is no problem here because loose files may still make up
                        // the world. This test matches the exact text returned by
                        // CollectFolderFiles.
                        problem = warning == "The world folder is empty." ? null : warning;
                    }
                    yield return Build(name, folder, sources, problem);
                }
                yield break;
        }
    }

    /// <summary>Groups loose files into worlds by their declared extension, and
    /// takes named world folders when the adapter says worlds are folders too.</summary>
    public static IEnumerable<(string Name, IReadOnlyList<string> Add, bool ByFile)> GroupFileWorlds(
        IEnumerable<string> fileNames,
        IReadOnlyCollection<string> folderNames,
        GameAdapterClientWorldDefinition world)
    {
        // Without declared extensions no file can be grouped, so nothing is yielded, not even from
        // folders.
        if (world.Extensions is not { Count: > 0 } extensions) yield break;

        // Folder names count only when WorldFolders is set, whatever the caller passes.
        var folders = new HashSet<string>(
            world.WorldFolders == true ? folderNames : Array.Empty<string>(),
            StringComparer.OrdinalIgnoreCase);

        // Each file gets the first declared extension that ends its name, and the stem must be
        // non-empty, so a bare ".sav" is ignored. Files are grouped by stem, case-insensitively.
        // Example with [".sav", ".bak"]: "Alpha.sav", "alpha.BAK" and "beta.sav" give alpha with 2
        // files and beta with 1.
        var groups = fileNames
            .Where(name => !IsExcluded(world, name))
            .Select(name => (Name: name, Extension: extensions.FirstOrDefault(
                extension => name.EndsWith(extension, StringComparison.OrdinalIgnoreCase)
                          && name.Length > extension.Length)))
            .Where(file => file.Extension is not null)
            .GroupBy(
                file => file.Name[..^file.Extension!.Length],
                StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.ToArray(),
                StringComparer.OrdinalIgnoreCase);

        // World names are the union of file stems and folder names, sorted case-insensitively. A
        // folder with no matching files yields a world with no loose members.
        foreach (var name in groups.Keys.Concat(folders).Distinct(StringComparer.OrdinalIgnoreCase)
                                   .Order(StringComparer.OrdinalIgnoreCase))
        {
            var members = groups.GetValueOrDefault(name)
                ?? Array.Empty<(string Name, string? Extension)>();
            var byFolder = folders.Contains(name);
            // A set is complete when every declared extension is present. A file counts only for
            // the extension it was assigned. In the example, alpha is complete and beta is not, so
            // FileSet drops beta unless a beta world folder exists.
            var complete = extensions.All(extension => members.Any(member =>
                string.Equals(member.Extension, extension, StringComparison.OrdinalIgnoreCase)));

            // Only FileSet drops incomplete sets; SingleFile yields any group, and a matching world
            // folder always counts.
            if (world.Shape == GameAdapterClientWorldShape.FileSet && !complete && !byFolder)
            {
                continue; // a partial member set isn't a whole world
            }
            // ByFile is true when a matching world folder exists, which tells FindWorldsIn to pull
            // in that folder's files.
            yield return (name, members.Select(member => member.Name).ToArray(), byFolder);
        }
    }

    /// <summary>Every file under a folder world, refusing links.</summary>
    public static (IReadOnlyList<SaveTransferSource> Files, string? Warning)
        CollectFolderFiles(
            string directory,
            GameAdapterClientWorldDefinition world)
    {
        // Walks the tree depth-first with an explicit stack, building '/'-separated relative paths
        // so they fit the glob syntax. Every early return hands back the files gathered so far
        // with its warning.
        var files = new List<SaveTransferSource>();
        var pending = new Stack<(string Path, string Relative)>();
        pending.Push((directory, string.Empty));
        while (pending.Count > 0)
        {
            var (path, relative) = pending.Pop();
            try
            {
                foreach (var entry in new DirectoryInfo(path).EnumerateFileSystemInfos())
                {
                    var entryRelative = relative.Length == 0
                        ? entry.Name : relative + "/" + entry.Name;
                    // Exclusion is checked before the link test, so an excluded link is skipped
                    // silently and an excluded directory is never entered.
                    if (IsExcluded(world, entryRelative)) continue;
                    if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    {
                        // One link anywhere stops the walk at once, leaving a partial list.
                        return (files, "The world holds a link, which Peldedex doesn't "
                            + "follow: " + entryRelative);
                    }
                    if (entry is DirectoryInfo subdirectory)
                    {
                        pending.Push((subdirectory.FullName, entryRelative));
                        continue;
                    }
                    files.Add(new SaveTransferSource(
                        entryRelative, entry.FullName));
                    // The limit is checked after adding a file, so the partial list stops at
                    // 100001 entries.
                    if (files.Count > 100000)
                    {
                        return (files, "The world has too many files.");
                    }
                }
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException)
            {
                // The warning names the failing directory's relative path, or the world folder's
                // own name when the root is unreadable.
                return (files, "Peldedex can't read part of the world: "
                    + (relative.Length == 0 ? Path.GetFileName(directory) : relative));
            }
        }
        return (files, files.Count == 0 ? "The world folder is empty." : null);
    }

    /// <summary>A world made of one folder's contents: every real file under it,
    /// by path relative to the world folder.</summary>
    static ClientWorld CollectFolder(
        string name,
        ResolvedSaveFolder folder,
        string directory,
        GameAdapterClientWorldDefinition world)
    {
        var (files, warning) = CollectFolderFiles(directory, world);
        return Build(name, folder, files, warning);
    }

    static ClientWorld Build(
        string name,
        ResolvedSaveFolder folder,
        IReadOnlyList<SaveTransferSource> sources,
        string? problem)
    {
        // Sources that no longer exist add nothing. If none exist, modified stays at
        // DateTimeOffset.MinValue.
        long bytes = 0;
        var modified = DateTimeOffset.MinValue;
        foreach (var source in sources)
        {
            var file = new FileInfo(source.FullPath);
            if (!file.Exists) continue;
            bytes += file.Length;
            var time = new DateTimeOffset(file.LastWriteTimeUtc, TimeSpan.Zero);
            if (time > modified) modified = time;
        }
        // The limit is 137438953472 bytes (128 GiB). An earlier problem, such as a link warning,
        // is kept rather than overwritten.
        if (problem is null && bytes > 137438953472L)
        {
            problem = "The world is larger than Peldedex accepts.";
        }
        return new ClientWorld(name, folder, sources, bytes, modified, problem);
    }

    internal static string[] SplitLocation(string relativePath)
    {
        // A null result from NormalizePath fails the whole location with InvalidDataException.
        var segments = SaveTransferArchive.NormalizePath(relativePath)?.Split('/')
            ?? throw new InvalidDataException(
                "A save location has an unsafe path: " + relativePath);
        foreach (var segment in segments)
        {
            // A segment containing '{' must be exactly one of the four tokens, so a partial token
            // such as "save-{any}" is rejected. This lets Expand tell tokens from literals by the
            // first character alone.
            var token = segment.Contains('{', StringComparison.Ordinal)
                && segment is not ("{steam-id64}" or "{steam-account-id}" or "{player-id}" or "{any}");
            if (token) throw new InvalidDataException(
                "A save location uses an unknown token: " + segment);
        }
        return segments;
    }

    static void Expand(
        string current,
        string[] segments,
        int index,
        Match match,
        GameAdapterClientSaveLocation location,
        int locationIndex,
        List<ResolvedSaveFolder> found)
    {
        // A link at any level, including the base folder itself, ends this branch without a
        // result.
        if (PathSafety.IsReparsePoint(current, MissingPathComponent.Skip))
        {
            return;
        }
        // All segments are consumed, so the current folder is a save folder that carries whatever
        // the tokens captured.
        if (index == segments.Length)
        {
            found.Add(new ResolvedSaveFolder(
                current, location, locationIndex,
                match.PlayerFolder, match.SteamId64, match.AnyFolder));
            return;
        }
        var segment = segments[index];
        // For a literal segment, the search descends only if that child folder exists.
        if (segment[0] != '{')
        {
            var next = Path.Combine(current, segment);
            if (Directory.Exists(next)) Expand(next, segments, index + 1, match,
                location, locationIndex, found);
            return;
        }
        // Each matching child branches the search, so one location can resolve to many folders,
        // for example one per player.
        foreach (var child in SafeDirectories(current).Take(MaximumTokenFolders))
        {
            var name = Path.GetFileName(child);
            // A null result prunes this child. The record is copied with 'with', so captures flow
            // only into deeper levels and sibling branches stay independent.
            var matched = MatchToken(segment, name, match);
            if (matched is not null) Expand(child, segments, index + 1, matched,
                location, locationIndex, found);
        }
    }

    /// <summary>
    /// NumberStyles.None accepts digits only, with no sign or spaces. For {steam-account-id}, the
    /// individual-account base 76561197960265728 is added, so folder "22" gives 76561197960265750.
    /// {player-id} accepts any name and keeps an earlier SteamId64 when the name isn't one. The
    /// default arm serves {any}, the only other token SplitLocation allows. Later tokens overwrite
    /// earlier captures.
    /// </summary>
    static Match? MatchToken(string token, string name, Match match) => token switch
    {
        "{steam-id64}" => ulong.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture,
            out var id) && SteamLibraryScanner.IsSteamId64(id)
                ? match with { PlayerFolder = name, SteamId64 = id } : null,
        "{steam-account-id}" => uint.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture,
            out var account) && account > 0
                ? match with { PlayerFolder = name, SteamId64 = 76561197960265728UL + account } : null,
        "{player-id}" => match with
        {
            PlayerFolder = name,
            SteamId64 = ulong.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out var id)
                && SteamLibraryScanner.IsSteamId64(id) ? id : match.SteamId64,
        },
        _ => match with { AnyFolder = name },
    };

    /// <summary>
    /// A folder that can't be listed yields nothing instead of throwing. The sorted order keeps the
    /// MaximumTokenFolders cap and folder worlds stable.
    /// </summary>
    internal static IEnumerable<string> SafeDirectories(string path)
    {
        try
        {
            return Directory.GetDirectories(path)
                .Where(directory => !PathSafety.IsReparsePoint(
                    directory, MissingPathComponent.Skip))
                .Order(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Files counterpart of SafeDirectories, with the same link filtering, ordering and empty
    /// result on read errors.
    /// </summary>
    internal static IEnumerable<string> SafeFiles(string path)
    {
        try
        {
            return Directory.GetFiles(path)
                .Where(file => !PathSafety.IsReparsePoint(
                    file, MissingPathComponent.Skip))
                .Order(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Null or empty ExcludeGlobs exclude nothing.
    /// </summary>
    internal static bool IsExcluded(GameAdapterClientWorldDefinition world, string relative) =>
        world.ExcludeGlobs?.Any(glob => GlobMatches(glob, relative)) == true;

    /// <summary>Case-insensitive wildcard match over archive paths: '*' any run
    /// within one segment, '?' one character other than a separator.</summary>
    internal static bool GlobMatches(string pattern, string value)
    {
        // Dynamic programming over pattern characters: rows[j] says whether the pattern read so
        // far matches the first j characters of value. An empty pattern matches only an empty
        // value.
        var rows = new bool[value.Length + 1];
        rows[0] = true;
        for (var i = 0; i < pattern.Length; i++)
        {
            var current = new bool[value.Length + 1];
            if (pattern[i] == '*')
            {
                current[0] = rows[0];
                for (var j = 1; j <= value.Length; j++)
                    current[j] = rows[j] || (current[j - 1]
                        && value[j - 1] != '/');
            }
            else
            {
                // Any other pattern character consumes exactly one value character: '/' matches
                // only '/', '?' matches any non-separator, and letters compare after
                // ToUpperInvariant. current[0] stays false.
                for (var j = 1; j <= value.Length; j++)
                    current[j] = rows[j - 1] && (pattern[i] is '/'
                        ? value[j - 1] == '/'
                        : value[j - 1] != '/' && (pattern[i] == '?'
                            || char.ToUpperInvariant(pattern[i]) == char.ToUpperInvariant(value[j - 1])));
            }
            rows = current;
        }
        return rows[value.Length];
    }

    /// <summary>
    /// PlayerFolder and SteamId64 come from the id tokens and AnyFolder from {any}. All three pass
    /// into ResolvedSaveFolder when a path completes.
    /// </summary>
    sealed record Match(string? PlayerFolder, ulong? SteamId64, string? AnyFolder);
}
