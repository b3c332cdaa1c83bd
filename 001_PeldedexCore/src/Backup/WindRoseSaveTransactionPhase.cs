/*
 * Phases of a save transaction, with explicit numbers 0 to 3.
 */
namespace Peldedex.Core.Backup;

internal enum WindRoseSaveTransactionPhase
{
    Staging = 0,
    Prepared = 1,
    RolledBack = 2,
    Committed = 3
}
