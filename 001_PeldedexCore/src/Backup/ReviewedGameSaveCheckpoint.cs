/*
 * Checkpoints of a reviewed game save, with explicit values from JournalStaging at 0 to
 * JournalCommitted at 4.
 */
namespace Peldedex.Core.Backup;

internal enum ReviewedGameSaveCheckpoint
{
    JournalStaging = 0,
    JournalPrepared = 1,
    OriginalDatasetMoved = 2,
    NewDatasetPublished = 3,
    JournalCommitted = 4
}
