/*
 * Exposes the scheduled-task approval for the elevated firewall helper. Status combines the task
 * scheduler's description with the broker runner's authorization flag. Registration and removal
 * are delegated to the broker runner, and their outcome text is only logged before the status is
 * read again.
 */
using Peldedex.Core.Ipc;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Firewall;

internal sealed class ElevationApprovalCoordinator
{
    private readonly ElevatedFirewallBrokerRunner broker;
    private readonly IElevatedBrokerTaskScheduler scheduler;
    private readonly ILogger<ElevationApprovalCoordinator> logger;

    public ElevationApprovalCoordinator(
        ElevatedFirewallBrokerRunner broker,
        IElevatedBrokerTaskScheduler scheduler,
        ILogger<ElevationApprovalCoordinator> logger)
    {
        this.broker = broker;
        this.scheduler = scheduler;
        this.logger = logger;
    }

    /// <summary>Report the current approval state. Never triggers a UAC prompt.</summary>
    public ElevationApprovalStatus GetStatus()
    {
        var state = scheduler.Describe();
        // IsAuthorized comes from the broker runner, not the scheduler, so the task state and the
        // broker's authorization are reported side by side.
        return new ElevationApprovalStatus(
            state.Registered, state.Usable, state.TaskPath, state.Detail, broker.IsAuthorized);
    }

    /// <summary>
    /// One UAC approval; afterwards the firewall helper starts without further prompts.
    /// </summary>
    public async Task<ElevationApprovalStatus> RegisterAsync(CancellationToken cancellationToken)
    {
        var outcome = await broker.RunElevationTaskCommandAsync(register: true, cancellationToken).ConfigureAwait(false);
        logger.LogInformation("Elevated approval task registration: {Message}", outcome);
        // Both Register and Unregister return a fresh GetStatus after the broker call, so callers
        // see the resulting task state rather than the broker's message text.
        return GetStatus();
    }

    public async Task<ElevationApprovalStatus> UnregisterAsync(CancellationToken cancellationToken)
    {
        var outcome = await broker.RunElevationTaskCommandAsync(register: false, cancellationToken).ConfigureAwait(false);
        logger.LogInformation("Elevated approval task removal: {Message}", outcome);
        return GetStatus();
    }
}
