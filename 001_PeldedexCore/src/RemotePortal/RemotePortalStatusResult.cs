/*
 * Immutable snapshot of remote portal status: positional members carry configuration, key
 * presence, connection state, timestamps, viewers and update details, while init-only properties
 * add port tests, public IPv4 and bridge telemetry.
 */
namespace Peldedex.Core.RemotePortal;

public sealed partial record RemotePortalStatusResult(
    RemotePortalConfiguration Configuration,
    bool HasStoredApiKey,
    bool HasApiKey,
    RemotePortalConnectionState ConnectionState,
    string? ConnectionDetail,
    DateTimeOffset? LastAttemptAtUtc,
    DateTimeOffset? LastSuccessAtUtc,
    string? PortalVersion,
    int ActiveViewers,
    bool SyncRequested,
    ExternalConnectivityState ExternalConnectivity,
    IReadOnlyList<RemoteStartPasswordStatus> RemoteStartPasswords,
    DateTimeOffset? LastManualExternalTestAtUtc,
    string? SecurityNotice,
    RemotePortalUpdateStatus PortalUpdate)
{
    /// <summary>
    /// Defaults to an empty array, so readers can enumerate it without a null check when an
    /// initializer leaves it out.
    /// </summary>
    public IReadOnlyList<Peldedex.Core.Ipc.ServerExternalPortTestStatus> ExternalPortTests { get; init; } =
        Array.Empty<Peldedex.Core.Ipc.ServerExternalPortTestStatus>();

    public string? LastKnownPublicIpv4 { get; init; }

    public DateTimeOffset? LastKnownPublicIpv4ObservedAtUtc { get; init; }

    /// <summary>
    /// Defaults to a new zeroed instance, so it is non-null when not set.
    /// </summary>
    public RemotePortalBridgeSessionTelemetry BridgeSession { get; init; } = new();
}
