/*
 * Builds a zip of diagnostics for download: a summary, sanitized log files and, when full debug
 * logging is enabled, each profile's native logs and crash files. Profiles, the full-debug setting
 * and the collected secrets are loaded first. The secrets feed every sanitizer call, and if their
 * collection was incomplete no log content is written at all. The archive is written to a ".tmp"
 * file and renamed to its ".zip" name only after the archive and its stream are disposed. A
 * finally block then attempts to delete the temporary path, and bundles older than seven days are
 * pruned before and after the write.
 */
using System.IO.Compression;
using System.Text;
using Peldedex.Core.Diagnostics;
using Peldedex.Core.Ipc;
using Peldedex.Core.Persistence;

namespace Peldedex.Service;

internal sealed partial class CoreKeeperSupervisor
{
    /// <summary>
    /// Returns the download description built for the finished archive. Cancellation is checked
    /// before each file is handled, and any exception still reaches the finally block that tries to
    /// delete the ".tmp" file.
    /// </summary>
    public async Task<CreateDiagnosticBundleResult> CreateDiagnosticBundleAsync(
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        var profiles = await _profiles.ListAsync(cancellationToken);
        var diagnosticSettings = await new FullDebugLogsSettingsStore(_paths)
            .GetAsync(cancellationToken)
            .ConfigureAwait(false);
        var includeCompleteLogs = diagnosticSettings.Enabled;
        // Without full debug logs, each file is limited to 8 * 1024 * 1024 = 8,388,608 bytes and
        // each enumeration to 32 files; with them, both limits become int.MaxValue.
        var maximumLogLength = includeCompleteLogs ? int.MaxValue : 8 * 1024 * 1024;
        var maximumLogFiles = includeCompleteLogs ? int.MaxValue : 32;
        // The result supplies both the values the sanitizer strips and a completeness flag that
        // decides whether any log content is included.
        var secrets = await GetDiagnosticSecretsAsync(profiles, cancellationToken);
        var relativeOutputDirectory = "Data/Exports/Diagnostics";
        var outputDirectory = _paths.ResolveRootRelative(relativeOutputDirectory);
        Directory.CreateDirectory(outputDirectory);
        // Called after the directory exists and before anything is pruned or written there, with
        // the root and output directories.
        FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory, outputDirectory);

        // Remove old completed diagnostic archives automatically.
        PruneDiagnosticBundles(outputDirectory, now - TimeSpan.FromDays(7));

