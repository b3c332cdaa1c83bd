using System.Windows;

namespace Peldedex.Desktop;

/// <summary>
/// Keeps multi-window workflow foreground transfer at the application edge.
/// Owning-frame/page methods pass the intended target here, while core and
/// viewmodels remain unaware of WPF window taxonomy.
/// </summary>
internal static class DesktopWindowFocus
{
    internal static Window? GetContainingWindow(DependencyObject? view, Window? fallback)
    {
        // The fallback is used when the view is in no window.
        return Window.GetWindow(view) ?? fallback;
    }

    internal static void RequestActivation(Window? window)
    {
        // During dispatcher shutdown the queued call might never run.
        if (window is null || window.Dispatcher.HasShutdownStarted || window.Dispatcher.HasShutdownFinished)
        {
            return;
        }

        // Completion notices can reach this edge while a modal workflow has
        // temporarily disabled the window; a hidden or disabled window is
        // left as it is.
        window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            // Checked again when the call runs, since the window may have changed since it was
            // queued.
            if (!window.IsVisible || !window.IsEnabled)
            {
                return;
            }
            if (window.WindowState == WindowState.Minimized)
            {
                // A minimized window is restored first so that Activate brings it into view.
                window.WindowState = WindowState.Normal;
            }
            window.Activate();
            window.Focus();
        });
    }
}
