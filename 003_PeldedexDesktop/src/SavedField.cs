using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;

namespace Peldedex.Desktop;

/// <summary>
/// A green check inside a settings field, for a value that the last Save wrote.
///
/// It shows while the field holds its saved value and does not have keyboard focus.  It compares with the
/// last saved value rather than tracking edits: typing back the stored value brings the check back.
/// Toggle buttons get no check.
/// </summary>
public static class SavedField
{
    /// <summary>
    /// Setting true hooks the handlers; setting false only removes the adorner, and the handlers
    /// stay.
    /// </summary>
    public static readonly DependencyProperty EnabledProperty = DependencyProperty.RegisterAttached(
        "Enabled",
        typeof(bool),
        typeof(SavedField),
        new PropertyMetadata(false, Attach));

    /// <summary>The value the last Save wrote; the application sets this, the adorner reads it.</summary>
    public static readonly DependencyProperty SavedValueProperty = DependencyProperty.RegisterAttached(
        "SavedValue",
        typeof(string),
        typeof(SavedField),
        new PropertyMetadata(null, SavedValueChanged));

    private static readonly DependencyProperty AdornerProperty = DependencyProperty.RegisterAttached(
        "Adorner",
        typeof(CheckAdorner),
        typeof(SavedField));

    /// <summary>
    /// The handlers are never unhooked, so this flag keeps them from being added twice.
    /// </summary>
    private static readonly DependencyProperty InitializedProperty = DependencyProperty.RegisterAttached(
        "Initialized",
        typeof(bool),
        typeof(SavedField),
        new PropertyMetadata(false));

    public static bool GetEnabled(DependencyObject value) => (bool)value.GetValue(EnabledProperty);

    public static void SetEnabled(DependencyObject value, bool enabled) => value.SetValue(EnabledProperty, enabled);

    public static string? GetSavedValue(DependencyObject value) => (string?)value.GetValue(SavedValueProperty);

    public static void SetSavedValue(DependencyObject value, string? saved) => value.SetValue(SavedValueProperty, saved);

    /// <summary>
    /// The toggle reads lowercase "true"/"false", and an indeterminate state reads "false". The
    /// saved value has to use the same form. Other controls read "", so a SavedValue of "" matches
    /// them.
    /// </summary>
    internal static string? Read(Control control) => control switch
    {
        TextBox box => box.Text,
        PasswordBox secret => secret.Password,
        ComboBox combo => combo.SelectedValue?.ToString() ?? combo.Text,
        ToggleButton toggle => toggle.IsChecked.GetValueOrDefault().ToString().ToLowerInvariant(),
        _ => string.Empty
    };

    /// <summary>
    /// Keeps the check without saving the form: the current value counts as the saved one.
    /// </summary>
    public static void Acknowledge(Control control) => SetSavedValue(control, Read(control));

    private static void Attach(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        if (sender is not Control control)
        {
            return;
        }

        // Disabling keeps the handlers and padding. Refresh then finds no adorner and does
        // nothing.
        if (args.NewValue is not true)
        {
            RemoveAdorner(control);
            return;
        }

        // Handlers are hooked once; enabling the mark again only brings the adorner back.
        if ((bool)control.GetValue(InitializedProperty))
        {
            // The adorner layer is only reachable once loaded; before that, Loaded adds the
            // adorner.
            if (control.IsLoaded) EnsureAdorner(control);
            Refresh(control);
            return;
        }

        // Set before anything else, so the 24-pixel padding below is added only once per control.
        control.SetValue(InitializedProperty, true);

        // Room for the mark, so it does not sit on the typed text.
        control.Padding = new Thickness(control.Padding.Left, control.Padding.Top, control.Padding.Right + 24, control.Padding.Bottom);

        control.Loaded += (_, _) =>
        {
            EnsureAdorner(control);
            Refresh(control);
        };

        // Loaded brings the adorner back when the control returns to the tree.
        control.Unloaded += (_, _) => RemoveAdorner(control);

        // LayoutUpdated fires for layout passes anywhere in the window. SynchronizeLayout returns
        // early unless this field actually moved.
        control.LayoutUpdated += (_, _) => SynchronizeLayout(control);

        // Losing focus without changing the value is the common case after a refresh.
        control.IsKeyboardFocusWithinChanged += (_, _) => Refresh(control);
        // Enabled, visibility and size all feed CanDraw, so each one reevaluates the check.
        control.IsEnabledChanged += (_, _) => Refresh(control);
        control.IsVisibleChanged += (_, _) => Refresh(control);
        control.SizeChanged += (_, _) => Refresh(control);

        switch (control)
        {
            case TextBox box: box.TextChanged += (_, _) => Refresh(control); break;
            case PasswordBox secret: secret.PasswordChanged += (_, _) => Refresh(control); break;
            case ComboBox combo: combo.SelectionChanged += (_, _) => Refresh(control); break;
            case ToggleButton toggle:
                toggle.Checked += (_, _) => Refresh(control);
                toggle.Unchecked += (_, _) => Refresh(control);
                break;
        }

        // Fields enabled after Loaded has already fired: without this they would never get one.
        if (control.IsLoaded)
        {
            EnsureAdorner(control);
            Refresh(control);
        }
    }

