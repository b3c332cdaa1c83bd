/*
 * Immutable positional records carrying server command arguments, each tied to a profile by its
 * Guid, with value equality; optional members default to null or false when omitted.
 */
namespace Peldedex.Core.Ipc;

public sealed record StartServerPayload(Guid ProfileId, string? TransientPassword = null);

public sealed record RestartServerPayload(Guid ProfileId, string? TransientPassword = null);

/// <summary>
/// Constructed with only a profile and backup id, this record gets SelectedWorldId null and
/// RestoreSettings false.
/// </summary>
public sealed record RestoreServerBackupPayload(Guid ProfileId, string BackupId, string? SelectedWorldId = null, bool RestoreSettings = false);

public sealed record PrepareBackupDownloadPayload(Guid ProfileId, string BackupId);

public sealed record ExportWorldsPayload(Guid ProfileId);

public sealed record DiscoverWorldSourcesPayload(Guid ProfileId, string SearchDirectory);

public sealed record ImportWorldsPayload(
    Guid ProfileId,
    string SourceDataDirectory,
    string? SettingsSuggestionToken = null,
    IReadOnlyList<string>? ApplySettingIds = null);

public sealed record PreviewWorldArchivePayload(Guid ProfileId, string ArchivePath);
