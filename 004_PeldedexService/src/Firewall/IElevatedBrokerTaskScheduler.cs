using Peldedex.Core.WindowsIntegration;

namespace Peldedex.Service.Firewall;

/// <summary>
/// TryRun may return null. Per its summary, a timed-out start still leaves cleanup to the caller.
/// </summary>
internal interface IElevatedBrokerTaskScheduler
{
    ElevatedBrokerTaskStatus Describe();
    void Register();
    void Unregister();

    /// <summary>
    /// Starts the scheduled task exactly once and returns its process from the same operation.
    /// Abandonment and timeout intentionally leave process and task ownership with the caller.
    /// </summary>
    IElevatedProcessHandle? TryRun(string pipeName);
}
