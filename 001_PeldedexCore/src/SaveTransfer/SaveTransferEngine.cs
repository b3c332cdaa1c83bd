using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using Peldedex.Core.IO;
using Peldedex.Core.Packages;

namespace Peldedex.Core.SaveTransfer;

/// <summary>
/// Finding a game's worlds on this PC, copying one out into a zip, and putting one in.
/// <para>
/// Putting a world in replaces only that world. Whatever already carries its name is first moved into a
/// "Moved aside" folder the game never reads, so nothing is lost.
/// </para>
/// <para>
/// About Steam: Steam Cloud may sync worlds that live in <c>userdata</c>. Steam must be closed while
/// such a world goes in, and the plan says which copy to keep when Steam asks.
/// </para>
/// </summary>
public sealed class SaveTransferEngine
{
    private readonly ClientUserFolders _folders;
    private readonly Func<string, bool> _isProcessRunning;
    private readonly Func<DateTimeOffset> _now;

    public SaveTransferEngine(
        ClientUserFolders folders,
        Func<string, bool>? isProcessRunning = null,
        Func<DateTimeOffset>? now = null)
    {
        _folders = folders;
        _isProcessRunning = isProcessRunning ?? IsProcessRunning;
        // The defaults check the live process list and the UTC clock.
        _now = now ?? (static () => DateTimeOffset.UtcNow);
    }

    /// <summary>Where displaced worlds end up, outside every folder the games read.</summary>
    public string TransfersFolder => Path.Combine(_folders.Documents, "Peldedex Transfers");

    /// <summary>Where a pushed world's old copy goes, outside every folder the game reads.</summary>
    public string MovedAsideFolder => Path.Combine(TransfersFolder, "Moved aside");

    /// <summary>The game's client process running right now, if any.</summary>
    public string? RunningGameProcess(ClientTransferDeclaration game) =>
        game.ClientProcessNames.FirstOrDefault(_isProcessRunning);

    // --- Pulling ---------------------------------------------------------------------------------

    public async Task<SaveTransferManifest> PullAsync(ClientTransferDeclaration game, ClientWorld world,
        string zipPath, SteamInstallation? steam, string toolVersion,
        IProgress<long>? progress = null, CancellationToken cancellationToken = default)
    {
        // A running game may be writing the world while it is copied.
        if (RunningGameProcess(game) is { } running)
        {
            throw new InvalidOperationException($"Close {game.DisplayName} first ({running} is running).");
        }
        if (world.Problem is { } problem)
        {
            throw new InvalidDataException(problem);
        }
        var manifest = new SaveTransferManifest(
            1,
            game.PackageId,
            world.Name,
            SaveTransferDirection.ClientToServer,
            GameBuild: game.ClientSteamAppId is { } appId ? steam?.FindApp(appId)?.BuildId : null,
            LeftBehindBuild: null,
            SaveSetSteamId64: world.Folder.SteamId64?.ToString(CultureInfo.InvariantCulture),
            WorldVariant: world.Folder.AnyFolder,
            ToolVersion: toolVersion,
            CreatedUtc: _now(),
            Files: []);
        return await SaveTransferArchive.WriteAsync(zipPath, manifest, world.Files, progress, cancellationToken)
            .ConfigureAwait(false);
    }

    // --- Pushing ---------------------------------------------------------------------------------

