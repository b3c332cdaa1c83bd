/*
 * Transaction phases with explicit values; RolledBack is 2, so it sits between Prepared at 1 and
 * Committed at 3.
 */
namespace Peldedex.Core.Backup;

internal enum ReviewedGameSaveTransactionPhase
{
    Staging = 0,
    Prepared = 1,
    RolledBack = 2,
    Committed = 3
}
