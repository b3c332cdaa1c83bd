/*
 * Records carrying suggested setting values found when inspecting an imported world, with an
 * optional token; Empty has no token and no suggestions.
 */
namespace Peldedex.Service.Backups;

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
    internal static readonly ReviewedWorldImportSettingsInspection Empty = new(null, []);
}
