namespace Peldedex.Service.Packages;

using Peldedex.Core.Packages;
using System.Diagnostics.CodeAnalysis;

/// <summary>Maps a non-secret publisher id to a production trust profile. No current production profile exists; activation remains absent and capacity-gated.</summary>
internal interface IGameAdapterPackageV2TrustResolver
{
    /// <summary>
    /// Takes only the publisher id; no key material passes through this lookup.
    /// </summary>
    IGameAdapterPackageV2Trust Resolve(string publisherId);
}
