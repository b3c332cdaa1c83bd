/*
 * Enums for a Core Keeper content migration: internal checkpoints and transaction phases, plus
 * content kinds and source layouts. Checkpoints run from JournalStaging at 0 to JournalCommitted
 * at 6, in declaration order.
 */
namespace Peldedex.Core.Migration;

internal enum CoreKeeperMigrationCheckpoint
{
    JournalStaging,
    JournalPrepared,
    OriginalWorldsMoved,
    NewWorldsPublished,
    OriginalServerMapsMoved,
    NewServerMapsPublished,
    JournalCommitted,
}

public enum CoreKeeperMigrationContentKind { World, ServerMap }

public enum CoreKeeperMigrationSourceLayout
{
    ExplicitDedicatedServerData,
    WindowsAppDataDedicatedServer,
    LegacyDsmPortableData,
    LegacyDsmSteamCmdData,
    WindRoseSaveProfiles,
    ValheimWorldsLocal,

    IcarusDedicatedServerProspects,

    ConanSaved,
}

internal enum CoreKeeperMigrationTransactionPhase
{
    Staging,
    Prepared,
    RolledBack,
    Committed,
}
