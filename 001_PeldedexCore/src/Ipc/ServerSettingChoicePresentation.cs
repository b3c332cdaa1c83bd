/*
 * Decides whether a server setting's choices or current value can be shown as text. Whenever the
 * setting's metadata fails any check, it returns null or an empty list, so nothing half-valid is
 * displayed. Every selector requires a package-declared setting that is neither a password nor a
 * network port. The list-based selectors check every choice instead of stopping at the match, and
 * each selector drops a result that contains any non-empty secret as an ordinal substring.
 * SelectDisplayValue dispatches on the setting kind, and IsSafeDisplayValue is the shared test for
 * each label or value shown.
 */
using System.Text;
using Peldedex.Core.Packages;

namespace Peldedex.Core.Ipc;

public static class ServerSettingChoicePresentation
{
    public const int MaximumLabelLength = 64;

    /// <summary>
    /// Returns null when the setting isn't choices-only. It returns an empty array when the setting
    /// is choices-only but the list can't be offered: the setting is not a plain package text
    /// field, the list has more than 64 entries, or any single entry is bad. The whole list is
    /// accepted or rejected together.
    /// </summary>
    public static IReadOnlyList<GameAdapterSettingChoice>? SelectDirectoryChoices(
        EditableServerSetting setting,
        IReadOnlyCollection<string> secrets)
    {
        if (!setting.ChoicesOnly)
        {
            return null;
        }
        var choices = setting.IsPackageDeclared &&
            !setting.IsPassword &&
            !setting.IsNetworkPort &&
            setting.Kind == GamePackageSetupFieldKind.Text &&
            setting.Choices is { } declared &&
            declared.Count <= MaximumLabelLength
                ? declared
                : Array.Empty<GameAdapterSettingChoice>();
        var values = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var choice in choices)
        {
            // Each value doubles as its label and must read as one plain ASCII path segment: no
            // characters Windows forbids in file names, not "." or "..", and no trailing dot.
            // Duplicates are compared ignoring case, so "Maps" followed by "maps" rejects the
            // whole list.
            if (choice is null ||
                choice.Value != choice.Label ||
                !IsSafeDisplayValue(choice.Value) ||
                choice.Value is "." or ".." ||
                choice.Value.EndsWith('.') ||
                choice.Value.Any(character =>
                    !char.IsAscii(character) || "<>:\"/\\|?*".Contains(character)) ||
                !values.Add(choice.Value) ||
                secrets.Any(secret =>
                    !string.IsNullOrEmpty(secret) &&
                    choice.Value.Contains(secret, StringComparison.Ordinal)))
            {
                return Array.Empty<GameAdapterSettingChoice>();
            }
        }
        return choices.ToArray();
    }

    public static string? SelectDisplayValue(
        EditableServerSetting setting,
        IReadOnlyCollection<string> secrets)
    {
        // Boolean and Text settings go to their own selectors; only Integer settings continue
        // below.
        if (setting.Kind == GamePackageSetupFieldKind.Boolean)
        {
            return SelectBooleanLabel(setting, secrets);
        }
        if (setting.Kind == GamePackageSetupFieldKind.Text)
        {
            return SelectTextChoiceLabel(setting, secrets);
        }
        // The integer choices must label every value from Minimum to Maximum exactly once. For
        // example, Minimum 1 and Maximum 3 need exactly three choices, and more than 32 is never
        // accepted. The range size is computed in long arithmetic.
        if (!setting.IsPackageDeclared ||
            setting.IsPassword ||
            setting.IsNetworkPort ||
            setting.Kind != GamePackageSetupFieldKind.Integer ||
            setting.Minimum is not { } minimum ||
            setting.Maximum is not { } maximum ||
            setting.Choices is not { Count: >= 2 and <= 32 } choices ||
            (long)maximum - minimum + 1 != choices.Count)
        {
            return null;
        }
        var labelledValues = new HashSet<int>();
        string? selected = null;
        foreach (var choice in choices)
        {
            // Values must be canonical invariant-culture integers, so "+2" or "02" fails the round
            // trip through ToString and voids the whole result. Together with the count check
            // above, unique in-range values mean the range is covered with no gaps.
            if (choice is null ||
                !int.TryParse(
                    choice.Value,
                    System.Globalization.NumberStyles.AllowLeadingSign,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var value) ||
                choice.Value != value.ToString(
                    System.Globalization.CultureInfo.InvariantCulture) ||
                value < minimum ||
                value > maximum ||
                !labelledValues.Add(value) ||
                !IsSafeDisplayValue(choice.Label))
            {
                return null;
            }
            // The match is an exact string comparison, so the stored value must also be canonical
            // to pick up a label. If no choice matches, the method returns null.
            if (choice.Value == setting.Value)
            {
                selected = choice.Label;
            }
        }
        return selected is not null &&
            !secrets.Any(secret =>
                !string.IsNullOrEmpty(secret) &&
                selected.Contains(secret, StringComparison.Ordinal))
                ? selected
                : null;
    }

    public static string? SelectBooleanLabel(
        EditableServerSetting setting,
        IReadOnlyCollection<string> secrets)
    {
        // Both labels are checked, not just the one shown. bool.TryParse accepts "True" or "false"
        // in any letter case, and any other stored value yields null.
        if (!setting.IsPackageDeclared ||
            setting.IsPassword ||
            setting.IsNetworkPort ||
            setting.Kind != GamePackageSetupFieldKind.Boolean ||
            !IsSafeDisplayValue(setting.TrueLabel) ||
            !IsSafeDisplayValue(setting.FalseLabel) ||
            !bool.TryParse(setting.Value, out var value))
        {
            return null;
        }
        var selected = value ? setting.TrueLabel : setting.FalseLabel;
        return secrets.Any(secret =>
            !string.IsNullOrEmpty(secret) &&
            selected.Contains(secret, StringComparison.Ordinal)) ? null : selected;
    }

    public static string? SelectTextChoiceLabel(
        EditableServerSetting setting,
        IReadOnlyCollection<string> secrets)
    {
        // Choices-only text settings go through SelectDirectoryChoices and get no label here.
        // Unlike there, values are compared case-sensitively, and a label may differ from its
        // value.
        if (setting.ChoicesOnly ||
            !setting.IsPackageDeclared ||
            setting.IsPassword ||
            setting.IsNetworkPort ||
            setting.Kind != GamePackageSetupFieldKind.Text ||
            setting.Choices is not { Count: >= 2 and <= 32 } choices)
        {
            return null;
        }
        var values = new HashSet<string>(StringComparer.Ordinal);
        string? selected = null;
        foreach (var choice in choices)
        {
            if (choice is null ||
                string.IsNullOrEmpty(choice.Value) ||
                !values.Add(choice.Value) ||
                !IsSafeDisplayValue(choice.Label))
            {
                return null;
            }
            if (choice.Value == setting.Value)
            {
                selected = choice.Label;
            }
        }
        return selected is not null &&
            !secrets.Any(secret =>
                !string.IsNullOrEmpty(secret) &&
                selected.Contains(secret, StringComparison.Ordinal))
                ? selected
                : null;
    }

    /// <summary>
    /// Rejects a label that is null or blank, longer than 64 UTF-16 units, padded with whitespace,
    /// or not in NFC. The category range covers line and paragraph separators, control, format,
    /// surrogate and private-use characters, and unassigned code points are rejected as well.
    /// </summary>
    public static bool IsSafeDisplayValue(string label)
    {
        try
        {
            return !string.IsNullOrWhiteSpace(label) &&
                label.Length <= MaximumLabelLength &&
                label == label.Trim() &&
                label.IsNormalized(NormalizationForm.FormC) &&
                !label.EnumerateRunes().Any(rune =>
                {
                    var category = Rune.GetUnicodeCategory(rune);
                    return category is >= System.Globalization.UnicodeCategory.LineSeparator and
                        <= System.Globalization.UnicodeCategory.PrivateUse ||
                        category is System.Globalization.UnicodeCategory.OtherNotAssigned;
                });
        }
        catch (ArgumentException)
        {
            // Ill-formed UTF-16, such as a lone surrogate, makes the normalization check throw
            // ArgumentException, and that case is treated as not safe.
            return false;
        }
    }
}
