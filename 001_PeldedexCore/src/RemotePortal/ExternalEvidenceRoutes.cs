/*
 * Holds the host name constant that identifies one external evidence route.
 */
namespace Peldedex.Core.RemotePortal;

public static class ExternalEvidenceRoutes
{
    public const string PeldedexCa = "peldedex.ca";
}
