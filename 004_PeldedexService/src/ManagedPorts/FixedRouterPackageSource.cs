using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service.ManagedPorts;

/// <summary>The package source for a driver built over a package already in hand: it is the only one held.</summary>
internal sealed class FixedRouterPackageSource(RouterPackage package) : IRouterPackageSource
{
    public Task<RouterPackage> GetAsync(RouterPackageListing listing, CancellationToken cancellationToken) =>
        Task.FromResult(package);

    public RouterPackage Held(RouterPackageListing listing) => package;
}
