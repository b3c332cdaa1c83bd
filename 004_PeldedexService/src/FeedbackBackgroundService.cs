using Microsoft.Extensions.Logging;
using Peldedex.Service.Diagnostics;
using Peldedex.Service.Hosting;

namespace Peldedex.Service;

// Runs the Feedback link's scheduled cycle. The loop wakes every pairing-poll interval and the
// coordinator decides whether a poll or heartbeat is due, so an opt-in or opt-out that schedules
// a cycle "now" is sent within 5 seconds.
internal sealed class FeedbackBackgroundService : PeriodicWorker
{
    private readonly FeedbackCoordinator _coordinator;
    private readonly ILogger<FeedbackBackgroundService> _logger;

    public FeedbackBackgroundService(FeedbackCoordinator coordinator, TimeProvider timeProvider, ILogger<FeedbackBackgroundService> logger)
        : base(timeProvider)
    {
        _coordinator = coordinator;
        _logger = logger;
    }

    protected override TimeSpan Interval => TimeSpan.FromSeconds(FeedbackCoordinator.PairingPollSeconds);

    protected override Task RunOnceAsync(CancellationToken stoppingToken) => _coordinator.RunCycleAsync(stoppingToken);

    protected override void OnRunFailed(Exception exception) => _logger.LogWarning(exception, "The Feedback cycle failed.");
}
