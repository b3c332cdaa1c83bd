/*
 * Finishes an installation whose game binaries are already validated, then runs optional library
 * setup. The status is saved before library setup starts, so the validated binary state stays
 * recorded if setup fails. If library setup reports it is incomplete, or is cancelled, that
 * failure is turned into a saved and returned status with an explanatory message. Any other
 * exception propagates to the caller.
 */
using Peldedex.Core.Packages;
using Peldedex.Core.Persistence;
using System.IO.Compression;
using System.Text.Json;

namespace Peldedex.Service;

internal static class GameLibraryBinaryInstallationCompletion
{
    internal static async Task<GamePackageInstallationStatus> CompleteAsync(
        GamePackageInstallationStatus installed,
        GamePackageInstallationStatusStore store,
        Func<CancellationToken, Task>? installLibraries,
        CancellationToken token)
    {
        // Precondition: only a BinariesInstalled status is accepted, and the caller gets an
        // exception for any other state.
        if (installed.State != GamePackageInstallationState.BinariesInstalled) throw new InvalidDataException("Library completion requires a validated binary installation.");
        await store.SaveAsync(installed, token).ConfigureAwait(false);
        if (installLibraries is null) return installed;
        try
        {
            await installLibraries(token).ConfigureAwait(false);
            return installed;
        }
        catch (Exception exception) when (exception is GameLibraryInstallationIncompleteException or OperationCanceledException)
        {
            var detail = exception is OperationCanceledException ? "Required library setup was cancelled or interrupted." : exception.Message;

            // The with-copy keeps State as BinariesInstalled and changes only the timestamp and
            // message.
            var incomplete = installed with
            {
                UpdatedAtUtc = DateTimeOffset.UtcNow,
                Message = "Game files were installed and validated. " + detail + " Library readiness is not confirmed. Review the red library warning; Start retries library setup without downloading the game again."
            };
            // CancellationToken.None lets this save run even when the failure came from the
            // caller's token being cancelled.
            await store.SaveAsync(incomplete, CancellationToken.None).ConfigureAwait(false);
            return incomplete;
        }
    }
}
