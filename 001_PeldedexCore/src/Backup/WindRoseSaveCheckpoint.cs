/*
 * Save transaction checkpoints, numbered 0 to 5 in the order they are declared.
 */
namespace Peldedex.Core.Backup;

internal enum WindRoseSaveCheckpoint
{
    JournalStaging = 0,
    JournalPrepared = 1,
    OriginalSaveProfilesMoved = 2,
    NewSaveProfilesPublished = 3,
    ActiveWorldSelectionPublished = 4,
    JournalCommitted = 5
}
