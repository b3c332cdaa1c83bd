/*
 * Runs an external check for one profile within a time budget, returning a string.
 */
namespace Peldedex.Service.Supervisor;

internal interface ICrashRecoveryExternalCheck
{
    Task<string> TryRunAsync(Guid profileId, TimeSpan budget, CancellationToken cancellationToken);
}
