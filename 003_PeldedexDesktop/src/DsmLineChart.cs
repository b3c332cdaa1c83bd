/*
 * Draws one or more value series as polylines over a five-line scale, with a legend across the top
 * and the first and last labels under the plot. SetData swaps the data and asks for a repaint.
 * OnRender lays out the plot rectangle and gets the scale top from ResolveMaximum. It then draws
 * the grid, the legend, the lines and the labels in that order. Null and non-finite values break a
 * line instead of dropping it to zero.
 */
using System.Windows;
using System.Windows.Media;

namespace Peldedex.Desktop;

/// <summary>
/// A lightweight axis-aligned line chart. The control draws the plot area,
/// a series legend, a value scale and the first and last x-axis labels.
/// </summary>
internal sealed class DsmLineChart : FrameworkElement
{
    private IReadOnlyList<DsmChartSeries> _series = Array.Empty<DsmChartSeries>();
    private IReadOnlyList<string> _labels = Array.Empty<string>();

    /// <summary>
    /// Used as the scale top only when greater than zero; null, zero or negative values fall back
    /// to the data.
    /// </summary>
    public double? FixedMaximum { get; set; }

    /// <summary>
    /// Rounds the scale top up to a whole number instead of adding 10% headroom, and labels ticks
    /// without decimals.
    /// </summary>
    public bool IntegerScale { get; set; }

    /// <summary>
    /// Keeps the given lists and invalidates the visual; labels are matched to points only at the
    /// two ends, since just the first and last are drawn.
    /// </summary>
    public void SetData(IReadOnlyList<DsmChartSeries> series, IReadOnlyList<string>? labels = null)
    {
        _series = series;
        _labels = labels ?? Array.Empty<string>();
        InvalidateVisual();
    }

    // Frozen shared brushes and pen for the plot chrome.
    private static readonly Brush PlotBackground = Freeze(new SolidColorBrush(Color.FromRgb(7, 16, 30)));
    /// <summary>
    /// The grid pen also strokes the rounded border; frozen resources can be shared by every chart
    /// instance.
    /// </summary>
    private static readonly Pen GridPen = Freeze(new Pen(
        new SolidColorBrush(Color.FromRgb(45, 64, 93)), 1));
    private static readonly Brush MutedText = Freeze(new SolidColorBrush(Color.FromRgb(185, 200, 228)));

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);

        // Rounded plot background across the whole control rectangle.
        var bounds = new Rect(0, 0, Math.Max(0, ActualWidth), Math.Max(0, ActualHeight));
        drawingContext.DrawRoundedRectangle(PlotBackground, GridPen, bounds, 10, 10);

        // Below 130×90 only the background is drawn; at exactly that size the fixed margins leave
        // a 67×31 plot.
        if (ActualWidth < 130 || ActualHeight < 90)
        {
            return;
        }

        const double AxisWidth = 48;
        const double TopPadding = 32;
        const double BottomPadding = 27;
        var plot = new Rect(
            AxisWidth,
            TopPadding,
            ActualWidth - AxisWidth - 15,
            ActualHeight - TopPadding - BottomPadding);

        double maximum = ResolveMaximum();
        double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // Five gridlines run from top (tick 0, labelled maximum) to bottom (tick 4, labelled 0).
        // With a maximum of 10, tick 1 is 7.5, shown as "7.5", or "8" on an integer scale.
        for (int tick = 0; tick <= 4; tick++)
        {
            double y = plot.Top + (plot.Height * tick / 4);
            drawingContext.DrawLine(GridPen, new Point(plot.Left, y), new Point(plot.Right, y));
            DrawText(drawingContext,
                IntegerScale ? $"{Math.Ceiling(maximum * (4 - tick) / 4):0}" : $"{maximum * (4 - tick) / 4:0.#}",
                new Point(6, y - 8), MutedText, 11, pixelsPerDip);
        }

        double legendLeft = plot.Left;
        foreach (DsmChartSeries series in _series)
        {
            drawingContext.DrawRectangle(series.Brush, null, new Rect(legendLeft, 11, 14, 4));
            DrawText(drawingContext, series.Name, new Point(legendLeft + 19, 4), MutedText, 11, pixelsPerDip);
            // Entries advance by at least 92 units with no wrapping. "CPU" gives 3×7+35=56, so it
            // takes 92, and a 10-character name takes 105.
            legendLeft += Math.Max(92, series.Name.Length * 7 + 35);
        }

        foreach (DsmChartSeries series in _series)
        {
            int count = series.Values.Count;
            Point? previous = null;
            // One frozen 2.2-unit pen per series is built on each render.
            var pen = new Pen(series.Brush, 2.2);
            if (pen.CanFreeze)
            {
                pen.Freeze();
            }

            for (int index = 0; index < count; index++)
            {
                double? value = series.Values[index];
                if (value is null || double.IsNaN(value.Value) || double.IsInfinity(value.Value))
                {
                    // Clearing previous leaves a gap: the line starts again at the next finite
                    // value, and an isolated point draws nothing.
                    previous = null;
                    continue;
                }

                // Points are spread evenly by index. With 5 values, index 2 sits at the horizontal
                // centre; a single value sits on the left edge.
                double x = count <= 1 ? plot.Left : plot.Left + (plot.Width * index / (count - 1));
                // Values above the maximum are pinned to the top and negatives to the bottom.
                double ratio = Math.Clamp(value.Value / maximum, 0, 1);
                var point = new Point(x, plot.Bottom - (plot.Height * ratio));
                if (previous is not null)
                {
                    drawingContext.DrawLine(pen, previous.Value, point);
                }

                previous = point;
            }
        }

        if (_labels.Count > 0)
        {
            DrawText(drawingContext, _labels[0], new Point(plot.Left, plot.Bottom + 6), MutedText, 10, pixelsPerDip);
            if (_labels.Count > 1)
            {
                // The last label is measured so it can be right-aligned to the plot's edge.
                string tail = _labels[^1];
                var tailText = FormatText(tail, MutedText, 10, pixelsPerDip);
                drawingContext.DrawText(tailText, new Point(plot.Right - tailText.Width, plot.Bottom + 6));
            }
        }
    }

    private double ResolveMaximum()
    {
        if (FixedMaximum is > 0)
        {
            return FixedMaximum.Value;
        }

        // Only finite values count; with none, DefaultIfEmpty supplies 1.
        double observed = _series
            .SelectMany(series => series.Values)
            .Where(value => value is not null && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value))
            .Select(value => value!.Value)
            .DefaultIfEmpty(1)
            .Max();
        // An observed 4.2 gives 5 on an integer scale and 4.62 otherwise. Both branches have a
        // floor of 1, so OnRender never divides by zero.
        return IntegerScale ? Math.Max(1, Math.Ceiling(observed)) : Math.Max(1, observed * 1.10);
    }

    private static void DrawText(DrawingContext context, string text, Point origin, Brush brush, double size, double pixelsPerDip)
    {
        context.DrawText(FormatText(text, brush, size, pixelsPerDip), origin);
    }

    private static FormattedText FormatText(string text, Brush brush, double size, double pixelsPerDip)
    {
        return new FormattedText(
            text,
            System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface("Segoe UI"),
            size,
            brush,
            pixelsPerDip);
    }

    /// <summary>
    /// Returns the same instance after freezing, so static initialisers can freeze inline.
    /// </summary>
    private static T Freeze<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }
}
