/*
 * Shows hint text inside an empty, unfocused TextBox or PasswordBox by replacing the control's
 * Background with a VisualBrush that draws the saved background plus a muted TextBlock. Setting
 * the attached Text property hooks Loaded and Unloaded. Attach saves the background and subscribes
 * to focus, size and text events, which call Refresh, and Detach undoes this on unload. Refresh
 * either paints the placeholder or restores the saved brush. A private flag records which of the
 * two is in place, so restoring only happens after a placeholder was applied.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Peldedex.Desktop;

internal static class InputPlaceholder
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached(
            "Text",
            typeof(string),
            typeof(InputPlaceholder),
            new PropertyMetadata(string.Empty, OnTextChanged));

    /// <summary>
    /// Set by Attach so that repeated Loaded events or Text changes do not subscribe the same
    /// handlers twice.
    /// </summary>
    private static readonly DependencyProperty AttachedProperty =
        DependencyProperty.RegisterAttached(
            "Attached",
            typeof(bool),
            typeof(InputPlaceholder),
            new PropertyMetadata(false));

    /// <summary>
    /// Holds the control's own Background so it can be drawn under the hint and put back later.
    /// </summary>
    private static readonly DependencyProperty OriginalBackgroundProperty =
        DependencyProperty.RegisterAttached(
            "OriginalBackground",
            typeof(Brush),
            typeof(InputPlaceholder));

    /// <summary>
    /// True only while the control's Background is the placeholder VisualBrush.
    /// </summary>
    private static readonly DependencyProperty PlaceholderAppliedProperty =
        DependencyProperty.RegisterAttached(
            "PlaceholderApplied",
            typeof(bool),
            typeof(InputPlaceholder),
            new PropertyMetadata(false));

    public static void SetText(DependencyObject element, string value) =>
        element.SetValue(TextProperty, value);

    public static string GetText(DependencyObject element) =>
        (string)element.GetValue(TextProperty);

    private static void OnTextChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
    {
        if (dependencyObject is not Control control)
        {
            return;
        }

        // Removing before adding keeps exactly one subscription, however often Text changes.
        control.Loaded -= Control_Loaded;
        control.Loaded += Control_Loaded;
        control.Unloaded -= Control_Unloaded;
        control.Unloaded += Control_Unloaded;

        // A control that is already loaded will not raise Loaded again, so it is attached right
        // away.
        if (control.IsLoaded)
        {
            Attach(control);
        }
    }

    private static void Control_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is Control control)
        {
            Attach(control);
        }
    }

    private static void Control_Unloaded(object sender, RoutedEventArgs e)
    {
        if (sender is Control control)
        {
            Detach(control);
        }
    }

    private static void Attach(Control control)
    {
        // Already attached: a new Text value only needs the brush rebuilt.
        if ((bool)control.GetValue(AttachedProperty))
        {
            Refresh(control);
            return;
        }

        control.SetValue(AttachedProperty, true);
        // Captured before the first Refresh, so the saved brush is the real background, not the
        // placeholder.
        control.SetValue(OriginalBackgroundProperty, control.Background);
        control.GotKeyboardFocus += ControlStateChanged;
        control.LostKeyboardFocus += ControlStateChanged;
        control.SizeChanged += Control_SizeChanged;

        if (control is TextBox textBox)
        {
            textBox.TextChanged += ControlStateChanged;
        }
        else if (control is PasswordBox passwordBox)
        {
            passwordBox.PasswordChanged += ControlStateChanged;
        }

        Refresh(control);
    }

    private static void Detach(Control control)
    {
        if (!(bool)control.GetValue(AttachedProperty))
        {
            return;
        }

        RestoreBackground(control);
        control.GotKeyboardFocus -= ControlStateChanged;
        control.LostKeyboardFocus -= ControlStateChanged;
        control.SizeChanged -= Control_SizeChanged;

        if (control is TextBox textBox)
        {
            textBox.TextChanged -= ControlStateChanged;
        }
        else if (control is PasswordBox passwordBox)
        {
            passwordBox.PasswordChanged -= ControlStateChanged;
        }

        control.ClearValue(OriginalBackgroundProperty);
        control.ClearValue(AttachedProperty);
    }

    private static void Refresh(Control control)
    {
        // Before layout the size is zero, and a zero-sized brush would draw nothing, so the
        // original background stays.
        if (!ShouldShow(control) || control.ActualWidth <= 0 || control.ActualHeight <= 0)
        {
            RestoreBackground(control);
            return;
        }

        Brush originalBackground = (Brush)control.GetValue(OriginalBackgroundProperty);
        Thickness padding = control switch
        {
            TextBox textBox => textBox.Padding,
            PasswordBox passwordBox => passwordBox.Padding,
            _ => new Thickness(8, 0, 8, 0)
        };

        // Uses the application's MutedBrush resource when present, otherwise the control's own
        // foreground.
        Brush placeholderBrush = Application.Current?.TryFindResource("MutedBrush") as Brush ?? control.Foreground;
        TextBlock placeholderText = new()
        {
            Text = GetText(control),
            Foreground = placeholderBrush,
            Opacity = 0.72,
            Margin = new Thickness(padding.Left + 2, padding.Top, padding.Right + 2, padding.Bottom),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            IsHitTestVisible = false
        };

        // The Border paints the original background, so the control looks unchanged apart from the
        // hint text.
        Border visual = new()
        {
            Width = control.ActualWidth,
            Height = control.ActualHeight,
            Background = originalBackground,
            Child = placeholderText,
            ClipToBounds = true,
            IsHitTestVisible = false
        };
        // The Border is never added to the visual tree, so it is measured and arranged by hand;
        // without this the TextBlock has no layout to render.
        visual.Measure(new Size(control.ActualWidth, control.ActualHeight));
        visual.Arrange(new Rect(0, 0, control.ActualWidth, control.ActualHeight));

        // With Stretch.None the brush keeps its fixed pixel size, which is why size changes
        // rebuild it.
        control.Background = new VisualBrush(visual)
        {
            AlignmentX = AlignmentX.Left,
            AlignmentY = AlignmentY.Top,
            Stretch = Stretch.None
        };
        control.SetValue(PlaceholderAppliedProperty, true);
    }

    private static void RestoreBackground(Control control)
    {
        // Only a placeholder that was applied is undone, so a background set while no hint is
        // shown is not overwritten.
        if (!(bool)control.GetValue(PlaceholderAppliedProperty))
        {
            return;
        }

        control.Background = (Brush)control.GetValue(OriginalBackgroundProperty);
        control.ClearValue(PlaceholderAppliedProperty);
    }

    private static bool ShouldShow(Control control)
    {
        // True when the control is empty. Controls other than TextBox and PasswordBox get false,
        // so they never show a hint.
        bool hasText = control switch
        {
            TextBox textBox => string.IsNullOrEmpty(textBox.Text),
            PasswordBox passwordBox => string.IsNullOrEmpty(passwordBox.Password),
            _ => false
        };

        // For example, an empty unfocused box with Text "Search" shows the hint, while typing a
        // character or focusing the box hides it.
        return !control.IsKeyboardFocusWithin && hasText && !string.IsNullOrWhiteSpace(GetText(control));
    }

    private static void ControlStateChanged(object sender, RoutedEventArgs e)
    {
        if (sender is Control control)
        {
            Refresh(control);
        }
    }

    private static void Control_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // A hidden hint has nothing to resize, so only a visible one is rebuilt at the new size.
        if (sender is Control { } control && ShouldShow(control))
        {
            Refresh(control);
        }
    }
}
