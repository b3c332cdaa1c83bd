/*
 * Supplies fixed colours for four known package ids plus a neutral fallback, and parses strict
 * lowercase #rrggbb text back into colours. Both the id lookup and the parser leave the out value
 * as Neutral on failure, so callers can use it without checking the result.
 */
using System.Globalization;

namespace Peldedex.Core.Packages;

public readonly record struct TrustedPackageColor(byte Red, byte Green, byte Blue)
{
    /// <summary>
    /// Each channel is formatted as two lowercase hex digits, which is exactly what
    /// TryParseProjected accepts, so CssHex output round-trips.
    /// </summary>
    public string CssHex => $"#{Red:x2}{Green:x2}{Blue:x2}";
}

/// <summary>
/// Dependency-free, code-owned presentation colours. Arbitrary package metadata is never accepted;
/// unknown packages use a deliberate neutral fallback.
/// </summary>
public static class TrustedPackageColors
{
    public static readonly TrustedPackageColor CoreKeeper = new(0x65, 0xA8, 0xFF);
    public static readonly TrustedPackageColor WindRose = new(0x48, 0xC9, 0x8B);
    public static readonly TrustedPackageColor Valheim = new(0xB8, 0x73, 0x33);
    public static readonly TrustedPackageColor Icarus = new(0xF0, 0xC8, 0x6C);
    public static readonly TrustedPackageColor Neutral = new(0x82, 0x92, 0xAD);

    /// <summary>
    /// Ids match ordinally and case-sensitively; "Valheim" or a null id falls to the discard arm
    /// and yields Neutral.
    /// </summary>
    public static bool TryGet(string packageId, out TrustedPackageColor color)
    {
        color = packageId switch
        {
            "core-keeper" => CoreKeeper,
            "windrose" => WindRose,
            "valheim" => Valheim,
            "icarus" => Icarus,
            _ => Neutral
        };
        // This must list the same ids as the switch above; adding a package to only one of them
        // makes the return value and the colour disagree.
        return packageId is "core-keeper" or "windrose" or "valheim" or "icarus";
    }

    public static TrustedPackageColor GetOrNeutral(string packageId) =>
        TryGet(packageId, out var color) ? color : Neutral;

    /// <summary>
    /// Resolves only an already-projected canonical lowercase #RRGGBB value; a profile-supplied or
    /// externally supplied colour string is never emitted by a renderer.
    /// </summary>
    public static TrustedPackageColor GetProjectedOrNeutral(string value) =>
        TryParseProjected(value, out var color) ? color : Neutral;

    public static bool TryParseProjected(string value, out TrustedPackageColor color)
    {
        color = Neutral;
        // Rejects null, the wrong length, a missing '#', and any character outside 0-9a-f, so
        // uppercase text such as "#B87333" fails.
        if (value is null || value.Length != 7 || value[0] != '#'
            || value.AsSpan(1).ContainsAnyExcept("0123456789abcdef"))
        {
            return false;
        }
        // Each two-character slice is one channel: "#b87333" becomes 184, 115, 51, the Valheim
        // colour.
        color = new TrustedPackageColor(
            byte.Parse(value.AsSpan(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            byte.Parse(value.AsSpan(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            byte.Parse(value.AsSpan(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
        return true;
    }
}
