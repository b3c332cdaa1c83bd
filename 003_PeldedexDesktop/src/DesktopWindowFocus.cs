using System.Windows;
using System.Windows.Threading;

namespace Peldedex.Desktop;

/// <summary>Safely asks Windows to bring an existing Desktop window forward from UI or completion-port code.</summary>
internal static class DesktopWindowFocus
{
    /// <summary>Finds the window that actually contains a view, with a fallback for explicit visual ancestry.</summary>
    internal static Window GetContainingWindow(DependencyObject view, Window fallback)
        => Window.GetWindow(view) ?? fallback;

    /// <summary>
    /// Can be called from any thread; the window work is marshalled onto its dispatcher.
    /// </summary>
    internal static void RequestActivation(Window? window)
    {
        // Posting to a dispatcher that is shutting down would never run, so it returns early.
        if (window is null || window.Dispatcher.HasShutdownStarted || window.Dispatcher.HasShutdownFinished) return;
        _ = window.Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            // Checked again at run time because the window may have been hidden or disabled since
            // the request was queued.
            if (!window.IsVisible || !window.IsEnabled) return;
            // Activate alone does not restore a minimized window.
            if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
            window.Activate();
            window.Focus();
        });
    }
}
