using System.Windows;
using System.Windows.Controls;
using Peldedex.Core.Packages;

namespace Peldedex.Desktop;

/// <summary>
/// Picks the maps of a multi-select map setting: the game's own maps as check boxes and, where
/// the game loads Workshop maps, Workshop items by id. The caller saves SelectedValue once the
/// dialog returns true.
/// </summary>
public partial class MapListWindow : Window
{
    private readonly IReadOnlyList<string> _before;
    private readonly Func<string> _currentValue;
    private readonly List<CheckBox> _boxes = [];

    internal MapListWindow(
        IReadOnlyList<GameAdapterSettingChoice> choices,
        IReadOnlyList<string> selected,
        string settingName,
        string packageName,
        uint? workshopMapsAppId,
        Func<string> currentValue)
    {
        InitializeComponent();
        _before = selected;
        _currentValue = currentValue;
        Title = $"{settingName} — {packageName}";
        HeadingText.Text = $"{settingName} ({packageName})";
        foreach (var choice in choices)
        {
            AddBox(choice.Value, choice.Label, selected.Contains(choice.Value, StringComparer.OrdinalIgnoreCase));
        }
        // Items already chosen that the game does not list, such as Workshop maps, stay listed.
        foreach (var item in selected.Where(item => choices.All(choice =>
                     !string.Equals(choice.Value, item, StringComparison.OrdinalIgnoreCase))))
        {
            AddBox(item, item, true);
        }
        WorkshopPanel.Visibility = workshopMapsAppId is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>The chosen maps in list order, space-separated as the setting stores them.</summary>
    internal string SelectedValue { get; private set; } = string.Empty;

    /// <summary>What changed against the value the setting held, for the caller's feedback.</summary>
    internal string ChangeSummary { get; private set; } = string.Empty;

    /// <summary>An invalid or empty stored value opens with nothing chosen.</summary>
    internal static IReadOnlyList<string> Parse(string? value) =>
        GameAdapterMapList.IsValid(value) ? GameAdapterMapList.Items(value!) : [];

    private void AddBox(string value, string label, bool isChecked)
    {
        var box = new CheckBox { Content = label, Tag = value, IsChecked = isChecked, Margin = new Thickness(0, 2, 0, 2) };
        _boxes.Add(box);
        MapsPanel.Children.Add(box);
    }

    private void AddWorkshopButton_Click(object sender, RoutedEventArgs e)
    {
        var id = WorkshopIdBox.Text.Trim();
        var item = id.StartsWith(GameAdapterMapList.WorkshopPrefix, StringComparison.Ordinal)
            ? id
            : GameAdapterMapList.WorkshopPrefix + id;
        if (!GameAdapterMapList.IsItem(item))
        {
            ProblemText.Text = "A Workshop map id is a number, such as 123456789.";
            return;
        }
        if (_boxes.All(box => !string.Equals((string)box.Tag, item, StringComparison.OrdinalIgnoreCase)))
        {
            AddBox(item, item, true);
        }
        WorkshopIdBox.Clear();
        ProblemText.Text = string.Empty;
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        var chosen = _boxes.Where(box => box.IsChecked == true).Select(box => (string)box.Tag).ToArray();
        var value = string.Join(' ', chosen);
        if (!GameAdapterMapList.IsValid(value))
        {
            ProblemText.Text = chosen.Length == 0
                ? "Choose at least one map."
                : $"Choose at most {GameAdapterMapList.MaximumItems} maps.";
            return;
        }
        var held = Parse(_currentValue());
        var before = held.Count > 0 ? held : _before;
        var added = chosen.Except(before, StringComparer.OrdinalIgnoreCase).ToArray();
        var removed = before.Except(chosen, StringComparer.OrdinalIgnoreCase).ToArray();
        SelectedValue = value;
        ChangeSummary = string.Join("; ", new[]
        {
            added.Length == 0 ? null : "added " + string.Join(", ", added),
            removed.Length == 0 ? null : "removed " + string.Join(", ", removed),
        }.Where(part => part is not null)) is { Length: > 0 } summary ? summary : "unchanged";
        DialogResult = true;
    }
}
