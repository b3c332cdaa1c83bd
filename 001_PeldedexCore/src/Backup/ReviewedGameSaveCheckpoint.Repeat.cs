/*
 * Checkpoints of a reviewed game save, numbered by position from JournalStaging at 0 to
 * JournalCommitted at 4.
 */
namespace Peldedex.Core.Backup;

internal enum ReviewedGameSaveCheckpoint
{
    JournalStaging,
    JournalPrepared,
    OriginalDatasetMoved,
    NewDatasetPublished,
    JournalCommitted,
}
