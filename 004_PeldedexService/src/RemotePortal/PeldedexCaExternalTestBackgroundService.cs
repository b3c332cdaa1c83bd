using Peldedex.Service.Hosting;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.RemotePortal;

/// <summary>
/// Runs the outside port tester's automatic cycle on its own, so servers are retested from
/// outside while the Remote Portal is off too. The coordinator decides which server is due.
/// </summary>
internal sealed class PeldedexCaExternalTestBackgroundService : PeriodicWorker
{
    private readonly RemotePortalCoordinator _coordinator;
    private readonly ILogger<PeldedexCaExternalTestBackgroundService> _logger;

    public PeldedexCaExternalTestBackgroundService(
        RemotePortalCoordinator coordinator,
        TimeProvider timeProvider,
        ILogger<PeldedexCaExternalTestBackgroundService> logger)
        : base(timeProvider)
    {
        _coordinator = coordinator;
        _logger = logger;
    }

    protected override TimeSpan Interval => RemotePortalCoordinator.PeldedexCaMinimumAutomaticGap;

    protected override TimeSpan FirstRunDelay => RemotePortalCoordinator.PeldedexCaMinimumAutomaticGap;

    protected override Task RunOnceAsync(CancellationToken stoppingToken) =>
        _coordinator.RunAutomaticExternalTestCycleAsync(stoppingToken);

    protected override void OnRunFailed(Exception exception) =>
        _logger.LogWarning("The automatic outside port test cycle failed ({ExceptionType})", exception.GetType().Name);
}
