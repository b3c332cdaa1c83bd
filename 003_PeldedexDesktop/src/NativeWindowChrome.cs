/*
 * Once a window's native handle exists, sets three desktop window manager color attributes on it.
 * This happens only on builds at or above the one checked, and older systems are left untouched.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Peldedex.Desktop;

internal static class NativeWindowChrome {
    internal static void Attach(Window window) {
        ArgumentNullException.ThrowIfNull(window);
        window.SourceInitialized += (_, _) => Apply(window);
    }

    private static void Apply(Window window) {
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000)) return;
        var handle = new WindowInteropHelper(window).Handle;
        // A zero handle means there is no native window to change, so nothing is set.
        if (handle == IntPtr.Zero) return;
        int border = 0x3373B8, caption = 0x1C375A, text = 0xFFFFFF;
        // Each value is passed by reference with a size of 4, the byte size of an int.
        DwmSetWindowAttribute(handle, 34, ref border, 4);
        DwmSetWindowAttribute(handle, 35, ref caption, 4);
        DwmSetWindowAttribute(handle, 36, ref text, 4);
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        IntPtr windowHandle,
        int attribute,
        ref int attributeValue,
        int attributeSize);
}
