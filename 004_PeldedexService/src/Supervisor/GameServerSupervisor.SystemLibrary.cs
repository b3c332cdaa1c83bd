namespace Peldedex.Service.Supervisor;

internal sealed partial class GameServerSupervisor
{
    /// <summary>
    /// Runs a system library installer with the lifecycle gate the caller holds let go, so the
    /// installer's Windows approval and dialogs do not hold every other server operation.
    /// </summary>
    internal async Task WithoutLifecycleGateForSystemLibraryAsync(Func<Task> operation)
        => await WithoutLifecycleGateAsync(async () =>
        {
            await operation().ConfigureAwait(false);
            return true;
        }).ConfigureAwait(false);
}