    /// <summary>Where a pushed world should go: the save folders of the first place the game has some.</summary>
    public IReadOnlyList<ResolvedSaveFolder> PushTargets(ClientTransferDeclaration game,
        SteamInstallation? steam, string? worldVariant)
    {
        var folders = ClientWorldFinder.ResolveFolders(game, _folders, steam);
        if (folders.Count == 0)
        {
            return [];
        }
        // The first location is where the game looks first; worlds live there.
        var first = folders.Min(folder => folder.LocationIndex);
        // Only folders at the lowest location index are kept.
        var primary = folders.Where(folder => folder.LocationIndex == first).ToArray();
        // A non-null AnyFolder marks version folders.
        if (primary.Any(folder => folder.AnyFolder is not null))
        {
            // Version folders: the version the world was taken from wins; otherwise each player's
            // newest version folder is one target.
            var sameVariant = primary.Where(folder =>
                string.Equals(folder.AnyFolder, worldVariant, StringComparison.OrdinalIgnoreCase)).ToArray();
            // Grouping by player, with a null player folder counted as one group. Each group keeps
            // its folder with the newest last-write time.
            primary = sameVariant.Length > 0
                ? sameVariant
                : [.. primary.GroupBy(folder => folder.PlayerFolder ?? string.Empty)
                    .Select(group => group.OrderByDescending(folder => Directory.GetLastWriteTimeUtc(folder.Path)).First())];
        }
        return primary;
    }

    /// <summary>What pasting the zip into this place would do. Throws when the zip can't be this game's.</summary>
    public SaveTransferPushPlan PlanPush(ClientTransferDeclaration game, string zipPath,
        ResolvedSaveFolder target, SteamInstallation? steam)
    {
        var manifest = SaveTransferArchive.ReadManifest(zipPath);
        if (!string.Equals(manifest.PackageId, game.PackageId, StringComparison.Ordinal))
        {
            throw new InvalidDataException($"This zip holds a world for another game ({manifest.PackageId}).");
        }
        var definition = game.Definition;
        var world = definition.World;
        var progressionWorld = manifest.WorldName;
        var warnings = new List<string>();

        // What this place already contains, and the name the world will end up with.
        IReadOnlyList<string> takenNames;
        if (world.Shape == GameAdapterClientWorldShape.Folder)
        {
            if (!IsPlainName(progressionWorld))
            {
                throw new InvalidDataException("The world's name can't be used as a folder name.");
            }
            // For folder worlds, only subfolder names count as taken.
            takenNames = ClientWorldFinder.SafeDirectories(target.Path).Select(Path.GetFileName).OfType<string>().ToArray();
        }
        else
        {
            var existingFiles = ClientWorldFinder.SafeFiles(target.Path).Select(Path.GetFileName).OfType<string>().ToArray();
            var existingFolders = ClientWorldFinder.SafeDirectories(target.Path).Select(Path.GetFileName).OfType<string>().ToArray();
            takenNames = ClientWorldFinder.GroupFileWorlds(existingFiles, existingFolders, world)
                .Select(found => found.Name).ToArray();
            // Only file-shaped worlds have their archive contents checked against the world's
            // name.
            CheckFileWorld(manifest, world);
        }

        // Numbered naming ignores the zip's world name. With "0" and "2" taken, the world becomes
        // "1".
        var finalName = definition.NewWorld == GameAdapterClientNewWorldNaming.NextFreeNumber
            ? NextFreeNumber(takenNames)
            : progressionWorld;
        // Checked again because file-shaped worlds skipped the check above, and the name may come
        // from NextFreeNumber.
        if (!IsPlainName(finalName))
        {
            throw new InvalidDataException("The world's name can't be used as a file name.");
        }

        // Whatever carries the same name is this game's prior progress; the real game would write over it.
        var displaced = new List<string>();
        if (world.Shape == GameAdapterClientWorldShape.Folder)
        {
            var candidate = Path.Combine(target.Path, finalName);
            if (Directory.Exists(candidate) || File.Exists(candidate))
            {
                displaced.Add(candidate);
            }
        }
        else
        {
            foreach (var extension in world.Extensions)
            {
                var candidate = Path.Combine(target.Path, finalName + extension);
                if (File.Exists(candidate) || Directory.Exists(candidate))
                {
                    displaced.Add(candidate);
                }
            }
            var folderCandidate = Path.Combine(target.Path, finalName);
            // WorldFolders is nullable, so only an explicit true adds the folder.
            if (world.WorldFolders == true && (Directory.Exists(folderCandidate) || File.Exists(folderCandidate)))
            {
                displaced.Add(folderCandidate);
            }
        }

        if (target.Location.Base == GameAdapterClientSaveBase.SteamUserdata)
        {
            warnings.Add("This game keeps its saves in Steam Cloud. If Steam asks which copy to keep when "
                + "the game starts, choose the copy on this PC.");
        }
        // Warns only when both versions are known, and compares them ignoring case.
        if (target.AnyFolder is not null && manifest.WorldVariant is not null
            && !string.Equals(target.AnyFolder, manifest.WorldVariant, StringComparison.OrdinalIgnoreCase))
        {
            warnings.Add($"The world was saved by game version {manifest.WorldVariant}; this PC's saves are "
                + $"version {target.AnyFolder}. The game may not load it.");
        }
        if (manifest.GameBuild is not null && game.ClientSteamAppId is { } appId)
        {
            var installed = steam?.FindApp(appId)?.BuildId;
            // Only a pulled manifest's build is compared with the installed build.
            if (installed is not null && manifest.Direction == SaveTransferDirection.ClientToServer
                && installed != manifest.GameBuild)
            {
                warnings.Add($"The world comes from game build {manifest.GameBuild}; this PC has build {installed}.");
            }
        }

        return new SaveTransferPushPlan(game, manifest, zipPath, target, finalName, displaced, warnings);
    }

