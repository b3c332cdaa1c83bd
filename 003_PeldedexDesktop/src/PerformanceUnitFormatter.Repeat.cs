using System.Globalization;

namespace Peldedex.Desktop
{
    /// <summary>
    /// Performance host rendering for wire/demand units. Data sizes use binary
    /// (1024) scaling with KiB-style suffixes; rates are shown in bits/s with
    /// decimal (1000) scaling, and byte rates are converted to bits exactly once,
    /// here, at the boundary.
    /// </summary>
    internal static class PerformanceUnitFormatter
    {
        private static readonly string[] ByteSizeSuffixes = ["B", "KiB", "MiB", "GiB", "TiB"];

        private static readonly string[] BitRateSuffixes = ["bit/s", "Kbit/s", "Mbit/s", "Gbit/s", "Tbit/s"];

        public static string FormatDataBytes(long? bytes)
        {
            // Null renders as a dash. A negative size is clamped and shows as "0 B".
            return bytes is null
                ? "—"
                : FormatScaled(Math.Max(0L, bytes.Value), 1024.0, ByteSizeSuffixes, "0.#");
        }

        /// <summary>
        /// A rate in bytes/s rendered as bits/s: × 8 then decimal scaling. Rates
        /// that already arrive as bits/s go through
        /// <see cref="FormatBitsPerSecond"/> directly.
        /// </summary>
        public static string FormatByteRateAsBits(double? bytesPerSecond)
        {
            return bytesPerSecond is null
                ? "—"
                : FormatBitsPerSecond(Math.Max(0.0, bytesPerSecond.Value) * 8.0);
        }

        public static string FormatBitsPerSecond(double bitsPerSecond)
        {
            return FormatScaled(Math.Max(0.0, bitsPerSecond), 1000.0, BitRateSuffixes, "0.##");
        }

        private static string FormatScaled(
            double value,
            double scale,
            IReadOnlyList<string> suffixes,
            string numberFormat)
        {
            int index = 0;
            // Scaling stops at the last suffix, so a size past the TiB range stays in TiB with a
            // large number rather than running off the array. Example: 1536 bytes gives "1.5 KiB".
            while (value >= scale && index < suffixes.Count - 1)
            {
                value /= scale;
                index++;
            }

            // Invariant culture always uses "." as the decimal mark, whatever the user's locale.
            return value.ToString(numberFormat, CultureInfo.InvariantCulture) + " " + suffixes[index];
        }
    }
}
