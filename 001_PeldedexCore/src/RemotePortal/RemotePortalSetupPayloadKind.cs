/*
 * Classifies input offered as a portal setup payload, keeping unsupported versions apart from
 * malformed data.
 */
namespace Peldedex.Core.RemotePortal;

public enum RemotePortalSetupPayloadKind
{
    NotAPayload,
    Valid,
    UnsupportedVersion,
    Malformed,
}
