/*
 * Records carry suggested import settings, each with a display name, value and sensitivity flag,
 * grouped under an optional token.
 */
namespace Peldedex.Service;

internal sealed record ReviewedWorldImportSettingSuggestion(
    string SettingId,
    string DisplayName,
    string Value,
    bool IsSensitive,
    string? EmptyValueDescription = null);

internal sealed record ReviewedWorldImportSettingsInspection(
    string? Token,
    IReadOnlyList<ReviewedWorldImportSettingSuggestion> Suggestions)
{
    /// <summary>
    /// One shared instance with a null token and zero suggestions.
    /// </summary>
    internal static readonly ReviewedWorldImportSettingsInspection Empty = new(null, Array.Empty<ReviewedWorldImportSettingSuggestion>());
}
