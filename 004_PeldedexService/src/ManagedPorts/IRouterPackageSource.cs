namespace Peldedex.Service.ManagedPorts;

using Peldedex.Core.ManagedPorts;
using System.Diagnostics.CodeAnalysis;

/// <summary>Returns verified bytes from the service-owned router package cache.</summary>
internal interface IRouterPackageSource
{
    /// <summary>
    /// GetAsync may download; fingerprint rechecks must call the synchronous Held instead, which
    /// never reaches a live feed.
    /// </summary>
    Task<RouterPackage> GetAsync(RouterPackageListing listing, CancellationToken cancellationToken);
    /// <summary>Returns the verified product from local cache or a service-owned OpenWrt snapshot only. A fingerprint recheck must never fetch a live feed.</summary>
    RouterPackage Held(RouterPackageListing listing);
}
