using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Peldedex.Service.Diagnostics;

namespace Peldedex.Service;

// Runs the Feedback link's scheduled cycle. The loop wakes every pairing-poll interval and the
// coordinator decides whether a poll or heartbeat is due, so an opt-in or opt-out that schedules
// a cycle "now" is sent within 5 seconds.
internal sealed class FeedbackBackgroundService : BackgroundService
{
    private readonly FeedbackCoordinator _coordinator;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<FeedbackBackgroundService> _logger;

    public FeedbackBackgroundService(FeedbackCoordinator coordinator, TimeProvider timeProvider, ILogger<FeedbackBackgroundService> logger)
    {
        _coordinator = coordinator;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await _coordinator.RunCycleAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "The Feedback cycle failed.");
            }

            try
            {
                await Task.Delay(TimeSpan.FromSeconds(FeedbackCoordinator.PairingPollSeconds), _timeProvider, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }
}
