/*
 * Three reviewed game save kinds, numbered by position from 0 to 2; the first member is the
 * default value.
 */
namespace Peldedex.Core.Backup;

internal enum ReviewedGameSaveKind
{
    Valheim,
    Icarus,
    Conan,
}
