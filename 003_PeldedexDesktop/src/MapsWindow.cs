/*
 * Edits one server's ordered map list. The constructor parses the incoming value into _maps and
 * builds two columns: the play order on the left, and official-map checkboxes on the right, plus a
 * Workshop search area when Workshop is enabled. Each add, remove or move changes _maps first and
 * then goes through ChangeAsync, which redraws every view and reports the new list. Workshop
 * searches and link checks go through FindAsync, which also fills _workshopTitles so Describe can
 * show names instead of bare IDs. Official entries are stored as plain values, Workshop entries as
 * "workshop/" plus the item ID.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Peldedex.Core.Ipc;
using Peldedex.Core.Mods;
using Peldedex.Core.Packages;

namespace Peldedex.Desktop;

// The one place a game server's map list is built: its official maps, Workshop maps found through the
// service, and pasted links or IDs checked the same way. Every change is handed to the changed callback.
sealed class MapsWindow : Window
{
    readonly PeldedexServiceClient _client;
    readonly Guid _profileId;
    readonly string _settingName;
    readonly IReadOnlyList<GameAdapterSettingChoice> _official;
    readonly bool _workshop;
    readonly Func<string, string, Task> _changed;
    /// <summary>
    /// The play order itself; index 0 is the starting map. Every membership and removal check
    /// against it ignores case, so "Koth_X" and "koth_x" count as one map.
    /// </summary>
    readonly List<string> _maps;
    /// <summary>
    /// Titles learned from search and link results, keyed by Workshop ID with exact comparison.
    /// Entries are only added or overwritten, so a title stays known after its result row is gone.
    /// </summary>
    readonly Dictionary<string, string> _workshopTitles = new(StringComparer.Ordinal);
    readonly StackPanel _order = new();
    readonly TextBlock _orderHeading = new() { FontSize = 18, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4) };
    readonly TextBox _filter = new() { MinWidth = 220, MaxLength = 64, Padding = new Thickness(8, 6, 8, 6) };
    readonly StackPanel _officialList = new();
    readonly TextBox _workshopQuery = new() { MinWidth = 220, MaxLength = 100, Padding = new Thickness(8, 6, 8, 6) };
    readonly ComboBox _mode = new() { MinWidth = 190 };
    readonly ComboBox _sort = new() { MinWidth = 150 };
    readonly TextBox _link = new() { MinWidth = 300, MaxLength = 300, Padding = new Thickness(8, 6, 8, 6) };
    readonly StackPanel _results = new();
    readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };
    readonly ProgressBar _searching = new() { IsIndeterminate = true, Height = 6, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 4, 0, 4) };
    /// <summary>
    /// Links each shown result's ID to its Add button, so RenderResultButtons can refresh the Added
    /// state after any change without rebuilding the rows. It is cleared together with _results.
    /// </summary>
    readonly List<(string Id, Button Button)> _resultButtons = [];

    public MapsWindow(PeldedexServiceClient client, Guid profileId, string serverName, string settingName, string value, IReadOnlyList<GameAdapterSettingChoice> official, bool workshop, Func<string, string, Task> changed)
    {
        _client = client;
        _profileId = profileId;
        _settingName = settingName;
        _official = official;
        _workshop = workshop;
        _changed = changed;
        // A value that GameAdapterMapList rejects is dropped, so the window opens with an empty
        // play order instead of failing.
        _maps = GameAdapterMapList.IsValid(value) ? GameAdapterMapList.Items(value).ToList() : [];

        Title = serverName + " maps — Peldedex";
        Width = 1100;
        Height = 820;
        MinWidth = 760;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = Brush("BackgroundBrush");
        Foreground = Brush("TextBrush");
        UseLayoutRounding = true;
        PeldedexWindowChrome.Apply(this);

        // Each keystroke rebuilds the whole checkbox panel, so the ticks always come from _maps
        // and never from older controls.
        _filter.TextChanged += (_, _) => RenderOfficial();
        InputPlaceholder.SetText(_filter, "Find a map: koth, upward…");
        InputPlaceholder.SetText(_workshopQuery, "Search Workshop maps");
        InputPlaceholder.SetText(_link, "Paste a Workshop link or ID");
        _sort.Items.Add(new ComboBoxItem { Content = "Most popular", Tag = ModSearchSort.Popular });
        _sort.Items.Add(new ComboBoxItem { Content = "Trending", Tag = ModSearchSort.Trending });
        _sort.Items.Add(new ComboBoxItem { Content = "Recently updated", Tag = ModSearchSort.Updated });
        _sort.SelectedIndex = 0;
        // The null tag means no mode filter. FindAsync adds the service's tags only while this is
        // the sole entry, so the list is filled once, by the first successful search.
        _mode.Items.Add(new ComboBoxItem { Content = "All game modes", Tag = null });
        _mode.SelectedIndex = 0;
        // Enter runs the same action as the neighbouring button, but without MakeButton's
        // disable-while-running wrapper.
        _workshopQuery.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await SearchAsync(); };
        _link.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await AddLinkAsync(); };
        var orderPanel = Panel(_orderHeading,
            Muted("The server plays these in order and starts with the first. It moves to the next map when a round ends."),
            _order);

        var right = new StackPanel();
        right.Children.Add(Panel(Heading("Official maps"), ModsWindow.Row(_filter), _officialList));
        // The progress bar, the status line and the result list are placed only inside this panel.
        if (_workshop)
        {
            right.Children.Add(Panel(Heading("Workshop maps"),
                Muted("Added Workshop maps are downloaded by the server itself when it starts or before it changes to them. Players without the map get it when they join."),
                ModsWindow.Row(_workshopQuery, _mode, _sort, MakeButton("Search", "SecondaryButtonStyle", SearchAsync, "Searches Steam Workshop maps for this game through maps.example.")),
                ModsWindow.Row(_link, MakeButton("Add link", "SecondaryButtonStyle", AddLinkAsync, "Adds the Workshop map from a pasted link or ID after checking with Steam that it is for this game.")),
                _searching, _status, _results));
        }

        // After the fixed 14-unit gap, the rest of the width is shared 1 : 1.2. For example, 1000
        // spare units give the order column about 455 and the right side about 545.
        var grid = new Grid { Margin = new Thickness(18, 12, 18, 18) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
        var leftScroll = new ScrollViewer { Content = orderPanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var rightScroll = new ScrollViewer { Content = right, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetColumn(rightScroll, 2);
        grid.Children.Add(leftScroll);
        grid.Children.Add(rightScroll);
        Content = grid;
        RenderOrder();
        RenderOfficial();
        // When Workshop is enabled, a search with the default query, mode and sort runs once the
        // window has loaded, so results appear without the user asking.
        if (_workshop) Loaded += async (_, _) => await SearchAsync();
    }

    /// <summary>
    /// Callers change _maps before calling this. It redraws the order, the checkboxes and the Add
    /// buttons so all three agree, then awaits the callback with the list joined by single spaces.
    /// For example, ["koth_a", "workshop/123"] is sent as "koth_a workshop/123", along with the
    /// change phrase.
    /// </summary>
    async Task ChangeAsync(string change)
    {
        RenderOrder();
        RenderOfficial();
        RenderResultButtons();
        await _changed(string.Join(' ', _maps), change);
    }

    /// <summary>
    /// Non-Workshop entries are shown as their raw value. A Workshop entry with a known title shows
    /// as "Title (Workshop 123)", and one without shows as "Workshop map 123"; that is why
    /// FindAsync redraws the order after learning titles.
    /// </summary>
    string Describe(string map)
    {
        var id = GameAdapterMapList.WorkshopId(map);
        return id == null ? map : _workshopTitles.TryGetValue(id, out var title) ? $"{title} (Workshop {id})" : $"Workshop map {id}";
    }

    void RenderOrder()
    {
        _orderHeading.Text = _maps.Count == 1 ? "Play order · 1 map" : $"Play order · {_maps.Count} maps";
        _order.Children.Clear();
        for (var i = 0; i < _maps.Count; i++)
        {
            var map = _maps[i];
            // A for loop shares one variable i across all closures, so each row copies its own
            // index for the move handlers.
            var position = i;
            var name = new TextBlock { Text = Describe(map), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 300 };
            // Up is disabled on the first row, down on the last, and remove while only one map
            // remains. These match the guards in MoveAsync and RemoveAsync.
            var up = MakeIconButton("\uE70E", "Move " + map + " up", position > 0, async () => await MoveAsync(position, -1));
            var down = MakeIconButton("\uE70D", "Move " + map + " down", position < _maps.Count - 1, async () => await MoveAsync(position, 1));
            // Remove captures the map value rather than its position, and RemoveAsync drops every
            // case-insensitive match.
            var remove = MakeIconButton("\uE711", "Remove " + map, _maps.Count > 1, async () => await RemoveAsync(map));
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2), LastChildFill = true };
            // Up and down dock left in that order and remove docks right. The text stack is added
            // last, so LastChildFill gives it the middle.
            DockPanel.SetDock(up, Dock.Left);
            DockPanel.SetDock(down, Dock.Left);
            DockPanel.SetDock(remove, Dock.Right);
            row.Children.Add(up);
            row.Children.Add(down);
            row.Children.Add(remove);
            var text = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
            text.Children.Add(name);
            if (position == 0) text.Children.Add(Chip("Starting map", "AccentBrush"));
            if (GameAdapterMapList.WorkshopId(map) != null) text.Children.Add(Chip("Workshop", "BronzeBrush"));
            row.Children.Add(text);
            _order.Children.Add(row);
        }
    }

    void RenderOfficial()
    {
        _officialList.Children.Clear();
        // A blank filter shows every official map. Otherwise the value or the label may contain
        // the text, ignoring case; for example, "koth" matches a value like "koth_harvest"
        // whatever its label says.
        var filter = _filter.Text.Trim();
        var choices = _official.Where(choice => filter.Length == 0
            || choice.Value.Contains(filter, StringComparison.OrdinalIgnoreCase)
            || choice.Label.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (choices.Length == 0) _officialList.Children.Add(Muted("No official map matches."));
        var wrap = new WrapPanel();
        foreach (var choice in choices)
        {
            var on = _maps.Contains(choice.Value, StringComparer.OrdinalIgnoreCase);
            var box = new CheckBox { Content = choice.Label, IsChecked = on, Margin = new Thickness(0, 3, 14, 3), MinWidth = 190, ToolTip = _maps.Count == 1 && on ? "The list needs at least one map." : "Ticked maps play in the order on the left." };
            // Click fires after the box has toggled, so IsChecked already holds the new state. A
            // refused removal does not redraw the panel, so the tick is put back here; successful
            // changes rebuild the panel through ChangeAsync.
            box.Click += async (_, _) =>
            {
                if (box.IsChecked == true) await AddAsync(choice.Value);
                else if (!await RemoveAsync(choice.Value)) box.IsChecked = true;
            };
            wrap.Children.Add(box);
        }
        _officialList.Children.Add(wrap);
    }

    async Task<bool> AddAsync(string map, string? title = null)
    {
        // A map that is already listed counts as success but triggers no redraw or callback.
        if (_maps.Contains(map, StringComparer.OrdinalIgnoreCase)) return true;
        // The count cap of 64 is checked before the length check, so a full list gets the count
        // message.
        if (_maps.Count >= 64)
        {
            Status($"A server can have up to {64} maps. Remove one first.", "WarningBrush");
            return false;
        }
        // The list is tested with the new map appended before anything changes, using the same
        // validator as the constructor. _maps is untouched if the test fails.
        if (!GameAdapterMapList.IsValid(string.Join(' ', _maps.Append(map))))
        {
            Status("That map list would be too long. Remove a map first.", "WarningBrush");
            return false;
        }
        _maps.Add(map);
        await ChangeAsync("added " + (title ?? Describe(map)) + " to the list");
        return true;
    }

    async Task<bool> RemoveAsync(string map)
    {
        // The list may never shrink below one map. Returning false lets the checkbox handler
        // restore its tick.
        if (_maps.Count <= 1)
        {
            Status("The list needs at least one map: add another before removing this one.", "WarningBrush");
            return false;
        }
        var title = Describe(map);
        // Removes every entry equal to the value when case is ignored, not just the first.
        _maps.RemoveAll(item => string.Equals(item, map, StringComparison.OrdinalIgnoreCase));
        await ChangeAsync("removed " + title);
        return true;
    }

    /// <summary>
    /// Swaps the map with its neighbour and ignores steps past either end. If either index is 0,
    /// the new first map is announced by its raw value: ["a","b"] with index 1 and step -1 becomes
    /// ["b","a"] and "b is now the starting map". Otherwise the moved map, which now sits at
    /// target, is described.
    /// </summary>
    async Task MoveAsync(int index, int step)
    {
        var target = index + step;
        if (target < 0 || target >= _maps.Count) return;
        (_maps[index], _maps[target]) = (_maps[target], _maps[index]);
        await ChangeAsync(target == 0 || index == 0 ? _maps[0] + " is now the starting map" : "moved " + Describe(_maps[target]) + " in the list");
    }

    async Task SearchAsync()
    {
        // Sends the trimmed query, which may be empty, and the sort tag, falling back to Popular.
        // The mode tag is null for "All game modes".
        await FindAsync(new FindWorkshopMapsPayload(_profileId, _workshopQuery.Text.Trim(), ((ComboBoxItem)_sort.SelectedItem).Tag as ModSearchSort? ?? ModSearchSort.Popular, ((ComboBoxItem)_mode.SelectedItem).Tag as string), "Searching Workshop maps…");
    }

    async Task AddLinkAsync()
    {
        var link = _link.Text.Trim();
        if (link.Length == 0)
        {
            Status("Paste a Workshop map's link or ID first.", "WarningBrush");
            return;
        }
        // A link check sends an empty query, the default sort, no mode and the pasted text as the
        // reference. FindAsync then leaves the current result list as it is.
        var result = await FindAsync(new FindWorkshopMapsPayload(_profileId, string.Empty, default(ModSearchSort), null, link), "Checking the map with Steam…");
        // Only an answer with exactly one item is added; zero or several items keep the pasted
        // text. A map that is already listed also counts, so the box is cleared and "Added" is
        // shown again.
        if (result?.Items is { Count: 1 } items && await AddAsync("workshop/" + items[0].Id, items[0].Title))
        {
            _link.Text = string.Empty;
            Status("Added " + items[0].Title + " to the list.", "GoodBrush");
        }
    }

    /// <summary>
    /// Shows the busy bar and the working message, then returns the service's answer, or null after
    /// showing the error message. The finally hides the bar on both paths.
    /// </summary>
    async Task<WorkshopMapSearchResult?> FindAsync(FindWorkshopMapsPayload payload, string working)
    {
        _searching.Visibility = Visibility.Visible;
        Status(working, "MutedBrush");
        try
        {
            var result = await _client.SendAsync<FindWorkshopMapsPayload, WorkshopMapSearchResult>(PipeOperation.FindWorkshopMaps, payload);
            if (_mode.Items.Count == 1)
                foreach (var tag in result.Tags) _mode.Items.Add(new ComboBoxItem { Content = tag, Tag = tag });
            foreach (var item in result.Items) _workshopTitles[item.Id] = item.Title;
            // Reference lookups leave the result list alone. The order is always redrawn so newly
            // learned titles replace "Workshop map <id>".
            if (payload.Reference == null) RenderResults(result.Items);
            RenderOrder();
            // For a reference lookup the status is cleared, which collapses it, so AddLinkAsync
            // can set its own message.
            Status(payload.Reference != null ? string.Empty : result.Items.Count == 0 ? "No Workshop maps match." : $"{result.Items.Count} Workshop maps.", "MutedBrush");
            return result;
        }
        catch (Exception exception) { Status(exception.Message, "BadBrush"); return null; }
        finally { _searching.Visibility = Visibility.Collapsed; }
    }

    void RenderResults(IReadOnlyList<WorkshopMapItem> items)
    {
        _results.Children.Clear();
        _resultButtons.Clear();
        foreach (var item in items)
        {
            // The foreach variable is new on each pass, so each Add handler keeps its own map and
            // title.
            var map = "workshop/" + item.Id;
            var add = new Button { Style = (Style)FindResource("SmallButtonStyle"), MinWidth = 80 };
            AutomationProperties.SetName(add, "Add " + item.Title + " to the list");
            add.Click += async (_, _) => await AddAsync(map, item.Title);
            _resultButtons.Add((item.Id, add));
            var text = new StackPanel { Margin = new Thickness(8, 0, 0, 0) };
            text.Children.Add(new TextBlock { Text = item.Title, FontWeight = FontWeights.Bold, TextTrimming = TextTrimming.CharacterEllipsis });
            // The date is shown in local time as yyyy-MM-dd with the invariant culture, and left
            // out when the service gives none.
            string detail = "Workshop " + item.Id + (item.UpdatedAtUtc is { } updated ? " · updated " + updated.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : string.Empty);
            text.Children.Add(Muted(detail));
            var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            DockPanel.SetDock(add, Dock.Right);
            row.Children.Add(add);
            row.Children.Add(text);
            _results.Children.Add(row);
        }
        RenderResultButtons();
    }

    void RenderResultButtons()
    {
        // Marks each result already in the list as Added and disables its button. It runs after
        // each rendering of results and after every list change.
        foreach (var (id, add) in _resultButtons)
        {
            var added = _maps.Contains("workshop/" + id, StringComparer.OrdinalIgnoreCase);
            add.Content = added ? "Added" : "Add";
            add.IsEnabled = !added;
            add.ToolTip = added ? "This map is in the list." : "Adds this map at the end of the play order.";
        }
    }

    /// <summary>
    /// Empty text also collapses the status line, so no empty gap is left.
    /// </summary>
    void Status(string text, string brush) { _status.Text = text; _status.Foreground = Brush(brush); _status.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible; }
    Brush Brush(string key) => (Brush)FindResource(key);

    TextBlock Heading(string text) => new() { Text = text, FontSize = 18, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 4, 12, 6) };

    TextBlock Muted(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = Brush("MutedBrush"), Margin = new Thickness(0, 2, 0, 4) };

    Border Chip(string text, string brush) => new()
    {
        Child = new TextBlock { Text = text, FontSize = 11, Foreground = Brush(brush) },
        BorderBrush = Brush(brush), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
        Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
    };

    Border Panel(params UIElement[] children)
    {
        var stack = new StackPanel();
        foreach (var child in children) stack.Children.Add(child);
        return new Border { Child = stack, Background = Brush("PanelBrush"), BorderBrush = Brush("LineBrush"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(14), Margin = new Thickness(0, 0, 0, 12) };
    }

    Button MakeIconButton(string glyph, string name, bool enabled, Func<Task> action)
    {
        // Unlike MakeButton, these buttons stay enabled while their action runs; each list change
        // rebuilds them anyway.
        var button = new Button { Content = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), Style = (Style)FindResource("SmallButtonStyle"), Width = 30, Height = 30, Padding = new Thickness(0), Margin = new Thickness(0, 0, 4, 0), IsEnabled = enabled, ToolTip = name };
        AutomationProperties.SetName(button, name);
        button.Click += async (_, _) => await action();
        return button;
    }

    Button MakeButton(string text, string style, Func<Task> action, string tooltip)
    {
        var button = new Button { Content = text, Style = (Style)FindResource(style), ToolTip = tooltip };
        button.Click += async (_, _) =>
        {
            // The button is disabled while its action runs, and the finally re-enables it even if
            // the action throws.
            button.IsEnabled = false;
            try { await action(); }
            finally { button.IsEnabled = true; }
        };
        return button;
    }
}
