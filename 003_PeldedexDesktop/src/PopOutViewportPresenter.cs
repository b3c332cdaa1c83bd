/*
 * Hosts one child and gives it a finite width to measure against, falling back to ViewportWidth
 * when the parent offers unbounded width.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using Control = System.Windows.Controls.Control;
using IoPath = System.IO.Path;

namespace Peldedex.Desktop;

internal sealed class PopOutViewportPresenter : Decorator
{
    /// <summary>
    /// AffectsMeasure makes a change of ViewportWidth trigger a fresh measure pass.
    /// </summary>
    internal static readonly DependencyProperty ViewportWidthProperty =
        DependencyProperty.Register(nameof(ViewportWidth),
            typeof(double),
            typeof(PopOutViewportPresenter),
            new FrameworkPropertyMetadata(0d,
                FrameworkPropertyMetadataOptions.AffectsMeasure));

    public double ViewportWidth
    {
        get => (double)GetValue(ViewportWidthProperty);
        set => SetValue(ViewportWidthProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize) {
        if (Child == null)
            return default;
        double width = double.IsFinite(availableSize.Width) ? availableSize.Width : ViewportWidth;
        // A non-finite or negative width becomes 0.
        width = double.IsFinite(width) ? Math.Max(0d, width) : 0d;
        if (Child is FrameworkElement child)
            width = Math.Max(width, child.MinWidth + child.Margin.Left + child.Margin.Right);
        Child.Measure(new Size(width, availableSize.Height));
        return Child.DesiredSize;
    }

    protected override Size ArrangeOverride(Size finalSize) {
        // The child always gets the whole final size.
        Child?.Arrange(new Rect(finalSize));
        return finalSize;
    }
}
