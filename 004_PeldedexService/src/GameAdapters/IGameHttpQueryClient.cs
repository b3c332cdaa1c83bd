
/*
 * GETs a path on a port with a user name and password, returning a string.
 */
namespace Peldedex.Service.GameAdapters;

internal interface IGameHttpQueryClient
{
    Task<string> GetAsync(
        int port,
        string path,
        string userName,
        string password,
        CancellationToken cancellationToken);
}
