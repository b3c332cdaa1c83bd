/*
 * Sources of evidence for an external port check; None is 0.
 */
namespace Peldedex.Core.Ipc;

public enum ExternalPortEvidenceSource
{
    None = 0,
    RemotePortalNonce = 1,
    SteamA2s = 2,
    PeldedexCaNonce = 3
}
