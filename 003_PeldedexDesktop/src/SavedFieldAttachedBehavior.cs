/*
 * Attached behavior that draws a check mark on an input control when its current value matches a
 * recorded saved value and the control does not have keyboard focus. Setting Enabled to true adds
 * right padding and subscribes value, focus, size and layout events once per control. It places a
 * CheckAdorner on the control's adorner layer after load. Every event goes through Refresh, which
 * shows or hides the adorner through SavedFieldState. Acknowledge records the current value as the
 * saved value, which makes the check appear once focus leaves.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;

namespace Peldedex.Desktop;

public static partial class SavedField
{
    public static readonly DependencyProperty EnabledProperty = DependencyProperty.RegisterAttached(
        "Enabled", typeof(bool), typeof(SavedField), new PropertyMetadata(false, Attach));

    public static readonly DependencyProperty SavedValueProperty = DependencyProperty.RegisterAttached(
        "SavedValue", typeof(string), typeof(SavedField), new PropertyMetadata(null, SavedValueChanged));

    /// <summary>
    /// A private per-control slot for the live adorner; it is null whenever no adorner is on a
    /// layer.
    /// </summary>
    private static readonly DependencyProperty AdornerProperty = DependencyProperty.RegisterAttached(
        "Adorner", typeof(CheckAdorner), typeof(SavedField));
    /// <summary>
    /// Ensures padding and event handlers are applied only on the first enable, so repeated
    /// enable/disable cycles do not stack handlers or keep widening the padding.
    /// </summary>
    private static readonly DependencyProperty InitializedProperty = DependencyProperty.RegisterAttached(
        "Initialized", typeof(bool), typeof(SavedField), new PropertyMetadata(false));

    public static bool GetEnabled(DependencyObject value) => (bool)value.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject value, bool enabled) => value.SetValue(EnabledProperty, enabled);
    public static string? GetSavedValue(DependencyObject value) => (string?)value.GetValue(SavedValueProperty);
    public static void SetSavedValue(DependencyObject value, string? saved) => value.SetValue(SavedValueProperty, saved);

    /// <summary>
    /// Turns each supported control's value into a string for ordinal comparison: a toggle gives
    /// "true" or "false" (indeterminate counts as "false"), a combo gives its selected value or
    /// else its typed text, and any other control gives an empty string.
    /// </summary>
    internal static string Read(Control control) => control switch
    {
        TextBox text => text.Text,
        PasswordBox password => password.Password,
        ComboBox combo => combo.SelectedValue?.ToString() ?? combo.Text,
        ToggleButton toggle => (toggle.IsChecked ?? false).ToString().ToLowerInvariant(),
        _ => string.Empty
    };

    public static void Acknowledge(Control control) => SetSavedValue(control, Read(control));

    private static void Attach(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        if (sender is not Control control) return;
        // Disabling removes only the adorner; the handlers stay attached, and Refresh does nothing
        // without an adorner.
        if (args.NewValue is not true) { RemoveAdorner(control); return; }
        if ((bool)control.GetValue(InitializedProperty))
        {
            // When re-enabled while loaded, the adorner is recreated straight away, because Loaded
            // will not fire again.
            if (control.IsLoaded) EnsureAdorner(control);
            Refresh(control);
            return;
        }
        control.SetValue(InitializedProperty, true);
        // The extra 24 units of right padding keep text clear of the area where the check is
        // drawn.
        control.Padding = new Thickness(control.Padding.Left, control.Padding.Top, control.Padding.Right + 24, control.Padding.Bottom);
        control.Loaded += (_, _) => { EnsureAdorner(control); Refresh(control); };
        control.Unloaded += (_, _) => RemoveAdorner(control);
        // LayoutUpdated fires often, so SynchronizeLayout does work only when bounds or the
        // adorner layer actually changed.
        control.LayoutUpdated += (_, _) => SynchronizeLayout(control);
        control.IsKeyboardFocusWithinChanged += (_, _) => Refresh(control);
        control.IsEnabledChanged += (_, _) => Refresh(control);
        control.IsVisibleChanged += (_, _) => Refresh(control);
        control.SizeChanged += (_, _) => Refresh(control);
        if (control is TextBox text) text.TextChanged += (_, _) => Refresh(control);
        if (control is PasswordBox password) password.PasswordChanged += (_, _) => Refresh(control);
        if (control is ComboBox combo) combo.SelectionChanged += (_, _) => Refresh(control);
        if (control is ToggleButton toggle) { toggle.Checked += (_, _) => Refresh(control); toggle.Unchecked += (_, _) => Refresh(control); }
        // Covers enabling on a control that has already loaded, since its Loaded handler will not
        // run for this load.
        if (control.IsLoaded) { EnsureAdorner(control); Refresh(control); }
    }

    private static void EnsureAdorner(Control control)
    {
        // No adorner is created when the control has no ancestor adorner layer; the Loaded handler
        // tries again later.
        if (GetEnabled(control) && control.GetValue(AdornerProperty) is null &&
            AdornerLayer.GetAdornerLayer(control) is { } layer)
        {
            var adorner = new CheckAdorner(control) { IsHitTestVisible = false, OwnerLayer = layer };
            control.SetValue(AdornerProperty, adorner);
            layer.Add(adorner);
        }
    }

    private static void RemoveAdorner(Control control)
    {
        if (control.GetValue(AdornerProperty) is not CheckAdorner adorner) return;
        // Removes the adorner from the layer it was added to, which may no longer be the control's
        // current layer.
        adorner.OwnerLayer?.Remove(adorner);
        control.ClearValue(AdornerProperty);
    }

    private static void SynchronizeLayout(Control control)
    {
        if (!GetEnabled(control) || control.GetValue(AdornerProperty) is not CheckAdorner adorner) return;
        var geometryChanged = false;
        // If the control now sits under a different adorner layer, the adorner is moved there by
        // recreating it.
        if (!ReferenceEquals(adorner.OwnerLayer, AdornerLayer.GetAdornerLayer(control)))
        {
            RemoveAdorner(control);
            EnsureAdorner(control);
            geometryChanged = true;
        }
        if (control.GetValue(AdornerProperty) is CheckAdorner current && current.SynchronizeLayout())
            geometryChanged = true;
        if (geometryChanged) Refresh(control);
    }

    private static void SavedValueChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        if (sender is Control control) Refresh(control);
    }

    private static void Refresh(Control control)
    {
        if (control.GetValue(AdornerProperty) is CheckAdorner adorner)
        {
            var draw = SavedFieldState.ShowCheck(
                GetSavedValue(control), Read(control), control.IsKeyboardFocusWithin) &&
                SavedFieldState.CanDraw(
                    control.IsVisible, control.ActualWidth, control.ActualHeight, control is ComboBox);
            // Hidden rather than Collapsed, and the adorner is redrawn either way so OnRender
            // re-checks the geometry.
            adorner.Visibility = draw ? Visibility.Visible : Visibility.Hidden;
            adorner.InvalidateVisual();
        }
    }

    private sealed partial class CheckAdorner : Adorner
    {
        private readonly Control _control;
        /// <summary>
        /// The control's last bounds in adorner-layer coordinates; null until the first successful
        /// sync.
        /// </summary>
        private Rect? _lastControlBounds;

        public required AdornerLayer OwnerLayer { get; init; }

        internal bool SynchronizeLayout()
        {
            // Returns true only when the bounds changed; the layer is then asked to re-place this
            // control's adorners.
            if (!TryGetBounds(_control, out var bounds) || _lastControlBounds == bounds) return false;
            _lastControlBounds = bounds;
            OwnerLayer?.Update(_control);
            InvalidateVisual();
            return true;
        }

        private bool TryGetBounds(UIElement element, out Rect bounds)
        {
            bounds = Rect.Empty;
            // Transforms are attempted only after valid measure and arrange; TransformToVisual
            // throws InvalidOperationException when there is no common ancestor, and that becomes
            // false.
            if (OwnerLayer is null || !element.IsArrangeValid || !element.IsMeasureValid) return false;
            try
            {
                // The rectangle is the control's RenderSize even when the element is the adorner,
                // so the two results can be compared directly.
                bounds = element.TransformToVisual(OwnerLayer).TransformBounds(new Rect(_control.RenderSize));
                return !bounds.IsEmpty;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        protected override void OnRender(DrawingContext context)
        {
            // Draws nothing unless the control and adorner map to the same rectangle in the layer,
            // so a stale adorner never paints in the wrong place.
            if (!SavedFieldState.CanDraw(
                    _control.IsVisible, _control.ActualWidth, _control.ActualHeight, _control is ComboBox) ||
                !TryGetBounds(_control, out var controlBounds) || !TryGetBounds(this, out var adornerBounds) ||
                !SavedFieldState.AreAligned(controlBounds, adornerBounds)) return;
            // Example: a 200-wide text box gives x = 188, so the check runs from (178, y) to (182,
            // y+4) to (189, y−5); combo boxes shift it 32 further left.
            var x = _control.ActualWidth - (_control is ComboBox ? 44 : 12);
            var y = _control.ActualHeight / 2;
            // Clipping to the control's own size keeps the strokes inside it.
            context.PushClip(new RectangleGeometry(new Rect(_control.RenderSize)));
            // Falls back to a fixed green brush when no resource named GoodBrush is found.
            var brush = _control.TryFindResource("GoodBrush") as Brush ?? Brushes.MediumSeaGreen;
            var pen = new Pen(brush, 2);
            context.DrawLine(pen, new Point(x - 10, y), new Point(x - 6, y + 4));
            context.DrawLine(pen, new Point(x - 6, y + 4), new Point(x + 1, y - 5));
            context.Pop();
        }
    }
}
