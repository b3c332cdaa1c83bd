/*
 * Downloads one Steam Workshop item with the bootstrapped SteamCMD, captures the item folder into
 * a ModContentStore, and returns the bundle's hash and byte count. A one-slot semaphore serializes
 * the calls. Each run clears the item folder, refuses to start while the portable SteamCMD is
 * running, and launches SteamCMD with an anonymous login under a one-hour timeout linked to the
 * caller's token. Both output streams feed a twelve-line tail, which is used for error messages
 * and for progress notes. If the item folder is missing after exit, the download counts as not
 * delivered; otherwise the folder is captured and then deleted.
 */
using System.Diagnostics;
using System.Globalization;
using Peldedex.Core.Mods;
using Peldedex.Core.Paths;
using Peldedex.Service.Hosting;
using Peldedex.Service.SteamCmd;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Mods;

/// <summary>
/// Downloads Workshop items with the product's own SteamCMD into a private folder.
/// </summary>
internal sealed class SteamWorkshopDownloader : ISteamWorkshopDownloader
{
    /// <summary>
    /// This is the upper bound for one SteamCMD run; when it elapses, the process tree is killed
    /// and a TimeoutException is thrown.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(60);

    private readonly PeldedexPaths paths;
    private readonly SteamCmdBootstrapper bootstrapper;
    private readonly ILogger<SteamWorkshopDownloader> logger;
    /// <summary>
    /// When none is injected, the Windows query is used; it blocks downloads unless the SteamCMD
    /// executable reports NotRunning.
    /// </summary>
    private readonly IPortableSteamCmdProcessQuery _processQuery;

