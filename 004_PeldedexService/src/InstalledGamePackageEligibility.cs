using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Persistence;

namespace Peldedex.Service;

/// <summary>
/// Decides whether a profile's game package counts as installed from its durable installation
/// status. A profile without a status document is not installed.
/// </summary>
internal static class InstalledGamePackageEligibility
{
    internal static async Task<bool> IsInstalledAsync(
        GamePackageInstallationStatusStore installationStore,
        ServerProfile profile,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(installationStore);
        ArgumentNullException.ThrowIfNull(profile);
        GamePackageInstallationStatus? status = await installationStore
            .GetAsync(profile.Id, cancellationToken)
            .ConfigureAwait(false);
        return status?.State == GamePackageInstallationState.Installed;
    }
}
