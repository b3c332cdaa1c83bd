/*
 * Declares a scheduled-task contract for an elevated broker, whose TryRun returns a nullable
 * handle, and a warm-up contract with an authorization flag.
 */
using Peldedex.Core.WindowsIntegration;

namespace Peldedex.Service;

internal interface IElevatedBrokerTaskScheduler
{
    ElevatedBrokerTaskStatus Describe();
    void Register();
    void Unregister();
    IElevatedProcessHandle? TryRun(string pipeName);
}

internal interface IElevatedBrokerWarmup
{
    Task WarmUpAsync(CancellationToken cancellationToken);
    bool IsAuthorized { get; }
}
