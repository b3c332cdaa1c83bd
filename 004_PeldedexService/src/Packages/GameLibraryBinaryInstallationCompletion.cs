/*
 * Persists a game installation already in the Installed state, then runs the optional library
 * setup callback. Saving first means a failed or cancelled setup never loses the validated
 * install. The two handled failure kinds are reported by saving a copy that is still Installed but
 * carries a warning message, and returning it. Any other exception propagates after the first
 * save.
 */
namespace Peldedex.Service.Packages;

using System.IO;
using Peldedex.Core.Packages;
using Peldedex.Core.Persistence;
using Peldedex.Service.GameAdapters;

internal static class GameLibraryBinaryInstallationCompletion
{
    internal static async Task<GamePackageInstallationStatus> CompleteAsync(
        GamePackageInstallationStatus installed,
        GamePackageInstallationStatusStore store,
        Func<CancellationToken, Task>? installLibraries,
        CancellationToken token)
    {
        if (installed.State != GamePackageInstallationState.Installed)
        {
            throw new InvalidDataException(
                "Library completion requires a validated binary installation.");
        }

        await store.SaveAsync(installed, token).ConfigureAwait(false);
        if (installLibraries is null)
        {
            return installed;
        }

        try
        {
            await installLibraries(token).ConfigureAwait(false);
            return installed;
        }
        catch (Exception exception) when (
            exception is GameLibraryInstallationIncompleteException or OperationCanceledException)
        {
            // Cancellation gets a fixed reason; otherwise the incomplete exception's own message
            // is shown.
            string reason = exception is OperationCanceledException
                ? "Required library setup was cancelled or interrupted."
                : exception.Message;
            var incomplete = installed with
            {
                UpdatedAtUtc = DateTimeOffset.UtcNow,
                Message = "Game files were installed and validated. " + reason +
                    " Library readiness is not confirmed. Review the red library warning; Start retries library setup without downloading the game again.",
            };
            // CancellationToken.None lets the warning be written even when the caller's token
            // caused the cancellation.
            await store.SaveAsync(incomplete, CancellationToken.None).ConfigureAwait(false);
            return incomplete;
        }
    }
}
