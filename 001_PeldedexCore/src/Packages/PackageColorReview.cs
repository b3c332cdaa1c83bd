/*
 * Checks a set of package accent colours for readability against a fixed dark background and for
 * near-duplicates between packages. Review validates and parses each sample, adds a contrast
 * warning for each package that falls under the threshold, and adds a similarity warning for each
 * pair that is too close. Warnings come out in sorted-ID order. Luminance and Linear convert sRGB
 * channels to relative luminance for the contrast test.
 */
using System.IO;

namespace Peldedex.Core.Packages;

public sealed record PackageColorSample(string PackageId, string AccentColor);

/// <summary>
/// OtherPackageId is null for single-package warnings such as low contrast, and set to the later
/// package for pair warnings.
/// </summary>
public sealed record PackageColorWarning(string Kind, string PackageId, string? OtherPackageId);

/// <summary>
/// Reviews already-bounded projected colours without performing package terminal output or
/// network I/O.
/// </summary>
public static class PackageColorReview
{
    /// <summary>
    /// Returns deterministic, non-authoritative review warnings. Inputs are duplicate-checked and sorted
    /// by their ordinal package ID before every comparison.
    /// </summary>
    public static IReadOnlyList<PackageColorWarning> Review(IReadOnlyList<PackageColorSample> packages)
    {
        ArgumentNullException.ThrowIfNull(packages);
        // The cap bounds the pairwise loop at 256 × 255 / 2 = 32,640 comparisons.
        if (packages.Count > 256)
        {
            throw new InvalidDataException("Colour review supports at most 256 packages.");
        }
        // Sorting makes the output independent of input order, and puts the earlier ID in
        // PackageId for every pair warning.
        var sorted = packages.OrderBy(package => package.PackageId, StringComparer.Ordinal).ToArray();
        var identifiers = new HashSet<string>(StringComparer.Ordinal);
        var colors = new TrustedPackageColor[sorted.Length];
        var warnings = new List<PackageColorWarning>();
        // The background luminance is computed once, at about 0.02, and reused for every contrast
        // check.
        var ground = Luminance(new TrustedPackageColor(25, 41, 63)); // #19293F.
        for (var index = 0; index < sorted.Length; index++)
        {
            // A malformed direct caller gets a code exception, not SHA-bound package metadata
            // or generated-site text.
            if (string.IsNullOrEmpty(sorted[index].PackageId) || sorted[index].PackageId.Length > 64
                || sorted[index].PackageId.Any(char.IsControl) || !identifiers.Add(sorted[index].PackageId)
                || !TrustedPackageColors.TryParseProjected(sorted[index].AccentColor, out colors[index]))
            {
                throw new InvalidDataException("Colour review requires unique bounded IDs and canonical colours.");
            }
            var luminance = Luminance(colors[index]);
            // This is the (lighter + 0.05) / (darker + 0.05) contrast ratio with a 3.0 threshold;
            // pure black (0,0,0) against this ground gives about 1.4 and is flagged.
            if ((Math.Max(luminance, ground) + 0.05) / (Math.Min(luminance, ground) + 0.05) < 3.0)
            {
                warnings.Add(new PackageColorWarning(
                    "LowAccentContrast",
                    sorted[index].PackageId,
                    null));
            }
            // Each colour is compared only with earlier ones, so each unordered pair is checked
            // once.
            for (var earlier = 0; earlier < index; earlier++)
            {
                var red = colors[index].Red - colors[earlier].Red;
                var green = colors[index].Green - colors[earlier].Green;
                var blue = colors[index].Blue - colors[earlier].Blue;
                // The squared RGB distance is compared with 45² = 2025 to avoid a square root; for
                // example, (100,100,100) against (130,120,100) gives 900 + 400 = 1300 and is
                // flagged. Byte subtraction promotes to int, so negative differences are fine.
                if ((red * red) + (green * green) + (blue * blue) < 45 * 45)
                {
                    warnings.Add(new PackageColorWarning(
                        "SimilarRgbAccent",
                        sorted[earlier].PackageId,
                        sorted[index].PackageId));
                }
            }
        }
        // Empty input returns an empty list.
        return warnings;
    }

    private static double Luminance(TrustedPackageColor color) =>
        (0.2126 * Linear(color.Red)) + (0.7152 * Linear(color.Green)) + (0.0722 * Linear(color.Blue));

    /// <summary>
    /// This is the sRGB transfer-curve inverse, with a linear segment at or below 0.04045; channel
    /// 0 maps to 0 and channel 255 maps to 1.
    /// </summary>
    private static double Linear(byte channel)
    {
        var value = channel / 255.0;
        return value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
    }
}
