/*
 * Runs the coordinator's due-capture pass on the periodic worker schedule and logs failed passes
 * as warnings.
 */
using Peldedex.Core.Backup;
using Peldedex.Service.Hosting;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Backups;

/// <summary>Once a minute, captures the world backups that have come due.</summary>
internal sealed class WorldRollbackService(WorldRollbackCoordinator coordinator, TimeProvider timeProvider, ILogger<WorldRollbackService> logger) : PeriodicWorker(timeProvider)
{
    internal static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(1);

    /// <summary>
    /// The first pass waits a full poll interval, the same gap as between later passes.
    /// </summary>
    protected override TimeSpan FirstRunDelay => PollInterval;
    protected override TimeSpan Interval => PollInterval;
    protected override PeriodicCadence Cadence => PeriodicCadence.FromRunStart;

    protected override Task RunOnceAsync(CancellationToken stoppingToken)
        => coordinator.CaptureDueAsync(stoppingToken);

    protected override void OnRunFailed(Exception exception)
        => logger.LogWarning(exception, "World rollback tick failed");
}
