/*
 * Runs an hourly background sweep, starting 30 seconds after launch, that prunes update artifacts
 * and rotates the updater log under the lease, then prunes crash reports. Sweep failures from IO,
 * access or invalid data only log a warning, and the next attempt waits an hour.
 */
using Peldedex.Core.Diagnostics;
using Peldedex.Core.Paths;
using Peldedex.Core.Updates;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service;

/// <summary>
/// Periodic housekeeping for Peldedex owned artifacts: update retention and updater log rotation under
/// the release/helper lease, followed by crash-report pruning that keeps the pending report.
/// </summary>
internal sealed class ArtifactRetentionService(PeldedexPaths paths, TimeProvider timeProvider, ILogger<ArtifactRetentionService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken).ConfigureAwait(false);
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The sweep does blocking file IO, so it runs on a thread-pool thread.
                await Task.Run(() => Sweep(stoppingToken), stoppingToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                logger.LogWarning("Artifact retention deferred ({ExceptionType}); active or unsafe files were retained", exception.GetType().Name);
            }
            // Cancellation during either delay throws and ends ExecuteAsync, which is how the loop
            // stops on shutdown.
            await Task.Delay(TimeSpan.FromHours(1), stoppingToken).ConfigureAwait(false);
        }
    }
    internal void Sweep(CancellationToken cancellationToken)
    {
        // Counts removals from both the lease-guarded part and crash-report pruning, so one log
        // line reports the total.
        int removed = 0;
        // When the release/helper lease cannot be taken this part of the pass is skipped.
        try { using var _ = PeldedexUpdateRetention.AcquireLease(paths.RootDirectory); removed += PeldedexUpdateRetention.Prune(paths.RootDirectory, timeProvider.GetUtcNow(), cancellationToken); string updaterLog = Path.Combine(paths.LogsDirectory, "Peldedex.Updater.log"); OwnedArtifactRetention.EnsurePlainPath(paths.RootDirectory, updaterLog); if (File.Exists(updaterLog)) OwnedArtifactRetention.RotateAppendLog(updaterLog, 4L * 1024 * 1024); }
        catch (IOException) { }
        // Stopping here after the lease part skips crash-report pruning on shutdown; the exception
        // is outside the catch filter and propagates.
        cancellationToken.ThrowIfCancellationRequested();
        string crashPendingPath = Path.Combine(paths.LogsDirectory, "desktop-crash.pending");
        OwnedArtifactRetention.EnsurePlainPath(paths.RootDirectory, crashPendingPath);
        // A marker over 1024 bytes or absent yields null, so no report is spared.
        string? protectedReport = File.Exists(crashPendingPath) && new FileInfo(crashPendingPath).Length <= 1024 ? File.ReadAllText(crashPendingPath).Trim() : null;
        removed += OwnedArtifactRetention.PruneFiles(paths.RootDirectory, paths.LogsDirectory, OwnedArtifactRetention.IsDesktopCrashReportName, 10, long.MaxValue, protectedReport);
        if (removed > 0) logger.LogInformation("Artifact retention removed {Count} older Peldedex-owned artifacts", removed);
    }
}
