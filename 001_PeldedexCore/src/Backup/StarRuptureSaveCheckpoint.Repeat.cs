/*
 * Four save checkpoints, numbered by position from Prepared at 0 to Committed at 3.
 */
namespace Peldedex.Core.Backup;

internal enum StarRuptureSaveCheckpoint
{
    Prepared,
    OriginalMoved,
    Published,
    Committed,
}
