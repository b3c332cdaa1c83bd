/*
 * Declares the dwmapi.dll entry point used to set a window attribute on the updater's title bar.
 */
using System.Runtime.InteropServices;

namespace Peldedex.Updater;

internal static partial class UpdaterTitleBar
{
    private static class NativeMethods
    {
        [DllImport("dwmapi.dll")]
        internal static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
    }
}
