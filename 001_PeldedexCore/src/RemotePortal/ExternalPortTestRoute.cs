/*
 * Which route an external port test uses, or None for no test.
 */
namespace Peldedex.Core.RemotePortal;

public enum ExternalPortTestRoute
{
    None,
    PeldedexCa,
    RemotePortal
}
