/*
 * Runs the activity store's startup recovery once when the host starts, then logs how many
 * activity records came out interrupted, preserved or failed; stopping does nothing.
 */
using Peldedex.Core.Persistence;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service;

internal sealed class PeldedexActivityRecoveryService : IHostedService
{
    private readonly PeldedexActivityStore _activityStore;
    private readonly ILogger<PeldedexActivityRecoveryService> _logger;

    public PeldedexActivityRecoveryService(
        PeldedexActivityStore activityStore,
        ILogger<PeldedexActivityRecoveryService> logger)
    {
        _activityStore = activityStore;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Host startup waits for this recovery to finish, and any exception thrown by the store
        // propagates out of StartAsync to the host.
        var result = await _activityStore.RecoverAfterStartupAsync(cancellationToken).ConfigureAwait(false);
        _logger.LogInformation(
            "Recovered Peldedex remote-write activity from the unique startup heartbeat generation: Interrupted={Interrupted}, Preserved={Preserved}, Failed={Failed}.",
            result.Interrupted,
            result.Preserved,
            result.Failed);
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
