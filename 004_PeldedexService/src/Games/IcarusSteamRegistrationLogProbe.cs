/*
 * Incrementally tails a game log written by one process run and reduces it to a single
 * registration verdict without keeping raw lines. InspectAsync checks the path and the file's
 * timestamps against the process identity. Under one semaphore shared by all paths, it reuses or
 * resets the per-path LogScan and passes it to ContinueScanAsync. ContinueScanAsync reads from the
 * saved offset, parses only newline-terminated lines, and folds regex matches into the scan's
 * flags, which the Evidence property then ranks. IO, access, invalid-UTF-8 and invalid-data
 * failures return Ambiguous instead of propagating.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Peldedex.Core.Paths;
using Peldedex.Service.Firewall;

namespace Peldedex.Service.Games;

/// <summary>
/// Tails a process-scoped Icarus log and stores only exact Steam registration
/// results.
/// </summary>
internal sealed partial class IcarusSteamRegistrationLogProbe
{
    /// <summary>
    /// Size of each read; MaximumLineBytes reuses it, so pending data over 1 MiB with no newline is
    /// discarded.
    /// </summary>
    private const int ChunkBytes = 1024 * 1024;
    private const int MaximumLineBytes = ChunkBytes;

    private readonly PeldedexPaths _paths;
    /// <summary>
    /// One gate for every path, so the dictionary and the LogScan objects it holds are never
    /// mutated concurrently.
    /// </summary>
    private readonly SemaphoreSlim _scanGate = new(1, 1);
    /// <summary>
    /// Keyed by the full path and compared ignoring case, so spellings differing only in case share
    /// one scan.
    /// </summary>
    private readonly Dictionary<string, LogScan> _scans = new(
        StringComparer.OrdinalIgnoreCase
    );

    public IcarusSteamRegistrationLogProbe(PeldedexPaths paths)
    {
        _paths = paths;
    }

    public async Task<IcarusRegistrationLogEvidence> InspectAsync(
        IcarusProcessRunIdentity identity,
        string gameLogPath,
        CancellationToken cancellationToken
    )
    {
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentException.ThrowIfNullOrWhiteSpace(gameLogPath);

        // Normalised so the same file always maps to the same dictionary key.
        var path = Path.GetFullPath(gameLogPath);
        try
        {
            FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory, path);
            var file = new FileInfo(path);
            // Rejects files left from an earlier run. The file must be created no earlier than 5
            // seconds before the process started and no later than one minute from now, and
            // written to since then. A log created 10 seconds before process start returns
            // Ambiguous.
            if (!file.Exists
                || (file.Attributes & FileAttributes.ReparsePoint) != 0
                || file.Length <= 0
                || file.CreationTimeUtc < identity.ProcessStartedAtUtc.UtcDateTime.AddSeconds(-5)
                || file.CreationTimeUtc > DateTime.UtcNow.AddMinutes(1)
                || file.LastWriteTimeUtc < identity.ProcessStartedAtUtc.UtcDateTime.AddSeconds(-5))
            {
                return IcarusRegistrationLogEvidence.Ambiguous;
            }

            await _scanGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var scan = _scans.GetValueOrDefault(path);
                // Starts over for a different process run, a recreated file (new creation time),
                // or a truncated file (length below the saved offset); otherwise scanning resumes
                // where the last call stopped.
                if (scan is null
                    || scan.ProcessId != identity.ProcessId
                    || scan.ProcessStartedAtUtc != identity.ProcessStartedAtUtc
                    || scan.CreationTimeUtc != file.CreationTimeUtc
                    || file.Length < scan.Offset)
                {
                    scan = new LogScan(
                        identity.ProcessId,
                        identity.ProcessStartedAtUtc,
                        file.CreationTimeUtc
                    );
                }

                // Scan fields are assigned only after reading to end of file, so a failure partway
                // leaves a reused scan at its previous offset and state.
                await ContinueScanAsync(path, scan, cancellationToken).ConfigureAwait(false);
                _scans[path] = scan;
                return scan.Evidence;
            }
            finally
            {
                _scanGate.Release();
            }
        }
        catch (Exception exception) when (
            exception is IOException
                or UnauthorizedAccessException
                or DecoderFallbackException
                or InvalidDataException
        )
        {
            return IcarusRegistrationLogEvidence.Ambiguous;
        }
    }

    private static async Task ContinueScanAsync(
        string path,
        LogScan scan,
        CancellationToken cancellationToken
    )
    {
        // Read and delete sharing lets the game keep writing or remove the log while it is read; a
        // buffer size of 1 disables FileStream's own buffering, since reads go through the chunk
        // buffer.
        await using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete,
            1,
            FileOptions.Asynchronous | FileOptions.SequentialScan
        );

        stream.Seek(scan.Offset, SeekOrigin.Begin);
        // Work happens on locals and is copied back to the scan only at the end.
        var position = scan.Offset;
        var latestRegistration = scan.LatestRegistration;
        var steamApiInitialized = scan.SteamApiInitialized;
        var listening = scan.Listening;
        var startupComplete = scan.StartupComplete;
        var skippingLongLine = scan.SkippingLongLine;

        var buffer = new byte[ChunkBytes];
        // Holds bytes after the last newline seen; a partial final line is not added to position,
        // so the next call re-reads it.
        var incomplete = new List<byte>();
        while (true)
        {
            var read = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read <= 0)
            {
                break;
            }

            incomplete.AddRange(buffer.AsSpan(0, read));

            // Discards the remainder of an oversized line up to and including its newline; if this
            // chunk has none, all of it is dropped.
            if (skippingLongLine)
            {
                var stop = incomplete.IndexOf((byte)'\n');
                var remove = stop < 0 ? incomplete.Count : stop + 1;
                position += remove;
                incomplete.RemoveRange(0, remove);
                if (stop < 0)
                {
                    continue;
                }
                skippingLongLine = false;
            }

            // Everything up to the last newline forms complete lines; the rest waits for more
            // data.
            var completed = incomplete.LastIndexOf((byte)'\n');
            if (completed < 0)
            {
                // Only checked when the pending data has no newline at all.
                if (incomplete.Count > MaximumLineBytes)
                {
                    position += incomplete.Count;
                    incomplete.Clear();
                    skippingLongLine = true;
                }
                continue;
            }

            // Strict decoding throws DecoderFallbackException on invalid bytes, which InspectAsync
            // turns into Ambiguous. A trailing '\r' stays on each line, which the unanchored
            // patterns tolerate.
            var text = StrictUtf8.GetString(incomplete.GetRange(0, completed + 1).ToArray());
            foreach (var line in text.Split('\n'))
            {
                if (line.Length == 0)
                {
                    continue;
                }

                var match = RegistrationResultRegex().Match(line);
                if (match.Success)
                {
                    // The latest result overrides earlier ones, so "0" then "1" yields success;
                    // the three flags below stay set once seen.
                    latestRegistration = match.Groups["result"].Value;
                }
                steamApiInitialized |= SteamGameServerApiInitializedRegex().IsMatch(line);
                listening |= IcarusListenerRegex().IsMatch(line);
                startupComplete |= IcarusStartupCompleteRegex().IsMatch(line);
            }

            // Advances by bytes, not characters, so the offset matches the file position for the
            // next Seek.
            position += completed + 1;
            incomplete.RemoveRange(0, completed + 1);
        }

        scan.Offset = position;
        scan.LatestRegistration = latestRegistration;
        scan.SteamApiInitialized = steamApiInitialized;
        scan.Listening = listening;
        scan.StartupComplete = startupComplete;
        scan.SkippingLongLine = skippingLongLine;
    }

    [GeneratedRegex(
        @"FOnlineAsyncTaskSteamCreateServer\s+bWasSuccessful:\s*(?<result>[01])\b",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase
    )]
    private static partial Regex RegistrationResultRegex();

    [GeneratedRegex(
        @"Game Server API initialized\s+1\b",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase
    )]
    private static partial Regex SteamGameServerApiInitializedRegex();

    [GeneratedRegex(
        @"IpNetDriver\s+listening\s+on\s+port\s+\d+\b",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase
    )]
    private static partial Regex IcarusListenerRegex();

    [GeneratedRegex(
        @"LogIcarusGameModeSurvival:\s+Verbose:\s+OnServerStartedEmpty\(\)",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase
    )]
    private static partial Regex IcarusStartupCompleteRegex();
    /// <summary>
    /// No byte-order mark, and invalid bytes throw instead of being replaced.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>
    /// Per-process, size-bounded scan state. Raw log lines do not
    /// leave this type and no persisted state can replay an older process.
    /// </summary>
    private sealed class LogScan
    {
        public LogScan(int processId, DateTimeOffset processStartedAtUtc, DateTime creationTimeUtc)
        {
            ProcessId = processId;
            ProcessStartedAtUtc = processStartedAtUtc;
            CreationTimeUtc = creationTimeUtc;
        }

        public int ProcessId { get; }
        public DateTimeOffset ProcessStartedAtUtc { get; }
        public DateTime CreationTimeUtc { get; }
        public long Offset { get; set; }
        public string? LatestRegistration { get; set; }
        public bool SteamApiInitialized { get; set; }
        public bool Listening { get; set; }
        public bool StartupComplete { get; set; }
        public bool SkippingLongLine { get; set; }

        /// <summary>
        /// Priority: an explicit "1" wins. Next, all three readiness signals together give
        /// GameListenerReady, even after a "0". A "0" alone gives ExplicitFailure, and no result
        /// line gives Unconfirmed.
        /// </summary>
        public IcarusRegistrationLogEvidence Evidence
        {
            get
            {
                if (string.Equals(LatestRegistration, "1", StringComparison.Ordinal))
                {
                    return IcarusRegistrationLogEvidence.ExplicitSuccess;
                }

                if (SteamApiInitialized && Listening && StartupComplete)
                {
                    return IcarusRegistrationLogEvidence.GameListenerReady;
                }

                return LatestRegistration is null
                    ? IcarusRegistrationLogEvidence.Unconfirmed
                    : IcarusRegistrationLogEvidence.ExplicitFailure;
            }
        }
    }
}
