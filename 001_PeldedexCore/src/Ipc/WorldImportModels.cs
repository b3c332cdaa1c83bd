namespace Peldedex.Core.Ipc;

/// <summary>
/// Describes a display-only Minecraft settings suggestion from an imported world.
/// </summary>
public sealed record WorldImportSettingSuggestion(
    string SettingId,
    string DisplayName,
    string Value,
    bool IsSensitive,
    string? EmptyValueDescription = null);

/// <summary>
/// Display suggestions from one imported world.
/// </summary>
public sealed record WorldImportSettingsPreview(
    string Token,
    IReadOnlyList<WorldImportSettingSuggestion> Suggestions);

/// <summary>
/// The result of applying selected settings from an imported world.
/// </summary>
public sealed record WorldImportSettingsApplyResult(
    WorldImportSettingsApplyStatus Status,
    int SelectedSettingCount);

/// <summary>
/// Describes an import from an archive file into worlds.
/// </summary>
public sealed record WorldArchiveImportResult(
    string ArchivePath,
    string DestinationDataDirectory,
    int ActiveWorldCount,
    int FilesCopied,
    long BytesCopied,
    string SafetyBackupDirectory,
    string? SafetyBackupId = null,
    string? SelectedWorldName = null,
    WorldImportSettingsApplyResult? SettingsUpdate = null,
    SaveProviderPresentation? SavePresentation = null);
