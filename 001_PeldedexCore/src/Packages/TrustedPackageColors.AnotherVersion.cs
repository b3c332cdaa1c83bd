/*
 * Converts strict lowercase #rrggbb text to an RGB colour and falls back to a fixed neutral colour
 * when the text does not match.
 */
using System;
using System.Globalization;

namespace Peldedex.Core.Packages;

public readonly record struct TrustedPackageColor(byte Red, byte Green, byte Blue)
{
    /// <summary>
    /// Each channel becomes two lowercase hex digits, so Neutral prints "#8292ad" and the output of
    /// any colour parses back through TryParseProjected.
    /// </summary>
    public string CssHex => $"#{Red:x2}{Green:x2}{Blue:x2}";
}

public static class TrustedPackageColors
{
    public static readonly TrustedPackageColor Neutral = new(130, 146, 173);

    public static TrustedPackageColor GetProjectedOrNeutral(string? value)
    {
        return TryParseProjected(value, out var color) ? color : Neutral;
    }

    public static bool TryParseProjected(string? value, out TrustedPackageColor color)
    {
        color = Neutral;
        // Accepts only '#' plus six lowercase hex digits: "#65a8ff" gives 101, 168, 255, but
        // "#65A8FF" or "65a8ff" fails and color stays Neutral.
        if (value is null || value.Length != 7 || value[0] != '#' || value.AsSpan(1).ContainsAnyExcept("0123456789abcdef"))
        {
            return false;
        }

        color = new TrustedPackageColor(
            byte.Parse(value.AsSpan(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            byte.Parse(value.AsSpan(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            byte.Parse(value.AsSpan(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
        return true;
    }
}
