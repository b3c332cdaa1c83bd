using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;

namespace Peldedex.Desktop;

/// <summary>
/// Gives a window Peldedex's templated frame and a custom caption area.
/// </summary>
internal static partial class PeldedexWindowChrome
{
    internal const string FrameName = "PeldedexWindowFrame";
    /// <summary>
    /// Matches the 38-pixel title row and caption buttons in PeldedexWindowControlTemplate.
    /// </summary>
    internal const double CaptionHeight = 38;

    internal static void Apply(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        window.Template = (ControlTemplate)new PeldedexWindowTemplate()
            ["PeldedexWindowControlTemplate"];
        WindowChrome.SetWindowChrome(window, CreateChrome(window.ResizeMode));
        NativeWindowChrome.Attach(window);
        // Reapplied once the native window exists. ResizeMode is read again at that point, so a
        // change made after Apply is picked up.
        window.SourceInitialized += (_, _) =>
            WindowChrome.SetWindowChrome(window, CreateChrome(window.ResizeMode));
        window.ContentRendered += (_, _) =>
        {
            // Auto-sizing windows may be clamped to the primary display's work
            // area by WPF. Re-measure once so the native frame cannot keep a
            // larger pre-clamp height after the actual window has shrunk.
            if (window.SizeToContent != SizeToContent.Manual)
            {
                window.InvalidateMeasure();
            }
        };
    }

    /// <summary>
    /// A 6-pixel resize border only for resizable modes. Fixed windows get no resize edge.
    /// </summary>
    internal static WindowChrome CreateChrome(ResizeMode mode) => new()
    {
        CaptionHeight = CaptionHeight,
        ResizeBorderThickness = mode is ResizeMode.CanResize or ResizeMode.CanResizeWithGrip
            ? new Thickness(6) : new Thickness(0),
        GlassFrameThickness = new Thickness(0, 0, 0, 1),
        CornerRadius = new CornerRadius(0),
        UseAeroCaptionButtons = false
    };
}
