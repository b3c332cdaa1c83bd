/*
 * Three reviewed game save kinds, each with an explicit value from 0 to 2; the first member is the
 * default value.
 */
namespace Peldedex.Core.Backup;

internal enum ReviewedGameSaveKind
{
    Valheim = 0,
    Icarus = 1,
    Conan = 2
}
