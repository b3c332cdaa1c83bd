using Peldedex.Core.Configuration;

namespace Peldedex.Core.Packages;

/// <summary>
/// Compatibility and update identity of the packages built into Peldedex: a local manifest
/// identity with remote package updates off, as ServerProfileValidator accepts it.
/// </summary>
public static class BuiltInPackageVersioning
{
    public static PackageCompatibilityMetadata Compatibility() => new()
    {
        MinimumPeldedexVersion = "0.8.0"
    };

    public static PackageUpdateMetadata Update(string packageId) => new()
    {
        Provider = "Peldedex",
        ManifestUri = $"peldedex-local://packages/{packageId}/manifest-v1",
        RemoteUpdatesEnabled = false,
        SignatureAlgorithm = "ECDSA-P256-SHA256",
        PublisherKeyId = "remote-package-updates-disabled"
    };
}
