/*
 * Chooses between two backup archive layouts, which get the implicit values 0 and 1.
 */
namespace Peldedex.Core.Backup;

internal enum WindRoseArchiveLayout
{
    PeldedexSaveProfiles,
    FullR5
}
