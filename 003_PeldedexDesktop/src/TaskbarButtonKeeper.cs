/*
 * Attach wires three window events to Ensure, which asks the shell's ITaskbarList to add a tab for
 * the window's handle. The TaskbarCreated hook is installed on SourceInitialized, because the HWND
 * and its HwndSource exist only from then. Ensure skips windows that are hidden, have
 * ShowInTaskbar off or have no handle yet.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Peldedex.Desktop;

/// <summary>
/// Keeps a borderless translucent shell's button in the taskbar. Re-adds the
/// window when its content is rendered, when it is activated and when
/// Explorer restarts.
/// </summary>
internal static partial class TaskbarButtonKeeper
{
    private static readonly int TaskbarCreatedMessage =
        NativeMethods.RegisterWindowMessage("TaskbarCreated");

    internal static void Attach(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);

        window.ContentRendered += (_, _) => Ensure(window);
        window.Activated += (_, _) => Ensure(window);
        window.SourceInitialized += (_, _) =>
        {
            var source = HwndSource.FromHwnd(
                new WindowInteropHelper(window).Handle);
            source?.AddHook(WindowProc);
        };

        nint WindowProc(nint _1, int message, nint _2, nint _3,
            ref bool _4)
        {
            // RegisterWindowMessage yields 0 on failure, so this guard keeps message 0 from
            // matching. The hook never marks a message handled, and it posts Ensure to the
            // dispatcher instead of running it inside the window procedure.
            if (TaskbarCreatedMessage != 0 && message == TaskbarCreatedMessage)
                window.Dispatcher.BeginInvoke(
                    () => Ensure(window));
            return nint.Zero;
        }
    }

    private static void Ensure(Window window)
    {
        if (!window.ShowInTaskbar || !window.IsVisible) return;

        var handle = new WindowInteropHelper(window).Handle;
        if (handle == nint.Zero) return;

        try
        {
            var taskbar = (ITaskbarList)new TaskbarList();
            // HrInit must run on a fresh instance before AddTab.
            taskbar.HrInit();
            taskbar.AddTab(handle);
            Marshal.ReleaseComObject(taskbar);
        }
        catch (Exception ex) when (ex is COMException
            or InvalidCastException or UnauthorizedAccessException)
        {
            // A taskbar refresh is best-effort.
        }
    }

    /// <summary>
    /// Methods follow the native vtable order, and unused ones still hold their slots.
    /// </summary>
    [ComImport, Guid("56FDF342-FD6D-11d0-958A-006097C9A090"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ITaskbarList
    {
        void HrInit();
        void AddTab(nint window);
        void DeleteTab(nint window);
        void ActivateTab(nint window);
        void SetActiveAlt(nint window);
    }
}
