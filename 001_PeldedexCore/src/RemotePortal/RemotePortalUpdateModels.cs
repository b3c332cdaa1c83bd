/*
 * Defines two immutable records with init-only properties: the result of installing a Remote
 * Portal update, and the saved update state, whose defaults describe a portal that advertises no
 * native updates.
 */
namespace Peldedex.Core.RemotePortal;

public sealed record RemotePortalUpdateInstallResponse
{
    public bool Success { get; init; }
    public string? Protocol { get; init; }
    public string? ErrorCode { get; init; }
    public string? Message { get; init; }
    public string? PreviousVersion { get; init; }
    public string? InstalledVersion { get; init; }
    public string? PackageSha256 { get; init; }
    public bool RolledBack { get; init; }
}

public sealed record RemotePortalUpdatePersistentState
{
    /// <summary>
    /// Defaults to 1 when an object initializer does not set it.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;
    public RemotePortalUpdatePhase Phase { get; init; }
    /// <summary>
    /// Starts as an empty string rather than null.
    /// </summary>
    public string CurrentVersion { get; init; } = string.Empty;
    public string? AvailableVersion { get; init; }
    public string? AdvertisedProtocol { get; init; }
    public string? AdvertisedEndpoint { get; init; }
    public string? AdvertisedSigningKeyId { get; init; }
    public string? ObservedPortalUrl { get; init; }
    public string? ObservedSiteId { get; init; }
    public int? ProgressPercent { get; init; }
    /// <summary>
    /// A record created without setting Detail carries this no-native-updates message.
    /// </summary>
    public string Detail { get; init; } = "The connected Remote Portal does not advertise native updates.";
    public DateTimeOffset? LastObservedAtUtc { get; init; }
    public DateTimeOffset? LastCheckedAtUtc { get; init; }
    public DateTimeOffset? LastCompletedAtUtc { get; init; }
}
