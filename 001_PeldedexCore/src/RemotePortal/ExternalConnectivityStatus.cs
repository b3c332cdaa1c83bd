/*
 * Overall external connectivity status; Unavailable is the first member and therefore the default.
 */
namespace Peldedex.Core.RemotePortal;

public enum ExternalConnectivityStatus
{
    Unavailable,
    NotConfigured,
    Available,
    Failed,
    NotNecessary,
}
