/*
 * Ensures the wake-timer prerequisite asynchronously, with cancellation.
 */
namespace Peldedex.Service.HostPower;

internal interface IWindowsWakeTimerPrerequisite
{
    Task EnsureAsync(CancellationToken cancellationToken);
}
