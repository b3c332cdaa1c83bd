/*
 * Decides which package-declared setting choices can be shown to the user, returning nothing when
 * any choice fails a check rather than filtering that choice out. SelectDirectoryChoices vets a
 * text setting's choices as directory names, and SelectDisplayValue maps an integer setting's
 * current value to its label. Both rely on IsSafeDisplayValue for labels. Password and
 * network-port settings are excluded from both, and a choice or label containing any non-empty
 * secret from the supplied collection is withheld.
 */
using System.Globalization;
using System.Text;
using Peldedex.Core.Packages;

namespace Peldedex.Core.Ipc;

public static class ServerSettingChoicePresentation
{
    public const int MaximumLabelLength = 64;

    public static IReadOnlyList<GameAdapterSettingChoice>? SelectDirectoryChoices(
        EditableServerSetting setting,
        IReadOnlyCollection<string> secrets)
    {
        // Null means the setting is not choices-only; an empty list means it is, but no choice may
        // be shown.
        if (!setting.ChoicesOnly)
            return null;
        if (!setting.IsPackageDeclared
            || setting.IsPassword
            || setting.IsNetworkPort
            || setting.Kind != GamePackageSetupFieldKind.Text
            || setting.Choices is not { Count: <= MaximumLabelLength } choices)
        {
            return [];
        }

        var values = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var choice in choices)
        {
            // Each choice must be ASCII, identical to its label, not "." or "..", free of a
            // trailing dot and of reserved path characters, and unique ignoring case. For example,
            // "Saves" and "saves" together reject the whole list.
            if (choice is null
                || choice.Value != choice.Label
                || !IsSafeDisplayValue(choice.Value)
                || choice.Value is "." or ".."
                || choice.Value.EndsWith('.')
                || choice.Value.Any(character =>
                    !char.IsAscii(character) || "<>:\"/\\|?*".Contains(character))
                || !values.Add(choice.Value)
                || secrets.Any(secret => !string.IsNullOrEmpty(secret)
                    && choice.Value.Contains(secret, StringComparison.Ordinal)))
            {
                return [];
            }
        }

        // Returns a new list rather than the setting's own collection.
        return [.. choices];
    }

    public static string? SelectDisplayValue(
        EditableServerSetting setting,
        IReadOnlyCollection<string> secrets)
    {
        if (!setting.IsPackageDeclared
            || setting.IsPassword
            || setting.IsNetworkPort
            || setting.Kind != GamePackageSetupFieldKind.Integer
            || setting.Minimum is not int minimum
            || setting.Maximum is not int maximum
            || setting.Choices is not { Count: >= 2 and <= 32 } choices
            || (long)maximum - minimum + 1 != choices.Count)
        {
            return null;
        }

        var values = new HashSet<int>();
        string? selected = null;
        foreach (var choice in choices)
        {
            if (choice is null
                || !int.TryParse(
                    choice.Value,
                    NumberStyles.AllowLeadingSign,
                    CultureInfo.InvariantCulture,
                    out var value)
                || choice.Value != value.ToString(CultureInfo.InvariantCulture)
                || value < minimum
                || value > maximum
                || !values.Add(value)
                || !IsSafeDisplayValue(choice.Label))
            {
                return null;
            }
            if (choice.Value == setting.Value)
                selected = choice.Label;
        }

        // Null when the current value matches no choice, or when the matching label would reveal a
        // secret.
        return selected is null || secrets.Any(secret => !string.IsNullOrEmpty(secret)
            && selected.Contains(secret, StringComparison.Ordinal))
            ? null
            : selected;
    }

    public static bool IsSafeDisplayValue(string label)
    {
        try
        {
            // A label must be non-blank, at most 64 characters, free of leading and trailing
            // whitespace, and NFC-normalized.
            return !string.IsNullOrWhiteSpace(label)
                && label.Length <= MaximumLabelLength
                && label == label.Trim()
                && label.IsNormalized(NormalizationForm.FormC)
                && !label.EnumerateRunes().Any(rune =>
                {
                    var category = Rune.GetUnicodeCategory(rune);
                    // The enum range spans LineSeparator, ParagraphSeparator, Control, Format,
                    // Surrogate and PrivateUse. This refuses separators, control and formatting
                    // characters, and private-use code points, along with unassigned ones.
                    return category is >= UnicodeCategory.LineSeparator and <= UnicodeCategory.PrivateUse
                        or UnicodeCategory.OtherNotAssigned;
                });
        }
        catch (ArgumentException)
        {
            // Any ArgumentException raised during the checks, such as from normalizing ill-formed
            // text, marks the label unsafe.
            return false;
        }
    }
}
