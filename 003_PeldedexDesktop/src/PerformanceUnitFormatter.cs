/*
 * Renders byte counts with 1024 scaling and rates as bits per second with 1000 scaling, all
 * through FormatScaled; a null input shows a dash and negatives clamp to zero.
 */
using System.Globalization;

namespace Peldedex.Desktop;

internal static class PerformanceUnitFormatter {
    private static readonly string[] ByteSizeSuffixes = [
        "B", "KiB", "MiB", "GiB", "TiB"
    ];
    private static readonly string[] BitRateSuffixes = [
        "bit/s", "Kbit/s", "Mbit/s", "Gbit/s", "Tbit/s"
    ];

    public static string FormatDataBytes(long? bytes) =>
        bytes is not { } value
            ? "—"
            : FormatScaled(Math.Max(0, value), 1024, ByteSizeSuffixes, "0.#");

    public static string FormatByteRateAsBits(double? bytesPerSecond) =>
        bytesPerSecond is not { } value
            ? "—"
            : FormatBitsPerSecond(Math.Max(0, value) * 8);

    public static string FormatBitsPerSecond(double bitsPerSecond) =>
        FormatScaled(Math.Max(0, bitsPerSecond), 1000, BitRateSuffixes, "0.##");

    private static string FormatScaled(
        double value,
        double scale,
        IReadOnlyList<string> suffixes,
        string numberFormat) {
        var suffix = 0;
        // Division stops at the last suffix, so huge values stay in TiB or Tbit/s; 1536 bytes
        // gives "1.5 KiB".
        while (value >= scale && suffix < suffixes.Count - 1) {
            value /= scale;
            suffix++;
        }
        return $"{value.ToString(numberFormat, CultureInfo.InvariantCulture)} {suffixes[suffix]}";
    }
}
