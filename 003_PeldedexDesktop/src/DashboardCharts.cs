/*
 * Draws two kinds of dashboard chart directly in OnRender: a line chart and a grouped bar chart.
 * Each is fed by SetData with named, coloured series of nullable values plus category labels.
 * SetData only stores the lists and calls InvalidateVisual, so drawing happens on the next render
 * pass and reads whatever lists were stored last. Both charts paint a rounded dark background,
 * stop there when smaller than 130 by 90, then draw a four-step grid with scale labels, a legend
 * row across the top, the data, and labels under the plot.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Peldedex.Desktop;

/// <summary>
/// One plotted series: the legend name, the brush for its line or bars, and one value per sample or
/// category, where null marks a missing point.
/// </summary>
internal sealed record DsmChartSeries(
    string Name,
    System.Windows.Media.Brush Brush,
    IReadOnlyList<double?> Values);

/// <summary>
/// Line chart scaled from zero up to ResolveMaximum; samples are spread evenly by index across the
/// plot width, not positioned by label.
/// </summary>
internal sealed class DsmLineChart : FrameworkElement
{
    private static readonly System.Windows.Media.Brush PlotBackground =
        Freeze(new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(7, 16, 30)));
    private static readonly System.Windows.Media.Pen GridPen =
        Freeze(new System.Windows.Media.Pen(
            new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(45, 64, 93)),
            1));
    private static readonly System.Windows.Media.Brush MutedText =
        Freeze(new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(185, 200, 228)));
    private IReadOnlyList<DsmChartSeries> _series = [];
    private IReadOnlyList<string> _labels = [];

    /// <summary>
    /// When above zero, fixes the top of the scale; null, zero or negative falls back to the data.
    /// </summary>
    public double? FixedMaximum { get; set; }
    /// <summary>
    /// Rounds grid labels up to whole numbers and, when no fixed maximum applies, rounds the
    /// derived maximum up too.
    /// </summary>
    public bool IntegerScale { get; set; }
    public void SetData(
        IReadOnlyList<DsmChartSeries> series,
        IReadOnlyList<string>? labels = null) {
        this._series = series;
        this._labels = labels ?? [];
        InvalidateVisual();
    }

    protected override void OnRender(System.Windows.Media.DrawingContext drawingContext) {
        base.OnRender(drawingContext);
        var bounds = new Rect(0, 0, Math.Max(0, ActualWidth), Math.Max(0, ActualHeight));
        drawingContext.DrawRoundedRectangle(PlotBackground, GridPen,
            bounds, 10, 10);
        if (ActualWidth < 130 || ActualHeight < 90)
            return;

        // Margins are 48 on the left for scale labels, 32 on top for the legend, 15 on the right
        // and 27 below for labels; the size check above keeps both plot sides positive (130-63 and
        // 90-59).
        Rect plot = new(48, 32, ActualWidth - 48 - 15,
            ActualHeight - 32 - 27);
        double max = ResolveMaximum();
        double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        const int gridLines = 4;
        for (int index = 0; index <= gridLines; index++) {
            // Index 0 is the top line at max and index 4 the zero baseline; with max 10, index 1
            // is labelled 7.5, or 8 under IntegerScale.
            double y = plot.Top + plot.Height * index / gridLines;
            drawingContext.DrawLine(GridPen, new Point(plot.Left, y), new Point(plot.Right, y));
            DrawText(
                drawingContext,
                IntegerScale
                    ? $"{Math.Ceiling(max * (gridLines - index) / gridLines):0}"
                    : $"{max * (gridLines - index) / gridLines:0.#}",
                new Point(6, y - 8),
                MutedText, 11, pixelsPerDip);
        }

        double legendX = plot.Left;
        foreach (DsmChartSeries series in this._series) {
            drawingContext.DrawRectangle(series.Brush, null, new Rect(legendX, 11, 14, 4));
            DrawText(drawingContext, series.Name, new Point(legendX + 19, 4),
                MutedText, 11, pixelsPerDip);
            // Each legend entry advances at least 92, more for long names: a 10-character name
            // advances 10*7+35 = 105.
            legendX += Math.Max(92, series.Name.Length * 7 + 35);
        }
        foreach (DsmChartSeries series in this._series) {
            int count = series.Values.Count;
            Point? previous = null;
            Pen pen = new(series.Brush, 2.2);
            if (pen.CanFreeze) pen.Freeze();
            for (int sample = 0; sample < count; sample++) {
                double? value = series.Values[sample];
                // Null, NaN and infinite samples break the line: clearing previous makes the next
                // valid sample start a new segment instead of bridging the gap.
                if (!value.HasValue || double.IsNaN(value.Value) || double.IsInfinity(value.Value)) {
                    previous = null;
                    continue;
                }
                // With 5 samples on a 200-wide plot, sample 2 lands 100 in from the left; a single
                // sample sits on the left edge, which avoids dividing by zero.
                double x = count <= 1
                    ? plot.Left
                    : plot.Left + plot.Width * sample / (count - 1);
                // Out-of-range values are clamped, so negatives sit on the baseline and values
                // above a fixed maximum sit on the top line.
                double normalized = Math.Clamp(value.Value / max, 0, 1);
                Point current = new(x,
                    plot.Bottom - plot.Height * normalized);
                if (previous is { } start)
                    drawingContext.DrawLine(pen, start, current);
                previous = current;
            }
        }
        // Only the first and last labels are drawn, at the two ends of the axis; the last is
        // right-aligned by measuring its width.
        if (this._labels.Count > 0) {
            DrawText(drawingContext, this._labels[0],
                new Point(plot.Left, plot.Bottom + 6),
                MutedText, 10, pixelsPerDip);
            if (this._labels.Count > 1) {
                IReadOnlyList<string> labels = this._labels;
                FormattedText formattedLabel = FormatText(
                    labels[labels.Count - 1],
                    MutedText, 10, pixelsPerDip);
                drawingContext.DrawText(formattedLabel,
                    new Point(plot.Right - formattedLabel.Width,
                              plot.Bottom + 6));
            }
        }
    }

    /// <summary>
    /// A positive FixedMaximum wins; otherwise the largest finite value (1 if none) is rounded up
    /// under IntegerScale or given 10% headroom, never below 1. A peak of 9.3 gives 10 with
    /// IntegerScale, else about 10.23; no data gives 1, or 1.1 without IntegerScale.
    /// </summary>
    private double ResolveMaximum()
    {
        if (FixedMaximum is > 0)
            return FixedMaximum.Value;
        double maximum = _series
            .SelectMany(series => series.Values)
            .Where(value => value is not null &&
                !double.IsNaN(value.Value) && !double.IsInfinity(value.Value))
            .Select(value => value!.Value)
            .DefaultIfEmpty(1)
            .Max();
        return IntegerScale
            ? Math.Max(1, Math.Ceiling(maximum))
            : Math.Max(1, maximum * 1.1);
    }

    private static void DrawText(
        System.Windows.Media.DrawingContext context,
        string text,
        Point origin,
        System.Windows.Media.Brush brush,
        double size,
        double pixelsPerDip) {
        context.DrawText(FormatText(text, brush, size, pixelsPerDip),
            origin);
    }

    private static FormattedText FormatText(
        string text,
        System.Windows.Media.Brush brush,
        double size,
        double pixelsPerDip)
        => new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), size, brush, pixelsPerDip);

    private static T Freeze<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }
}

/// <summary>
/// Grouped bar chart: one slot per label, and within each slot one bar per series side by side,
/// scaled from zero.
/// </summary>
internal sealed class DsmBarChart : FrameworkElement
{
    private static readonly System.Windows.Media.Brush PlotBackground =
        Freeze(new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(7, 16, 30)));
    private static readonly System.Windows.Media.Pen GridPen =
        Freeze(new System.Windows.Media.Pen(
            new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(45, 64, 93)),
            1));
    private static readonly System.Windows.Media.Brush MutedText =
        Freeze(new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(185, 200, 228)));
    private IReadOnlyList<DsmChartSeries> _series = [];
    private IReadOnlyList<string> _labels = [];

    public void SetData(IReadOnlyList<DsmChartSeries> series,
        IReadOnlyList<string> labels)
    {
        this._series = series;
        this._labels = labels;
        InvalidateVisual();
    }

    protected override void OnRender(System.Windows.Media.DrawingContext drawingContext) {
        base.OnRender(drawingContext);
        var bounds = new Rect(0, 0, Math.Max(0, ActualWidth), Math.Max(0, ActualHeight));
        drawingContext.DrawRoundedRectangle(PlotBackground, GridPen,
            bounds, 10, 10);
        // An empty label list stops drawing here, since the labels set the number of slots and
        // slotWidth divides by their count.
        if (ActualWidth < 130 || ActualHeight < 90 || this._labels.Count == 0)
            return;

        Rect plot = new(42, 32, ActualWidth - 42 - 12,
            ActualHeight - 32 - 35);
        // Null values are skipped and there is no headroom, so the tallest bar reaches the top
        // grid line; the floor is 1.
        double max = Math.Max(1, this._series.SelectMany(item => item.Values)
            .Where(value => value is not null).Select(value => value!.Value)
            .DefaultIfEmpty(1).Max());
        double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        for (int index = 0; index <= 4; index++) {
            double y = plot.Top + plot.Height * index / 4;
            drawingContext.DrawLine(GridPen, new Point(plot.Left, y), new Point(plot.Right, y));
            // Scale labels print as whole numbers: with max 12 the lines read 12, 9, 6, 3, 0.
            DrawText(drawingContext, $"{max * (4 - index) / 4:0}", new Point(5, y - 8), 10, pixelsPerDip);
        }
        double legendX = plot.Left;
        foreach (DsmChartSeries series in this._series) {
            drawingContext.DrawRectangle(series.Brush, null, new Rect(legendX, 11, 14, 5));
            DrawText(drawingContext, series.Name, new Point(legendX + 19, 4), 11, pixelsPerDip);
            legendX += Math.Max(100, series.Name.Length * 7 + 35);
        }
        // A 400-wide plot with 5 labels gives 80-wide slots and a 60.8-wide group (76% of the
        // slot, capped at 82); with 2 series each bar gets 30.4, and the group starts 9.6 into its
        // slot so it is centred.
        double slotWidth = plot.Width / this._labels.Count;
        double groupWidth = Math.Min(slotWidth * .76, 82);
        double barWidth = groupWidth / Math.Max(1, this._series.Count);
        for (int categoryIndex = 0; categoryIndex < this._labels.Count; categoryIndex++) {
            double categoryX = plot.Left + categoryIndex * slotWidth + (slotWidth - groupWidth) / 2;
            for (int seriesIndex = 0; seriesIndex < this._series.Count; seriesIndex++) {
                DsmChartSeries series = this._series[seriesIndex];
                // A series shorter than the label list, or a null value, draws as a zero-height
                // bar.
                double value = categoryIndex < series.Values.Count
                    ? series.Values[categoryIndex] ?? 0 : 0;
                double height = Math.Clamp(value / max, 0, 1) * plot.Height;
                // Each bar is inset 1 on both sides to leave gaps between neighbours, but is never
                // narrower than 2.
                drawingContext.DrawRoundedRectangle(series.Brush, null,
                    new Rect(categoryX + seriesIndex * barWidth + 1,
                             plot.Bottom - height, Math.Max(2, barWidth - 2), height), 2, 2);
            }
            FormattedText label = FormatText(
                this._labels[categoryIndex], MutedText, 10, pixelsPerDip);
            // Each label is centred under its slot using its measured width.
            drawingContext.DrawText(label,
                new Point(plot.Left + categoryIndex * slotWidth +
                          (slotWidth - label.Width) / 2, plot.Bottom + 8));
        }
    }

    private static void DrawText(
        System.Windows.Media.DrawingContext context,
        string text,
        Point origin,
        double size,
        double pixelsPerDip) {
        context.DrawText(FormatText(text, MutedText, size, pixelsPerDip),
            origin);
    }

    private static FormattedText FormatText(
        string text,
        System.Windows.Media.Brush brush,
        double size,
        double pixelsPerDip)
        => new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), size, brush, pixelsPerDip);

    private static T Freeze<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }
}
