/*
 * Fetches diagnostic secrets from a provider and retries only when an incomplete result reports a
 * file-access failure.
 */
using Peldedex.Service.Diagnostics;

namespace Peldedex.Service;

internal static class DiagnosticSecretSnapshotReader
{
    internal static async Task<DiagnosticSecretSnapshot?> ReadAsync(
        IDiagnosticSecretProvider provider,
        CancellationToken token)
    {
        for (var attempt = 0; ; attempt++)
        {
            var secrets = await provider.GetDiagnosticSecretsAsync(token)
                .WaitAsync(token).ConfigureAwait(false);
            // A null or complete result, or any other failure category, returns at once.
            // File-access failures get at most three calls in total, with a 100 ms pause between
            // them.
            if (attempt >= 2 || secrets is null || secrets.IsComplete
                || secrets.Failure?.Category !=
                    DiagnosticFailureCategory.FileAccess)
                return secrets;

            await Task.Delay(TimeSpan.FromMilliseconds(100), token)
                .ConfigureAwait(false);
        }
    }
}
