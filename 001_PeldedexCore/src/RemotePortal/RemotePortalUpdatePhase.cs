/*
 * Stages of the portal update flow, from unsupported and ready through install success or failure.
 */
namespace Peldedex.Core.RemotePortal;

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
