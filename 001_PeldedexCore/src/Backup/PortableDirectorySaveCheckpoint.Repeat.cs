/*
 * Checkpoints of a portable directory save, numbered by position from JournalStaging at 0 to
 * ProfileSelectionPublished at 5.
 */
namespace Peldedex.Core.Backup;

internal enum PortableDirectorySaveCheckpoint
{
    JournalStaging,
    JournalPrepared,
    OriginalDirectoryMoved,
    NewDirectoryPublished,
    JournalCommitted,
    ProfileSelectionPublished,
}
