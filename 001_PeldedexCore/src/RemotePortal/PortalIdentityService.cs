/*
 * Status vocabularies for external connectivity, external checks, portal connection and portal
 * command execution. Each zero default is the first member: Unavailable, Pending, Disabled and
 * Executing.
 */
namespace Peldedex.Core.RemotePortal;

public enum ExternalConnectivityStatus
{
    Unavailable,
    NotConfigured,
    Available,
    Failed,
    NotNecessary
}

public enum ExternalCheckStatus
{
    Pending,
    NotApplicable,
    Open,
    Failed,
    Unavailable,
    Stale
}

public enum RemotePortalConnectionState
{
    Disabled,
    NotConfigured,
    NeverConnected,
    Connected,
    Unavailable
}

public enum RemotePortalCommandExecutionStatus
{
    Executing,
    Completed,
    Failed
}
