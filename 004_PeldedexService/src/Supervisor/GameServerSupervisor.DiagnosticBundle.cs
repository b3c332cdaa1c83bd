/*
 * Builds a diagnostic zip on a caller-supplied stream with a summary entry, sanitized service logs
 * and each profile's current game log. In full-debug mode it also adds the native logs and crash
 * files that sit beside each game log. If the secret snapshot is incomplete, only the summary and
 * an omission notice are written. Files that fail a shared read are collected and listed in a
 * final Logs-unavailable entry. A case-insensitive set of archived full paths stops the full-debug
 * pass from adding a file twice.
 */
using System.IO.Compression;
using System.Text;
using Peldedex.Core.Configuration;
using Peldedex.Core.Diagnostics;
using Peldedex.Core.IO;

namespace Peldedex.Service.Supervisor;

internal sealed partial class GameServerSupervisor
{
	private async Task WriteDiagnosticBundleAsync(
		FileStream output,
		DateTime now,
		IReadOnlyList<ServerProfile> profiles,
		DiagnosticSecretSnapshot diagnosticSecrets,
		int maximumDiagnosticLogFiles,
		long maximumDiagnosticLogBytes,
		bool fullDebugLogs,
		CancellationToken cancellationToken)
	{
		// leaveOpen keeps the caller's FileStream usable after this archive is disposed, and that
		// disposal at method end is what writes the zip's central directory.
		using var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true);

		var summary = archive.CreateEntry("Summary.txt", CompressionLevel.Optimal);
		var summaryPayload =
			$"Peldedex diagnostics generated UTC: {now:O}\n" +
			$"Profiles: {profiles.Count}\n";
		// UTF8Encoding(false) writes no byte-order mark, and the summary passes through the same
		// secret filter as the log text.
		await using (var writer = new StreamWriter(summary.Open(), new UTF8Encoding(false)))
			await writer.WriteAsync(DiagnosticTextSanitizer.Sanitize(summaryPayload, diagnosticSecrets.Values));

		// Without a complete secret set, sanitizing could miss values, so no log content is
		// written at all and the notice carries the failure detail or a fallback sentence.
		if (!diagnosticSecrets.IsComplete)
		{
			var omitted = archive.CreateEntry("Logs-omitted.txt", CompressionLevel.Optimal);
			await using (var writer = new StreamWriter(omitted.Open(), new UTF8Encoding(false)))
				await writer.WriteAsync(
					"Log contents were omitted because diagnostic secret collection was incomplete. " +
					(diagnosticSecrets.Failure?.Detail ?? "The secret provider did not supply a failure category.") +
					" No saved credentials, account link or settings were changed. Inspect the named source in Peldedex Desktop; preserve existing protected state before any recovery.");
			return;
		}

		var unavailable = new List<string>();
		// The full-debug pass relies on Add returning false to skip files the first two loops
		// already archived.
		var included = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		foreach (var path in EnumerateDiagnosticLogFiles(_paths.LogsDirectory, maximumDiagnosticLogFiles))
		{
			cancellationToken.ThrowIfCancellationRequested();
			var info = new FileInfo(path);
			// Here oversized files and reparse points are skipped silently, without being recorded
			// as unavailable.
			if (info.Length > maximumDiagnosticLogBytes || (info.Attributes & FileAttributes.ReparsePoint) != 0)
				continue;
			// Backslashes become forward slashes for zip entry names, so a file at
			// LogsDirectory\sub\a.log becomes the entry Logs/sub/a.log.txt.
			var relative = Path.GetRelativePath(_paths.LogsDirectory, path).Replace('\\', '/');
			var content = await ReadSharedDiagnosticLogAsync(path, maximumDiagnosticLogBytes, cancellationToken);
			// A null result means the shared read failed, so the file is listed by its relative
			// name instead.
			if (content is null)
			{
				unavailable.Add(relative);
				continue;
			}

			var entry = archive.CreateEntry($"Logs/{relative}.txt", CompressionLevel.Optimal);
			await using (var writer = new StreamWriter(entry.Open(), new UTF8Encoding(false)))
			{
				// fullDebugLogs picks SanitizeComplete over Sanitize for the same content.
				await writer.WriteAsync(fullDebugLogs
					? DiagnosticTextSanitizer.SanitizeComplete(content, diagnosticSecrets.Values)
					: DiagnosticTextSanitizer.Sanitize(content, diagnosticSecrets.Values));
				included.Add(Path.GetFullPath(path));
			}
		}

