using Peldedex.Core.Packages;

namespace Peldedex.Desktop;

internal enum PackageStripTone
{
    Neutral,
    Good,
    Warning,
    Bad
}

/// <summary>
/// What the Packages strip reads: one status phrase, the applied-count clause,
/// a tone and an optional detail.
/// </summary>
internal sealed record PackageStripState(string Status, string Count, PackageStripTone Tone, string? Detail);

internal sealed record PackageStripToast(string Message, PackageStripTone Tone);

/// <summary>
/// The operate screen's Packages strip: one line, always, with the result of a
/// completed check or install reported as a one-shot toast.
/// </summary>
internal static class PackageStripPresentation
{
    /// <summary>
    /// The strip width the layout moves the Count clause onto its own line below.
    /// </summary>
    internal const double WideStripWidth = 760d;

    /// <summary>
    /// The cases are matched in order. Each refusal guard must stay above its plain Verified case,
    /// or refused games would read "all up to date".
    /// </summary>
    internal static PackageStripState Describe(GamePackageCatalogResult catalog)
    {
        string count = AppliedCount(catalog);

        switch (catalog.RepositoryCheckState)
        {
            case GamePackageRepositoryCheckState.UpToDate when catalog.PackageRefusals.Count > 0:
                return new PackageStripState(
                    RefusedStatus(catalog),
                    count,
                    PackageStripTone.Warning,
                    RefusedDetail(catalog));

            // The "no game list" test is an ordinal substring match on the repository's text. A
            // message worded any other way falls back to "all up to date".
            case GamePackageRepositoryCheckState.UpToDate:
                // Nothing left to download, yet the repository reports it has no
                // game list for this PC: plain "all up to date" would read as if
                // every game legitimately fit, so the reason is kept.
                if (!catalog.Packages.Any(static package => package.PackageDownloadRequired)
                    && Blank(catalog.RepositoryStatusMessage) is { } blocked
                    && blocked.Contains("no game list", StringComparison.Ordinal))
                {
                    return new PackageStripState("up to date · other games cannot be shown", count, PackageStripTone.Warning, blocked);
                }

                return new PackageStripState("all up to date", count, PackageStripTone.Good, null);

            case GamePackageRepositoryCheckState.UpdateAvailable:
                return new PackageStripState(
                    $"{Changes(catalog.AvailableChangeCount)} ready to install",
                    count,
                    PackageStripTone.Warning,
                    "Select Update packages to install the verified signed package changes.");

            case GamePackageRepositoryCheckState.Failed:
                // A failure can leave previously installed packages applied, so the
                // applied count is still reported.
                return new PackageStripState("check failed", count, PackageStripTone.Bad, Blank(catalog.RepositoryStatusMessage));

            // This covers every state not listed above and keeps the repository's message as the
            // detail when there is one.
            default:
                return new PackageStripState(
                    "not checked yet",
                    count,
                    PackageStripTone.Neutral,
                    Blank(catalog.RepositoryStatusMessage));
        }
    }

    /// <summary>
    /// The strip's status WHILE a check is running. Neutral: nothing is presumed.
    /// </summary>
    internal static PackageStripState Checking(GamePackageCatalogResult catalog)
        => new("checking…", catalog is null ? string.Empty : AppliedCount(catalog), PackageStripTone.Neutral, null);

    /// <summary>
    /// The strip's status WHILE changes install. Neutral like
    /// <see cref="Checking"/>: nothing is presumed, the toast reports the outcome.
    /// </summary>
    internal static PackageStripState Installing(GamePackageCatalogResult catalog)
        => new("installing verified changes…", catalog is null ? string.Empty : AppliedCount(catalog), PackageStripTone.Neutral, null);

    /// <summary>
    /// The strip's status when the refresh itself threw. Bad, like a failed check,
    /// and the detail says what remains available. Without a catalog, nothing is
    /// applied and the gallery is reported unavailable.
    /// </summary>
    internal static PackageStripState RefreshFailed(GamePackageCatalogResult? catalog, string message)
        => new(
            "check failed",
            catalog is null ? "· gallery unavailable" : AppliedCount(catalog),
            PackageStripTone.Bad,
            catalog is null
                ? $"The package gallery could not load: {message}"
                : $"The signed package refresh could not complete: {message} The previously applied gallery remains available.");

