/*
 * Four save checkpoints with explicit values, from Prepared at 0 to Committed at 3.
 */
namespace Peldedex.Core.Backup;

internal enum StarRuptureSaveCheckpoint
{
    Prepared = 0,
    OriginalMoved = 1,
    Published = 2,
    Committed = 3
}