    public async Task<SaveTransferPushResult> PushAsync(SaveTransferPushPlan plan,
        IProgress<(string Phase, double Fraction)>? progress = null, CancellationToken cancellationToken = default)
    {
        var game = plan.Game;
        if (RunningGameProcess(game) is { } running)
        {
            throw new InvalidOperationException($"Close {game.DisplayName} first ({running} is running).");
        }
        // Steam must be closed only for saves under Steam userdata. "steam.exe" is checked as the
        // process name "steam".
        if (plan.Target.Location.Base == GameAdapterClientSaveBase.SteamUserdata && _isProcessRunning("steam.exe"))
        {
            throw new InvalidOperationException("Close Steam first: this game's saves are in Steam Cloud, and"
                + " Steam could overwrite the world while it runs.");
        }
        // The target must exist and must not be a reparse point before anything is written inside
        // it.
        if (!Directory.Exists(plan.Target.Path) || PathSafety.IsReparsePoint(plan.Target.Path, MissingPathComponent.Skip))
        {
            throw new DirectoryNotFoundException("The game's save folder is gone or is a link.");
        }
        progress?.Report(("Check the zip", 0.05));
        // The staging folder lives inside the target; one that outlived a crash in the same place is
        // this tool's own leftover, never the game's.
        var staging = Path.Combine(plan.Target.Path, ".peldedex-incoming-" + Guid.NewGuid().ToString("N")[..8]);
        // Extraction finishes before anything in the target changes, so a bad zip leaves the old
        // world in place.
        await SaveTransferArchive.ExtractAsync(plan.ZipPath, staging, null, cancellationToken).ConfigureAwait(false);
        string? movedTo = null;
        try
        {
            progress?.Report(("Move the old world aside", 0.6));
            // With nothing displaced, no moved-aside folder is made and the result's moved-to path
            // stays null.
            if (plan.MovedAsidePaths.Count > 0)
            {
                // Dots replace colons because colons can't appear in Windows file names. The stamp
                // is to the second and uses local time.
                var stamp = _now().ToLocalTime().ToString("yyyy-MM-dd HH.mm.ss", CultureInfo.InvariantCulture);
                movedTo = Path.Combine(MovedAsideFolder, SafeFolderName(game.DisplayName), stamp);
                Directory.CreateDirectory(movedTo);
                var note = new System.Text.StringBuilder()
                    .AppendLine(CultureInfo.InvariantCulture, $"Peldedex moved this {game.DisplayName} world here before putting \"{plan.Manifest.WorldName}\" in its place.")
                    .AppendLine("To put it back, close the game and move these back to:")
                    .AppendLine(plan.Target.Path);
                foreach (var old in plan.MovedAsidePaths)
                {
                    var destination = Path.Combine(movedTo, Path.GetFileName(old));
                    // Old items leave before the new world arrives, so the final names are free
                    // when the moves below run. Directory.Move and File.Move both throw if the
                    // destination exists.
                    MovePath(old, destination);
                    note.AppendLine("  " + Path.GetFileName(old));
                }
                await File.WriteAllTextAsync(Path.Combine(movedTo, "Moved by Peldedex.txt"), note.ToString(), cancellationToken)
                    .ConfigureAwait(false);
            }

            progress?.Report(("Copy the world", 0.8));
            var world = game.World;
            if (world.Shape == GameAdapterClientWorldShape.Folder)
            {
                // The staging folder itself becomes the world folder under the final name.
                Directory.Move(staging, Path.Combine(plan.Target.Path, plan.FinalName));
            }
            else
            {
                // Files take the final name and keep their extension; the world folder, when there is
                // one, takes the final name too.
                foreach (var file in plan.Manifest.Files.Where(file => !file.Path.Contains('/', StringComparison.Ordinal)))
                {
                    // This relies on PlanPush having checked the files. Every top-level file is
                    // the world's name plus one of these extensions, otherwise First throws.
                    var extension = world.Extensions.First(extension => file.Path.EndsWith(extension, StringComparison.OrdinalIgnoreCase));
                    File.Move(Path.Combine(staging, file.Path), Path.Combine(plan.Target.Path, plan.FinalName + extension));
                }
                var worldFolder = Path.Combine(staging, plan.Manifest.WorldName);
                if (Directory.Exists(worldFolder))
                {
                    Directory.Move(worldFolder, Path.Combine(plan.Target.Path, plan.FinalName));
                }
                // The delete is non-recursive, so it throws if staging still holds anything. The
                // catch below then removes what remains.
                Directory.Delete(staging);
            }
        }
        catch
        {
            // Only staging is removed here. Anything already moved aside stays in movedTo and is
            // not moved back.
            if (Directory.Exists(staging))
            {
                TryDeleteDirectory(staging);
            }
            throw;
        }
        progress?.Report(("Done", 1));
        return new SaveTransferPushResult(plan.FinalName, plan.Target.Path, movedTo);
    }

