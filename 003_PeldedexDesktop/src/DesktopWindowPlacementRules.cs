/*
 * Chooses the bounds the main window opens with. A valid saved placement is used as requested;
 * otherwise the default size is centred in the work area. The size is then capped to the work area
 * and the position clamped inside it. Maximize is set when the saved state was maximized or the
 * requested size did not fit. IsValid is also the check the store applies when loading and saving.
 */
using System;

namespace Peldedex.Desktop;

internal sealed record DesktopWindowPlacement(
    int SchemaVersion,
    double Left,
    double Top,
    double Width,
    double Height,
    bool Maximized,
    bool Open = false);

internal sealed record DesktopWindowBounds(double Left, double Top, double Width, double Height);

internal sealed record DesktopWindowPlacementDecision(DesktopWindowBounds Bounds, bool Maximize);

internal static class DesktopWindowPlacementRules
{
    /// <summary>
    /// Saved placements carrying any other version fail IsValid and fall back to the default size.
    /// </summary>
    internal const int SchemaVersion = 1;
    internal const double MinimumSavedWidth = 640;
    internal const double MinimumSavedHeight = 480;
    /// <summary>
    /// Upper bound for saved width and height. Left and Top have no range limit because Decide
    /// clamps them.
    /// </summary>
    internal const double MaximumSavedDimension = 16_384;

    internal static DesktopWindowPlacementDecision Decide(
        DesktopWindowPlacement? saved,
        double defaultWidth,
        double defaultHeight,
        DesktopWindowBounds workArea)
    {
        if (!IsValidWorkArea(workArea))
        {
            throw new ArgumentException("A finite positive monitor work area is required.", nameof(workArea));
        }

        // For a work area of 0,0,1920x1040 and a default of 1280x800, the centred window starts at
        // 320,120. The defaults are not validated, so a default wider than the work area gives a
        // negative left until it is clamped below.
        DesktopWindowBounds requested = IsValid(saved)
            ? new DesktopWindowBounds(saved!.Left, saved.Top, saved.Width, saved.Height)
            : new DesktopWindowBounds(
                workArea.Left + ((workArea.Width - defaultWidth) / 2),
                workArea.Top + ((workArea.Height - defaultHeight) / 2),
                defaultWidth,
                defaultHeight);

        // A saved 2000x900 placement on a 1920-wide area sets maximize even when Maximized is
        // false.
        bool maximize = saved?.Maximized == true ||
            requested.Width > workArea.Width ||
            requested.Height > workArea.Height;
        // Capping the size first keeps each Clamp upper bound at or above its lower bound.
        // Math.Clamp would throw if it did not.
        double width = Math.Min(requested.Width, workArea.Width);
        double height = Math.Min(requested.Height, workArea.Height);
        // Continuing the 2000-wide example, the width becomes 1920 and left is clamped into the
        // range 0..0, so it is 0.
        double left = Math.Clamp(requested.Left, workArea.Left, workArea.Left + workArea.Width - width);
        double top = Math.Clamp(requested.Top, workArea.Top, workArea.Top + workArea.Height - height);
        return new DesktopWindowPlacementDecision(new DesktopWindowBounds(left, top, width, height), maximize);
    }

    internal static bool IsValid(DesktopWindowPlacement? placement)
    {
        // NaN or infinite sizes already fail the range comparisons. The finite checks matter
        // mostly for Left and Top.
        return placement is not null &&
            placement.SchemaVersion == SchemaVersion &&
            placement.Width >= MinimumSavedWidth && placement.Width <= MaximumSavedDimension &&
            placement.Height >= MinimumSavedHeight && placement.Height <= MaximumSavedDimension &&
            double.IsFinite(placement.Left) && double.IsFinite(placement.Top) &&
            double.IsFinite(placement.Width) && double.IsFinite(placement.Height);
    }

    private static bool IsValidWorkArea(DesktopWindowBounds workArea)
    {
        // Zero or negative sizes are rejected because centring and clamping need a real area.
        return double.IsFinite(workArea.Left) && double.IsFinite(workArea.Top) &&
            double.IsFinite(workArea.Width) && double.IsFinite(workArea.Height) &&
            workArea.Width > 0 && workArea.Height > 0;
    }
}
