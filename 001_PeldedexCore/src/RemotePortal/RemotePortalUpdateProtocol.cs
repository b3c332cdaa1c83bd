/*
 * Fixed values for the portal update exchange: the capability name, endpoint, package type,
 * signature scheme and manifest schema version.
 */
namespace Peldedex.Core.RemotePortal;

public static class RemotePortalUpdateProtocol
{
    public const string Capability = "peldedex-portal-update-v1";
    public const string Endpoint = "api/portal-update.php";
    public const string PackageType = "PeldedexRemotePortalDeployment";
    public const string SignatureAlgorithm = "ECDSA-P256-SHA256";
    public const int PackageManifestSchemaVersion = 2;
    /// <summary>
    /// 2 * 1024 * 1024 is 2,097,152 bytes, or 2 MiB.
    /// </summary>
    public const int MaximumPackageBytes = 2 * 1024 * 1024;
}
