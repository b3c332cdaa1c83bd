/*
 * Selects which of the four updater operations a parsed command line requests.
 */
namespace Peldedex.Updater;

internal enum UpdaterMode
{
    Status,
    InspectRequest,
    Apply,
    Rollback
}
