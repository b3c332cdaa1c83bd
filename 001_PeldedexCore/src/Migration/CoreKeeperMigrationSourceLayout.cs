namespace Peldedex.Core.Migration;

/// <summary>
/// Identifies the exact user-visible DSM/Windrose layout detected from the
/// supplied source path. A container or installation folder is never inspected.
/// </summary>
public enum CoreKeeperMigrationSourceLayout
{
    /// <summary>
    /// ExplicitDedicatedServerData is zero, so an unset layout reads as an explicitly supplied data
    /// path.
    /// </summary>
    ExplicitDedicatedServerData,
    WindowsAppDataDedicatedServer,
    LegacyDsmPortableData,
    LegacyDsmSteamCmdData,
    WindRoseSaveProfiles,
    ValheimWorldsLocal,
    IcarusDedicatedServerProspects,
    ConanSaved
}
