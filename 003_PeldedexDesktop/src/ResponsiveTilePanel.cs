/*
 * Lays out child elements in rows of equal-width columns, filling each row left to right. Measure
 * and arrange follow the same chain: the width gives a column count, the column count and width
 * give an item width, and each visible child's position in the list gives its row and column. Row
 * heights come from each child's DesiredSize, so arranging relies on the measure pass having run
 * first. The pure calculations are static and take plain values, so they can be tested without
 * creating a panel.
 */
using System.Windows;
using System.Windows.Controls;

namespace Peldedex.Desktop;

/// <summary>
/// Flows game tiles in reading order with gutters, in as many equal, fractional-width columns
/// as fit the available width, up to a maximum. Collapsed tiles take no slot.
/// </summary>
public sealed class ResponsiveTilePanel : Panel
{
    /// <summary>
    /// Defaults to 400. The validator rejects NaN, infinities, zero and negative widths.
    /// AffectsMeasure makes any change trigger a fresh measure and arrange.
    /// </summary>
    public static readonly DependencyProperty MinimumItemWidthProperty =
        DependencyProperty.Register(
            nameof(MinimumItemWidth),
            typeof(double),
            typeof(ResponsiveTilePanel),
            new FrameworkPropertyMetadata(
                400.0,
                FrameworkPropertyMetadataOptions.AffectsMeasure),
            static value => value is double width &&
                            double.IsFinite(width) &&
                            width > 0);

    /// <summary>
    /// Defaults to 2 and must be at least 1, so the column calculations never divide by zero.
    /// </summary>
    public static readonly DependencyProperty MaximumColumnsProperty =
        DependencyProperty.Register(
            nameof(MaximumColumns),
            typeof(int),
            typeof(ResponsiveTilePanel),
            new FrameworkPropertyMetadata(
                2,
                FrameworkPropertyMetadataOptions.AffectsMeasure),
            static value => value is int columns && columns > 0);

    /// <summary>
    /// This is the gutter between columns and defaults to 14. It must be finite and not negative,
    /// the same rule CalculateColumnCount enforces.
    /// </summary>
    public static readonly DependencyProperty HorizontalSpacingProperty =
        DependencyProperty.Register(
            nameof(HorizontalSpacing),
            typeof(double),
            typeof(ResponsiveTilePanel),
            new FrameworkPropertyMetadata(
                14.0,
                FrameworkPropertyMetadataOptions.AffectsMeasure),
            static value => value is double spacing &&
                            double.IsFinite(spacing) &&
                            spacing >= 0);

    public static readonly DependencyProperty VerticalSpacingProperty =
        DependencyProperty.Register(
            nameof(VerticalSpacing),
            typeof(double),
            typeof(ResponsiveTilePanel),
            new FrameworkPropertyMetadata(
                14.0,
                FrameworkPropertyMetadataOptions.AffectsMeasure),
            static value => value is double spacing &&
                            double.IsFinite(spacing) &&
                            spacing >= 0);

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
        if (InternalChildren.Count == 0)
        {
            return new Size(0, 0);
        }

        var columns = CalculateColumnCount(
            availableSize.Width,
            MinimumItemWidth,
            HorizontalSpacing,
            MaximumColumns);
        var itemWidth = CalculateItemWidth(
            availableSize.Width,
            MinimumItemWidth,
            HorizontalSpacing,
            columns);
        foreach (UIElement child in InternalChildren)
        {
            // Width is fixed but height is unbounded, so each child reports its natural height for
            // that width. The tallest child in a row then sets that row's height.
            child.Measure(new Size(itemWidth, double.PositiveInfinity));
        }

        var slots = Slots(columns);
        var height = CalculateRequiredHeight(slots);
        // With an infinite width there is nothing to echo back, so the panel reports the width of
        // the columns at their minimum size. With the defaults that is 2 × 400 + 14 = 814.
        var width = double.IsFinite(availableSize.Width)
            ? availableSize.Width
            : itemWidth * columns + HorizontalSpacing * (columns - 1);
        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (InternalChildren.Count == 0)
        {
            return finalSize;
        }

        var columns = CalculateColumnCount(
            finalSize.Width,
            MinimumItemWidth,
            HorizontalSpacing,
            MaximumColumns);
        var itemWidth = CalculateItemWidth(
            finalSize.Width,
            MinimumItemWidth,
            HorizontalSpacing,
            columns);
        var slots = Slots(columns);
        var rowHeights = CalculateRowHeights(slots);
        var tops = new double[rowHeights.Count];
        // tops[0] stays 0. Each later row starts below the previous row's height plus
        // VerticalSpacing.
        for (var row = 1; row < tops.Length; row++)
        {
            tops[row] = tops[row - 1] + rowHeights[row - 1] + VerticalSpacing;
        }

