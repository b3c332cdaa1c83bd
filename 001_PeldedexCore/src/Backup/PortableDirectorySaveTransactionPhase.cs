/*
 * Phases of a portable directory save transaction, with explicit values from Staging at 0 to
 * Committed at 4.
 */
namespace Peldedex.Core.Backup;

internal enum PortableDirectorySaveTransactionPhase
{
    Staging = 0,
    Prepared = 1,
    OriginalMoved = 2,
    Published = 3,
    Committed = 4
}
