using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service.ManagedPorts;

/// <summary>
/// The package source where this PC holds no router packages: a package driver built over it only
/// recognises its router and never fetches a package.
/// </summary>
internal sealed class NoRouterPackages : IRouterPackageSource
{
    internal static NoRouterPackages Instance { get; } = new();

    private NoRouterPackages() { }

    public Task<RouterPackage> GetAsync(RouterPackageListing listing, CancellationToken cancellationToken) =>
        throw new InvalidOperationException("Peldedex does not hold its " + listing.ShortName + " package on this PC. Nothing was changed.");

    public RouterPackage Held(RouterPackageListing listing) => null!;
}
