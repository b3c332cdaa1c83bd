/*
 * Builds one zip for a retired server record. First it confirms that no process from the record's
 * executables or their install folders is running, then it collects every file under each save
 * root and the recorded settings files that exist. These are written with the Peldedex profile
 * JSON and a generated settings text through AtomicFile. Each path is checked against the data
 * root for links before use, so every refusal is raised before the archive is opened. Progress
 * goes to the optional steps in the numbering of Steps, 1 to 5, and the result carries the archive
 * path, the file counts and the uncompressed byte total.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using Peldedex.Core.Ipc;
using Peldedex.Core.IO;
using Peldedex.Core.Persistence;
using Peldedex.Core.Paths;
using Peldedex.Service.Activity;
using Peldedex.Service.SelfUpdate;
using Peldedex.Service.Supervisor;

namespace Peldedex.Service.Backups;

/// <summary>
/// Writes one zip holding the saves and settings recorded for a server the
/// current setup superseded.
/// </summary>
internal sealed class BlockedServerSaveBackup(
    PeldedexPaths paths,
    IUntrackedGameProcessQuery? processQuery = null,
    TimeProvider? clock = null)
{
    internal const string Title = "Backing up saves";

    /// <summary>
    /// Resolved against the data root; each record gets its own subfolder named by its id in "D"
    /// form.
    /// </summary>
    internal const string OutputDirectory = "Data/Backups/Older Setups";

    /// <summary>
    /// Real process and clock sources are used unless others are injected.
    /// </summary>
    private readonly IUntrackedGameProcessQuery _processes =
        processQuery ?? new WindowsUntrackedGameProcessQuery();
    private readonly TimeProvider _time = clock ?? TimeProvider.System;

    /// <summary>
    /// The five labels line up with the numbers 1 to 5 that CreateAsync passes to Report.
    /// </summary>
    internal static readonly IReadOnlyList<string> Steps =
    [
        "Check server stopped", "Find saves", "Copy saves", "Copy settings", "Write the zip",
    ];

    internal async Task<BlockedServerBackupResult> CreateAsync(
        RetiredServerProfileRecord record,
        IOperationSteps? steps,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(record);

        steps?.Report(1, "Checking the server is stopped…");
        // Runs before any save is looked up, so a running server stops the backup with nothing
        // read.
        EnsureStopped(record);

        steps?.Report(2, "Finding the saves…");
        // Each entry's path locates the file and its name says where the zip
        // puts it.
        var saveFiles = new List<(string Entry, string Path)>();
        // Folders missing on disk are skipped; they only show up in the error when no save file
        // was found under any root.
        List<string> missing = [];
        foreach (var root in record.SaveRoots)
        {
            var folder = paths.ResolveRootRelative(root);
            // Checked before the existence test, so a root that is itself a link is refused even
            // when other roots would have files.
            RefuseLinks(folder);
            if (!Directory.Exists(folder))
            {
                missing.Add(folder);
                continue;
            }
            // Any link found under the tree refuses the whole walk.
            List<string> found = [];
            // The walk reports its paths through found.Add; a non-null return is the linked path.
            var linked = PathSafety.FindInTree(folder, FileAttributes.ReparsePoint, found.Add);
            if (linked is not null)
            {
                throw new InvalidOperationException(
                    $"{linked} is a link to another place, so Peldedex did not back up {record.DisplayName}. Nothing was written.");
            }
            // Entry names keep the root folder's last name. For example, root folder
            // "Game/SaveGames/" with file "World1\level.sav" becomes
            // "Saves/SaveGames/World1/level.sav", with backslashes turned into the zip's forward
            // slashes.
            var prefix = "Saves/" + Path.GetFileName(Path.TrimEndingDirectorySeparator(folder));
            saveFiles.AddRange(found.Select(file =>
                (prefix + "/" + Path.GetRelativePath(folder, file).Replace('\\', '/'), file)));
        }
        // Zero files across all roots is an error even when some roots exist but are empty.
        if (saveFiles.Count == 0)
        {
            throw new InvalidOperationException(missing.Count == 0
                ? $"Peldedex found no saves for {record.DisplayName}. Nothing was written."
                : $"Peldedex found no saves for {record.DisplayName} in {string.Join(", ", missing)}. Nothing was written.");
        }

        List<(string Entry, string Path)> settingsFiles = [];
        // Unlike save roots, settings files that do not exist are silently left out.
        foreach (var file in record.SettingsFiles)
        {
            var path = paths.ResolveRootRelative(file);
            RefuseLinks(path);
            if (File.Exists(path))
            {
                settingsFiles.Add(("Settings/" + Path.GetFileName(path), path));
            }
        }

        // This setup's profile is kept with the copy.
        var profilePath = paths.GetProfilePath(record.Id);
        RefuseLinks(profilePath);

        // Hyphens in the time part keep colons out of the file name, and the local clock matches
        // what the user sees.
        var now = _time.GetLocalNow().ToString("yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture);
        var directory = paths.ResolveRootRelative($"{OutputDirectory}/{record.Id:D}");
        // The output directory itself is created below: in a fresh data root
        // it is not there yet.
        if (PathSafety.CheckUnderRoot(paths.RootDirectory, directory, ReparseWalk.SkipMissing)
            != PathCheck.Plain)
        {
            throw new InvalidOperationException(
                "The backups folder is a link to another place, so Peldedex did not write the zip.");
        }
        Directory.CreateDirectory(directory);
        var archivePath = Path.Combine(directory, $"{FileNameOf(record.DisplayName)} saves and settings {now}.zip");

        // Counts source file lengths plus the summary bytes, not the compressed zip size.
        long bytes = 0;
        await AtomicFile.WriteAsync(archivePath, async (stream, token) =>
        {
            // leaveOpen keeps AtomicFile's stream usable after the zip is disposed, which is when
            // ZipArchive writes its central directory.
            using var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true);
            steps?.Report(3, "Copying the saves…");
            foreach (var (entryName, path) in saveFiles)
            {
                bytes += await CopyAsync(zip, entryName, path, token).ConfigureAwait(false);
            }
            steps?.Report(4, "Copying the settings…");
            foreach (var (entryName, path) in settingsFiles)
            {
                bytes += await CopyAsync(zip, entryName, path, token).ConfigureAwait(false);
            }
            // The profile always goes in under a fixed entry name; if it does not exist, opening
            // it throws and the archive fails.
            bytes += await CopyAsync(zip, "Settings/Peldedex profile.json", profilePath, token).ConfigureAwait(false);

            // The byte total counts the summary's UTF-8 length, matching what goes into the entry.
            var summary = Encoding.UTF8.GetBytes(SettingsSummary(record));
            await using (var entry = zip.CreateEntry("Settings/Peldedex settings.txt", CompressionLevel.Optimal).Open())
            {
                await entry.WriteAsync(summary, token).ConfigureAwait(false);
            }
            bytes += summary.Length;
            // Reported before the callback returns, so the zip's disposal and AtomicFile's finish
            // happen while step 5 is shown.
            steps?.Report(5, "Writing the zip…");
        }, cancellationToken: cancellationToken).ConfigureAwait(false);

        // Adding two counts the profile JSON and the generated settings text on top of the copied
        // settings files.
        return new BlockedServerBackupResult(archivePath, saveFiles.Count, settingsFiles.Count + 2, bytes);
    }

    /// <summary>The settings holder's own file; its values carry passwords.</summary>
    internal static string SettingsSummary(RetiredServerProfileRecord record)
    {
        // A heading, a privacy warning and a blank line, then one "Label: Value" line per recorded
        // setting in record order.
        var text = new StringBuilder();
        text.AppendLine(CultureInfo.InvariantCulture,
            $"{record.DisplayName}: settings Peldedex recorded for the older setup.");
        text.AppendLine("This file holds the server's passwords. Keep it private.");
        text.AppendLine();
        foreach (var setting in record.Settings)
        {
            text.AppendLine(CultureInfo.InvariantCulture, $"{setting.Label}: {setting.Value}");
        }
        return text.ToString();
    }

    private void EnsureStopped(RetiredServerProfileRecord record)
    {
        // The holder wrote the fingerprints at removal; the server stays
        // removed unless it proves again that no copy of it is running.
        var names = record.Executables.Select(paths.ResolveRootRelative).ToArray();
        // File names without extension, with empties dropped and duplicates merged ignoring case;
        // for example "Server/Game.exe" gives "Game".
        var executables = names.Select(Path.GetFileNameWithoutExtension)
            .OfType<string>().Where(name => name.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // A process with a matching name only counts when its full path equals one of the recorded
        // executables.
        var trusted = names.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // With no usable executable names the process query is skipped, but the install folder
        // check below still runs.
        if (executables.Length > 0 &&
            _processes.GetState(executables,
                candidate => trusted.Contains(Path.GetFullPath(candidate))) == UntrackedGameProcessState.TrustedProcessFound)
        {
            throw new InvalidOperationException(
                $"{record.DisplayName} is still running, so Peldedex did not back up its saves. Stop it (end it in Task Manager), then try again. Nothing was written.");
        }
        // An install folder with a process under it may not be the thing that
        // holds the saves open for writing.
        foreach (var folder in names.Select(Path.GetDirectoryName).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!Directory.Exists(folder))
            {
                continue;
            }
            var running = InstallFolderProcesses.RunningUnder(folder);
            if (running is { Count: > 0 })
            {
                throw new InvalidOperationException(
                    $"{string.Join(", ", running.Distinct(StringComparer.OrdinalIgnoreCase))} is still running from {record.DisplayName}'s game folder, so Peldedex did not back up its saves. End it in Task Manager, then try again. Nothing was written.");
            }
        }
    }

    /// <summary>
    /// Missing path parts are skipped by the walk; only a path outside the root or through a
    /// reparse point is refused.
    /// </summary>
    private void RefuseLinks(string path)
    {
        if (PathSafety.CheckUnderRoot(paths.RootDirectory, path, ReparseWalk.SkipMissing)
            is PathCheck.OutsideRoot or PathCheck.ReparsePoint)
        {
            throw new InvalidOperationException(
                $"{path} is a link to another place, so Peldedex did not back it up. Nothing was written.");
        }
    }

    private static async Task<long> CopyAsync(
        ZipArchive zip, string entryName, string path, CancellationToken cancellationToken)
    {
        // Sharing read, write and delete lets the copy open files that another process still holds
        // open.
        await using var source = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 81920,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        var entry = zip.CreateEntry(entryName, CompressionLevel.Optimal);
        // The entry keeps the source file's local last-write time.
        entry.LastWriteTime = File.GetLastWriteTime(path);
        await using var target = entry.Open();
        await source.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
        // The length is read after the copy, once the stream has been read through.
        return source.Length;
    }

    private static string FileNameOf(string displayName)
    {
        // Each invalid file-name character becomes '_', and leading and trailing spaces and dots
        // are trimmed; for example "My:Server." becomes "My_Server".
        var safe = new string(displayName.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray())
            .Trim(' ', '.');
        // A name that trims to nothing falls back to "Server".
        return safe.Length == 0 ? "Server" : safe;
    }
}
