/*
 * Resolves RemotePortalCoordinator from the service provider on every call and hands it the
 * crash-recovery check; when none is registered the result is null and nothing runs.
 */
using Peldedex.Core.GameServers;
using Microsoft.Extensions.DependencyInjection;

namespace Peldedex.Service;

internal sealed class CrashRecoveryExternalCheck(IServiceProvider provider) : ICrashRecoveryExternalCheck
{
    public Task<string?> TryRunAsync(Guid profileId, TimeSpan budget, CancellationToken cancellationToken)
    {
        var coordinator = provider.GetService<RemotePortalCoordinator>();
        return coordinator is null
            ? Task.FromResult<string?>(null)
            : coordinator.TryRunCrashRecoveryExternalCheckAsync(profileId, budget, cancellationToken);
    }
}
