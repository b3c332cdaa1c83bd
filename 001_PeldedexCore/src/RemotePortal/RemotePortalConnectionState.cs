/*
 * Connection status of the remote portal, from disabled through connected or unavailable.
 */
namespace Peldedex.Core.RemotePortal;

public enum RemotePortalConnectionState
{
    Disabled,
    NotConfigured,
    NeverConnected,
    Connected,
    Unavailable
}