    /// <summary>The archive's files must be exactly the world's files: its own files at the top, and
    /// its folder when the game keeps one.</summary>
    private static void CheckFileWorld(SaveTransferManifest manifest, GameAdapterClientWorldDefinition world)
    {
        var extensions = world.Extensions;
        // Archive paths use '/' as the separator.
        var folderPrefix = manifest.WorldName + "/";
        var sawFolder = false;
        var topLevelMatches = 0;
        foreach (var file in manifest.Files)
        {
            if (world.WorldFolders == true && file.Path.StartsWith(folderPrefix, StringComparison.OrdinalIgnoreCase))
            {
                sawFolder = true;
                continue;
            }
            // A top-level file must be exactly the world's name plus an extension, ignoring case.
            // For "Farm" with ".sav" and ".bak", only "Farm.sav" and "Farm.bak" match.
            if (!file.Path.Contains('/', StringComparison.Ordinal)
                && extensions.Any(extension => string.Equals(file.Path, manifest.WorldName + extension, StringComparison.OrdinalIgnoreCase)))
            {
                topLevelMatches++;
                continue;
            }
            throw new InvalidDataException("The zip holds a file that isn't part of the world: " + file.Path);
        }
        // A file set passes when every extension is present or the world folder was seen.
        if (world.Shape == GameAdapterClientWorldShape.FileSet && topLevelMatches != extensions.Count && !sawFolder)
        {
            throw new InvalidDataException("The zip is missing part of the world.");
        }
        if (world.Shape == GameAdapterClientWorldShape.SingleFile && topLevelMatches != 1)
        {
            throw new InvalidDataException("The zip should hold exactly one world file.");
        }
    }

