/*
 * Lays children out in a grid of equal-width columns filled row by row, with each row as tall as
 * its tallest child. Measure works out the column count and item width from the available width,
 * measures every child at that width with unbounded height, and reports the summed row heights.
 * Arrange repeats the width calculation and reads the children's DesiredSize from that measure
 * pass, so it depends on Measure having run first. The static helpers validate their arguments and
 * hold the layout arithmetic.
 */
using System.Windows;
using System.Windows.Controls;

namespace Peldedex.Desktop;

/// <summary>Wraps natural-height tiles into deterministic non-negative columns with shared row heights.</summary>
public sealed class ResponsiveTilePanel : Panel
{
    /// <summary>
    /// Each validation callback rejects non-finite, negative or (for width and columns) zero
    /// values, and AffectsMeasure re-runs layout whenever a value changes.
    /// </summary>
    public static readonly DependencyProperty MinimumItemWidthProperty = DependencyProperty.Register(
        nameof(MinimumItemWidth), typeof(double), typeof(ResponsiveTilePanel),
        new FrameworkPropertyMetadata(400d, FrameworkPropertyMetadataOptions.AffectsMeasure),
        value => value is double width && double.IsFinite(width) && width > 0);

    public static readonly DependencyProperty MaximumColumnsProperty = DependencyProperty.Register(
        nameof(MaximumColumns), typeof(int), typeof(ResponsiveTilePanel),
        new FrameworkPropertyMetadata(2, FrameworkPropertyMetadataOptions.AffectsMeasure),
        value => value is int columns && columns > 0);

    public static readonly DependencyProperty HorizontalSpacingProperty = DependencyProperty.Register(
        nameof(HorizontalSpacing), typeof(double), typeof(ResponsiveTilePanel),
        new FrameworkPropertyMetadata(14d, FrameworkPropertyMetadataOptions.AffectsMeasure),
        value => value is double spacing && double.IsFinite(spacing) && spacing >= 0);

    public static readonly DependencyProperty VerticalSpacingProperty = DependencyProperty.Register(
        nameof(VerticalSpacing), typeof(double), typeof(ResponsiveTilePanel),
        new FrameworkPropertyMetadata(14d, FrameworkPropertyMetadataOptions.AffectsMeasure),
        value => value is double spacing && double.IsFinite(spacing) && spacing >= 0);

    public double MinimumItemWidth
    {
        get => (double)GetValue(MinimumItemWidthProperty);
        set => SetValue(MinimumItemWidthProperty, value);
    }

    public int MaximumColumns
    {
        get => (int)GetValue(MaximumColumnsProperty);
        set => SetValue(MaximumColumnsProperty, value);
    }

    public double HorizontalSpacing
    {
        get => (double)GetValue(HorizontalSpacingProperty);
        set => SetValue(HorizontalSpacingProperty, value);
    }

