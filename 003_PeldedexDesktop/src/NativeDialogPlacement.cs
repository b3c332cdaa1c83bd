using System.Windows;

namespace Peldedex.Desktop;

/// <summary>Opens a dialog over its owner, or in the middle of the screen when it has none.</summary>
internal static class NativeDialogPlacement
{
    internal static void Attach(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        window.WindowStartupLocation = window.Owner is null
            ? WindowStartupLocation.CenterScreen
            : WindowStartupLocation.CenterOwner;
    }
}
