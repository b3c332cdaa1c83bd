/*
 * Pure decision helpers for the saved-field check: whether the check applies to the current value,
 * whether the control is large enough to draw on, and whether the control and adorner rectangles
 * line up.
 */
using System.Windows;

namespace Peldedex.Desktop;

internal static class SavedFieldState
{
    /// <summary>
    /// Requires both rectangles to be finite and non-empty with positive size, and every edge value
    /// to match within 0.5.
    /// </summary>
    internal static bool AreAligned(Rect control, Rect adorner) =>
        !control.IsEmpty && !adorner.IsEmpty &&
        control.Width > 0 && control.Height > 0 && adorner.Width > 0 && adorner.Height > 0 &&
        double.IsFinite(control.X) && double.IsFinite(control.Y) && double.IsFinite(control.Width) &&
        double.IsFinite(control.Height) && double.IsFinite(adorner.X) && double.IsFinite(adorner.Y) &&
        double.IsFinite(adorner.Width) && double.IsFinite(adorner.Height) &&
        Math.Abs(control.X - adorner.X) <= 0.5 && Math.Abs(control.Y - adorner.Y) <= 0.5 &&
        Math.Abs(control.Width - adorner.Width) <= 0.5 && Math.Abs(control.Height - adorner.Height) <= 0.5;

    /// <summary>
    /// Drop-downs need a width of at least 64 rather than 32; both need a height of at least 16.
    /// </summary>
    internal static bool CanDraw(bool visible, double width, double height, bool dropdown) =>
        visible && double.IsFinite(width) && double.IsFinite(height) &&
        width >= (dropdown ? 64 : 32) && height >= 16;

    /// <summary>
    /// A null saved value never shows a check; the comparison is ordinal, so differences in case
    /// count as changes.
    /// </summary>
    internal static bool ShowCheck(string? acknowledged, string current, bool focused) =>
        !focused && acknowledged is not null && string.Equals(acknowledged, current, StringComparison.Ordinal);
}
