using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Peldedex.Desktop;

/// <summary>Cursor and insertion-line rules for the sidebar's hold-and-drag ordering.</summary>
internal static class SidebarDragVisuals
{
    static readonly Lazy<Cursor> OpenHand = new(() => Hand("✋"));
    static readonly Lazy<Cursor> ClosedHand = new(() => Hand("✊"));

    internal static Cursor Grab => OpenHand.Value;
    internal static Cursor Grabbing => ClosedHand.Value;

    /// <summary>
    /// Where the insertion line belongs beside the target. Crossing into another group snaps the line
    /// past the whole group, so a server can never end up between stand-alone servers and the group
    /// they chose to join.
    /// </summary>
    internal static (int Index, bool Below)? DropLine<T>(
        IReadOnlyList<T> rows, T source, T target, Func<T, string?> groupOf, IEqualityComparer<T>? comparer = null)
    {
        comparer ??= EqualityComparer<T>.Default;
        var moving = IndexOf(rows, source, comparer);
        var over = IndexOf(rows, target, comparer);
        // Null means no line: either row is missing from the list, or the row is dropped onto
        // itself.
        if (moving < 0 || over < 0 || moving == over)
            return null;
        var downward = moving < over;
        // Within one non-blank group the line sits right beside the target: below it when moving
        // down, above it when moving up.
        if (SameGroup(groupOf(rows[moving]), groupOf(rows[over])))
            return (over, downward);
        // Otherwise walk on from the target while rows share its group, so the line lands past the
        // group's far edge. With A, G1, G2, G3, B, dragging A onto G1 gives (3, true), below G3. A
        // target with no group stops the walk at once.
        var end = over;
        for (var next = end + (downward ? 1 : -1);
             next >= 0 && next < rows.Count && SameGroup(groupOf(rows[next]), groupOf(rows[over]));
             next += downward ? 1 : -1)
            end = next;
        return (end, downward);
    }

    /// <summary>
    /// A null or blank group never matches, not even another blank one, so stand-alone rows are
    /// never treated as one group.
    /// </summary>
    static bool SameGroup(string? left, string? right)
        => !string.IsNullOrWhiteSpace(left) && string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    static int IndexOf<T>(IReadOnlyList<T> rows, T item, IEqualityComparer<T> comparer)
    {
        for (var index = 0; index < rows.Count; index++)
            if (comparer.Equals(rows[index], item))
                return index;
        return -1;
    }

