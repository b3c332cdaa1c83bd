/*
 * Keeps a game server's mods folder in step with a stored mod list, and reads the list's enabled
 * project ids. InspectAsync compares the loadable files in the folder with the expected entries by
 * size and SHA-512. DeployAsync refuses to touch files it does not manage and checks the content
 * store. It then removes unwanted files, copies the missing or differing ones, and re-runs
 * InspectAsync to confirm the result. EnumerateLoadable is shared by every folder operation and
 * stops on any link or junction.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Peldedex.Core.IO;
using Peldedex.Core.Paths;
using Peldedex.Core.Serialization;

namespace Peldedex.Core.Mods;

public static class ModFolder
{
    /// <summary>
    /// Sorts each loadable file into unknown, changed or present; expected names never seen are
    /// reported as missing.
    /// </summary>
    public static async Task<ModFolderInspection> InspectAsync(
        string folder, string extension,
        IReadOnlyCollection<ModSetEntry> expectedEnabled, CancellationToken cancellationToken)
    {
        var expected = expectedEnabled.ToDictionary(mod => mod.FileName, StringComparer.OrdinalIgnoreCase);
        var unknown = new List<string>();
        var changed = new List<string>();
        var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var relative in EnumerateLoadable(folder, extension))
        {
            // A file in a subfolder counts as unknown even when its name matches an expected
            // entry, because expected names are bare file names.
            if (relative.Contains(Path.DirectorySeparatorChar) || !expected.TryGetValue(relative, out var mod))
            {
                unknown.Add(relative);
                continue;
            }
            present.Add(relative);
            var path = Path.Combine(folder, relative);
            // The size comparison comes first, so a file whose length differs is never hashed.
            if (new FileInfo(path).Length != mod.Size || !string.Equals(await ModContentStore.HashFileAsync(path, cancellationToken).ConfigureAwait(false), mod.Sha512, StringComparison.Ordinal))
            {
                changed.Add(relative);
            }
        }
        // Unknown and missing names are sorted case-insensitively, while changed names keep
        // enumeration order.
        return new ModFolderInspection(
            unknown.Order(StringComparer.OrdinalIgnoreCase).ToArray(), changed,
            [.. expected.Keys.Where(name => !present.Contains(name)).Order(StringComparer.OrdinalIgnoreCase)]);
    }

    public static async Task DeployAsync(
        string folder, string extension, IReadOnlyCollection<string> managedFileNames,
        IReadOnlyCollection<ModSetEntry> target, ModContentStore store, CancellationToken cancellationToken)
    {
        var enabled = target.Where(mod => mod.Enabled).ToArray();
        // Enabled target names are added to the managed set so that new mods are not mistaken for
        // foreign files.
        var managed = new HashSet<string>(managedFileNames, StringComparer.OrdinalIgnoreCase);
        foreach (var mod in enabled)
        {
            managed.Add(mod.FileName);
        }
        // Stops before any deletion or copy if the folder holds files that are neither managed nor
        // targeted.
        var unknown = EnumerateLoadable(folder, extension).Where(name => !managed.Contains(name)).ToArray();
        if (unknown.Length != 0)
        {
            throw new ModFolderUnknownFilesException(unknown);
        }
        // Every stored copy is verified before the folder is changed, so a damaged store entry
        // leaves the folder untouched.
        foreach (var mod in enabled)
        {
            if (!await store.VerifyAsync(mod.Sha512, mod.Size, cancellationToken).ConfigureAwait(false))
            {
                throw new InvalidDataException($"The stored copy of {mod.Title} is missing or no longer matches its hash.");
            }
        }
        Directory.CreateDirectory(folder);
        RejectReparsePoint(folder);
        var wanted = enabled.ToDictionary(mod => mod.FileName, StringComparer.OrdinalIgnoreCase);
        // ToArray collects the names before deleting so enumeration does not run over a changing
        // folder; files in subfolders are never wanted and are removed.
        foreach (var loadable in EnumerateLoadable(folder, extension).Where(name => !wanted.ContainsKey(name)).ToArray())
        {
            File.Delete(Path.Combine(folder, loadable));
        }
        foreach (var mod in enabled)
        {
            var destination = Path.Combine(folder, mod.FileName);
            // A destination that already has the right size and hash is left as it is.
            if (!File.Exists(destination) || new FileInfo(destination).Length != mod.Size
                || !string.Equals(await ModContentStore.HashFileAsync(destination, cancellationToken).ConfigureAwait(false), mod.Sha512, StringComparison.Ordinal))
            {
                await AtomicFile.WriteAsync(destination, async (output, token) =>
                {
                    await using var input = new FileStream(store.GetPath(mod.Sha512), FileMode.Open, FileAccess.Read, FileShare.Read, 81_920, FileOptions.Asynchronous | FileOptions.SequentialScan);
                    // The hash is computed while copying, so a store file that changes after
                    // verification fails the write instead of being installed.
                    if (!string.Equals(await ModContentStore.CopyHashedAsync(input, output, mod.Size, token).ConfigureAwait(false), mod.Sha512, StringComparison.Ordinal))
                    { throw new InvalidDataException($"{mod.Title} changed while it was copied. It was not used."); }
                }, null, cancellationToken).ConfigureAwait(false);
            }
        }
        // A final inspection catches any difference that remains after copying.
        var final = await InspectAsync(folder, extension, enabled, cancellationToken).ConfigureAwait(false);
        if (!final.IsClean) { throw new InvalidDataException("The mods folder does not match the mod list after copying."); }
    }

    /// <summary>
    /// Moves the listed files into a folder named by the UTC time to the second under
    /// quarantineRoot, keeping their relative layout, and returns the ones actually moved.
    /// </summary>
    public static IReadOnlyList<string> Quarantine(string folder, IReadOnlyCollection<string> relativeFiles, string quarantineRoot, DateTimeOffset nowUtc)
    {
        var destination = Path.Combine(quarantineRoot, nowUtc.UtcDateTime.ToString("yyyyMMdd-HHmmss"));
        var moved = new List<string>();
        var root = Path.GetFullPath(folder) + Path.DirectorySeparatorChar;
        foreach (var relative in relativeFiles)
        {
            var full = Path.GetFullPath(Path.Combine(folder, relative));
            // Skips entries that resolve outside the folder, such as "../x", and files that no
            // longer exist.
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(full)) { continue; }
            var target = Path.Combine(destination, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // With overwrite false, the move throws if the quarantine folder already holds that
            // path.
            File.Move(full, target, overwrite: false);
            moved.Add(relative);
        }
        return moved;
    }

    /// <summary>
    /// Lazily yields paths relative to folder for files ending in the extension; a missing folder
    /// yields nothing.
    /// </summary>
    public static IEnumerable<string> EnumerateLoadable(string folder, string extension)
    {
        if (!Directory.Exists(folder)) { yield break; }
        RejectReparsePoint(folder);
        // No attributes are skipped and access errors are not ignored, so hidden files are still
        // listed and unreadable entries raise an error; recursion stops at depth 8.
        var options = new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.None, IgnoreInaccessible = false, ReturnSpecialDirectories = false, MaxRecursionDepth = 8 };
        foreach (var entry in new DirectoryInfo(folder).EnumerateFileSystemInfos("*", options))
        {
            if ((entry.Attributes & FileAttributes.ReparsePoint) != 0) { throw new InvalidDataException("The mods folder contains a link or junction. Peldedex will not manage it."); }
            if (entry is FileInfo file && file.Name.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
            {
                yield return Path.GetRelativePath(folder, file.FullName);
            }
        }
    }

    private static void RejectReparsePoint(string folder)
    {
        if (PathSafety.IsReparsePoint(folder, MissingPathComponent.Refuse)) { throw new InvalidDataException("The mods folder is a link or junction. Peldedex will not manage it."); }
    }
}

public static class ModIdList
{
    public const string SourceValue = "enabled";

    public static IReadOnlyList<string> Read(PeldedexPaths paths, Guid profileId)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // The modset.json path is built from the root-relative template with the profile id in
        // hyphenated "D" form.
        var file = Path.Combine(paths.ResolveRootRelative("Data/Servers/{profile-id}/Peldedex-Mods".Replace("{profile-id}", profileId.ToString("D"), StringComparison.Ordinal)), "modset.json");
        // A server with no list yet has no ids.
        if (!File.Exists(file)) { return []; }
        ModSetDocument? document;
        using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
        {
            document = JsonSerializer.Deserialize<ModSetDocument>(stream, PeldedexJson.Options);
        }
        return Ids(document?.Mods ?? []);
    }

    public static IReadOnlyList<string> Ids(IReadOnlyList<ModSetEntry> mods)
    {
        var ids = mods.Where(mod => mod.Enabled
            && mod.Source is ModSourceKind.Modrinth or ModSourceKind.CurseForge)
            .Select(mod => mod.ProjectId).ToArray();
        // Rejects the whole list if any id fails ModSetRules.IsNumericId or any id appears twice.
        if (ids.Any(id => !ModSetRules.IsNumericId(id)) || ids.Distinct(StringComparer.Ordinal).Count() != ids.Length)
        { throw new InvalidDataException("Peldedex's mod list for this server is damaged. Open Mods to repair it."); }
        return ids;
    }

    /// <summary>
    /// Joins ids with commas and no spaces, for example ["12","34"] becomes "12,34".
    /// </summary>
    public static string Format(IReadOnlyList<string> ids) => string.Join(',', ids);
}

