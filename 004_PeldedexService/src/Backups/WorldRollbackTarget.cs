using Peldedex.Core.Backup;
using Peldedex.Core.Packages;

namespace Peldedex.Service.Backups;

/// <summary>
/// A backup-enabled profile whose adapter declares a unique live rollback.
/// </summary>
/// <param name="ProfileId">The profile.</param>
/// <param name="DisplayName">The friendly name.</param>
/// <param name="Live">The rollback declared by the profile's active adapter.</param>
/// <param name="SaveRoot">The profile save-file root.</param>
/// <param name="Selection">Which content is under Selective control.</param>
/// <param name="CountsPlayers">Whether an empty player list means genuinely nobody is connected, as opposed to the game simply not publishing one.</param>
internal sealed record WorldRollbackTarget(
    Guid ProfileId,
    string DisplayName,
    GameAdapterLiveRollbackDefinition Live,
    string SaveRoot,
    WorldRollbackSelection Selection,
    bool CountsPlayers = true);
