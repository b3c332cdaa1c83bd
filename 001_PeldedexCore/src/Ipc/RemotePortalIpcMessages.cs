using Peldedex.Core.Configuration;
using Peldedex.Core.RemotePortal;

namespace Peldedex.Core.Ipc;

/// <summary>Payload for saving global remote connection settings.</summary>
public sealed record SaveRemotePortalConfigurationPayload(
    RemotePortalConfiguration Configuration,
    string? ApiKey = null,
    bool ClearApiKey = false);

/// <summary>Payload for testing remote connection settings without persisting them.</summary>
public sealed record TestRemotePortalConnectionPayload(
    RemotePortalConfiguration Configuration,
    string? ApiKey = null);

/// <summary>Payload for setting a server's remote start password.</summary>
public sealed record SetRemoteStartPasswordPayload(Guid ProfileId, string Password);

/// <summary>Payload for clearing a server's remote start password.</summary>
public sealed record ClearRemoteStartPasswordPayload(Guid ProfileId);

/// <summary>Payload for testing a server's effective external game ports.</summary>
public sealed record TestServerExternalPortPayload(Guid ProfileId);

/// <summary>One effective endpoint to test against the external station.</summary>
public sealed record ServerExternalPortTestEndpoint(
    string CheckId,
    NetworkProtocol Protocol,
    int Port,
    string DisplayName,
    ExternalCheckStatus Status,
    string Message,
    DateTimeOffset? CheckedAtUtc)
{
    /// <summary>
    /// Declared outside the positional parameters, so the constructor never sets it. Callers must
    /// assign it in an object initializer, or it keeps the enum's default value. It still takes
    /// part in record equality and in copies made with "with" expressions.
    /// </summary>
    public ExternalPortEvidenceSource EvidenceSource { get; init; }
}

/// <summary>Current external port test availability and any active test result.</summary>
public sealed record ServerExternalPortTestStatus(
    Guid ProfileId,
    string ServerName,
    ExternalPortTestAvailability Availability,
    bool CanTest,
    string? DisabledReason,
    bool TestInProgress,
    IReadOnlyList<ServerExternalPortTestEndpoint> Endpoints);
