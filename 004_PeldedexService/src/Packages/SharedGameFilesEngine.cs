using Peldedex.Core.IO;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Service.Firewall;
using Peldedex.Service.SaveFolders;
using System.Security.Cryptography;

namespace Peldedex.Service.Packages;

/// <summary>
/// Shares one game's files across its servers. A server's folder holds junctions to the first
/// server's shared folders and real copies of the other files; its record lists the shared folders
/// and the stamp of every copied file. Every relative path in this class is forward-slash-separated
/// on the way in and native inside.
/// </summary>
internal static class SharedGameFilesEngine
{
    /// <summary>
    /// Makes this server's game folder hold real copies of the non-shared files and a junction for
    /// every shared folder. Writes the record as incomplete first, then the complete one only after
    /// the last copy and the junctions landed — a crash anywhere leaves it incomplete for the next
    /// sync to finish.
    /// <para/>Throws when a link is in the way: both base folders are traversal-checked against the
    /// root before anything else, and every delete, copy and junction change re-checks that no link
    /// is in the way of where the file belongs.
    /// </summary>
    internal static (SharedGameFilesRecord Record, SharedGameFilesSyncResult Result) Sync(PeldedexPaths paths, SharedGameFilesPlan plan, SharedGameFilesRecord record, SharedGameFilesStore store, Action<int>? progressPercent, CancellationToken cancellationToken)
    {
        RequireSafeDirectories(paths, plan);
        // A record for other folders would apply another server's stamps here.
        if (!StringComparer.Ordinal.Equals(record.BaseRelativePath, plan.BaseRelativePath) ||
            !StringComparer.Ordinal.Equals(record.ServerRelativePath, plan.ServerRelativePath))
            throw new InvalidDataException("This server's shared game files record names other folders than its package does.");

        string[] folders = [.. plan.Folders.Select(Native)];
        string[] never = [.. plan.NeverCopied.Select(Native)];
        string[] once = [.. plan.CopiedOnce.Select(Native)];
        // Works on a case-insensitive copy. The record passed in is unchanged until the new one is
        // written.
        Dictionary<string, SharedFileStamp> files = new(record.Files, StringComparer.OrdinalIgnoreCase);

        // Junctions for folders the record shared that the plan no longer shares.
        List<string> stale = [];
        // Only junctions count as stale; a real folder at a formerly shared path is left.
        foreach (string old in record.Folders.Select(Native).Where(old => !Contains(folders, old)))
            if (DirectoryJunction.IsJunction(Path.Combine(plan.ServerDirectory, old)))
                stale.Add(old);

        // Folders this server will link: an empty or missing folder becomes a junction, a folder
        // holding only unchanged copies is replaced by one, and anything else is an error.
        List<string> links = [];
        List<string> replaced = [];
        foreach (string relative in folders)
        {
            string other = Path.Combine(plan.BaseDirectory, relative);
            string serverPath = Path.Combine(plan.ServerDirectory, relative);

            RequireRealParents(plan.ServerDirectory, relative);
            if (!Directory.Exists(other))
            {
                // With the first server's folder gone, a junction here has nothing to point at and
                // is removed.
                if (DirectoryJunction.IsJunction(serverPath)) stale.Add(relative);
                continue; // nothing shared exists to link to yet
            }
            // The first server's side must not be, or sit under, a link, or the junction would
            // reach outside its files.
            RequireRealChain(plan.BaseDirectory, relative);

            if (DirectoryJunction.IsJunction(serverPath))
            {
                if (!DirectoryJunction.PathsMatch(DirectoryJunction.ReadTarget(serverPath), other))
                    throw new InvalidOperationException("This server's link for " + Shown(relative) + " points somewhere other than the first server's game files, so Peldedex left it alone. Remove that link from this server's game folder, then try again.");
            }
            else
            {
                // Catches a file and also a dangling link, which Directory.Exists does not report.
                if (File.Exists(serverPath) || IsReparsePoint(serverPath))
                    throw new InvalidOperationException("Something that is not a folder is at " + Shown(relative) + " in this server's game folder, where a link to the shared game files belongs.");
                if (Directory.Exists(serverPath) && Directory.EnumerateFileSystemEntries(serverPath).Any())
                {
                    // Only files still exactly as the first server had them may be replaced —
                    // another server's own addition must never be removed by name alone.
                    RequireOnlyUnchangedCopies(serverPath, relative, files);
                    replaced.Add(relative);
                }
                // Missing and empty folders are linked too.
                links.Add(relative);
            }
        }

        // Everything this server's game folder must hold outside the shared folders: its folders,
        // the files to copy, and the copied-once files not yet present.
        List<(string Relative, FileInfo File, SharedFileStamp Stamp)> copies = [];
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        int unchanged = 0;
        var directories = new List<string>();
        // Entries from earlier syncs are carried forward, so a copied-once file stays listed after
        // it is settled.
        var settled = new HashSet<string>(record.CopiedOnce.Select(Native), StringComparer.OrdinalIgnoreCase);
        // directories is filled as a side effect of this enumeration and is only complete once the
        // loop ends.
        foreach ((string relative, FileInfo file) in EnumerateRealFiles(plan.BaseDirectory, folders, never, directories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            FileInfo target = new(Path.Combine(plan.ServerDirectory, relative));
            // A file reached only through a stale junction counts as absent, because that junction
            // is deleted before copying; treating it as present would leave the folder empty once
            // the link goes.
            bool overTraversal = target.Exists && !IsAtOrInside(stale, relative);
            if (IsAtOrInside(once, relative))
            {
                // Copied now and never again. Whatever this server already holds lives on untouched.
                if (!overTraversal) { copies.Add((relative, file, default)); settled.Add(relative); }
                continue;
            }
            seen.Add(relative);
            SharedFileStamp wanted = SharedFileStamp.Of(file);
            bool recorded = files.TryGetValue(relative, out SharedFileStamp held);
            if (overTraversal)
            {
                // The record already matches the first server, so the target is not read or
                // stamped.
                if (recorded && held == wanted) continue; // already copied — no copy needed at all
                SharedFileStamp actual = SharedFileStamp.Of(target);
                // An identical copy the record missed is adopted without copying.
                if (actual == wanted) { files[relative] = wanted; continue; } // the copy, never recorded
                // Recorded, and the server's file differs from both the record and the first
                // server, so the file is left in place. Recorded with the server unchanged but the
                // first server changed falls through and is overwritten. Not recorded and
                // different is overwritten too.
                if (recorded && actual != held)
                {
                    // Changed on disk without the record saying so — a crash between copy and
                    // record, or outside Peldedex. The file may be this server's own: record the
                    // first server's stamp and count it, never overwrite it.
                    files[relative] = wanted;
                    unchanged++;
                    continue;
                }
            }
            copies.Add((relative, file, wanted));
        }

        // Recorded files the game no longer has — removed below, where the removal re-checks them
        // before it deletes anything.
        string[] removed = [.. files.Keys.Where(relative => !seen.Contains(relative))];
        // Nothing to do and the record is not rewritten. Complete must be set, so a sync
        // interrupted earlier always writes its record again.
        if (stale.Count == 0 && links.Count == 0 && copies.Count == 0 && removed.Length == 0 &&
            record.Complete && unchanged == 0 && SameSet(record.Folders, plan.Folders))
            return (record, new SharedGameFilesSyncResult(0, 0, 0, 0, 0, 0));

        SharedGameFilesRecord pending = record with { Complete = false, UpdatedAtUtc = DateTimeOffset.UtcNow };
        // The incomplete record is on disk before the first change, so a crash between here and
        // the final write is seen as unfinished.
        store.Write(pending);

        Directory.CreateDirectory(plan.ServerDirectory);
        // Stale junctions go first, so a folder the plan no longer shares can be created as a real
        // folder below; otherwise the reparse check there would throw.
        foreach (string relative in stale) DirectoryJunction.Delete(Path.Combine(plan.ServerDirectory, relative));
        foreach (string relative in replaced)
        {
            // A recursive delete here is only reached after RequireOnlyUnchangedCopies found no
            // link inside and every file matching its stamp. Their keys are dropped because those
            // paths are now reached through the junction.
            Directory.Delete(Path.Combine(plan.ServerDirectory, relative), true);
            foreach (string key in files.Keys.Where(key => IsAtOrInside([relative], key)).ToArray())
                files.Remove(key);
        }
        foreach (string relative in links)
        {
            string serverPath = Path.Combine(plan.ServerDirectory, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(serverPath)!);
            // Non-recursive on purpose: only empty folders are left at this point, and a folder
            // that gained entries since the check throws instead of losing them.
            if (Directory.Exists(serverPath)) Directory.Delete(serverPath, false);
            DirectoryJunction.Create(serverPath, Path.Combine(plan.BaseDirectory, relative));
        }
        foreach (string relative in directories)
        {
            RequireRealParents(plan.ServerDirectory, relative);
            string serverPath = Path.Combine(plan.ServerDirectory, relative);
            if (IsReparsePoint(serverPath))
                throw new InvalidOperationException("A link is at " + Shown(relative) + " in this server's game folder, where its own folder belongs, so Peldedex left it alone.");
            Directory.CreateDirectory(serverPath);
        }

        long totalBytes = copies.Sum(item => item.File.Length);
        long copied = 0, copiedBytes = 0;
        int lastPercent = -1, copiedCount = 0;
        foreach ((string relative, FileInfo onBase, SharedFileStamp wanted) in copies)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string destination = Path.Combine(plan.ServerDirectory, relative);
            RequireRealParents(plan.ServerDirectory, relative);
            if (IsReparsePoint(destination))
                throw new InvalidOperationException("A link is at " + Shown(relative) + " in this server's game folder, where its own file belongs, so Peldedex left it alone.");
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // A read-only destination would make the overwrite fail.
            if (File.Exists(destination)) File.SetAttributes(destination, FileAttributes.Normal);
            File.Copy(onBase.FullName, destination, true);
            File.SetLastWriteTimeUtc(destination, onBase.LastWriteTimeUtc);
            // A default stamp marks a copied-once entry.
            if (wanted != default) files[relative] = wanted; // a copied-once file is not recorded
            copiedCount++;
            copiedBytes += onBase.Length;
            copied += onBase.Length;
            // Progress is by bytes, not by files. With 250 of 1000 bytes copied this gives 25.
            // With nothing to copy it reports 100.
            int percent = totalBytes <= 0 ? 100 : (int)Math.Clamp(copied * 100 / totalBytes, 0, 100);
            // Reported only on change, so the callback runs at most 101 times.
            if (percent != lastPercent) { lastPercent = percent; progressPercent?.Invoke(percent); }
        }

        // Recorded files the game no longer lists are removed — but only where they are still
        // unchanged on this server and not under a never-copied, copied-once or shared folder.
        int removedCount = 0;
        foreach (string relative in removed)
        {
            FileInfo existing = new(Path.Combine(plan.ServerDirectory, relative));
            // Removal needs a recorded stamp that still matches, and the path must be outside
            // every never-copied, copied-once and shared path.
            if (files.TryGetValue(relative, out SharedFileStamp stamp) && existing.Exists &&
                !IsAtOrInside(never, relative) && !IsAtOrInside(once, relative) && !IsAtOrInside(folders, relative) &&
                SharedFileStamp.Of(existing) == stamp)
            {
                // Parents are re-checked right before the delete, since earlier steps changed the
                // tree.
                RequireRealParents(plan.ServerDirectory, relative);
                existing.Attributes = FileAttributes.Normal;
                existing.Delete();
                removedCount++;
            }
            // The key is dropped even when the file stays. A kept file becomes this server's own
            // and is never deleted by a later sync.
            files.Remove(relative);
        }

        // CopiedOnce is stored with forward slashes again. Files keys stay native, as
        // RemoveLeftover looks them up.
        SharedGameFilesRecord complete = pending with
        {
            Folders = [.. plan.Folders],
            Files = files,
            CopiedOnce = [.. settled.Select(path => path.Replace(Path.DirectorySeparatorChar, '/'))],
            Complete = true,
            UpdatedAtUtc = DateTimeOffset.UtcNow,
        };
        store.Write(complete);
        return (complete, new SharedGameFilesSyncResult(links.Count, stale.Count, copiedCount, copiedBytes, removedCount, unchanged));
    }

