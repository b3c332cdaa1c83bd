using Peldedex.Service.Hosting;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.UsageStatistics;

/// <summary>
///     Runs the usage statistics pass once an hour, the first a few minutes
///     after start.
/// </summary>
internal sealed class UsageStatisticsService : PeriodicWorker
{
    /// <summary>
    ///     How often a pass runs.
    /// </summary>
    internal static readonly TimeSpan PassInterval = TimeSpan.FromHours(1);

    /// <summary>
    ///     How long after start the first pass waits.
    /// </summary>
    internal static readonly TimeSpan StartupDelay = TimeSpan.FromMinutes(5);

    private readonly UsageStatisticsCoordinator coordinator;
    private readonly ILogger<UsageStatisticsService> logger;

    public UsageStatisticsService(UsageStatisticsCoordinator coordinator, TimeProvider timeProvider, ILogger<UsageStatisticsService> logger)
        : base(timeProvider)
    {
        this.coordinator = coordinator;
        this.logger = logger;
    }

    protected override TimeSpan FirstRunDelay => StartupDelay;

    protected override TimeSpan Interval => PassInterval;

    /// <summary>
    /// The stopping token is passed on so a running pass can observe host shutdown.
    /// </summary>
    protected override Task RunOnceAsync(CancellationToken stoppingToken)
    {
        return coordinator.RunDailyPassAsync(stoppingToken);
    }

    protected override void OnRunFailed(Exception exception)
    {
        // Only the exception's type name is logged. Its message and stack trace stay out of the
        // log.
        logger.LogWarning("The usage statistics pass failed ({ExceptionType})", exception.GetType().Name);
    }
}
