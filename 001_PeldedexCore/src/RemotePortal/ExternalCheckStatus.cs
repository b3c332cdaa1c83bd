/*
 * Result of one external reachability check, including pending, not applicable and stale.
 */
namespace Peldedex.Core.RemotePortal;

public enum ExternalCheckStatus
{
    Pending,
    NotApplicable,
    Open,
    Failed,
    Unavailable,
    Stale
}
