/*
 * Declares an asynchronous, cancellable reader for the current power plan status.
 */
using Peldedex.Core.Power;

namespace Peldedex.Service;

internal interface IWindowsPowerPlanReader
{
    Task<WindowsPowerPlanStatus> ReadAsync(CancellationToken cancellationToken = default);
}
