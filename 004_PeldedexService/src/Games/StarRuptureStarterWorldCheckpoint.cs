/*
 * Six checkpoints in declared order from before start to completed, with implicit values 0 to 5.
 */
namespace Peldedex.Service.Games;

internal enum StarRuptureStarterWorldCheckpoint
{
    BeforeStarted,
    Started,
    Staged,
    BeforeImport,
    Imported,
    Completed
}
