namespace Peldedex.Service.RemotePortal;

using System.Diagnostics.CodeAnalysis;

/// <summary>Non-production test seam. It returns the already selected bundle and its package-exact length/SHA bound.</summary>
internal interface IRemotePortalUpdatePackageSource
{
    string PackageFileName { get; }
    /// <summary>
    /// Size and SHA-256 bound the exact bytes ReadPackageAsync must return for this file name.
    /// </summary>
    long ExactPackageSize { get; }
    string ExactPackageSha256 { get; }
    Task<byte[]> ReadPackageAsync(CancellationToken cancellationToken);
}