    /// <summary>
    /// The applied-count clause. "none applied" is shown only when the catalog is
    /// not verified or carries no packages; a stale cache is marked "(cached)".
    /// </summary>
    internal static string AppliedCount(GamePackageCatalogResult catalog)
    {
        // An unverified catalog reads "none applied" even when it lists packages.
        if (!catalog.IsVerified || catalog.Packages.Count == 0)
        {
            return "· none applied";
        }

        // Example: 5 packages, 2 still needing download, reads "· 3 applied, 2 more to choose
        // from". From a stale cache, " (cached)" is appended after that.
        int applied = catalog.Packages.Count(static package => !package.PackageDownloadRequired);
        int more = catalog.Packages.Count - applied;
        string clause = more == 0
            ? $"· {applied} applied"
            : $"· {applied} applied, {more} more to choose from";

        return catalog.IsStaleCache ? $"{clause} (cached)" : clause;
    }

    /// <summary>
    /// One line naming the refused game, or how many games were refused.
    /// </summary>
    private static string RefusedStatus(GamePackageCatalogResult catalog)
        => catalog.PackageRefusals.Count == 1
            ? $"{catalog.PackageRefusals[0].DisplayName} was not updated"
            : $"{catalog.PackageRefusals.Count} games were not updated";

    /// <summary>
    /// Refusals that share a reason show that reason once. Ordinal comparison keeps messages that
    /// differ only in case as separate entries.
    /// </summary>
    private static string RefusedDetail(GamePackageCatalogResult catalog)
        => string.Join(" ", catalog.PackageRefusals
            .Select(static refusal => refusal.Message)
            .Distinct(StringComparer.Ordinal));

    /// <remarks>
    /// Six messages in reader voice, one per outcome the strip reports.
    /// </remarks>
    internal static PackageStripToast ToastFor(GamePackageCatalogResult catalog, bool installed)
    {
        // The cases follow the order used in Describe, so a toast's tone matches the strip it
        // accompanies.
        switch (catalog.RepositoryCheckState)
        {
            case GamePackageRepositoryCheckState.UpToDate when catalog.PackageRefusals.Count > 0:
                // The same reason the strip itself reports, so the toast and the strip
                // never disagree about what happened.
                return new PackageStripToast(RefusedDetail(catalog), PackageStripTone.Warning);

            // The installed flag only changes the wording when nothing was refused. A refusal
            // after an install still reports the refusal.
            case GamePackageRepositoryCheckState.UpToDate when installed:
                return new PackageStripToast("Signed package changes installed. All packages are up to date.", PackageStripTone.Good);

            case GamePackageRepositoryCheckState.UpToDate:
                return new PackageStripToast("All signed packages are up to date.", PackageStripTone.Good);

            case GamePackageRepositoryCheckState.UpdateAvailable:
                return new PackageStripToast($"{Capitalize(Changes(catalog.AvailableChangeCount))} ready. Select Update packages to install.", PackageStripTone.Warning);

            case GamePackageRepositoryCheckState.Failed:
                return new PackageStripToast(
                    $"The package check failed: {Blank(catalog.RepositoryStatusMessage) ?? "no reason was given."}",
                    PackageStripTone.Bad);

            default:
                // Unlike the strip's Neutral tone, an unchecked result toasts as Warning.
                return new PackageStripToast(
                    Blank(catalog.RepositoryStatusMessage) ?? "The signed package repository was not checked.",
                    PackageStripTone.Warning);
        }
    }

    /// <summary>
    /// This is for a refresh that threw and so has no catalog. The message is inserted as given.
    /// </summary>
    internal static PackageStripToast ToastForFailure(string message) => new($"The package check failed: {message}", PackageStripTone.Bad);

    /// <summary>
    /// Only 1 takes the singular. A count of 0 reads "0 signed changes".
    /// </summary>
    private static string Changes(int count) => count == 1 ? "1 signed change" : $"{count} signed changes";

    private static string Capitalize(string text) => text.Length == 0
        ? text
        : char.ToUpperInvariant(text[0]) + text[1..];

    /// <summary>
    /// Whitespace-only text becomes null so the "??" fallbacks and "is { }" tests above apply. Any
    /// other text is trimmed.
    /// </summary>
    private static string? Blank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