    private static void EnsureAdorner(Control control)
    {
        // Toggle buttons never get an adorner, so Refresh returns at once for them.
        if (control is ToggleButton)
        {
            return;
        }

        if (!GetEnabled(control) || control.GetValue(AdornerProperty) is not null)
        {
            return;
        }

        // Null when there is no adorner layer above the control. The field then shows no check.
        var layer = AdornerLayer.GetAdornerLayer(control);
        if (layer is null)
        {
            return;
        }

        // Hit testing is off so clicks reach the field. The layer is recorded so removal uses the
        // layer the adorner was added to.
        var adorner = new CheckAdorner(control) { IsHitTestVisible = false, OwnerLayer = layer };
        control.SetValue(AdornerProperty, adorner);
        layer.Add(adorner);
    }

    private static void RemoveAdorner(Control control)
    {
        if (control.GetValue(AdornerProperty) is not CheckAdorner adorner)
        {
            return;
        }

        adorner.OwnerLayer?.Remove(adorner);
        control.ClearValue(AdornerProperty);
    }

    private static void SynchronizeLayout(Control control)
    {
        if (!GetEnabled(control) || control.GetValue(AdornerProperty) is not CheckAdorner adorner)
        {
            return;
        }

        bool changed = false;
        // The control now lives under a different layer, so the adorner is rebuilt there.
        if (!ReferenceEquals(adorner.OwnerLayer, AdornerLayer.GetAdornerLayer(control)))
        {
            RemoveAdorner(control);
            EnsureAdorner(control);
            changed = true;
        }

        if (control.GetValue(AdornerProperty) is CheckAdorner current && current.SynchronizeLayout())
        {
            changed = true;
        }

        if (changed)
        {
            Refresh(control);
        }
    }

