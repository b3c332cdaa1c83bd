using Peldedex.Service.GameAdapters;

namespace Peldedex.Service.Supervisor;

internal sealed partial class GameServerSupervisor
{
    /// <summary>
    /// The mods lifecycle hands its admission hook here; null clears it.
    /// </summary>
    internal void SetModStartAdmission(Func<ResolvedGameAdapterRuntimeProfile, CancellationToken, Task>? admission) =>
        _modStartAdmission = admission;
}