    /// <summary>
    /// Renders a hand glyph, centred, into a 32×32 cursor with its hotspot in the middle. A dark
    /// outline keeps the white hand readable on light and dark surfaces; when the glyph cannot be
    /// drawn the move cursor is used instead.
    /// </summary>
    static Cursor Hand(string character)
    {
        try
        {
            var glyph = new FormattedText(
                character,
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                new Typeface("Segoe UI Symbol"),
                emSize: 22,
                Brushes.White,
                pixelsPerDip: 1.0);
            // Centres the glyph's box in the 32×32 frame. A glyph 20 wide starts at x = 6.
            var outline = glyph.BuildGeometry(new Point((32 - glyph.Width) / 2, (32 - glyph.Height) / 2));
            // An empty or nearly empty outline, under 4 units wide, uses the move cursor instead
            // of an invisible one.
            if (outline.IsEmpty() || outline.Bounds.Width < 4)
                return Cursors.SizeAll;
            var visual = new DrawingVisual();
            using (var drawing = visual.RenderOpen())
                drawing.DrawGeometry(Brushes.White, new Pen(new SolidColorBrush(Color.FromRgb(32, 32, 32)), 1.6)
                {
                    LineJoin = PenLineJoin.Round
                }, outline);
            // At 96 DPI one unit is one pixel, so the bitmap matches the 32×32 layout above.
            var bitmap = new RenderTargetBitmap(32, 32, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            // 32 rows of 32 × 4 = 128 bytes, 4096 bytes in all.
            var premultiplied = new byte[32 * 32 * 4];
            bitmap.CopyPixels(premultiplied, 32 * 4, 0);
            return new Cursor(new MemoryStream(CursorFile(premultiplied, 32, hotspotX: 16, hotspotY: 16)));
        }
        catch (Exception exception) when (exception is IOException or ArgumentException
            or InvalidOperationException or NotSupportedException or UnauthorizedAccessException)
        {
            return Cursors.SizeAll;
        }
    }

    /// <summary>
    /// A minimal Windows CUR file around one 32-bpp BGRA frame, with the premultiplied colour
    /// channels turned back into straight alpha. The AND mask stays all-zero because the alpha
    /// channel already says which pixels are ink.
    /// </summary>
    internal static byte[] CursorFile(byte[] premultipliedBgra, int size, int hotspotX, int hotspotY)
    {
        // The mask has one bit per pixel, with rows padded to 4 bytes. For size 32 that is 4 bytes
        // per row.
        var maskStride = ((size + 31) / 32) * 4;
        // A 40-byte header, then the pixels, then the mask. For 32: 40 + 4096 + 128 = 4264.
        var imageSize = 40 + size * size * 4 + maskStride * size;
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        // File header: reserved 0, type 2 for a cursor, one image.
        writer.Write((ushort)0);
        writer.Write((ushort)2);
        writer.Write((ushort)1);
        // Width and height take one byte each. In a cursor entry the next two fields hold the
        // hotspot.
        writer.Write((byte)size);
        writer.Write((byte)size);
        writer.Write((byte)0);
        writer.Write((byte)0);
        writer.Write((ushort)hotspotX);
        writer.Write((ushort)hotspotY);
        writer.Write(imageSize);
        // The image starts after the 6-byte header and one 16-byte entry, at 22.
        writer.Write(22);
        writer.Write(40);
        writer.Write(size);
        // The height is doubled because the colour image and the AND mask are stacked in one
        // bitmap.
        writer.Write(size * 2);
        writer.Write((ushort)1);
        writer.Write((ushort)32);
        // No compression, then the pixel byte count; resolutions and palette counts stay zero.
        writer.Write(0);
        writer.Write(size * size * 4);
        writer.Write(0);
        writer.Write(0);
        writer.Write(0);
        writer.Write(0);
        // Bitmap rows run bottom-up, so the last source row is written first.
        for (var row = size - 1; row >= 0; row--)
        {
            for (var column = 0; column < size; column++)
            {
                var source = (row * size + column) * 4;
                var alpha = premultipliedBgra[source + 3];
                for (var channel = 0; channel < 3; channel++)
                    writer.Write(alpha == 0
                        ? (byte)0
                        : (byte)Math.Min(255, premultipliedBgra[source + channel] * 255 / alpha));
                writer.Write(alpha);
            }
        }
        writer.Write(new byte[maskStride * size]);
        writer.Flush();
        return stream.ToArray();
    }
}

/// <summary>The insertion marker on a sidebar row: a line across the row with a dot at its start.</summary>
internal sealed class SidebarDropLineAdorner : Adorner
{
    readonly Brush brush;

    internal SidebarDropLineAdorner(UIElement row, bool below, Brush brush) : base(row)
    {
        Below = below;
        this.brush = brush;
        // The adorner takes no mouse input, so drag events still reach the row beneath it.
        IsHitTestVisible = false;
    }

    internal bool Below { get; }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var y = Below ? AdornedElement.RenderSize.Height : 0;
        var pen = new Pen(brush, 2);
        // The line runs along the row's top or bottom edge. Max keeps its end from passing its
        // start on very narrow rows.
        drawingContext.DrawLine(pen, new Point(2, y), new Point(Math.Max(2, AdornedElement.RenderSize.Width - 2), y));
        drawingContext.DrawEllipse(brush, null, new Point(3, y), 3, 3);
    }
}
