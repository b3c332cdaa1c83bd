namespace Peldedex.Core.RemotePortal;

/// <summary>
/// Unsupported is zero, so an unset update phase reads as Unsupported.
/// </summary>
public enum RemotePortalUpdatePhase
{
    Unsupported,
    Ready,
    Checking,
    Current,
    Available,
    Installing,
    Succeeded,
    Failed
}

/// <summary>
/// MaximumPackageBytes is 2097152 bytes, exactly 2 MiB (2 × 1024 × 1024).
/// </summary>
public static class RemotePortalUpdateProtocol
{
    public const string Capability = "peldedex-portal-update-v1";
    public const string Endpoint = "api/portal-update.php";
    public const string PackageType = "PeldedexRemotePortalDeployment";
    public const string SignatureAlgorithm = "ECDSA-P256-SHA256";
    /// <summary>
    /// The package manifest schema version is separate from the capability string's v1 suffix.
    /// </summary>
    public const int PackageManifestSchemaVersion = 2;
    /// <summary>
    /// Bounds retained memory and encoded response size. The current signed
    /// payload is small; larger content requires a tested protocol revision.
    /// </summary>
    public const int MaximumPackageBytes = 2097152;
}
