/*
 * Finds the work area of the monitor nearest to a WPF window and returns it in WPF
 * device-independent units, so it can be compared with window sizes. If the monitor or its info
 * cannot be obtained, it falls back to SystemParameters.WorkArea.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Peldedex.Desktop;

internal static class DesktopMonitorWorkArea
{
    /// <summary>
    /// Tells MonitorFromWindow to return the nearest monitor rather than none when the window lies
    /// on no monitor.
    /// </summary>
    private const uint MonitorDefaultToNearest = 2;

    internal static DesktopWindowBounds GetFor(Window window)
    {
        IntPtr handle = new WindowInteropHelper(window).Handle;
        IntPtr monitor = NativeMethods.MonitorFromWindow(handle, MonitorDefaultToNearest);
        // GetMonitorInfo reads the struct's size field, so Size must be filled in before the call.
        var info = new NativeMethods.MonitorInfo { Size = Marshal.SizeOf<NativeMethods.MonitorInfo>() };
        if (monitor == IntPtr.Zero || !NativeMethods.GetMonitorInfoIntoMonitorInfo(monitor, ref info))
        {
            Rect fallback = SystemParameters.WorkArea;
            return new DesktopWindowBounds(fallback.Left, fallback.Top, fallback.Width, fallback.Height);
        }

        var source = HwndSource.FromHwnd(handle);
        // Monitor info is in physical pixels, and this matrix maps them to device-independent
        // units. At 150% scaling, a 2880-pixel-wide work area becomes 1920 wide. With no
        // composition target, the identity leaves the values unchanged.
        System.Windows.Media.Matrix transform = source?.CompositionTarget?.TransformFromDevice ?? System.Windows.Media.Matrix.Identity;
        Point topLeft = transform.Transform(new Point(info.Work.Left, info.Work.Top));
        Point bottomRight = transform.Transform(new Point(info.Work.Right, info.Work.Bottom));
        // Width and height come from the converted corners, so they are scaled the same way as the
        // position.
        return new DesktopWindowBounds(topLeft.X, topLeft.Y, bottomRight.X - topLeft.X, bottomRight.Y - topLeft.Y);
    }
}
