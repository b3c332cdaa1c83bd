/*
 * Declares an asynchronous, cancellable writer that applies a sleep timeout payload.
 */
using Peldedex.Core;
using Peldedex.Core.Ipc;

namespace Peldedex.Service;

internal interface IWindowsSleepTimeoutWriter
{
    Task ApplyAsync(
        SetWindowsSleepTimeoutPayload payload,
        CancellationToken cancellationToken = default);
}
