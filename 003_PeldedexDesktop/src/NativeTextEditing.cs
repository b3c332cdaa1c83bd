/*
 * Sends standard editing shortcuts to the focused text control. A window-level class handler maps
 * each key combination to an ApplicationCommands command and executes it when the focused element
 * is a TextBox or PasswordBox and the command can run.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Peldedex.Desktop;

internal static class NativeTextEditing {
    internal static void RegisterEditingGestures() {
        EventManager.RegisterClassHandler(
            typeof(Window),
            Keyboard.PreviewKeyDownEvent,
            new KeyEventHandler(Window_PreviewKeyDown),
            handledEventsToo: true);
    }

    internal static bool IsTextEditingTarget(IInputElement target) =>
        target is TextBox or PasswordBox;

    internal static RoutedUICommand? GetEditingCommand(
        Key key,
        ModifierKeys modifiers) {
        if (modifiers == ModifierKeys.Control)
            return key switch {
                Key.C => ApplicationCommands.Copy,
                Key.V => ApplicationCommands.Paste,
                Key.X => ApplicationCommands.Cut,
                Key.A => ApplicationCommands.SelectAll,
                _ => null
            };
        // Shift+Insert, with no other modifier, is the only gesture outside the Control group, and
        // it maps to Paste.
        return key == Key.Insert && modifiers == ModifierKeys.Shift
            ? ApplicationCommands.Paste
            : null;
    }

    internal static bool TryExecuteEditingCommand(
        RoutedUICommand command,
        IInputElement target) {
        if (!IsTextEditingTarget(target)) return false;
        if (!command.CanExecute(null, target)) return false;
        command.Execute(null, target);
        return true;
    }

    private static void Window_PreviewKeyDown(object sender, KeyEventArgs e) {
        // An event that is already handled is left alone.
        if (e.Handled) return;
        // The target is the element with keyboard focus, not the sender, which is the Window.
        var target = Keyboard.FocusedElement;
        var command = GetEditingCommand(e.Key, Keyboard.Modifiers);
        if (command is not null && IsTextEditingTarget(target)) {
            TryExecuteEditingCommand(command, target);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Disabled controls and read-only TextBoxes give false, and so does a null target.
    /// </summary>
    internal static bool IsEditableTextTarget(IInputElement target) => target switch {
        TextBox { IsEnabled: true, IsReadOnly: false } => true,
        PasswordBox { IsEnabled: true } => true,
        _ => false
    };
}
