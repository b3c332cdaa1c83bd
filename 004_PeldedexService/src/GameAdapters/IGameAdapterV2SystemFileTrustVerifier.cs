/*
 * Checks one exact file path and returns its trust result synchronously.
 */
namespace Peldedex.Service.GameAdapters;

internal interface IGameAdapterV2SystemFileTrustVerifier
{
    GameAdapterV2SystemFileTrust Verify(string exactFilePath);
}
