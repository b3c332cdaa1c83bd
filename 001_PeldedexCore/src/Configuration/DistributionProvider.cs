/*
 * Where server files come from: manual, SteamCMD or an HTTPS zip download.
 */
namespace Peldedex.Core.Configuration;

public enum DistributionProvider
{
    Manual = 0,
    SteamCmd = 1,
    HttpsZip = 2
}
