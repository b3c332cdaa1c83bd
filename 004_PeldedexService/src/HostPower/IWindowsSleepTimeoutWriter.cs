/*
 * Applies a sleep-timeout payload asynchronously; the token defaults to none when omitted.
 */
using Peldedex.Core.Ipc;
using Peldedex.Core.WindowsIntegration;

namespace Peldedex.Service.HostPower;

internal interface IWindowsSleepTimeoutWriter
{
    Task ApplyAsync(SetWindowsSleepTimeoutPayload payload, CancellationToken cancellationToken = default);
}