        for (var index = 0; index < InternalChildren.Count; index++)
        {
            var child = InternalChildren[index];
            // Collapsed children have a null slot and get a zero rectangle, so they take no space.
            if (slots[index] is not var (row, column))
            {
                child.Arrange(new Rect(0, 0, 0, 0));
                continue;
            }

            // Each child is stretched to the full height of its row, so tiles in one row line up
            // at the bottom.
            child.Arrange(new Rect(
                column * (itemWidth + HorizontalSpacing),
                tops[row],
                itemWidth,
                rowHeights[row]));
        }

        return finalSize;
    }

    private IReadOnlyList<(int Row, int Column)?> Slots(int columns)
        => CalculateLayoutSlots(
            InternalChildren.Cast<UIElement>()
                .Select(child => child.Visibility != Visibility.Collapsed)
                .ToArray(),
            columns);

    internal static IReadOnlyList<(int Row, int Column)?> CalculateLayoutSlots(
        IReadOnlyList<bool> shown,
        int columns)
    {
        if (columns <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(columns));
        }

        (int Row, int Column)?[] slots = new (int, int)?[shown.Count];
        // The visible counter advances only for shown children, so collapsed ones leave no gap.
        // For example, shown [true, false, true] with 2 columns gives (0,0), null, (0,1).
        var visible = 0;
        for (var index = 0; index < shown.Count; index++)
        {
            if (shown[index])
            {
                slots[index] = CalculateLayoutSlot(visible++, columns);
            }
        }

        return slots;
    }

    internal static int CalculateColumnCount(
        double availableWidth,
        double minimumItemWidth,
        double horizontalSpacing,
        int maximumColumns)
    {
        if (maximumColumns <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumColumns));
        }

        if (!double.IsFinite(minimumItemWidth) || minimumItemWidth <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(minimumItemWidth));
        }

        if (!double.IsFinite(horizontalSpacing) || horizontalSpacing < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(horizontalSpacing));
        }

        // An unbounded width, such as inside a horizontal scroller, allows the most columns.
        if (double.IsPositiveInfinity(availableWidth))
        {
            return maximumColumns;
        }

        // n columns need n·min + (n−1)·spacing of width, so adding one spacing to both sides and
        // flooring counts the columns that fit. For example, (1000 + 14) / (400 + 14) = 2.45 gives
        // 2. NaN, zero, negative and negative-infinite widths give 1.
        return double.IsFinite(availableWidth) && availableWidth > 0
            ? Math.Clamp(
                (int)Math.Floor(
                    (availableWidth + horizontalSpacing) /
                    (minimumItemWidth + horizontalSpacing)),
                1,
                maximumColumns)
            : 1;
    }

    internal static double CalculateItemWidth(
        double availableWidth,
        double minimumItemWidth,
        double horizontalSpacing,
        int columns)
    {
        if (columns <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(columns));
        }

        // Whatever width is left after the gutters is split evenly, for example (1000 − 14) / 2 =
        // 493. Max stops the gutters alone from producing a negative width. A non-finite width
        // falls back to the minimum item width.
        return double.IsFinite(availableWidth)
            ? Math.Max(
                0,
                (availableWidth - horizontalSpacing * (columns - 1)) / columns)
            : minimumItemWidth;
    }

    internal static (int Row, int Column) CalculateLayoutSlot(int itemIndex, int columns)
    {
        if (itemIndex < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(itemIndex));
        }

        if (columns <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(columns));
        }

        // Slots fill rows first: index 5 with 2 columns gives row 2, column 1.
        return (itemIndex / columns, itemIndex % columns);
    }

    private double CalculateRequiredHeight(
        IReadOnlyList<(int Row, int Column)?> slots)
    {
        var rows = CalculateRowHeights(slots);
        // The total is the row heights plus one VerticalSpacing between each pair of rows. With no
        // rows the total is 0.
        return rows.Sum() + VerticalSpacing * Math.Max(0, rows.Count - 1);
    }

    private IReadOnlyList<double> CalculateRowHeights(
        IReadOnlyList<(int Row, int Column)?> slots)
    {
        // The row count is the highest row index plus one. When every child is collapsed each slot
        // maps to 0, so the result is no rows.
        var rows = slots
            .Select(slot => slot is { } value ? value.Row + 1 : 0)
            .DefaultIfEmpty(0)
            .Max();
        var heights = new double[rows];
        for (var index = 0; index < InternalChildren.Count; index++)
        {
            if (slots[index] is not var (row, _))
            {
                continue;
            }

            // This reads DesiredSize from the most recent measure pass rather than measuring
            // again.
            heights[row] = Math.Max(
                heights[row],
                InternalChildren[index].DesiredSize.Height);
        }

        return heights;
    }
}
