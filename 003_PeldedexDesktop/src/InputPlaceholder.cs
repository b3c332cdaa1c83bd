/*
 * Shows placeholder text in an empty, unfocused TextBox or PasswordBox by swapping the control's
 * Background for a VisualBrush of a rendered TextBlock over the saved original background. Setting
 * Text hooks Loaded and Unloaded. Attach saves the background and subscribes focus, size and text
 * events that call Refresh, and Detach undoes this on unload. Three private attached values per
 * control track hook state, the saved brush and whether the placeholder brush is in place.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Peldedex.Desktop;

internal static class InputPlaceholder {
	public static readonly DependencyProperty TextProperty =
		DependencyProperty.RegisterAttached(
			"Text",
			typeof(string),
			typeof(InputPlaceholder),
			new PropertyMetadata(string.Empty, OnTextChanged)
		);

	private static readonly DependencyProperty AttachedProperty =
		DependencyProperty.RegisterAttached(
			"Attached",
			typeof(bool),
			typeof(InputPlaceholder),
			new PropertyMetadata(false)
		);

	private static readonly DependencyProperty OriginalBackgroundProperty =
		DependencyProperty.RegisterAttached(
			"OriginalBackground",
			typeof(Brush),
			typeof(InputPlaceholder)
		);

	private static readonly DependencyProperty PlaceholderAppliedProperty =
		DependencyProperty.RegisterAttached(
			"PlaceholderApplied",
			typeof(bool),
			typeof(InputPlaceholder),
			new PropertyMetadata(false)
		);

	public static void SetText(DependencyObject element, string value) {
		element.SetValue(TextProperty, value);
	}

	public static string GetText(DependencyObject element) {
		return (string)element.GetValue(TextProperty);
	}

	private static void OnTextChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args) {
		if (dependencyObject is not Control control) {
			return;
		}

		// Removing before adding keeps a single handler when Text is set repeatedly.
		control.Loaded -= Control_Loaded;
		control.Loaded += Control_Loaded;
		control.Unloaded -= Control_Unloaded;
		control.Unloaded += Control_Unloaded;
		// An already loaded control gets no further Loaded event, so it is attached now.
		if (control.IsLoaded) {
			Attach(control);
		}
	}

	private static void Control_Loaded(object sender, RoutedEventArgs e) {
		if (sender is Control control) {
			Attach(control);
		}
	}

	private static void Control_Unloaded(object sender, RoutedEventArgs e) {
		if (sender is Control control) {
			Detach(control);
		}
	}

	private static void Attach(Control control) {
		// Already hooked: only redraw, for example after the placeholder text changed.
		if ((bool)control.GetValue(AttachedProperty)) {
			Refresh(control);
			return;
		}

		control.SetValue(AttachedProperty, true);
		// The background is saved once here; Refresh paints it behind the text and
		// RestoreBackground puts it back.
		control.SetValue(OriginalBackgroundProperty, control.Background);
		control.GotKeyboardFocus += ControlStateChanged;
		control.LostKeyboardFocus += ControlStateChanged;
		control.SizeChanged += Control_SizeChanged;
		if (control is TextBox textBox) {
			textBox.TextChanged += ControlStateChanged;
		} else if (control is PasswordBox passwordBox) {
			passwordBox.PasswordChanged += ControlStateChanged;
		}
		Refresh(control);
	}

	private static void Detach(Control control) {
		if (!(bool)control.GetValue(AttachedProperty)) {
			return;
		}

		RestoreBackground(control);
		control.GotKeyboardFocus -= ControlStateChanged;
		control.LostKeyboardFocus -= ControlStateChanged;
		control.SizeChanged -= Control_SizeChanged;
		if (control is TextBox textBox) {
			textBox.TextChanged -= ControlStateChanged;
		} else if (control is PasswordBox passwordBox) {
			passwordBox.PasswordChanged -= ControlStateChanged;
		}
		control.ClearValue(OriginalBackgroundProperty);
		control.ClearValue(AttachedProperty);
	}

	private static void Refresh(Control control) {
		// Before layout the size is zero and nothing can be rendered, so the placeholder is
		// treated as hidden.
		if (!ShouldShow(control) || control.ActualWidth <= 0 || control.ActualHeight <= 0) {
			RestoreBackground(control);
			return;
		}

		var originalBackground = (Brush?)control.GetValue(OriginalBackgroundProperty);
		var padding = control is TextBox textBox
			? textBox.Padding
			: control is PasswordBox passwordBox
				? passwordBox.Padding
				: new Thickness(8, 0, 8, 0);
		// Uses the application's MutedBrush resource when present, else the control's own
		// foreground.
		var foreground = Application.Current?.TryFindResource("MutedBrush") as Brush
			?? control.Foreground;
		var text = new TextBlock {
			Text = GetText(control),
			Foreground = foreground,
			Opacity = 0.72,
			Margin = new Thickness(
				padding.Left + 2,
				padding.Top,
				padding.Right + 2,
				padding.Bottom
			),
			VerticalAlignment = VerticalAlignment.Center,
			TextTrimming = TextTrimming.CharacterEllipsis,
			IsHitTestVisible = false
		};
		var preview = new Border {
			Width = control.ActualWidth,
			Height = control.ActualHeight,
			Background = originalBackground,
			Child = text,
			ClipToBounds = true,
			IsHitTestVisible = false
		};
		// The Border is not in the visual tree, so it is measured and arranged by hand to give the
		// brush a laid-out visual to draw.
		preview.Measure(new Size(control.ActualWidth, control.ActualHeight));
		preview.Arrange(new Rect(0, 0, control.ActualWidth, control.ActualHeight));
		// Top-left alignment with no stretch keeps the preview at its real size instead of scaling
		// it.
		control.Background = new VisualBrush(preview) {
			AlignmentX = AlignmentX.Left,
			AlignmentY = AlignmentY.Top,
			Stretch = Stretch.None
		};
		control.SetValue(PlaceholderAppliedProperty, true);
	}

	private static void RestoreBackground(Control control) {
		// Skips restoring when no placeholder is shown, so the current background is left alone.
		if (!(bool)control.GetValue(PlaceholderAppliedProperty)) {
			return;
		}

		control.Background = (Brush?)control.GetValue(OriginalBackgroundProperty);
		control.ClearValue(PlaceholderAppliedProperty);
	}

	/// <summary>
	/// Controls other than TextBox and PasswordBox never show a placeholder, nor does
	/// whitespace-only placeholder text.
	/// </summary>
	private static bool ShouldShow(Control control) {
		return !control.IsKeyboardFocusWithin
			&& !string.IsNullOrWhiteSpace(GetText(control))
			&& (control is TextBox textBox && string.IsNullOrEmpty(textBox.Text)
				|| control is PasswordBox passwordBox && string.IsNullOrEmpty(passwordBox.Password));
	}

	private static void ControlStateChanged(object sender, RoutedEventArgs e) {
		if (sender is Control control) {
			Refresh(control);
		}
	}

	private static void Control_SizeChanged(object sender, SizeChangedEventArgs e) {
		// Only redraws while shown, since a hidden placeholder has already been restored.
		if (sender is Control control && ShouldShow(control)) {
			Refresh(control);
		}
	}
}
