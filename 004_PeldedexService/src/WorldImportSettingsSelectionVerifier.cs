/*
 * Turns a list of selected setting IDs into the setting-to-value map to apply. Every value comes
 * from the inspection's own suggestions, and only after the caller's token equals the inspection's
 * token in constant time.
 */
using System.Security.Cryptography;

namespace Peldedex.Service;

/// <summary>
/// Converts a reviewed checkbox selection back into the same immutable offer
/// that produced the request fingerprint. This is the confused-deputy boundary:
/// never write a setting ID, value, or sensitivity selected only by the UI.
/// </summary>
internal static class WorldImportSettingsSelectionVerifier {
    /// <summary>
    /// An empty or null selection returns an empty map, but throws if a token was still supplied.
    /// More than six IDs, duplicates, a missing inspection token or a token mismatch throw, as does
    /// any ID absent from the suggestions. For example, selecting password and max-players copies
    /// exactly those two reviewed values.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> VerifyAndMaterialize(
        ReviewedWorldImportSettingsInspection inspection,
        string? suppliedToken,
        IReadOnlyList<string>? selectedSettingIds) {
        ArgumentNullException.ThrowIfNull(inspection);
        IReadOnlyList<string> selected = selectedSettingIds ?? [];
        if (selected.Count == 0) {
            if (suppliedToken is not null) {
                throw new InvalidDataException("An import-settings token is valid only when at least one reviewed setting is selected.");
            }
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }
        if (selected.Count > 6 ||
            selected.Distinct(StringComparer.Ordinal).Count() != selected.Count ||
            inspection.Token is null || !TokensEqual(inspection.Token, suppliedToken)) {
            throw new InvalidDataException(
                "The selected import-settings offer is missing, stale, or invalid. Preview the unchanged source again before importing.");
        }

        var byId = inspection.Suggestions.ToDictionary(
            suggestion => suggestion.SettingId, StringComparer.Ordinal);
        var materialized = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string settingId in selected) {
            if (!byId.TryGetValue(settingId, out ReviewedWorldImportSettingSuggestion? suggestion))
                throw new InvalidDataException("The selected import-settings offer contains a field that was not present in the reviewed source.");
            materialized.Add(settingId, suggestion.Value);
        }
        return materialized;
    }

    /// <summary>
    /// Both tokens must be 64 uppercase hex characters decoding to 32 bytes before FixedTimeEquals
    /// compares them; a lowercase copy of a valid token is rejected.
    /// </summary>
    private static bool TokensEqual(string expected, string? supplied) {
        if (supplied is null || expected.Length != 64 || supplied.Length != 64 ||
            !IsCanonicalHex(expected) || !IsCanonicalHex(supplied) ||
            !TryDecode(expected, out byte[] expectedBytes) || !TryDecode(supplied, out byte[] suppliedBytes)) {
            return false;
        }
        return CryptographicOperations.FixedTimeEquals(expectedBytes, suppliedBytes);
    }

    /// <summary>
    /// Succeeds only for hex that decodes to a SHA-256-sized (32-byte) value; malformed hex yields
    /// an empty array and false.
    /// </summary>
    private static bool TryDecode(string value, out byte[] bytes) {
        try {
            bytes = Convert.FromHexString(value);
            return bytes.Length == SHA256.HashSizeInBytes;
        } catch (FormatException) {
            bytes = [];
            return false;
        }
    }

    /// <summary>
    /// Accepts only 0-9 and A-F, the form Convert.ToHexString produces in CreateToken.
    /// </summary>
    private static bool IsCanonicalHex(string value) =>
        value.All(character => character is >= '0' and <= '9' or >= 'A' and <= 'F');
}