    /// <summary>
    /// Whether a file is present with exactly this length and SHA-256 — not through any link in the
    /// way, never modifying anything.
    /// </summary>
    internal static async Task<bool> HasContentAsync(PeldedexPaths paths, string serverDirectory, string relative, long length, string sha256, CancellationToken cancellationToken)
    {
        string native = Native(PathSafety.NormalizeRelativePath(relative.Replace('\\', '/')));
        // A link above the file gives false instead of throwing.
        if (!HasRealParents(serverDirectory, native)) return false;
        string path = Path.Combine(serverDirectory, native);
        FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, path);
        if (!File.Exists(path) || IsReparsePoint(path)) return false;
        await using FileStream input = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan | FileOptions.Asynchronous);
        if (input.Length != length) return false;
        byte[] hash = await SHA256.HashDataAsync(input, cancellationToken).ConfigureAwait(false);
        // Ordinal comparison, so the expected hash must be lowercase hex to match.
        return string.Equals(Convert.ToHexStringLower(hash), sha256, StringComparison.Ordinal);
    }

    /// <summary>
    /// Removes a server's links only — never a file. Anything in the way of a link that is not one
    /// is skipped.
    /// </summary>
    /// <param name="serverRelativePath">The server's own folder, root-relative.</param>
    internal static int RemoveLinks(PeldedexPaths paths, string serverRelativePath, IEnumerable<string> folders)
    {
        string server = paths.ResolveRootRelative(serverRelativePath);
        FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, server);
        if (!Directory.Exists(server) || IsReparsePoint(server)) return 0;
        int removed = 0;
        foreach (string folder in folders.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            string native = Native(PathSafety.NormalizeRelativePath(folder));
            string serverPath = Path.Combine(server, native);
            // Anything in the way that is not a junction, or sits under a link, is skipped.
            if (!HasRealParents(server, native) || !DirectoryJunction.IsJunction(serverPath)) continue;
            DirectoryJunction.Delete(serverPath);
            removed++;
        }
        return removed;
    }

    /// <summary>
    /// Deletes the server folder of a built or install-copy record under <c>Runtime/</c>: its links
    /// are removed first, then the folder goes only when it holds nothing but <c>steamapps</c>,
    /// copied-once files and copies still exactly as recorded, and no link. <c>true</c> only when
    /// nothing of that folder is left.
    /// </summary>
    internal static bool RemoveLeftover(PeldedexPaths paths, SharedGameFilesRecord record)
    {
        // Only built or install-copy records under "Runtime/" qualify. The prefix is
        // case-sensitive.
        if ((!IsBuiltRecord(record) && !GameAdapterInstallCopy.TryParse(record.ServerRelativePath, out _, out _))
            || !record.ServerRelativePath.StartsWith("Runtime/", StringComparison.Ordinal)) return false;
        string server = paths.ResolveRootRelative(PathSafety.NormalizeRelativePath(record.ServerRelativePath));
        FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, server);
        // A missing folder counts as removed.
        if (!Directory.Exists(server)) return true;
        if (IsReparsePoint(server)) return false;
        // Links are removed before the walk, and stay removed even when the folder is then kept.
        RemoveLinks(paths, record.ServerRelativePath, record.Folders);
        bool onlyCopies = true;
        string? link = PathSafety.FindInTree(server, FileAttributes.ReparsePoint, file =>
        {
            string relative = Path.GetRelativePath(server, file);
            // Anything under steamapps is accepted without a stamp.
            if (!relative.StartsWith("steamapps" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
                !record.CopiedOnce.Any(once => string.Equals(Native(once), relative, StringComparison.OrdinalIgnoreCase)) &&
                (!record.Files.TryGetValue(relative, out SharedFileStamp stamp) || SharedFileStamp.Of(new FileInfo(file)) != stamp))
                onlyCopies = false;
        });
        if (link != null || !onlyCopies) return false;
        Directory.Delete(server, true);
        return true;
    }

    /// <summary>
    /// Whether a record's shared folder is the download folder of the adapter build its server
    /// folder names.
    /// </summary>
    internal static bool IsBuiltRecord(SharedGameFilesRecord record) =>
        StringComparer.Ordinal.Equals(
            record.BaseRelativePath, GameAdapterBuiltServerFolder.DownloadDirectoryFor(record.ServerRelativePath));

    /// <summary>
    /// Deletes the download folder of a built record. Never a folder that is a junction or holds
    /// one, and never while the server folder is a junction or holds one. <c>false</c> when
    /// something in the way prevents it.
    /// </summary>
    internal static bool RemoveLeftoverDownload(PeldedexPaths paths, SharedGameFilesRecord record)
    {
        if (!IsBuiltRecord(record)
            || !record.ServerRelativePath.StartsWith("Runtime/", StringComparison.Ordinal)) return false;
        string download = paths.ResolveRootRelative(PathSafety.NormalizeRelativePath(record.BaseRelativePath));
        string serverPath = paths.ResolveRootRelative(PathSafety.NormalizeRelativePath(record.ServerRelativePath));
        FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, download);
        FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, serverPath);
        if (!Directory.Exists(download))
            return !File.Exists(download);
        if (IsReparsePoint(download) || PathSafety.FindInTree(download, FileAttributes.ReparsePoint) != null)
            return false;
        // A server folder still linked to this folder keeps it — deleting it would delete what
        // that server's junctions point to.
        if (Directory.Exists(serverPath) &&
            (IsReparsePoint(serverPath) || PathSafety.FindInTree(serverPath, FileAttributes.ReparsePoint) != null))
            return false;
        Directory.Delete(download, true);
        return true;
    }

    /// <summary>
    /// A server's own folder as entries: everything that is neither one of the
    /// <paramref name="plan"/>'s shared folder links nor under a <c>neverCopied</c> or a
    /// <c>copiedOnce</c> item.
    /// </summary>
    internal static IEnumerable<(string Relative, bool IsReparsePoint)> EnumerateOwnEntries(SharedGameFilesPlan plan)
    {
        string[] folders = [.. plan.Folders.Select(Native)];
        string[] never = [.. plan.NeverCopied.Select(Native)];
        string[] once = [.. plan.CopiedOnce.Select(Native)];
        if (!Directory.Exists(plan.ServerDirectory)) yield break;
        Stack<string> pending = new();
        pending.Push(string.Empty);
        while (pending.TryPop(out string? relativeDirectory))
        {
            string directory = relativeDirectory.Length == 0 ? plan.ServerDirectory : Path.Combine(plan.ServerDirectory, relativeDirectory);
            foreach (FileSystemInfo entry in new DirectoryInfo(directory).EnumerateFileSystemInfos())
            {
                string relative = relativeDirectory.Length == 0 ? entry.Name : Path.Combine(relativeDirectory, entry.Name);
                // Never-copied and copied-once items are skipped whole, links under them included.
                if (IsAtOrInside(never, relative) || IsAtOrInside(once, relative)) continue;
                if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    // Shared-folder junctions are left out. Any other link is reported and not
                    // entered.
                    if (!Contains(folders, relative)) yield return (relative, true);
                }
                else if ((entry.Attributes & FileAttributes.Directory) != 0)
                    pending.Push(relative);
                else
                    yield return (relative, false);
            }
        }
    }

    /// <summary>
    /// Puts the first server's downloaded Steam manifest into this server's game folder too — only
    /// where it is missing or differs, so nothing else in <c>steamapps</c> is touched. Never
    /// touches the caller's record.
    /// </summary>
    internal static void CopySteamManifest(SharedGameFilesPlan plan, string? firstServerManifest)
    {
        if (firstServerManifest is null || !File.Exists(firstServerManifest)) return;
        string directory = Path.Combine(plan.ServerDirectory, "steamapps");
        // The folder itself may not be a link either — CreateDirectory succeeds without action on
        // an existing folder, and a file copied through the link would land elsewhere.
        Directory.CreateDirectory(directory);
        if (IsReparsePoint(directory))
            throw new InvalidOperationException("This server's steamapps folder is a link, so Peldedex left it alone.");
        string destination = Path.Combine(directory, Path.GetFileName(firstServerManifest));
        if (IsReparsePoint(destination))
            throw new InvalidOperationException("This server's Steam manifest is a link, so Peldedex left it alone.");
        // Both files are read fully into memory to compare them.
        if (File.Exists(destination) && File.ReadAllBytes(destination).AsSpan().SequenceEqual(File.ReadAllBytes(firstServerManifest)))
            return;
        File.Copy(firstServerManifest, destination, true);
    }

    /// <summary>
    /// What this server occupies by its own — the length of its real files, never what its links
    /// reach, which belongs to no server alone.
    /// </summary>
    internal static long MeasureOwnBytes(string serverDirectory)
    {
        long total = 0;
        Stack<string> pending = new();
        pending.Push(serverDirectory);
        while (pending.TryPop(out string? directory))
        {
            foreach (FileSystemInfo entry in new DirectoryInfo(directory).EnumerateFileSystemInfos())
            {
                // Links are not entered, so shared bytes are never counted.
                if ((entry.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                if ((entry.Attributes & FileAttributes.Directory) != 0) pending.Push(entry.FullName);
                else total = checked(total + ((FileInfo)entry).Length);
            }
        }
        return total;
    }

    private static void RequireSafeDirectories(PeldedexPaths paths, SharedGameFilesPlan plan)
    {
        FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, plan.BaseDirectory);
        FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, plan.ServerDirectory);
        if (!Directory.Exists(plan.BaseDirectory) || IsReparsePoint(plan.BaseDirectory))
            throw new InvalidOperationException("The first server's game files are not installed, so there is nothing to share yet.");
        if (IsReparsePoint(plan.ServerDirectory))
            throw new InvalidOperationException("This server's game folder is a link, so Peldedex left it alone.");
        // The trailing separator keeps sibling names apart: "game" and "game2" do not count as
        // nested.
        string other = Path.TrimEndingDirectorySeparator(Path.GetFullPath(plan.BaseDirectory)) + Path.DirectorySeparatorChar;
        string own = Path.TrimEndingDirectorySeparator(Path.GetFullPath(plan.ServerDirectory)) + Path.DirectorySeparatorChar;
        if (other.StartsWith(own, StringComparison.OrdinalIgnoreCase) || own.StartsWith(other, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("A server's own folder and the shared game files must be separate folders.");
    }

    /// <summary>
    /// Real files only — reparse points are never entered or reported, and shared folders and
    /// never-copied items are skipped.
    /// </summary>
    private static IEnumerable<(string Relative, FileInfo File)> EnumerateRealFiles(string root, string[] folders, string[] never, List<string> directories)
    {
        Stack<string> pending = new();
        pending.Push(string.Empty);
        while (pending.TryPop(out string? relativeDirectory))
        {
            string directory = relativeDirectory.Length == 0 ? root : Path.Combine(root, relativeDirectory);
            foreach (FileSystemInfo entry in new DirectoryInfo(directory).EnumerateFileSystemInfos())
            {
                // Links are neither entered nor reported, so nothing is copied through them.
                if ((entry.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                string relative = relativeDirectory.Length == 0 ? entry.Name : Path.Combine(relativeDirectory, entry.Name);
                if (IsAtOrInside(never, relative)) continue;
                if ((entry.Attributes & FileAttributes.Directory) != 0)
                {
                    // Shared folders are neither entered nor listed for creation; they become
                    // junctions.
                    if (Contains(folders, relative)) continue;
                    directories.Add(relative);
                    pending.Push(relative);
                }
                else
                    yield return (relative, (FileInfo)entry);
            }
        }
    }

    private static void RequireOnlyUnchangedCopies(string directory, string relativeFolder, Dictionary<string, SharedFileStamp> files)
    {
        string? other = PathSafety.FindInTree(directory, FileAttributes.ReparsePoint, file =>
        {
            string child = Path.Combine(relativeFolder, Path.GetRelativePath(directory, file));
            // Throws from inside the walk, which stops at the first own or changed file. A link
            // found is returned and rejected below.
            if (!files.TryGetValue(child, out SharedFileStamp stamp) || SharedFileStamp.Of(new FileInfo(file)) != stamp)
                throw new InvalidOperationException("This server's game folder holds files of its own in " + Shown(relativeFolder) + ", where a link to the shared game files belongs. Move them out, then try again.");
        });
        if (other != null)
            throw new InvalidOperationException(Shown(relativeFolder) + " in this server's game folder contains a link, so Peldedex left it alone.");
    }

    private static void RequireRealParents(string root, string relative)
    {
        if (!HasRealParents(root, relative))
            throw new InvalidOperationException("A folder above " + Shown(relative) + " in the game folder is a link, so Peldedex left it alone.");
    }

    private static bool HasRealParents(string root, string relative)
    {
        string current = root;
        string[] parts = relative.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        // Only ancestors are checked. For "a\b\c.txt" that is "a" and "a\b".
        for (int index = 0; index < parts.Length - 1; index++)
        {
            current = Path.Combine(current, parts[index]);
            // A file where a folder is expected fails as well.
            if (IsReparsePoint(current) || File.Exists(current)) return false;
        }
        return true;
    }

    private static void RequireRealChain(string root, string relative)
    {
        if (!HasRealParents(root, relative) || IsReparsePoint(Path.Combine(root, relative)))
            throw new InvalidOperationException(Shown(relative) + " in the first server's game files is, or is under, a link, so it cannot be shared.");
    }

    private static bool IsReparsePoint(string path)
    {
        // A missing path is not a link.
        try { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException) { return false; }
    }

    private static string Native(string relative) => relative.Replace('/', Path.DirectorySeparatorChar);

    private static string Shown(string relative) => relative.Replace(Path.DirectorySeparatorChar, '/');

    private static bool Contains(string[] paths, string relative) =>
        paths.Any(path => string.Equals(path, relative, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The separator bound means "data" covers "data\x" but not "database".
    /// </summary>
    private static bool IsAtOrInside(IReadOnlyList<string> roots, string relative) =>
        roots.Any(root => string.Equals(root, relative, StringComparison.OrdinalIgnoreCase) ||
            relative.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Compares the forward-slash forms, ignoring case and order.
    /// </summary>
    private static bool SameSet(IReadOnlyList<string> left, IReadOnlyList<string> right) =>
        left.Count == right.Count && left.All(item => right.Contains(item, StringComparer.OrdinalIgnoreCase));
}
