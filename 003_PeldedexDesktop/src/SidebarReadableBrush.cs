/*
 * Converts a bound SolidColorBrush into one whose color contrasts at least 4.5:1 with a fixed dark
 * background. It blends the color toward white in 5% steps and keeps the first blend that passes.
 * Contrast uses relative luminance with sRGB gamma removed per channel. Values that are not
 * brushes pass through unchanged, and ConvertBack is unsupported.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Peldedex.Desktop;

/// <summary>
/// Turns an admin's chosen sidebar color into the foreground drawn on it. The color is lifted toward
/// white in twentieth steps until it reaches the minimum contrast against the sidebar background, so
/// a dark choice still yields legible text.
/// </summary>
internal sealed class SidebarReadableBrush : IValueConverter
{
    internal const double MinimumContrast = 4.5;
    internal static readonly Color Background = Color.FromRgb(12, 32, 56);
    internal static readonly SidebarReadableBrush Instance = new();

    /// <summary>
    /// Any value that is not a SolidColorBrush, null included, is returned as it came in.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is SolidColorBrush brush ? Readable(brush) : value!;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();

    internal static SolidColorBrush Readable(SolidColorBrush brush)
    {
        var color = Readable(brush.Color);
        // An already readable color keeps its original brush instance. Only new brushes are
        // created, and they are frozen.
        if (color == brush.Color)
            return brush;
        var lifted = new SolidColorBrush(color);
        lifted.Freeze();
        return lifted;
    }

    internal static Color Readable(Color color)
    {
        // Step 0 tests the color unchanged and step 20 is pure white. Black, for example, fails at
        // 128 gray (about 4.2:1) and first passes at step 11, giving 140,140,140 (about 4.9:1).
        for (var step = 0; step <= 20; step++)
        {
            var fraction = step / 20.0;
            var candidate = Color.FromRgb(
                (byte)Math.Round(color.R + ((255 - color.R) * fraction)),
                (byte)Math.Round(color.G + ((255 - color.G) * fraction)),
                (byte)Math.Round(color.B + ((255 - color.B) * fraction)));
            if (Contrast(candidate, Background) >= MinimumContrast)
                return candidate;
        }
        return Colors.White;
    }

    internal static double Contrast(Color first, Color second)
    {
        var lighter = Luminance(first);
        var darker = Luminance(second);
        // Putting the larger luminance on top makes the ratio independent of argument order and
        // never below 1.
        return (Math.Max(lighter, darker) + 0.05) / (Math.Min(lighter, darker) + 0.05);
    }

    private static double Luminance(Color color)
    {
        static double Channel(byte value)
        {
            var scaled = value / 255.0;
            // Very dark channel values lie on a linear segment, and the rest follow the 2.4 power
            // curve.
            return scaled <= 0.03928 ? scaled / 12.92 : Math.Pow((scaled + 0.055) / 1.055, 2.4);
        }
        return (0.2126 * Channel(color.R)) + (0.7152 * Channel(color.G)) + (0.0722 * Channel(color.B));
    }
}
