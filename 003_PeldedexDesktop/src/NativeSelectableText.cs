/*
 * Adds copy support to all TextBlocks through application-wide class handlers. A loaded TextBlock
 * becomes focusable, a left click focuses it, a right click attaches a one-item copy menu, and
 * Ctrl+C copies its current text. Every copy goes through Copy, which ignores empty text and
 * clipboard failures.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Peldedex.Desktop;

internal static class NativeSelectableText {
    private static bool _registered;

    public static void Register() {
        // Registering twice would attach each class handler twice, so later calls do nothing.
        if (_registered) return;
        _registered = true;
        EventManager.RegisterClassHandler(
            typeof(TextBlock),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler(OnLoaded));
        EventManager.RegisterClassHandler(
            typeof(TextBlock),
            UIElement.PreviewMouseLeftButtonDownEvent,
            new MouseButtonEventHandler(OnMouseLeftButtonDown));
        EventManager.RegisterClassHandler(
            typeof(TextBlock),
            UIElement.PreviewMouseRightButtonDownEvent,
            new MouseButtonEventHandler(OnMouseRightButtonDown));
        EventManager.RegisterClassHandler(
            typeof(TextBlock),
            Keyboard.PreviewKeyDownEvent,
            new KeyEventHandler(OnPreviewKeyDown));
    }

    private static void OnLoaded(object sender, RoutedEventArgs e) {
        // Focusability lets Focus succeed and lets key events reach the TextBlock.
        if (sender is TextBlock text) text.Focusable = true;
    }

    private static void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
        if (sender is TextBlock text) text.Focus();
    }

    private static void OnMouseRightButtonDown(
        object sender,
        MouseButtonEventArgs e) {
        if (sender is not TextBlock text || text.ContextMenu is not null)
            return;
        var copy = new MenuItem { Header = "Copy text" };
        // The lambda reads text.Text when the menu is clicked, so it copies the text shown at that
        // moment, not when the menu was built.
        copy.Click += (_, _) => Copy(text.Text);
        text.ContextMenu = new ContextMenu { Items = { copy } };
    }

    private static void OnPreviewKeyDown(object sender, KeyEventArgs e) {
        if (sender is TextBlock text &&
            e.Key == Key.C &&
            Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) {
            Copy(text.Text);
            // Marking the key handled keeps Ctrl+C from reaching later handlers.
            e.Handled = true;
        }
    }

    private static void Copy(string value) {
        if (string.IsNullOrEmpty(value)) return;
        // A COMException from the clipboard is swallowed, so a failed copy throws nothing and
        // changes nothing.
        try { Clipboard.SetText(value); }
        catch (System.Runtime.InteropServices.COMException) { }
    }
}
