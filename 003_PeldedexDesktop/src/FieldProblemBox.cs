using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Peldedex.Desktop;

/// <summary>
/// Reports a form problem on the field, the way a web form does: the box is
/// outlined in red, and the message sits above it while it is focused or hovered.
///
/// The outline is always there, only transparent, so showing a problem does not
/// move the fields about.
/// </summary>
internal sealed class FieldProblemBox {
    private readonly TextBox box;
    private readonly int? maximumLength;
    private readonly Border frame;
    private readonly TextBlock counter;
    private readonly Popup popup;
    private readonly TextBlock popupText;
    private Window? window;
    private bool counterRoomMade;

    private FieldProblemBox(TextBox box, int? maximumLength) {
        this.box = box;
        // A limit of zero or less means no limit, so the counter stays collapsed.
        this.maximumLength = maximumLength is > 0 ? maximumLength : null;

        // The outline sits behind the box and only shows itself around the rim.
        frame = new Border {
            BorderThickness = new Thickness(2),
            BorderBrush = System.Windows.Media.Brushes.Transparent,
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(0)
        };

        counter = new TextBlock {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
            FontSize = 12,
            IsHitTestVisible = false,
            Visibility = this.maximumLength is null ? Visibility.Collapsed : Visibility.Visible
        };

        // With no rows or columns, the box and the counter share one cell. The counter is drawn
        // over the box's right end and ignores clicks.
        var stack = new Grid();
        stack.Children.Add(box);
        stack.Children.Add(counter);
        frame.Child = stack;

        popupText = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 360, FontSize = 13 };
        // StaysOpen keeps the popup from closing on outside clicks, so only UpdatePopup and the
        // window handlers open or close it. Focusable false leaves focus in the box.
        popup = new Popup {
            PlacementTarget = box,
            Placement = PlacementMode.Top,
            VerticalOffset = -4,
            AllowsTransparency = true,
            StaysOpen = true,
            Focusable = false,
            Child = new Border {
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(10, 6, 10, 6),
                Child = popupText
            }
        };

        box.TextChanged += (_, _) => {
            UpdateCounter();
        };
        box.GotKeyboardFocus += (_, _) => {
            UpdatePopup();
        };
        box.LostKeyboardFocus += (_, _) => {
            UpdatePopup();
        };
        box.MouseEnter += (_, _) => {
            UpdatePopup();
        };
        box.MouseLeave += (_, _) => {
            UpdatePopup();
        };
        box.IsVisibleChanged += (_, _) => {
            UpdatePopup();
        };
        // Loaded can run again. AttachWindow unhooks first, so the handlers are never added twice.
        box.Loaded += (_, _) => {
            MakeRoomForCounter();
            AttachWindow();
        };
        // Unhooking matters because the window's events hold a reference to this object.
        box.Unloaded += (_, _) => {
            popup.IsOpen = false;
            DetachWindow();
        };

        // Shows the count before any typing, e.g. "0 / 200".
        UpdateCounter();
    }

    internal FrameworkElement Element => frame;
    internal string? Problem { get; private set; }

    /// <summary>Puts a box and its limit together.</summary>
    internal static FieldProblemBox Wrap(TextBox box, int? maximumLength = null) => new(box, maximumLength);

    internal void SetProblem(string? problem) {
        // Whitespace-only text clears the problem.
        Problem = string.IsNullOrWhiteSpace(problem) ? null : problem;
        frame.BorderBrush = Problem is null ? System.Windows.Media.Brushes.Transparent : Bad;
        popupText.Text = Problem ?? string.Empty;
        UpdateCounter();
        UpdatePopup();
    }

    /// <summary>
    /// Keeps the count and the scrollbar off each other, however wide the limit reads.
    /// Called once, when the box is loaded.
    /// </summary>
    internal void MakeRoomForCounter() {
        if (maximumLength is null || counterRoomMade) return;
        counterRoomMade = true;
        var padding = box.Padding;
        // Reserves at least 64 units on the right for the counter, and keeps a wider padding the
        // box already had.
        box.Padding = new Thickness(padding.Left, padding.Top, Math.Max(padding.Right, 64), padding.Bottom);
    }

    private Brush Bad => box.TryFindResource("BadBrush") as Brush ?? System.Windows.Media.Brushes.IndianRed;

    private void UpdateCounter() {
        if (maximumLength is not { } limit) return;
        // Counts trimmed text, so "  abc " reads 3. Only going past the limit turns the counter
        // red; reaching it exactly does not.
        var used = box.Text.Trim().Length;
        counter.Text = $"{used} / {limit}";
        var over = used > limit;
        counter.Foreground = over
            ? Bad
            : box.TryFindResource("MutedBrush") as Brush ?? System.Windows.Media.Brushes.Gray;
        counter.FontWeight = over ? FontWeights.SemiBold : FontWeights.Normal;
    }

    private void UpdatePopup() {
        if (popup.Child is Border popupFrame) {
            popupFrame.Background = Bad;
            // Both brushes are set again on every update, so a change to BadBrush reaches the
            // popup.
            popupText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2B, 0x0A, 0x10));
        }

        // When the box has no host window, the null check passes and the popup can still show.
        var show = Problem is not null
            && box.IsVisible
            && (box.IsKeyboardFocusWithin || box.IsMouseOver)
            // Only while the host window is in front.
            && window?.IsActive != false;

        if (popup.IsOpen != show) {
            popup.IsOpen = show;
        } else if (show) {
            // A popup is its own window, and one that never moves is not always
            // drawn again. A tiny nudge each way forces the redraw.
            popup.HorizontalOffset += 0.01;
            popup.HorizontalOffset -= 0.01;
        }
    }

    /// <summary>
    /// A popup is a window of its own, so moving or taking focus from the app
    /// leaves it floating over whatever is behind the Peldedex one.
    ///
    /// GotFocus/LostFocus alone miss both: the application deactivates, while the
    /// box keeps its logical focus. Follow the host window instead of relying on
    /// the text control's own focus state.
    /// </summary>
    private void AttachWindow() {
        DetachWindow();
        // Returns null when the box is not in a window; then no window events are followed.
        window = Window.GetWindow(box);
        if (window is null) return;

        window.LocationChanged += WindowMoved;
        window.Deactivated += WindowMoved;
        window.Activated += WindowMoved;
        window.SizeChanged += WindowMoved;
    }

    private void DetachWindow() {
        if (window is null) return;

        window.LocationChanged -= WindowMoved;
        window.Deactivated -= WindowMoved;
        window.Activated -= WindowMoved;
        window.SizeChanged -= WindowMoved;
        window = null;
    }

    private void WindowMoved(object? sender, EventArgs e) {
        // Closing first means any show goes through a fresh open, so the popup is placed again at
        // the box's new position.
        popup.IsOpen = false;
        UpdatePopup();
    }
}
