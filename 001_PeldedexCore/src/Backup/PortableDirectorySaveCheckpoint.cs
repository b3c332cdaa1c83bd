/*
 * Checkpoints of a portable directory save, each with an explicit value from 0 to 5, so reordering
 * the members leaves their values unchanged.
 */
namespace Peldedex.Core.Backup;

internal enum PortableDirectorySaveCheckpoint
{
    JournalStaging = 0,
    JournalPrepared = 1,
    OriginalDirectoryMoved = 2,
    NewDirectoryPublished = 3,
    JournalCommitted = 4,
    ProfileSelectionPublished = 5
}
