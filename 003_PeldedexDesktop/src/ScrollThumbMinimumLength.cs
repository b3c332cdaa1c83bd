/*
 * Enlarges a scroll bar's viewport value so the thumb WPF draws is never shorter than a minimum
 * pixel length. A multi-binding feeds the converter the viewport, minimum, maximum, orientation
 * and two track sizes, with the minimum thumb length as the converter parameter. The converter
 * hands these to the static calculation, which returns either the original viewport or a larger
 * one.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;

namespace Peldedex.Desktop;

public static class ScrollThumbMinimumLength
{
    public static double Viewport(
        double viewport,
        double minimum,
        double maximum,
        double trackLength,
        double minimumThumb)
    {
        // WPF's thumb length is viewport/(range+viewport)·track, so on a large
        // range the thumb can shrink below a usable size. Enlarging the viewport
        // in ScrollBar coordinates preserves offset semantics while restoring
        // the grip.
        if (!double.IsFinite(viewport) || viewport < 0d)
        {
            // NaN, infinite or negative viewports pass through untouched.
            return viewport;
        }

        var range = maximum - minimum;
        if (!double.IsFinite(range) || range <= 0d)
        {
            return viewport;
        }

        // Requiring the track to be longer than the minimum thumb keeps the final denominator
        // positive, so the result can be neither infinite nor negative.
        if (!double.IsFinite(trackLength) || trackLength <= minimumThumb ||
            minimumThumb <= 0d)
        {
            return viewport;
        }

        // Example: track 100, minimum thumb 20, range 900, viewport 10 gives 100·10/910 ≈ 1.1,
        // below 20. The method then returns 20·900/80 = 225, and 100·225/1125 = 20 exactly.
        if (trackLength * viewport / (range + viewport) >= minimumThumb)
        {
            return viewport;
        }

        // Apply the same formula WPF will (viewport·track/(range+viewport) >= min)
        return minimumThumb * range / (trackLength - minimumThumb);
    }
}

public sealed class ScrollThumbMinimumViewportConverter : IMultiValueConverter
{
    public object Convert(
        object[] values,
        Type targetType,
        object? parameter,
        CultureInfo culture)
    {
        if (values.Length >= 6 &&
            values[0] is double viewport &&
            values[1] is double minimum &&
            values[2] is double maximum &&
            values[3] is Orientation orientation &&
            values[4] is double pixels &&
            values[5] is double trackBreadth)
        {
            // A missing or unparsable parameter yields 0, which makes the calculation return the
            // viewport unchanged.
            var minimumThumb = double.TryParse(
                parameter as string,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var parsed)
                ? parsed
                : 0d;
            // Vertical bars use the fifth value and all other orientations use the sixth.
            var length = orientation is Orientation.Vertical ? pixels : trackBreadth;
            return ScrollThumbMinimumLength.Viewport(
                viewport,
                minimum,
                maximum,
                length,
                minimumThumb);
        }

        // Without track metrics, preserve the exact viewport.
        return values.Length > 0 && values[0] is double width
            ? width
            : double.NaN;
    }

    public object[] ConvertBack(
        object value,
        Type[] targetTypes,
        object? parameter,
        CultureInfo culture)
    {
        // Only the forward direction is supported, so bindings must be one-way.
        throw new NotSupportedException();
    }
}