    /// <summary>
    /// With a single slot, at most one download per instance runs at a time, and later callers wait
    /// their turn.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public SteamWorkshopDownloader(
        PeldedexPaths paths,
        SteamCmdBootstrapper bootstrapper,
        ILogger<SteamWorkshopDownloader> logger,
        IPortableSteamCmdProcessQuery? processQuery = null)
    {
        this.paths = paths;
        this.bootstrapper = bootstrapper;
        this.logger = logger;
        _processQuery = processQuery ?? new WindowsPortableSteamCmdProcessQuery();
    }

    /// <summary>
    /// Passed to SteamCMD as +force_install_dir, so its steamapps/workshop/content tree is created
    /// under the data directory.
    /// </summary>
    private string WorkRoot => Path.Combine(paths.DataDirectory, "ModCache", "Workshop");

    /// <summary>
    /// Downloads one item and returns the hash and size of its captured bundle.
    /// </summary>
    public async Task<(string BundleHash, long Bytes)> DownloadAsync(
        long workshopAppId,
        string itemId,
        ModContentStore store,
        Func<string, Task>? progress,
        CancellationToken cancellationToken)
    {
        // App ids outside 1 to 100,000,000 and non-numeric item ids are rejected before the gate
        // is taken.
        if (workshopAppId is < 1 or > 100_000_000 || !ModSetRules.IsNumericId(itemId))
        {
            throw new ArgumentException("Invalid Workshop item.");
        }

        // Serialize every Workshop download: all items share one steamapps folder.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            string steamCmd = (await bootstrapper.EnsureInstalledAsync(null, cancellationToken).ConfigureAwait(false))
                .ExecutablePath;

            // Refused unless the portable SteamCMD executable reports NotRunning, so a download
            // never runs alongside an install or update.
            if (_processQuery.GetState(Path.GetFullPath(steamCmd)) != PortableSteamCmdProcessState.NotRunning)
            {
                throw new InvalidOperationException("SteamCMD is busy installing or updating a game. Try again when it finishes.");
            }

            Directory.CreateDirectory(WorkRoot);

            // Every download starts from an empty item folder.
            string itemFolder = Path.Combine(WorkRoot, "steamapps", "workshop", "content", workshopAppId.ToString(CultureInfo.InvariantCulture), itemId);

            // A leftover folder from an earlier run is removed, so the existence check after exit
            // reflects only this download.
            if (Directory.Exists(itemFolder))
            {
                Directory.Delete(itemFolder, true);
            }

            // Holds the newest twelve output lines. Both pump tasks write to it at once, which is
            // why Record and Summary lock it.
            Queue<string> tail = new();

            ProcessStartInfo info = new()
            {
                FileName = steamCmd,
                WorkingDirectory = Path.GetDirectoryName(steamCmd),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
                StandardErrorEncoding = System.Text.Encoding.UTF8
            };

            // ArgumentList passes each entry as its own argument, so a WorkRoot path containing
            // spaces needs no manual quoting.
            foreach (string argument in new[]
            {
                "+force_install_dir", WorkRoot,
                "+login", "anonymous",
                "+workshop_download_item", workshopAppId.ToString(CultureInfo.InvariantCulture), itemId,
                "+quit"
            })
            {
                info.ArgumentList.Add(argument);
            }

            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked source cancels on either the caller's token or after one hour; the catch
            // below tells the two apart.
            timeout.CancelAfter(Timeout);

            using Process process = Process.Start(info)
                ?? throw new InvalidOperationException("SteamCMD could not be started.");

            PeldedexHelperProcesses.Adopt(process, null, true);

            SystemSteamCmdProcessRunner.LowerSteamCmdPriority(process);

            // Called for every stdout and stderr line. It trims the tail to twelve entries, for
            // example dropping the first line when the thirteenth arrives, and it awaits progress
            // only for lines that contain "Downloading item".
            Task Record(string line)
            {
                lock (tail)
                {
                    tail.Enqueue(line);
                    while (tail.Count > 12) tail.Dequeue();
                }

                return progress is not null && line.Contains("Downloading item", StringComparison.OrdinalIgnoreCase)
                    ? progress("SteamCMD is downloading Workshop item " + itemId + ".")
                    : Task.CompletedTask;
            }

            // Joins with " | " the last two buffered lines that mention ERROR, Success or Failure;
            // the result is an empty string when none match.
            string Summary()
            {
                lock (tail)
                {
                    return string.Join(" | ", tail.Where(line =>
                        line.Contains("ERROR", StringComparison.OrdinalIgnoreCase)
                        || line.Contains("Success", StringComparison.OrdinalIgnoreCase)
                        || line.Contains("Failure", StringComparison.OrdinalIgnoreCase)).TakeLast(2));
                }
            }

            try
            {
                Task stdout = SystemSteamCmdProcessRunner.PumpAsync(process.StandardOutput, Record, timeout.Token);
                Task stderr = SystemSteamCmdProcessRunner.PumpAsync(process.StandardError, Record, timeout.Token);

                await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
                await Task.WhenAll(stdout, stderr).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Reached only when the timeout fired and not the caller's token; cancellation by
                // the caller propagates unchanged as OperationCanceledException.
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                }

                throw new TimeoutException("SteamCMD did not finish downloading the Workshop item within an hour.");
            }
            finally
            {
                // Runs on every exit path, including a pump failure or caller cancellation, and
                // kills the process tree if SteamCMD is still alive before the process is
                // released.
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                }

                PeldedexHelperProcesses.Release(process);
            }

            // The exit code is only logged; whether the item folder exists decides success.
            if (!Directory.Exists(itemFolder))
            {
                logger.LogWarning(
                    "Workshop download of {ItemId} left no folder; SteamCMD exit {ExitCode}: {Tail}",
                    itemId,
                    process.ExitCode,
                    Summary());

                // Private, removed and login-only items all land here.
                throw new InvalidOperationException(
                    ("Steam did not deliver Workshop item " + itemId + ". It may be private, removed, or not downloadable without a Steam login. " + Summary()).Trim());
            }

            (string hash, long bytes, _) = await WorkshopBundle.CaptureAsync(itemFolder, store, cancellationToken).ConfigureAwait(false);

            // An IOException during cleanup is only logged, because the bundle has already been
            // captured and the hash is still returned.
            try
            {
                Directory.Delete(itemFolder, true);
            }
            catch (IOException exception)
            {
                logger.LogWarning(exception, "Could not clean the Workshop download folder for {ItemId}", itemId);
            }

            return (hash, bytes);
        }
        finally
        {
            // Released on every path after the wait succeeds, so a failed download does not block
            // the next one.
            _gate.Release();
        }
    }
}
