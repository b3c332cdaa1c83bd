using System.Diagnostics.CodeAnalysis;

namespace Peldedex.Core.Ipc;

/// <summary>Metadata for a loadable native or detectable preserved world slot.</summary>
public sealed record WorldMigrationSourceSummary(
    string DataDirectory,
    Peldedex.Core.Migration.CoreKeeperMigrationSourceLayout Layout,
    int ActiveWorldCount,
    [property: SuppressMessage(
        "Design",
        "CA1720:Identifier contains type name",
        Justification = "This is the desktop protocol's named file count.")]
    int FileCount,
    long TotalBytes,
    bool WillCreateSafetyBackup,
    int ExistingDestinationFileCount,
    WorldImportSettingsPreview? SettingsPreview = null,
    string? SelectedWorldName = null);

/// <summary>Candidate sources and the currently effective local destination.</summary>
public sealed record WorldMigrationDiscoveryResult(
    System.Collections.Generic.IReadOnlyList<WorldMigrationSourceSummary> Sources,
    string DestinationDataDirectory);

/// <summary>Machine-readable atomic-import report.</summary>
public sealed record WorldMigrationImportResult(
    string SourceDataDirectory,
    string DestinationDataDirectory,
    int ActiveWorldCount,
    int FilesCopied,
    long BytesCopied,
    string SafetyBackupDirectory,
    string? SafetyBackupId = null,
    string? SelectedWorldName = null,
    WorldImportSettingsApplyResult? SettingsUpdate = null);
