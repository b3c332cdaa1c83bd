/*
 * Transaction phases numbered by position; RolledBack is 2, so it sits between Prepared and
 * Committed.
 */
namespace Peldedex.Core.Backup;

internal enum ReviewedGameSaveTransactionPhase
{
    Staging,
    Prepared,
    RolledBack,
    Committed,
}
