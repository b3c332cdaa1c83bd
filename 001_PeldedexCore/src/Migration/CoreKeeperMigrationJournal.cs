namespace Peldedex.Core.Migration;

/// <summary>
/// Identifies one internal journal state. The adapter persists no executable
/// action, source/target predicate or shell text. It only recognizes the
/// constrained Core Keeper checkpoint values copied from a supported journal.
/// </summary>
internal enum CoreKeeperMigrationCheckpoint
{
    /// <summary>
    /// Declared in checkpoint sequence: worlds move and publish before server maps, and the journal
    /// commits last.
    /// </summary>
    JournalStaging,
    JournalPrepared,
    OriginalWorldsMoved,
    NewWorldsPublished,
    OriginalServerMapsMoved,
    NewServerMapsPublished,
    JournalCommitted
}

public enum CoreKeeperMigrationContentKind
{
    World,
    ServerMap
}

/// <summary>
/// Staging is zero, so an uninitialised transaction phase reads as Staging.
/// </summary>
internal enum CoreKeeperMigrationTransactionPhase
{
    Staging,
    Prepared,
    RolledBack,
    Committed
}
