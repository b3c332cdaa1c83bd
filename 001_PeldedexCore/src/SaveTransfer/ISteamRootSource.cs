/*
 * Yields candidate root directories that save transfer code can search.
 */
namespace Peldedex.Core.SaveTransfer;

public interface ISteamRootSource
{
    IEnumerable<string> CandidateRoots();
}
