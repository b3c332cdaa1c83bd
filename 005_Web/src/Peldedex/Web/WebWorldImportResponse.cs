/*
 * Immutable records that carry the outcome of a world import and of its preview: each response
 * pairs a success flag and message with a nullable result, and the preview result nests a settings
 * preview that holds a token and a list of setting suggestions.
 */
using System.Collections.Generic;

namespace Peldedex.Web;

internal sealed record WebWorldImportResponse(
    bool Success,
    string Message,
    WebWorldImportResult? Result);

internal sealed record WebWorldPreviewResponse(
    bool Success,
    string Message,
    WebWorldPreviewResult? Result);

/// <summary>
/// The last two parameters default to null, so callers may leave them out.
/// </summary>
internal sealed record WebWorldPreviewResult(
    int ActiveWorldCount,
    int FileCount,
    long TotalBytes,
    bool WillCreateSafetyBackup,
    int ExistingDestinationFileCount,
    WebWorldImportSettingsPreview SettingsPreview,
    string? SelectedWorldName = null,
    Peldedex.Core.Ipc.SaveProviderPresentation? SavePresentation = null);

internal sealed record WebWorldImportSettingsPreview(
    string Token,
    IReadOnlyList<WebWorldImportSettingSuggestion> Suggestions);

internal sealed record WebWorldImportSettingSuggestion(
    string SettingId,
    string DisplayName,
    string Value,
    bool IsSensitive,
    bool IsEmpty,
    string EmptyValueDescription);
