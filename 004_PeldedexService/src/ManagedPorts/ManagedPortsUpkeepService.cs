/*
 * Background worker that calls the coordinator's Managed Ports upkeep on a timer: first about 20
 * seconds after start, then every minute. OnRunFailed logs a failed run's exception as a warning.
 */
using Peldedex.Service.Hosting;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.ManagedPorts;

internal sealed class ManagedPortsUpkeepService : PeriodicWorker
{
    private readonly ManagedPortsCoordinator coordinator;
    private readonly ILogger<ManagedPortsUpkeepService> logger;

    public ManagedPortsUpkeepService(
        ManagedPortsCoordinator coordinator,
        TimeProvider time,
        ILogger<ManagedPortsUpkeepService> logger
    )
        : base(time)
    {
        this.coordinator = coordinator;
        this.logger = logger;
    }

    protected override TimeSpan FirstRunDelay => TimeSpan.FromSeconds(20);
    protected override TimeSpan Interval => TimeSpan.FromMinutes(1);

    /// <summary>
    /// Passing the stopping token lets upkeep end when the host shuts down.
    /// </summary>
    protected override Task RunOnceAsync(CancellationToken stoppingToken) =>
        coordinator.RunUpkeepAsync(stoppingToken);

    protected override void OnRunFailed(Exception exception) =>
        logger.LogWarning(exception, "Managed Ports upkeep failed; it runs again in a minute.");
}