        // Holds the timestamp as yyyyMMddTHHmmss with a literal Z, then a 32-digit hex GUID
        // without hyphens, so two bundles made in the same second still get distinct names.
        var fileName = $"Peldedex-diagnostics-{now:yyyyMMddTHHmmssZ}-{Guid.NewGuid():N}.zip";
        var outputPath = Path.Combine(outputDirectory, fileName);
        var temporaryPath = outputPath + ".tmp";
        try
        {
            // CreateNew throws rather than overwrite an existing file. The archive leaves the
            // stream open, so disposing the archive writes the zip's central directory into the
            // stream before the outer await using closes the file.
            await using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 64 * 1024,
                options: FileOptions.Asynchronous | FileOptions.WriteThrough))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
            {
                // The summary holds only the generation time and profile count, and it is still
                // passed through the sanitizer.
                var summary = archive.CreateEntry("Summary.txt", CompressionLevel.Optimal);
                await using (var writer = new StreamWriter(summary.Open(), new UTF8Encoding(false)))
                    await writer.WriteAsync(DiagnosticTextSanitizer.Sanitize(
                        "Peldedex diagnostics generated UTC: " + now.ToString("O") + '\n' +
                        $"Profiles: {profiles.Count}\n",
                        secrets.Values));

                // If secret collection failed, log text could not be scrubbed, so the else branch
                // writes only an explanation entry.
                if (secrets.IsComplete)
                {
                    var unavailable = new List<string>();
                    // Holds the full paths already added, compared case-insensitively, so the
                    // full-debug pass can skip files copied earlier.
                    var copiedLogPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // First pass: the service's own logs directory.
                    foreach (var logPath in EnumerateDiagnosticLogFiles(_paths.LogsDirectory, maximumLogFiles))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var metadata = new FileInfo(logPath);
                        // Oversized files and reparse points are skipped silently here, without
                        // being listed as unavailable.
                        if (metadata.Length > maximumLogLength ||
                            (metadata.Attributes & FileAttributes.ReparsePoint) != 0)
                        {
                            continue;
                        }

                        // For example, sub\app.log under the logs directory becomes sub/app.log
                        // and is stored as Logs/sub/app.log.txt, because zip paths use forward
                        // slashes.
                        var relative = Path.GetRelativePath(_paths.LogsDirectory, logPath)
                            .Replace('\\', '/');
                        var text = await ReadSharedDiagnosticLogAsync(
                            logPath,
                            maximumLogLength,
                            cancellationToken);
                        // A null result means the shared read failed, so the relative path is
                        // listed in Logs-unavailable.txt instead.
                        if (text is null)
                        {
                            unavailable.Add(relative);
                            continue;
                        }

                        var entry = archive.CreateEntry(
                            "Logs/" + relative + ".txt",
                            CompressionLevel.Optimal);
                        // The writer is disposed at the end of each iteration, which closes the
                        // entry stream before the next CreateEntry; ZipArchive in Create mode
                        // allows only one entry open for writing at a time.
                        await using var writer = new StreamWriter(entry.Open(), new UTF8Encoding(false));
                        await writer.WriteAsync(includeCompleteLogs
                            ? DiagnosticTextSanitizer.SanitizeComplete(text, secrets.Values)
                            : DiagnosticTextSanitizer.Sanitize(text, secrets.Values));
                        copiedLogPaths.Add(Path.GetFullPath(logPath));
                    }

                    // Second pass: each profile's current game log, which may live outside the
                    // logs directory.
                    foreach (var profile in profiles)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // Schema version 2 profiles resolve the path asynchronously, and every
                        // other version uses the synchronous lookup.
                        var maaDisplayPath = profile.SchemaVersion == 2
                            ? await GetSchemaV2DisplayLogPathAsync(profile, cancellationToken)
                                .ConfigureAwait(false)
                            : GetDisplayLogPath(profile);
                        // A path inside the logs directory was already covered by the first pass,
                        // and a missing file is skipped without being listed.
                        if (File.Exists(maaDisplayPath) &&
                            !IsPathWithin(_paths.LogsDirectory, maaDisplayPath))
                        {
                            var text = await ReadSharedDiagnosticLogAsync(
                                maaDisplayPath,
                                maximumLogLength,
                                cancellationToken);
                            // The entry name comes from the profile id (hyphenated D format) and
                            // package id rather than the file's own name, so each profile gets its
                            // own folder under Servers.
                            var relative =
                                $"Servers/{profile.Id:D}/{profile.Package.PackageId}-current-game.log";
                            if (text is null)
                            {
                                unavailable.Add(relative);
                            }
                            else
                            {
                                var entry = archive.CreateEntry(
                                    "Logs/" + relative + ".txt",
                                    CompressionLevel.Optimal);
                                await using var writer = new StreamWriter(entry.Open(), new UTF8Encoding(false));
                                await writer.WriteAsync(includeCompleteLogs
                                    ? DiagnosticTextSanitizer.SanitizeComplete(text, secrets.Values)
                                    : DiagnosticTextSanitizer.Sanitize(text, secrets.Values));
                                copiedLogPaths.Add(Path.GetFullPath(maaDisplayPath));
                            }
                        }
                    }

                    // Third pass, run only with full debug logs: the whole folder holding each
                    // profile's game log, plus a sibling Crashes folder.
                    if (includeCompleteLogs)
                    {
                        foreach (var profile in profiles)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            var maaDisplayPath = profile.SchemaVersion == 2
                                ? await GetSchemaV2DisplayLogPathAsync(profile, cancellationToken)
                                    .ConfigureAwait(false)
                                : GetDisplayLogPath(profile);
                            var directory = Path.GetDirectoryName(maaDisplayPath);
                            // Skipped when the path has no directory part, the directory does not
                            // exist, or it lies inside the logs directory that was already
                            // collected.
                            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory) ||
                                IsPathWithin(_paths.LogsDirectory, directory))
                            {
                                continue;
                            }

                            // For a game log in ...\Game\Logs, this resolves to ...\Game\Crashes;
                            // GetFullPath collapses the "..".
                            var crashDirectory = Path.GetFullPath(Path.Combine(directory, "..", "Crashes"));
                            foreach (var source in EnumerateDiagnosticLogFiles(directory, maximumLogFiles)
                                         .Concat(EnumerateDiagnosticCrashFiles(crashDirectory, maximumLogFiles)))
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                var rootedSource = Path.GetFullPath(source);
                                // HashSet.Add returns false for a path already present, so files
                                // copied in earlier passes or returned by both enumerations are
                                // written once.
                                if (!copiedLogPaths.Add(rootedSource)) continue;
                                var metadata = new FileInfo(source);
                                // Trimming the separator and appending exactly one makes the
                                // prefix test match only files inside the crash folder, not a
                                // sibling such as Crashes2.
                                var fromCrashDirectory = rootedSource.StartsWith(
                                    Path.TrimEndingDirectorySeparator(crashDirectory) + Path.DirectorySeparatorChar,
                                    StringComparison.OrdinalIgnoreCase);
                                // The path is made relative to whichever folder it came from, so
                                // crash files land under CrashReports and the rest under
                                // NativeLogs.
                                var relative =
                                    Path.GetRelativePath(
                                        fromCrashDirectory
                                            ? crashDirectory
                                            : directory,
                                        source).Replace('\\', '/');
                                var logicalPath =
                                    $"{(fromCrashDirectory ? "CrashReports" : "NativeLogs")}/{relative}";
                                var logEntryPath =
                                    $"FullDebug/Servers/{profile.Id:D}/{logicalPath}";
                                // In this pass, skipped files are recorded under their archive
                                // path in the unavailable list.
                                if (metadata.Length > maximumLogLength ||
                                    (metadata.Attributes & FileAttributes.ReparsePoint) != 0)
                                {
                                    unavailable.Add(logEntryPath);
                                    continue;
                                }

                                // Dump files are copied as raw bytes with no sanitizing and keep
                                // their own name, without the .txt suffix that text entries get.
                                if (source.EndsWith(".dmp", StringComparison.OrdinalIgnoreCase))
                                {
                                    var dumpEntry = archive.CreateEntry(
                                        "Logs/" + logEntryPath,
                                        CompressionLevel.Optimal);
                                    // maximumLogLength is passed along as the limit, and a false
                                    // result lists the dump as unavailable.
                                    if (!await CopySharedDiagnosticBinaryAsync(
                                            source,
                                            dumpEntry.Open(),
                                            maximumLogLength,
                                            cancellationToken))
                                    {
                                        unavailable.Add(logEntryPath);
                                    }

                                    continue;
                                }
                                var text = await ReadSharedDiagnosticLogAsync(
                                    source,
                                    maximumLogLength,
                                    cancellationToken);
                                if (text is null)
                                {
                                    unavailable.Add(logEntryPath);
                                    continue;
                                }

                                var extraEntry = archive.CreateEntry(
                                    "Logs/" + logEntryPath + ".txt",
                                    CompressionLevel.Optimal);
                                await using var writer = new StreamWriter(
                                    extraEntry.Open(), new UTF8Encoding(false));
                                // Always uses SanitizeComplete, since this pass runs only when
                                // full debug logs are on.
                                await writer.WriteAsync(DiagnosticTextSanitizer.SanitizeComplete(
                                    text, secrets.Values));
                            }
                        }
                    }

                    // Written only when at least one file could not be included, with one archive
                    // path per line.
                    if (unavailable.Count > 0)
                    {
                        var omitted = archive.CreateEntry(
                            "Logs-unavailable.txt",
                            CompressionLevel.Optimal);
                        await using var writer = new StreamWriter(omitted.Open(), new UTF8Encoding(false));
                        await writer.WriteAsync(
                            "The following active log files could not be opened through a safe shared read " +
                            "and were omitted:\n" +
                            string.Join('\n', unavailable));
                    }
                }
                else
                {
                    // Failure.Detail is included when present; otherwise a fixed sentence says no
                    // category was supplied.
                    var omitted = archive.CreateEntry("Logs-omitted.txt", CompressionLevel.Optimal);
                    await using var writer = new StreamWriter(omitted.Open(), new UTF8Encoding(false));
                    await writer.WriteAsync(
                        "Log contents were omitted because diagnostic secret collection was incomplete. " +
                        (secrets.Failure?.Detail ?? "The secret provider did not supply a failure category.") +
                        " No saved credentials, account link or settings were changed. " +
                        "Inspect the named source in the native app; preserve existing protected state " +
                        "before any recovery.");
                }
            }

            // Runs after both using blocks have finished, so the moved file is a complete zip;
            // File.Move throws if outputPath already exists.
            File.Move(temporaryPath, outputPath);
            // Uses the same cutoff as the earlier prune, the current time minus seven days.
            PruneDiagnosticBundles(outputDirectory, now - TimeSpan.FromDays(7));
            // The download's relative path is Data/Exports/Diagnostics/ plus the file name, sent
            // with the zip content type.
            return new CreateDiagnosticBundleResult(
                await DescribeDownloadAsync(
                    outputPath,
                    relativeOutputDirectory + "/" + fileName,
                    "application/zip",
                    cancellationToken));
        }
        finally
        {
            // After a successful move, the temporary path no longer exists; after a failure, this
            // tries to remove the partial archive.
            TryDeleteFile(temporaryPath);
        }
    }
}
