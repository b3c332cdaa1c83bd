/*
 * Wind Rose archive layouts, plus checkpoint and phase enums for the save and settings
 * transactions. Checkpoints run in declared order from journal staging to journal committed.
 */
namespace Peldedex.Service.Games;

internal enum WindRoseArchiveLayout
{
    PeldedexSaveProfiles,
    FullR5
}

internal enum WindRoseSaveCheckpoint
{
    JournalStaging,
    JournalPrepared,
    OriginalSaveProfilesMoved,
    NewSaveProfilesPublished,
    ActiveWorldSelectionPublished,
    JournalCommitted
}

internal enum WindRoseSaveTransactionPhase
{
    Staging,
    Prepared,
    RolledBack,
    Committed
}

internal enum WindRoseSettingsTransactionPhase
{
    Prepared,
    WorldPublished,
    NativePublished,
    ProfilePublished
}
