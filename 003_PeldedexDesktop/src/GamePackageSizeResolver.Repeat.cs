/*
 * Reports a game package's disk size for display. Packages that are not installed get their
 * reviewed estimate if it is in range, and otherwise Unavailable. Installed ones are sized from a
 * Steam app manifest, falling back to summing files under the installation directory. Results for
 * installed packages are cached per key as lazily started tasks. All measurements share a two-slot
 * semaphore and run on the thread pool, while FormatBytes renders byte counts in binary units.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;

namespace Peldedex.Desktop;

internal sealed partial class GamePackageSizeResolver {
	internal const int MaximumManifestBytes = 2 * 1024 * 1024;
	/// <summary>
	/// Default cap on files plus directories visited in one directory walk; exceeding it makes the
	/// walk give up.
	/// </summary>
	internal const int DefaultMaximumMeasuredEntries = 100_000;
	/// <summary>
	/// Depth is counted from the installation root at 0, so a directory 65 levels below it aborts
	/// the walk.
	/// </summary>
	internal const int MaximumDirectoryDepth = 64;
	/// <summary>
	/// 16 TiB upper bound; estimates, manifest sizes and measured totals above it are treated as
	/// unavailable.
	/// </summary>
	internal const long MaximumReportedBytes = 16L * 1024 * 1024 * 1024 * 1024;
	/// <summary>
	/// The installation path is part of the key, so one package id at two install locations is
	/// sized separately.
	/// </summary>
	private readonly record struct SizeCacheKey(string PackageId, uint? SteamAppId, string? InstallationRelativePath);

	private readonly PeldedexPaths _paths;
	private readonly int _maximumMeasuredEntries;
	/// <summary>
	/// At most two measurements run at once across all callers; others wait here.
	/// </summary>
	private readonly SemaphoreSlim _measurementGate = new(2, 2);
	/// <summary>
	/// Lazy in ExecutionAndPublication mode starts only one task per key even when GetOrAdd races
	/// and builds two Lazy objects.
	/// </summary>
	private readonly ConcurrentDictionary<SizeCacheKey, Lazy<Task<GamePackageSizeResult>>> _cache = new();

	internal GamePackageSizeResolver(
		PeldedexPaths paths,
		int maximumMeasuredEntries = DefaultMaximumMeasuredEntries
	) {
		ArgumentNullException.ThrowIfNull(paths);
		// Zero or negative entry caps are rejected.
		if (maximumMeasuredEntries <= 0) {
			throw new ArgumentOutOfRangeException(nameof(maximumMeasuredEntries));
		}

		_paths = paths;
		_maximumMeasuredEntries = maximumMeasuredEntries;
	}

	internal Task<GamePackageSizeResult> ResolveAsync(
		GamePackageCatalogItem package,
		CancellationToken cancellationToken
	) {
		ArgumentNullException.ThrowIfNull(package);
		if (cancellationToken.IsCancellationRequested) {
			return Task.FromCanceled<GamePackageSizeResult>(cancellationToken);
		}

		// No disk access for packages that are not installed: an estimate of 0, null or above 16
		// TiB yields Unavailable.
		if (!package.IsInstalled || package.InstallationState != GamePackageInstallationState.Installed) {
			return Task.FromResult(package.EstimatedRequiredDiskBytes is > 0 and <= MaximumReportedBytes
				? new GamePackageSizeResult(
					package.EstimatedRequiredDiskBytes,
					GamePackageSizeSource.ReviewedMinimum
				)
				: GamePackageSizeResult.Unavailable);
		}

		var key = new SizeCacheKey(
			package.PackageId,
			package.SteamAppId,
			package.InstallationRelativePath
		);
		// The cached task runs without any caller's token; each caller waits with its own token,
		// and a failed task is dropped from the cache so a later caller measures again.
		var entry = _cache.GetOrAdd(
			key,
			_ => new Lazy<Task<GamePackageSizeResult>>(
				() => ResolveInstalledAsync(package, CancellationToken.None),
				LazyThreadSafetyMode.ExecutionAndPublication
			)
		);
		// Reading Value starts the task; removing by key and entry together leaves a newer entry
		// from another caller in place, while this caller still receives the failed task.
		if (entry.Value.IsFaulted || entry.Value.IsCanceled) {
			_cache.TryRemove(new KeyValuePair<SizeCacheKey, Lazy<Task<GamePackageSizeResult>>>(key, entry));
		}
		// Cancelling here ends only this caller's wait, not the shared measurement.
		return entry.Value.WaitAsync(cancellationToken);
	}

	private async Task<GamePackageSizeResult> ResolveInstalledAsync(
		GamePackageCatalogItem package,
		CancellationToken cancellationToken
	) {
		// Waits for one of the two measurement slots, released in finally even if measuring
		// throws.
		await _measurementGate.WaitAsync(cancellationToken).ConfigureAwait(false);
		try {
			// Moves the synchronous file I/O off the calling thread.
			return await Task.Run(
				() => ResolveInstalled(package, cancellationToken),
				cancellationToken
			).ConfigureAwait(false);
		} finally {
			_measurementGate.Release();
		}
	}

	internal static string FormatBytes(long bytes) {
		if (bytes < 0) {
			throw new ArgumentOutOfRangeException(nameof(bytes));
		}

		double value = bytes;
		string[] units = ["B", "KiB", "MiB", "GiB", "TiB"];
		int index = 0;
		// Divides until below 1024 or at TiB: 1536 gives "1.5 KiB", 1023 gives "1,023 B", and 5000
		// TiB stays "5,000.0 TiB".
		while (value >= 1024 && index < units.Length - 1) {
			value /= 1024;
			index++;
		}

		return index == 0
			? $"{value.ToString("N0", CultureInfo.InvariantCulture)} {units[index]}"
			: $"{value.ToString("N1", CultureInfo.InvariantCulture)} {units[index]}";
	}

	/// <summary>
	/// Each regex takes its first match anywhere in the text, and NumberStyles.None rejects signs
	/// and spaces. With "appid" "440" and "SizeOnDisk" "1024", expected 440 yields 1024; a
	/// different id, too many digits, 0 or over 16 TiB yields null.
	/// </summary>
	internal static long? TryParseSteamAppManifest(string text, uint expectedAppId) {
		ArgumentNullException.ThrowIfNull(text);
		var appIdMatch = SteamAppIdRegex().Match(text);
		var sizeMatch = SteamSizeOnDiskRegex().Match(text);
		return appIdMatch.Success
			&& sizeMatch.Success
			&& uint.TryParse(
				appIdMatch.Groups["id"].Value,
				NumberStyles.None,
				CultureInfo.InvariantCulture,
				out uint appId
			)
			&& appId == expectedAppId
			&& long.TryParse(
				sizeMatch.Groups["size"].Value,
				NumberStyles.None,
				CultureInfo.InvariantCulture,
				out long size
			)
			&& size is > 0 and <= MaximumReportedBytes ? size : null;
	}

	private GamePackageSizeResult ResolveInstalled(
		GamePackageCatalogItem package,
		CancellationToken cancellationToken
	) {
		cancellationToken.ThrowIfCancellationRequested();
		// A manifest size is preferred and returned without touching the installation directory.
		if (package.SteamAppId is uint appId) {
			long? manifestSize = TryReadManifestSize(
				appId,
				package.InstallationRelativePath,
				cancellationToken
			);
			if (manifestSize is not null) {
				long size = manifestSize.Value;
				return new GamePackageSizeResult(
					size,
					GamePackageSizeSource.SteamAppManifest
				);
			}
		}

		// Path-resolution or file-system errors of these types fall back to Unavailable instead of
		// faulting the cached task.
		try {
			string directory = _paths.ResolveRootRelative(package.InstallationRelativePath);
			long? measured = TryMeasureInstalledDirectory(directory, cancellationToken);
			return measured is { } bytes
				? new GamePackageSizeResult(
					bytes,
					GamePackageSizeSource.InstalledDirectory
				)
				: GamePackageSizeResult.Unavailable;
		} catch (Exception exception) when (
			exception is ArgumentException or IOException or UnauthorizedAccessException
		) {
			return GamePackageSizeResult.Unavailable;
		}
	}

	/// <summary>
	/// The package's own steamapps folder comes first, then the shared SteamCMD one. A blank
	/// relative path, or one whose resolution throws these exceptions, leaves only the shared
	/// candidate.
	/// </summary>
	internal static IReadOnlyList<string> SteamAppManifestCandidates(
		PeldedexPaths paths,
		string? installationRelativePath,
		uint appId
	) {
		string fileName = $"appmanifest_{appId}.acf";
		var candidates = new List<string>(2);
		if (!string.IsNullOrWhiteSpace(installationRelativePath)) {
			try {
				candidates.Add(Path.Combine(
					paths.ResolveRootRelative(installationRelativePath),
					"steamapps",
					fileName
				));
			} catch (Exception exception) when (
				exception is ArgumentException or InvalidDataException
			) {
			}
		}
		candidates.Add(paths.ResolveRootRelative($"Runtime/SteamCMD/steamapps/{fileName}"));
		return candidates;
	}

	private long? TryReadManifestSize(
		uint appId,
		string? installationRelativePath,
		CancellationToken cancellationToken
	) {
		// Candidates are tried in order; the first one that yields a size wins.
		foreach (string path in SteamAppManifestCandidates(_paths, installationRelativePath, appId)) {
			if (TryReadManifestSize(path, appId, cancellationToken) is long size) {
				return size;
			}
		}
		return null;
	}

	private long? TryMeasureInstalledDirectory(
		string installationDirectory,
		CancellationToken cancellationToken
	) {
		try {
			var root = new DirectoryInfo(installationDirectory);
			if (!root.Exists || root.Attributes.HasFlag(FileAttributes.ReparsePoint)) {
				return null;
			}

			// Iterative depth-first walk on an explicit stack, so deep trees cannot overflow the
			// call stack.
			var pending = new Stack<(DirectoryInfo Directory, int Depth)>();
			pending.Push((root, 0));
			int visited = 0;
			long total = 0;
			while (pending.TryPop(out var current)) {
				cancellationToken.ThrowIfCancellationRequested();
				if (current.Depth > MaximumDirectoryDepth) {
					return null;
				}
				foreach (var entry in current.Directory.EnumerateFileSystemInfos()) {
					cancellationToken.ThrowIfCancellationRequested();
					// The visited count spans the whole walk, and any reparse point aborts the
					// measurement with null rather than being skipped.
					if (++visited > _maximumMeasuredEntries ||
						entry.Attributes.HasFlag(FileAttributes.ReparsePoint)) {
						return null;
					}
					if (entry is DirectoryInfo directory) {
						pending.Push((directory, current.Depth + 1));
					} else if (entry is FileInfo file) {
						total = checked(total + file.Length);
						if (total > MaximumReportedBytes) {
							return null;
						}
					} else {
						return null;
					}
				}
			}

			// A tree holding no bytes reports null, not zero.
			return total > 0 ? total : null;
		} catch (Exception exception) when (
			exception is IOException or UnauthorizedAccessException or OverflowException
		) {
			return null;
		}
	}

	/// <summary>
	/// Both patterns match a quoted key, whitespace and a quoted run of digits, ignoring case.
	/// </summary>
	[GeneratedRegex("\"appid\"\\s+\"(?<id>[0-9]+)\"", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
	private static partial Regex SteamAppIdRegex();

	[GeneratedRegex("\"SizeOnDisk\"\\s+\"(?<size>[0-9]+)\"", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
	private static partial Regex SteamSizeOnDiskRegex();
}
