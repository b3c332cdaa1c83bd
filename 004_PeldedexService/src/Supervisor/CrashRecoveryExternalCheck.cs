/*
 * Forwards a crash recovery external check to the RemotePortal coordinator when the service
 * provider can supply one, and otherwise completes with a null result.
 */
using Peldedex.Service.RemotePortal;
using Microsoft.Extensions.DependencyInjection;

namespace Peldedex.Service.Supervisor;

// Resolves the RemotePortal coordinator lazily so crash recovery takes no
// startup dependency on it.
internal sealed class CrashRecoveryExternalCheck : ICrashRecoveryExternalCheck
{
    private readonly IServiceProvider _provider;
    public CrashRecoveryExternalCheck(IServiceProvider provider) { _provider = provider; }

    public Task<string?> TryRunAsync(Guid profileId, TimeSpan budget, CancellationToken cancellationToken)
    {
        // GetService returns null instead of throwing when no coordinator is registered, which
        // produces the null result.
        var coordinator = _provider.GetService<RemotePortalCoordinator>();
        return coordinator is null ? Task.FromResult<string?>(null)
            : coordinator.TryRunCrashRecoveryExternalCheckAsync(profileId, budget, cancellationToken);
    }
}