    private static void SavedValueChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        if (sender is Control control)
        {
            Refresh(control);
        }
    }

    private static void Refresh(Control control)
    {
        if (control.GetValue(AdornerProperty) is not CheckAdorner adorner)
        {
            return;
        }

        // Visible only when the value equals the saved one, the field is unfocused, and it is
        // large enough to draw in.
        adorner.Visibility = SavedFieldState.ShowCheck(GetSavedValue(control), Read(control), control.IsKeyboardFocusWithin)
            && SavedFieldState.CanDraw(control.IsVisible, control.ActualWidth, control.ActualHeight, control is ComboBox)
                ? Visibility.Visible
                : Visibility.Collapsed;
        adorner.InvalidateVisual();
    }

    /// <summary>
    /// A green check drawn near the control's right edge, beside the value rather than in it.
    /// </summary>
    private sealed class CheckAdorner(Control child) : Adorner(child)
    {
        public AdornerLayer? OwnerLayer { get; init; }

        /// <summary>
        /// A field can move under a stationary adorner: this moves the adorner with it
        /// instead of waiting for focus or a value change.
        /// </summary>
        internal bool SynchronizeLayout()
        {
            // Returns true only when the bounds moved, so LayoutUpdated does not cause endless
            // refreshes.
            if (!TryGetBounds(child, out var bounds) || _lastControlBounds == bounds)
            {
                return false;
            }

            _lastControlBounds = bounds;
            // Makes the layer arrange the adorner over the child's new position.
            OwnerLayer?.Update(child);
            InvalidateVisual();
            return true;
        }

        private bool TryGetBounds(UIElement element, out Rect bounds)
        {
            bounds = Rect.Empty;
            // Bounds taken mid-layout would be stale, so nothing is reported until measure and
            // arrange are valid.
            if (OwnerLayer is null || !element.IsArrangeValid || !element.IsMeasureValid)
            {
                return false;
            }

            try
            {
                bounds = element.TransformToVisual(OwnerLayer).TransformBounds(new Rect(child.RenderSize));
                return !bounds.IsEmpty;
            }
            catch (InvalidOperationException)
            {
                // The element and the layer share no visual ancestor.
                return false;
            }
        }

        /// <summary>
        /// The control's bounds when the adorner last moved with it.
        /// </summary>
        private Rect? _lastControlBounds;

        protected override void OnRender(DrawingContext context)
        {
            if (!SavedFieldState.CanDraw(child.IsVisible, child.ActualWidth, child.ActualHeight, child is ComboBox))
            {
                return;
            }

            // Only while the adorner lies exactly over the control.
            if (!TryGetBounds(child, out var controlBounds)
                || !TryGetBounds(this, out var adornerBounds)
                || !SavedFieldState.AreAligned(controlBounds, adornerBounds))
            {
                return;
            }

            // A ComboBox keeps its drop-down button free: the mark sits left of it.
            var right = child.ActualWidth - (child is ComboBox ? 44 : 12);
            var middle = child.ActualHeight / 2;

            // Clipped to the field, so the check never draws outside it.
            context.PushClip(new RectangleGeometry(new Rect(child.RenderSize)));

            // GoodBrush from the theme, MediumSeaGreen without one.
            var brush = child.TryFindResource("GoodBrush") as Brush ?? Brushes.MediumSeaGreen;
            var pen = new Pen(brush, 2);
            context.DrawLine(pen, new Point(right - 10, middle), new Point(right - 6, middle + 4));
            context.DrawLine(pen, new Point(right - 6, middle + 4), new Point(right + 1, middle - 5));
            context.Pop();
        }
    }
}

internal static class SavedFieldState
{
    /// <summary>
    /// Allows half a pixel of difference. Empty, zero-sized or non-finite rectangles never count as
    /// aligned.
    /// </summary>
    internal static bool AreAligned(Rect control, Rect adorner)
    {
        return !control.IsEmpty && !adorner.IsEmpty
            && control.Width > 0 && control.Height > 0
            && adorner.Width > 0 && adorner.Height > 0
            && double.IsFinite(control.X) && double.IsFinite(control.Y) && double.IsFinite(control.Width) && double.IsFinite(control.Height)
            && double.IsFinite(adorner.X) && double.IsFinite(adorner.Y) && double.IsFinite(adorner.Width) && double.IsFinite(adorner.Height)
            && Math.Abs(control.X - adorner.X) <= 0.5
            && Math.Abs(control.Y - adorner.Y) <= 0.5
            && Math.Abs(control.Width - adorner.Width) <= 0.5
            && Math.Abs(control.Height - adorner.Height) <= 0.5;
    }

    internal static bool CanDraw(bool visible, double width, double height, bool dropdown)
    {
        // The minimums keep the check inside the field. At 32 wide, or 64 for a drop-down, its
        // left end sits at x 10.
        return visible && double.IsFinite(width) && double.IsFinite(height)
            && width >= (dropdown ? 64 : 32) && height >= 16;
    }

    /// <summary>
    /// A null saved value never shows the check. Comparison is ordinal, so case differences count
    /// as changes.
    /// </summary>
    internal static bool ShowCheck(string? acknowledged, string? current, bool focused)
    {
        // Not while the value is changing: a field shows the last Save, never the typing in progress.
        return !focused && acknowledged is not null && string.Equals(acknowledged, current, StringComparison.Ordinal);
    }
}
