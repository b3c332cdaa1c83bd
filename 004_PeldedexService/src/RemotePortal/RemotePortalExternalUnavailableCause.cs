/*
 * Why the remote portal's external path is unavailable; Unknown is the zero value.
 */
namespace Peldedex.Service.RemotePortal;

internal enum RemotePortalExternalUnavailableCause { Unknown, TargetPolicyUnavailable, StreamSocketsUnavailable, NonceRuntimeUnavailable, EchoSocketUnavailable }
