/*
 * Draws a grouped bar chart from series and category labels, one group per label with one bar per
 * series. SetData stores both lists and requests a redraw, and OnRender reads them to draw the
 * background frame, five horizontal grid lines with value labels, a legend across the top, the
 * bars and the category labels. Every bar is scaled against one shared maximum taken over all
 * series.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Peldedex.Desktop;

internal sealed class DsmBarChart : FrameworkElement
{
    /// <summary>
    /// The brushes and pen are frozen once, which makes them unmodifiable, so one static instance
    /// can be shared by every chart.
    /// </summary>
    private static readonly Brush PlotBackground = Freeze(new SolidColorBrush(Color.FromRgb(7, 16, 30)));
    private static readonly Pen GridPen = Freeze(new Pen(new SolidColorBrush(Color.FromRgb(45, 64, 93)), 1));
    private static readonly Brush MutedText = Freeze(new SolidColorBrush(Color.FromRgb(185, 200, 228)));
    /// <summary>
    /// Empty defaults mean a render before SetData draws only the background frame.
    /// </summary>
    private IReadOnlyList<DsmChartSeries> _series = [];
    private IReadOnlyList<string> _labels = [];

    public void SetData(IReadOnlyList<DsmChartSeries> series, IReadOnlyList<string> labels)
    {
        // The lists are stored as given. A later change to them shows only after the next redraw.
        _series = series;
        _labels = labels;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        var bounds = new Rect(0, 0, Math.Max(0, ActualWidth), Math.Max(0, ActualHeight));
        drawingContext.DrawRoundedRectangle(PlotBackground, GridPen, bounds, 10, 10);
        // Below 130×90 or with no labels, only the frame is drawn. This check also keeps the slot
        // division below from dividing by zero.
        if (ActualWidth < 130 || ActualHeight < 90 || _labels.Count == 0)
        {
            return;
        }

        // Insets leave 42 px at the left for axis numbers, 32 px at the top for the legend and 35
        // px at the bottom for labels. A 400×200 control gets a plot of 346×133 at (42, 32).
        var plot = new Rect(42, 32, ActualWidth - 54, ActualHeight - 67);
        // Nulls are skipped and the floor is 1, so all-null or empty data scales against 1.
        var maximum = Math.Max(1D, _series.SelectMany(item => item.Values).Where(value => value.HasValue).Select(value => value!.Value).DefaultIfEmpty(1D).Max());
        var pixels = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // Rows 0 to 4 run from the maximum down to zero. With a maximum of 80 the labels read 80,
        // 60, 40, 20 and 0.
        for (var row = 0; row <= 4; row++)
        {
            var y = plot.Top + plot.Height * row / 4;
            drawingContext.DrawLine(GridPen, new Point(plot.Left, y), new Point(plot.Right, y));
            DrawText(drawingContext, $"{maximum * (4 - row) / 4:0}", new Point(5, y - 8), 10, pixels);
        }

        var legendX = plot.Left;
        foreach (var item in _series)
        {
            drawingContext.DrawRectangle(item.Brush, null, new Rect(legendX, 11, 14, 5));
            DrawText(drawingContext, item.Name, new Point(legendX + 19, 4), 11, pixels);
            // Each legend entry advances at least 100 px, or 7 px per character plus 35. A
            // 12-character name advances 119 px.
            legendX += Math.Max(100, item.Name.Length * 7 + 35);
        }

        var slot = plot.Width / _labels.Count;
        // A group fills 76% of its slot, capped at 82 px, and its series split that width evenly.
        // Max(1, …) avoids dividing by zero when there are no series.
        var groupWidth = Math.Min(slot * .76, 82);
        var barWidth = groupWidth / Math.Max(1, _series.Count);
        for (var index = 0; index < _labels.Count; index++)
        {
            var groupLeft = plot.Left + index * slot + (slot - groupWidth) / 2;
            for (var series = 0; series < _series.Count; series++)
            {
                // A missing index or a null value draws a zero-height bar.
                var value = index < _series[series].Values.Count ? _series[series].Values[index] ?? 0D : 0D;
                var height = Math.Clamp(value / maximum, 0, 1) * plot.Height;
                // Each bar keeps a 1 px gap on both sides and is never narrower than 2 px.
                drawingContext.DrawRoundedRectangle(_series[series].Brush, null, new Rect(groupLeft + series * barWidth + 1, plot.Bottom - height, Math.Max(2, barWidth - 2), height), 2, 2);
            }

            var label = FormatText(_labels[index], MutedText, 10, pixels);
            // The label is centred in its slot by its measured width, so a wide label can spill
            // into neighbouring slots.
            drawingContext.DrawText(label, new Point(plot.Left + index * slot + (slot - label.Width) / 2, plot.Bottom + 8));
        }
    }

    private static void DrawText(DrawingContext context, string text, Point origin, double size, double pixelsPerDip)
        => context.DrawText(FormatText(text, MutedText, size, pixelsPerDip), origin);

    private static FormattedText FormatText(string text, Brush brush, double size, double pixelsPerDip) => new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), size, brush, pixelsPerDip);
    private static T Freeze<T>(T freezable) where T : Freezable { freezable.Freeze(); return freezable; }
}
