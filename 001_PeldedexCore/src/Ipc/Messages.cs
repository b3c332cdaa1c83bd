/*
 * Immutable records carry inter-process message data: one result listing profile ids, and request
 * payloads that each name their target server profile by Guid.
 */
using System.Text.Json;
using Peldedex.Core.Lifecycle;
namespace Peldedex.Core.Ipc;
public sealed record ReorderServersResult(IReadOnlyList<Guid> ProfileIds);
/// <summary>
/// TransientPassword is optional and defaults to null.
/// </summary>
public sealed record StartServerPayload(Guid ProfileId, string? TransientPassword = null);
public sealed record RestartServerPayload(Guid ProfileId, string? TransientPassword = null);
/// <summary>
/// Only ProfileId and BackupId are required; RestoreSettings stays false unless set.
/// </summary>
public sealed record RestoreServerBackupPayload(Guid ProfileId, string BackupId, string? SelectedWorldId = null, bool RestoreSettings = false);
public sealed record PrepareBackupDownloadPayload(Guid ProfileId, string BackupId);
public sealed record ExportWorldsPayload(Guid ProfileId);
public sealed record DiscoverWorldSourcesPayload(Guid ProfileId, string SearchDirectory);
/// <summary>
/// Both settings fields default to null when omitted.
/// </summary>
public sealed record ImportWorldsPayload(Guid ProfileId, string SourceDataDirectory, string? SettingsSuggestionToken = null, IReadOnlyList<string>? ApplySettingIds = null);
public sealed record PreviewWorldArchivePayload(Guid ProfileId, string ArchivePath);
