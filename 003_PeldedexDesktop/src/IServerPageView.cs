using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Runtime;
using Peldedex.Core.Packages;

namespace Peldedex.Desktop;

/// <summary>View contract for binding and querying the editable server page controls.</summary>
internal interface IServerPageView
{
    /// <summary>
    /// The path may be null, so readers must handle an unset executable.
    /// </summary>
    string? ExecutablePath { get; }
    void PopulateProfile(ServerProfile profile);
    /// <summary>Renders refreshed management details.</summary>
    void RenderManagementDetails(ServerManagementDetailsResult details);
    void RenderStatus(ServerStatus status);
    /// <summary>Renders the game package installation status.</summary>
    void RenderInstallationStatus(GamePackageInstallationStatus status);
    void SyncBackingInputsFromTile(ServerCardViewModel entry);
    /// <summary>
    /// Takes the setting name to flag; ShowSavedIndicator is keyed by the same kind of name.
    /// </summary>
    void MarkInvalidInput(string settingName);
    void ShowSavedIndicator(string settingName);
    void ShowSettingsUnavailable(string message);
    void ShowLoadedState();
    void ShowEmptyState();
    /// <summary>
    /// Scheduling and stopping auto-save are separate calls that a caller controls independently.
    /// </summary>
    void ScheduleAutoSave();
    void StopAutoSave();
}
