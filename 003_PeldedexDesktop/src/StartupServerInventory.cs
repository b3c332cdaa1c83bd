using Peldedex.Core.Ipc;

namespace Peldedex.Desktop;

internal static class StartupServerInventory
{
    /// <summary>
    /// Reads the Service's current server list without mutating sidebar state. A launch-time cancellation
    /// becomes an unavailable placeholder rather than an unobserved UI task.
    /// </summary>
    internal static async Task<IReadOnlyList<ServerListItem>> LoadAsync(
        Func<CancellationToken, Task<IReadOnlyList<ServerListItem>>> query,
        Func<bool> shuttingDown,
        CancellationToken cancellationToken = default)
    {
        try
        {
            return await query(cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested || shuttingDown())
        {
            return [];
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return [];
        }
    }
}
