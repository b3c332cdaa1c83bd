using Peldedex.Core.Power;

namespace Peldedex.Service.HostPower;

/// <summary>
/// Fixed, service-owned boundary around the Windows PowerCfg tool. Its result is a
/// closed product vocabulary; commands, generic output and arbitrary settings do not
/// enter the application core.
/// </summary>
internal interface IWindowsPowerPlanReader
{
    /// <summary>
    /// Omitting the token gives CancellationToken.None, so the read can't be cancelled.
    /// </summary>
    Task<WindowsPowerPlanStatus> ReadAsync(CancellationToken cancellationToken = default);
}
