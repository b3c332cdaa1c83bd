/*
 * Builds the user-facing sentence that explains why a package download was refused, using a
 * caller-supplied function to turn package IDs into display names.
 */
using Peldedex.Core.Localization;
using Peldedex.Core.Packages;

namespace Peldedex.Service.Packages;

internal static class GamePackageRefusalText
{
    internal static string Describe(
        GamePackageDownloadRefusal refusal,
        Func<string, string> nameOf)
    {
        ArgumentNullException.ThrowIfNull(refusal);
        ArgumentNullException.ThrowIfNull(nameOf);
        string? allowed = refusal.AllowedPackageId;
        // Without an allowed package ID, only the generic message is returned and nameOf is not
        // called.
        if (allowed is null)
        {
            return "peldedex.example did not let this PC download that game's files. " +
                "Enter your licence code to get every game and its updates.";
        }
        // When a retry time exists, it is shown in local time; otherwise retry stays null, which
        // string concatenation treats as empty text.
        string? retry = refusal.RetryAfterUtc is { } retryAt
            ? " Another game can be chosen from "
                + DisplayDateText.Format(retryAt.ToLocalTime(), "MMM d, yyyy h:mm tt") + "."
            : null;
        return $"Without a licence this PC gets one game from peldedex.example, and " +
            $"that game is {nameOf(allowed)}, so {nameOf(refusal.PackageId)} was not " +
            "downloaded." + retry + " Enter your licence code to get every game.";
    }
}
