/*
 * Sets the window border color through the desktop window manager once the window has a native
 * handle.
 */
using System;
using System.Windows;
using System.Windows.Interop;

namespace Peldedex.Desktop;

/// <summary>
/// Tints the native window border on Windows 11.
/// </summary>
internal static class NativeWindowChrome
{
    internal static void Attach(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // SourceInitialized is the first point where the native handle exists, so the color is
        // applied then rather than right away.
        window.SourceInitialized += (_, _) => Apply(window);
    }

    private static void Apply(Window window)
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000)) return;

        IntPtr hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == IntPtr.Zero) return;

        // DWMWA_BORDER_COLOR is only available on Windows 11.
        int borderColor = 0x3373B8;
        NativeMethods.DwmSetWindowAttribute(
            hwnd,
            NativeMethods.DWMWA_BORDER_COLOR,
            ref borderColor,
            sizeof(int));
    }
}
