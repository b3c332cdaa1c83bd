using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Persistence;

namespace Peldedex.Service;

/// <summary>Whether a server's game package is installed: its install finished, for this same package.</summary>
internal static class InstalledGamePackageEligibility
{
    internal static async Task<bool> IsInstalledAsync(
        GamePackageInstallationStatusStore installationStore,
        ServerProfile profile,
        CancellationToken cancellationToken)
    {
        var status = await installationStore.GetAsync(profile.Id, cancellationToken).ConfigureAwait(false);
        return status is { State: GamePackageInstallationState.Installed }
            && string.Equals(status.PackageId, profile.Package.PackageId, StringComparison.OrdinalIgnoreCase);
    }
}
