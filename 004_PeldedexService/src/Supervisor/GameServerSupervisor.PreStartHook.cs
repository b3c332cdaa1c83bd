namespace Peldedex.Service.Supervisor;

internal sealed partial class GameServerSupervisor
{
    /// <summary>
    /// Sets the hook a start runs first while the server is stopped (the Remote Portal's external
    /// port test); Volatile.Write pairs with the read in the start path.
    /// </summary>
    internal void SetPreStartHook(Func<Guid, CancellationToken, Task> hook) =>
        Volatile.Write(ref _preStartHook, hook);
}
