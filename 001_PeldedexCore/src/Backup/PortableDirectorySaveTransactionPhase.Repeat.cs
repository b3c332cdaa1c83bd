/*
 * Phases of a portable directory save transaction, numbered by position from Staging at 0 to
 * Committed at 4.
 */
namespace Peldedex.Core.Backup;

internal enum PortableDirectorySaveTransactionPhase
{
    Staging,
    Prepared,
    OriginalMoved,
    Published,
    Committed,
}