		foreach (var profile in profiles)
		{
			cancellationToken.ThrowIfCancellationRequested();
			// A null path is recorded with a note that the profile failed the signed-package
			// check.
			var gameLogPath = await TryGetDiagnosticGameLogPathAsync(profile, cancellationToken).ConfigureAwait(false);
			if (gameLogPath is null)
			{
				unavailable.Add($"Servers/{profile.Id:D}/{profile.Package.PackageId} (its profile did not pass the signed-package check)");
				continue;
			}

			// Missing game logs are skipped, and so are logs inside the service log directory,
			// because the first loop already covered that tree.
			if (!File.Exists(gameLogPath) || PathSafety.IsAtOrWithin(_paths.LogsDirectory, gameLogPath))
				continue;
			var content = await ReadSharedDiagnosticLogAsync(gameLogPath, maximumDiagnosticLogBytes, cancellationToken);
			var entryName = $"Servers/{profile.Id:D}/{profile.Package.PackageId}-current-game.log";
			if (content is null)
			{
				unavailable.Add(entryName);
				continue;
			}

			var entry = archive.CreateEntry($"Logs/{entryName}.txt", CompressionLevel.Optimal);
			await using (var writer = new StreamWriter(entry.Open(), new UTF8Encoding(false)))
			{
				await writer.WriteAsync(fullDebugLogs
					? DiagnosticTextSanitizer.SanitizeComplete(content, diagnosticSecrets.Values)
					: DiagnosticTextSanitizer.Sanitize(content, diagnosticSecrets.Values));
				included.Add(Path.GetFullPath(gameLogPath));
			}
		}

		if (fullDebugLogs)
		{
			foreach (var profile in profiles)
			{
				cancellationToken.ThrowIfCancellationRequested();
				var gameLogPath = await TryGetDiagnosticGameLogPathAsync(profile, cancellationToken).ConfigureAwait(false);
				if (gameLogPath is null)
					continue;
				var logDirectory = Path.GetDirectoryName(gameLogPath);
				if (string.IsNullOrWhiteSpace(logDirectory) ||
					!Directory.Exists(logDirectory) ||
					PathSafety.IsAtOrWithin(_paths.LogsDirectory, logDirectory))
					continue;

				// The crash folder is a sibling of the log directory, so a game log in X\Logs
				// gives X\Crashes.
				var crashDirectory = Path.GetFullPath(Path.Combine(logDirectory, "..", "Crashes"));
				var files = EnumerateDiagnosticLogFiles(logDirectory, maximumDiagnosticLogFiles)
					.Concat(EnumerateDiagnosticCrashFiles(crashDirectory, maximumDiagnosticLogFiles));
				foreach (var file in files)
				{
					cancellationToken.ThrowIfCancellationRequested();
					var fullPath = Path.GetFullPath(file);
					if (!included.Add(fullPath))
						continue;
					var info = new FileInfo(file);
					// A path under the crash directory plus a separator is filed under
					// CrashReports relative to that directory; anything else goes under NativeLogs
					// relative to the log directory.
					var isCrash = fullPath.StartsWith(
						Path.TrimEndingDirectorySeparator(crashDirectory) + Path.DirectorySeparatorChar,
						StringComparison.OrdinalIgnoreCase);
					var relative = Path.GetRelativePath(isCrash ? crashDirectory : logDirectory, file).Replace('\\', '/');
					var entryName = isCrash
						? $"FullDebug/Servers/{profile.Id:D}/CrashReports/{relative}"
						: $"FullDebug/Servers/{profile.Id:D}/NativeLogs/{relative}";
					// Unlike the first loop, oversized files and reparse points here are recorded
					// as unavailable.
					if (info.Length > maximumDiagnosticLogBytes || (info.Attributes & FileAttributes.ReparsePoint) != 0)
					{
						unavailable.Add(entryName);
						continue;
					}

					// Dump files are copied as binary without sanitizing and keep their own name
					// with no .txt suffix. A failed copy is listed as unavailable even though its
					// entry already exists.
					if (file.EndsWith(".dmp", StringComparison.OrdinalIgnoreCase))
					{
						var dumpEntry = archive.CreateEntry($"Logs/{entryName}", CompressionLevel.Optimal);
						if (!await CopySharedDiagnosticBinaryAsync(file, dumpEntry.Open(), maximumDiagnosticLogBytes, cancellationToken))
							unavailable.Add(entryName);
						continue;
					}

					var content = await ReadSharedDiagnosticLogAsync(file, maximumDiagnosticLogBytes, cancellationToken);
					if (content is null)
					{
						unavailable.Add(entryName);
						continue;
					}

					var entry = archive.CreateEntry($"Logs/{entryName}.txt", CompressionLevel.Optimal);
					await using (var writer = new StreamWriter(entry.Open(), new UTF8Encoding(false)))
						await writer.WriteAsync(DiagnosticTextSanitizer.SanitizeComplete(content, diagnosticSecrets.Values));
				}
			}
		}

		// The entry is created only when something was omitted, with one name per line.
		if (unavailable.Count > 0)
		{
			var unavailableEntry = archive.CreateEntry("Logs-unavailable.txt", CompressionLevel.Optimal);
			await using (var writer = new StreamWriter(unavailableEntry.Open(), new UTF8Encoding(false)))
				await writer.WriteAsync(
					"The following active log files could not be opened through a safe shared read and were omitted:\n" +
					string.Join('\n', unavailable));
		}
	}
}
