/*
 * Keeps a host sleep scheduler running for the life of the hosted service. It initializes the
 * scheduler once, ticks it immediately, then ticks it again on every 15-second timer period until
 * the host stops.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service;

/// <summary>
/// Persistently runs the locally owned host sleep policy.
/// </summary>
internal sealed class HostSleepSchedulerService : BackgroundService
{
    internal static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(15);
    private readonly HostSleepScheduler scheduler;
    private readonly ILogger<HostSleepSchedulerService> logger;

    public HostSleepSchedulerService(
        HostSleepScheduler scheduler,
        ILogger<HostSleepSchedulerService> logger
    )
    {
        this.scheduler = scheduler;
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Initialization must finish before the first tick, and the first tick runs right away
            // instead of waiting a full period.
            await scheduler.InitializeAsync(stoppingToken).ConfigureAwait(false);
            await scheduler.TickAsync(stoppingToken).ConfigureAwait(false);
            using var timer = new PeriodicTimer(PollInterval);
            while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
            {
                await scheduler.TickAsync(stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Any failure other than shutdown cancellation is logged as critical and rethrown, so
            // the background task ends faulted.
            logger.LogCritical(
                exception,
                "The Peldedex host sleep scheduler stopped unexpectedly"
            );
            throw;
        }
    }
}
