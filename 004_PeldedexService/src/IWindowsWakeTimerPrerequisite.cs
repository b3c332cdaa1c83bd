/*
 * Declares a cancellable asynchronous check that ensures a wake-timer prerequisite holds.
 */
using Peldedex.Core;
using Peldedex.Core.GameServers;

namespace Peldedex.Service;

internal interface IWindowsWakeTimerPrerequisite
{
    Task EnsureAsync(
        CancellationToken cancellationToken);
}
