/*
 * Keeps SteamCMD console text boxes in step with SteamConsoleViewModel. Load, visibility and
 * data-context events attach a box under its activity key. A one-second background dispatcher
 * timer asks the model which keys are due, and each finished refresh repaints every box held for
 * that key. Several boxes can share one console. Painting counts pending programmatic text
 * changes, so the scroll events they cause are not saved as the user's position.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Peldedex.Core.Ipc;

namespace Peldedex.Desktop;

/// <summary>
/// Owns the timer and text boxes that keep SteamCMD consoles fresh. The timer ticks every second, but
/// a console is only asked for again while one of its boxes is visible and it can still change, or
/// when a probe is pending.
/// </summary>
internal sealed class SteamConsoleController
{
    readonly SteamConsoleViewModel _model;
    readonly OperationsCenterViewModel _operations;
    readonly Dispatcher _dispatcher;
    DispatcherTimer? _timer;
    readonly Dictionary<string, List<TextBox>> _boxes = new(StringComparer.Ordinal);

    public SteamConsoleController(SteamConsoleViewModel model, OperationsCenterViewModel operations, Dispatcher dispatcher)
    {
        _model = model;
        _operations = operations;
        _dispatcher = dispatcher;
        EnsureTimer();
    }

    public SteamConsoleViewModel Model => _model;

    void EnsureTimer()
    {
        if (_timer is not null)
            return;
        _timer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _timer.Tick += (_, _) => Refresh();
        _timer.Start();
    }

    /// <summary>Attaches a console once its visual is alive, then asks the Service.</summary>
    public void BoxLoaded(object? sender)
    {
        if (sender is TextBox textBox)
            Attach(textBox);
    }

    public void BoxVisibilityChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is TextBox textBox && e.NewValue is true)
            Attach(textBox);
    }

    public void BoxDataContextChanged(object? sender)
    {
        if (sender is TextBox textBox)
            Attach(textBox);
    }

    void Attach(TextBox textBox)
    {
        var key = SteamConsoleViewModel.Key(textBox.DataContext);
        // Dropping the box from every other key first handles a box whose DataContext moved to
        // another activity. A box with an empty key ends up held under no key.
        foreach (var (id, held) in _boxes)
            if (id != key)
                held.Remove(textBox);
        if (key.Length == 0)
            return;
        var console = _model.For(key);
        var boxes = BoxesFor(key);
        if (!boxes.Contains(textBox))
            boxes.Add(textBox);
        // A console with no answer yet is marked as a probe, so Tick reports it due even while
        // none of its boxes is visible.
        console.Probe |= !console.Loaded;
        Paint(console, textBox);
        EnsureTimer();
        // Refreshing at once means a newly shown console does not wait up to a second for the next
        // tick.
        Refresh();
    }

    List<TextBox> BoxesFor(string key)
    {
        if (!_boxes.TryGetValue(key, out var boxes))
            _boxes[key] = boxes = [];
        return boxes;
    }

    public void BoxUnloaded(object? sender)
    {
        if (sender is not TextBox textBox)
            return;
        foreach (var boxes in _boxes.Values)
            boxes.Remove(textBox);
    }

    public void BoxScrolled(object? sender, ScrollChangedEventArgs e)
    {
        // Only pure scroll movement is recorded. Changes in extent or viewport height come with
        // new text or resizing and are skipped.
        if (sender is not TextBox textBox || e.ExtentHeightChange != 0 || e.ViewportHeightChange != 0)
            return;
        var key = SteamConsoleViewModel.Key(textBox.DataContext);
        if (key.Length == 0 || !_model.Consoles.TryGetValue(key, out var console) || console.Painting != 0)
            return;
        console.Offset = e.VerticalOffset;
        // A position within 4 units of the bottom counts as following the tail. For example,
        // offset 196 plus viewport 100 against extent 300 gives 296 ≥ 296, so new text keeps
        // scrolling to the end.
        console.FollowTail = e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - 4;
    }

    void Refresh()
    {
        var due = _model.Tick(
            key => _boxes.TryGetValue(key, out var boxes) && boxes.Count > 0,
            key => _boxes.TryGetValue(key, out var boxes) && boxes.Any(box => box.IsVisible));
        // Lists for keys the model has dropped are removed only once empty. ToArray lets the
        // dictionary change during the loop.
        foreach (var key in _boxes.Keys.Where(key => !_model.Consoles.ContainsKey(key)).ToArray())
            if (_boxes[key].Count == 0)
                _boxes.Remove(key);
        foreach (var key in due)
            _ = RefreshAsync(key);
    }

    async Task RefreshAsync(string key)
    {
        try
        {
            await _model.RefreshAsync(key);
        }
        finally
        {
            // The repaint runs in finally, so a failure message produced by Text reaches the boxes
            // too.
            var console = _model.For(key);
            foreach (var textBox in BoxesFor(key).ToArray())
                Paint(console, textBox);
        }
    }

    void Paint(SteamConsoleViewModel.Console console, TextBox textBox)
    {
        var text = SteamConsoleViewModel.Text(console);
        // Leaving identical text alone avoids resetting the box's scroll position on every
        // refresh.
        if (string.Equals(textBox.Text, text, StringComparison.Ordinal))
            return;
        console.Painting++;
        textBox.Text = text;
        // Scrolling is deferred to Loaded priority so it runs after the new text is laid out.
        // Painting is decremented only there, so BoxScrolled ignores scroll events raised in
        // between.
        _dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            console.Painting--;
            if (console.FollowTail)
                textBox.ScrollToEnd();
            else
                textBox.ScrollToVerticalOffset(console.Offset);
        });
    }
}
