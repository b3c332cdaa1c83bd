/*
 * Makes every TextBlock in the application copyable. After registration, each one becomes
 * focusable, takes focus on a left click, gets a "Copy text" context menu on a right click, and
 * copies its text on Ctrl+C. These are class handlers, so they act on every TextBlock instance
 * rather than on one control.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Clipboard = System.Windows.Clipboard;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;

namespace Peldedex.Desktop;

internal static class NativeSelectableText
{
    private static bool _registered;

    public static void Register()
    {
        // WPF class handlers cannot be unregistered and would stack on repeat calls, so a second
        // call returns early.
        if (_registered) return;
        _registered = true;
        EventManager.RegisterClassHandler(typeof(TextBlock), FrameworkElement.LoadedEvent,
            new RoutedEventHandler(OnLoaded));
        EventManager.RegisterClassHandler(typeof(TextBlock), UIElement.PreviewMouseLeftButtonDownEvent,
            new MouseButtonEventHandler(OnMouseLeftButtonDown));
        EventManager.RegisterClassHandler(typeof(TextBlock), UIElement.PreviewMouseRightButtonDownEvent,
            new MouseButtonEventHandler(OnMouseRightButtonDown));
        EventManager.RegisterClassHandler(typeof(TextBlock), Keyboard.PreviewKeyDownEvent,
            new KeyEventHandler(OnPreviewKeyDown));
    }

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Without focusability, the left-click Focus call would do nothing and Ctrl+C key events
        // would not be routed to this TextBlock.
        if (sender is TextBlock text)
            text.Focusable = true;
    }

    private static void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is TextBlock text)
            text.Focus();
    }

    private static void OnMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The menu is built on the first right click only, and a TextBlock that already has its
        // own context menu keeps it.
        if (sender is not TextBlock text || text.ContextMenu is not null) return;

        var copy = new MenuItem { Header = "Copy text" };
        copy.Click += (_, _) => Copy(text.Text);
        text.ContextMenu = new ContextMenu { Items = { copy } };
    }

    private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // HasFlag also accepts extra modifiers, so Ctrl+Shift+C copies as well.
        if (sender is not TextBlock text || e.Key != Key.C ||
            !Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return;

        Copy(text.Text);
        e.Handled = true;
    }

    private static void Copy(string value)
    {
        // Null or empty text leaves the clipboard unchanged.
        if (string.IsNullOrEmpty(value)) return;
        try { Clipboard.SetText(value); }
        catch (COMException) { }
    }
}
