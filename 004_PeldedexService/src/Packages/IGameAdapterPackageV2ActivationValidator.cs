namespace Peldedex.Service.Packages;

using Peldedex.Core.Packages;
using System.Diagnostics.CodeAnalysis;

/// <summary>Production local v2 runtime admission. Catalogue refresh deliberately cannot call this seam.</summary>
internal interface IGameAdapterPackageV2ActivationValidator
{
    /// <summary>
    /// Returns void, so a rejection can only surface as an exception.
    /// </summary>
    void ValidateForActivation(VerifiedGameAdapterPackageV2 package);
}