    /// <summary>The smallest non-negative whole number that isn't in use yet.</summary>
    internal static string NextFreeNumber(IEnumerable<string> existing)
    {
        // Names that aren't plain non-negative numbers map to -1, so they never block a candidate.
        // NumberStyles.None rejects signs and spaces, and a number too big for int also maps to
        // -1. For example, {"0", "1", "3", "Backup"} gives "2", and "01" counts as 1.
        var taken = existing.Select(name => int.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out var number) ? number : -1)
            .ToHashSet();
        var candidate = 0;
        while (taken.Contains(candidate))
        {
            candidate++;
        }
        return candidate.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>A name that's safe to use as a file or folder name, and not Peldedex's own.</summary>
    private static bool IsPlainName(string name) =>
        name is { Length: > 0 and <= 120 }
        && name == name.Trim()
        && name is not ("." or "..")
        && !name.EndsWith('.')
        && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
        && !name.StartsWith(".peldedex-", StringComparison.OrdinalIgnoreCase);

    private static string SafeFolderName(string name)
    {
        // Invalid characters become '_', and trailing spaces and dots are dropped. "A:B." becomes
        // "A_B", and an empty result falls back to "Game".
        var safe = new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        return safe.Length == 0 ? "Game" : safe;
    }

    /// <summary>Moves one file or one folder; a folder that can't be renamed because its destination is on another disk is copied and removed.</summary>
    private static void MovePath(string source, string destination)
    {
        if (Directory.Exists(source))
        {
            try
            {
                Directory.Move(source, destination);
            }
            catch (IOException) when (!string.Equals(
                Path.GetPathRoot(source), Path.GetPathRoot(destination), StringComparison.OrdinalIgnoreCase))
            {
                CopyDirectory(source, destination);
                // The source is deleted only after the whole copy succeeded. A failed copy leaves
                // the source intact.
                Directory.Delete(source, recursive: true);
            }
        }
        else
        {
            File.Move(source, destination);
        }
    }

    private static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.GetFiles(source))
        {
            var target = Path.Combine(destination, Path.GetFileName(file));
            File.Copy(file, target);
            // A length mismatch counts as a failed copy and stops the move before the source is
            // deleted.
            if (new FileInfo(target).Length != new FileInfo(file).Length)
            {
                throw new IOException("A moved-aside file didn't copy whole: " + file);
            }
        }
        foreach (var sub in Directory.GetDirectories(source))
        {
            // A linked subfolder stops the copy. Partial output may remain at the destination, but
            // the source is untouched.
            if (PathSafety.IsReparsePoint(sub, MissingPathComponent.Skip))
            {
                throw new IOException("A world folder holds a link: " + sub);
            }
            CopyDirectory(sub, Path.Combine(destination, Path.GetFileName(sub)));
        }
    }

    private static void TryDeleteDirectory(string path)
    {
        try
        {
            Directory.Delete(path, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static bool IsProcessRunning(string executable)
    {
        // GetProcessesByName takes the name without ".exe".
        var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable));
        try
        {
            return processes.Length != 0;
        }
        finally
        {
            // Every returned Process is disposed, whatever the result.
            foreach (var process in processes)
            {
                process.Dispose();
            }
        }
    }
}

/// <summary>
/// One world found under a server folder: the name and folder to send the world as, where it sits, and
/// how much it weighs.
/// </summary>
public sealed record ServerBackupWorld(
    string Name,
    string? AnyFolder,
    IReadOnlyList<(string SourcePath, string ArchivePath)> Entries,
    long TotalBytes);
