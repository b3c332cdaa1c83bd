using Peldedex.Core.Ipc;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service;

/// <summary>
/// Reports the registered-task status (<see cref="IElevatedBrokerTaskScheduler"/>) and registers or
/// removes that task through the elevated broker.
/// </summary>
internal sealed class ElevationApprovalCoordinator
{
    private readonly ElevatedFirewallBrokerRunner broker;
    private readonly IElevatedBrokerTaskScheduler scheduler;
    private readonly ILogger<ElevationApprovalCoordinator> logger;

    public ElevationApprovalCoordinator(ElevatedFirewallBrokerRunner broker, IElevatedBrokerTaskScheduler scheduler, ILogger<ElevationApprovalCoordinator> logger)
    {
        this.broker = broker;
        this.scheduler = scheduler;
        this.logger = logger;
    }

    /// <summary>Describes the registered task and whether the broker is currently authorized.</summary>
    public ElevationApprovalStatus GetStatus()
    {
        var task = scheduler.Describe();
        // IsAuthorized is read after Describe, with no lock, so the two parts of the status can
        // reflect different moments.
        return new ElevationApprovalStatus(task.Registered, task.Usable, task.TaskPath, task.Detail, broker.IsAuthorized);
    }

    public async Task<ElevationApprovalStatus> RegisterAsync(CancellationToken cancellationToken)
    {
        // This goes through the runner's gate, so registering can start the broker and show the
        // UAC prompt, and it fails if the runner is poisoned.
        string line = await broker.RunElevationTaskCommandAsync(true, cancellationToken).ConfigureAwait(false);
        logger.LogInformation("Elevated approval task registration: {Message}", line);
        // The status is re-read after the broker acts, so it reflects whatever the scheduler
        // reports now, not the broker's status line.
        return GetStatus();
    }

    /// <summary>Remove the approval task through the broker.</summary>
    public async Task<ElevationApprovalStatus> UnregisterAsync(CancellationToken cancellationToken)
    {
        // A refusal from the broker throws before anything is logged, so only successful removals
        // are recorded here.
        string line = await broker.RunElevationTaskCommandAsync(false, cancellationToken).ConfigureAwait(false);
        logger.LogInformation("Elevated approval task removal: {Message}", line);
        return GetStatus();
    }
}
