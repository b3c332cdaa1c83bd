/*
 * Routes copy, paste, cut, select-all and Shift+Insert to whichever TextBox or PasswordBox has
 * keyboard focus. It does this through a class handler on the tunnelling PreviewKeyDown of every
 * Window. Each gesture maps to an ApplicationCommands command, which runs only on a text control
 * that accepts it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Peldedex.Desktop;

internal static class NativeTextEditing
{
    internal static void RegisterEditingGestures()
    {
        EventManager.RegisterClassHandler(
            typeof(Window),
            Keyboard.PreviewKeyDownEvent,
            new KeyEventHandler(Window_PreviewKeyDown),
            handledEventsToo: true);
    }

    internal static bool IsTextEditingTarget(IInputElement? target) => target is TextBox or PasswordBox;

    internal static RoutedUICommand? GetEditingCommand(Key key, ModifierKeys modifiers)
    {
        // Modifiers must equal Control exactly, so Ctrl+C gives Copy but Ctrl+Shift+C gives null.
        if (modifiers == ModifierKeys.Control)
        {
            return key switch
            {
                Key.C => ApplicationCommands.Copy,
                Key.V => ApplicationCommands.Paste,
                Key.X => ApplicationCommands.Cut,
                Key.A => ApplicationCommands.SelectAll,
                _ => null
            };
        }

        return key == Key.Insert && modifiers == ModifierKeys.Shift
            ? ApplicationCommands.Paste
            : null;
    }

    internal static bool TryExecuteEditingCommand(RoutedUICommand command, IInputElement? target)
    {
        // Returns false without executing when the target is not a text control or the command
        // reports that it cannot run there.
        if (!IsTextEditingTarget(target) ||
            !command.CanExecute(null, target))
            return false;

        command.Execute(null, target);
        return true;
    }

    private static void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Handled)
            return;

        IInputElement? target = Keyboard.FocusedElement;
        RoutedUICommand? command = GetEditingCommand(e.Key, Keyboard.Modifiers);
        if (command is not null && IsTextEditingTarget(target))
        {
            TryExecuteEditingCommand(command, target);
            // The key is marked handled whenever a mapped gesture reaches a text control, even if
            // the command could not run, so it goes no further.
            e.Handled = true;
        }
    }

    internal static bool IsEditableTextTarget(IInputElement? target)
    {
        // Stricter than IsTextEditingTarget: the control must be enabled, and a TextBox must also
        // be writable.
        return target switch
        {
            TextBox { IsEnabled: true, IsReadOnly: false } => true,
            PasswordBox { IsEnabled: true } => true,
            _ => false
        };
    }
}
