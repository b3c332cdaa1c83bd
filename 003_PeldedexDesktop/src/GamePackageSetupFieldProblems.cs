using System.Globalization;
using System.Linq;
using Peldedex.Core.Packages;

namespace Peldedex.Desktop;

/// <summary>What is wrong with one setup answer, in a sentence somebody
/// typing it can act on — or none, when there is nothing to say yet.</summary>
internal static class GamePackageSetupFieldProblems
{
    internal static string? Find(GamePackageSetupField field, string value)
    {
        // Settings with fixed choices are reachable only through a dropdown
        // that offers real values; nothing here can be typed wrongly there.
        if (field.Kind == GamePackageSetupFieldKind.Integer)
        {
            // An empty box gets a prompt rather than a complaint, for example "Enter a whole
            // number from 1 to 10."
            if (value.Length == 0)
                return RangeSentence("Enter a whole number", field);
            // Digits past int's range also fail to parse and get this sentence.
            if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var number))
                return RangeSentence("Use digits only: enter a whole number", field);
            if ((field.Minimum is { } minimum && number < minimum)
                || (field.Maximum is { } maximum && number > maximum))
                return RangeSentence($"{number} is out of range: enter a whole number", field);
            return null;
        }
        if (field.Kind != GamePackageSetupFieldKind.Text)
            return null;
        // Empty text under a positive Minimum gets this message instead of "Too short". With
        // Minimum 1, this is the only check below the limit.
        if (field.Minimum is > 0 && value.Length == 0)
            return "This box can't be empty.";
        if (field.Maximum is { } maximumLength && value.Length > maximumLength)
            return $"Too long: {value.Length} characters. Use {maximumLength} or fewer.";
        // Example: Minimum 3 and "ab" give "Too short: 2 characters. Use at least 3."
        if (field.Minimum is { } minimumLength && minimumLength > 1 && value.Length < minimumLength)
            return $"Too short: {value.Length} characters. Use at least {minimumLength}.";
        // Newlines, tabs and the other invisible characters become part of a
        // server file and are invisible when somebody reads it later.
        return value.Any(char.IsControl)
            ? "Remove line breaks, tabs and other hidden characters."
            : null;
    }

    private static string RangeSentence(string start, GamePackageSetupField field) => field.Minimum is { } minimum && field.Maximum is { } maximum
        ? $"{start} from {minimum} to {maximum}."
        : field.Minimum is { } lower
            ? $"{start} of at least {lower}."
            : field.Maximum is { } upper
                ? $"{start} of at most {upper}."
                : start + ".";
}