    public double VerticalSpacing
    {
        get => (double)GetValue(VerticalSpacingProperty);
        set => SetValue(VerticalSpacingProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        if (InternalChildren.Count == 0) return new Size(0, 0);
        // Example: width 828, minimum 400, spacing 14 gives 2 columns, each (828 − 14) / 2 = 407
        // wide.
        var columns = CalculateColumnCount(availableSize.Width, MinimumItemWidth, HorizontalSpacing, MaximumColumns);
        var itemWidth = CalculateItemWidth(availableSize.Width, MinimumItemWidth, HorizontalSpacing, columns);
        foreach (UIElement child in InternalChildren) child.Measure(new Size(itemWidth, double.PositiveInfinity));
        // With unbounded width, the reported width is columns × minimum width plus the gaps
        // between them.
        var width = double.IsFinite(availableSize.Width)
            ? availableSize.Width : itemWidth * columns + HorizontalSpacing * (columns - 1);
        return new Size(width, CalculateRequiredHeight(columns));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (InternalChildren.Count == 0) return finalSize;
        var columns = CalculateColumnCount(finalSize.Width, MinimumItemWidth, HorizontalSpacing, MaximumColumns);
        var itemWidth = CalculateItemWidth(finalSize.Width, MinimumItemWidth, HorizontalSpacing, columns);
        var rowHeights = CalculateRowHeights(columns);
        var y = 0d;
        for (var index = 0; index < InternalChildren.Count; index++)
        {
            var (row, column) = CalculateLayoutSlot(index, columns);
            // y advances only at the first column of each new row, by the previous row's height
            // plus the vertical spacing.
            if (column == 0 && row > 0) y += rowHeights[row - 1] + VerticalSpacing;
            InternalChildren[index].Arrange(new Rect(
                column * (itemWidth + HorizontalSpacing), y, itemWidth, rowHeights[row]));
        }
        return finalSize;
    }

    internal static int CalculateColumnCount(
        double availableWidth, double minimumItemWidth, double horizontalSpacing, int maximumColumns)
    {
        if (maximumColumns <= 0) throw new ArgumentOutOfRangeException(nameof(maximumColumns));
        if (!double.IsFinite(minimumItemWidth) || minimumItemWidth <= 0) throw new ArgumentOutOfRangeException(nameof(minimumItemWidth));
        if (!double.IsFinite(horizontalSpacing) || horizontalSpacing < 0) throw new ArgumentOutOfRangeException(nameof(horizontalSpacing));
        // Unbounded width uses the maximum column count; NaN, zero or negative width falls back to
        // a single column.
        if (double.IsPositiveInfinity(availableWidth)) return maximumColumns;
        if (!double.IsFinite(availableWidth) || availableWidth <= 0) return 1;
        // n columns fit when n·min + (n−1)·spacing ≤ width, which rearranges to n ≤ (width +
        // spacing) / (min + spacing). Example: (828 + 14) / 414 ≈ 2.03, which floors to 2.
        return Math.Clamp(
            (int)Math.Floor((availableWidth + horizontalSpacing) / (minimumItemWidth + horizontalSpacing)), 1, maximumColumns);
    }

    internal static double CalculateItemWidth(double availableWidth, double minimumItemWidth, double horizontalSpacing, int columns)
    {
        if (columns <= 0) throw new ArgumentOutOfRangeException(nameof(columns));
        if (!double.IsFinite(availableWidth)) return minimumItemWidth;
        // Items can come out narrower than the minimum when even one column does not fit: width
        // 300 and minimum 400 give 1 column, 300 wide. Math.Max stops the gaps from producing a
        // negative width.
        return Math.Max(0, (availableWidth - horizontalSpacing * (columns - 1)) / columns);
    }

    internal static (int Row, int Column) CalculateLayoutSlot(int itemIndex, int columns)
    {
        if (itemIndex < 0) throw new ArgumentOutOfRangeException(nameof(itemIndex));
        if (columns <= 0) throw new ArgumentOutOfRangeException(nameof(columns));
        // Row-major order: with 2 columns, index 5 goes in row 2, column 1.
        return (itemIndex / columns, itemIndex % columns);
    }

    private double CalculateRequiredHeight(int columns)
    {
        var rowHeights = CalculateRowHeights(columns);
        // Gaps are counted only between rows, so a single row gets no spacing.
        return rowHeights.Sum() + VerticalSpacing * Math.Max(0, rowHeights.Count - 1);
    }

    private IReadOnlyList<double> CalculateRowHeights(int columns)
    {
        // Ceiling division: 5 children in 2 columns need 3 rows.
        var rowHeights = new double[(InternalChildren.Count + columns - 1) / columns];
        for (var index = 0; index < InternalChildren.Count; index++)
        {
            var row = index / columns;
            // DesiredSize comes from the most recent Measure, which used the current item width.
            rowHeights[row] = Math.Max(rowHeights[row], InternalChildren[index].DesiredSize.Height);
        }
        return rowHeights;
    }
}
