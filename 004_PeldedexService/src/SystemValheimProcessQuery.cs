/*
 * Reports whether any valheim_server process is still running.
 */
namespace Peldedex.Service;

internal sealed class SystemValheimProcessQuery : IValheimProcessQuery
{
    public bool IsAnyServerRunning()
        => SystemReviewedGameProcessQuery.IsAnyRunning("Valheim", ["valheim_server"]);
}
