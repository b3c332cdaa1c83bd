namespace Peldedex.Updater;

internal static partial class PeldedexUpdateApplyBoundary
{
    /// <summary>
    /// Runs a move, retrying for about five seconds while the file or folder is briefly held
    /// (a closing companion, an indexer or a scanner). The last failure is thrown.
    /// </summary>
    private static void MoveWithRetry(Action move, int attempts = 10)
    {
        for (int attempt = 1; ; attempt++)
        {
            try { move(); return; }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException && attempt < attempts)
            {
                Thread.Sleep(500);
            }
        }
    }
}
