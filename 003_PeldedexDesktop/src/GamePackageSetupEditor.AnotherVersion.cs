/*
 * Builds a WPF form inside the given panel from a list of package setup fields, creating one
 * editor per field: a check box for Boolean fields, a fixed combo box for choice-only fields, and
 * a text box otherwise. Every edit triggers a refresh that reads all current values, enables or
 * dims each field's container by GamePackageSetupFieldRules.IsActive, and raises Changed.
 * ReadAndValidate returns values only for active fields and throws InvalidOperationException with
 * a user-facing message at the first invalid one. Fields with a port span get a hidden warning
 * line that SetPortIssues fills in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Peldedex.Core.ManagedPorts;
using Peldedex.Core.Packages;

namespace Peldedex.Desktop;

sealed class GamePackageSetupEditor
{
    readonly Panel _panel;
    /// <summary>
    /// Holds the input control per field id, matched case-insensitively; this map is what
    /// ReadRawSetupValues reads.
    /// </summary>
    readonly Dictionary<string, FrameworkElement> _setupEditors;
    /// <summary>
    /// Holds the StackPanel wrapping each field's label, editor and warning, so that enabling or
    /// dimming affects the whole group.
    /// </summary>
    readonly Dictionary<string, FrameworkElement> _setupFieldContainers;
    /// <summary>
    /// Uses ordinal keys, unlike the other maps, which matches the exact == comparison
    /// SetPortIssues uses against issue.FieldId.
    /// </summary>
    readonly Dictionary<string, TextBlock> _portErrors;
    /// <summary>
    /// Also keeps fields that got no editor, such as the skipped firewall field, since
    /// ReadRawSetupValues looks definitions up here.
    /// </summary>
    IReadOnlyList<GamePackageSetupField> _setupFields;

    public GamePackageSetupEditor(Panel panel)
    {
        _panel = panel;
        _setupEditors = new Dictionary<string, FrameworkElement>(StringComparer.OrdinalIgnoreCase);
        _setupFieldContainers = new Dictionary<string, FrameworkElement>(StringComparer.OrdinalIgnoreCase);
        _portErrors = new Dictionary<string, TextBlock>(StringComparer.Ordinal);
        _setupFields = Array.Empty<GamePackageSetupField>();
    }

    internal IReadOnlyDictionary<string, FrameworkElement> Editors => _setupEditors;

    /// <summary>
    /// Built anew on each access, so callers get a snapshot of the controls at that moment.
    /// </summary>
    internal IReadOnlyDictionary<string, string> RawValues => ReadRawSetupValues();

    internal event Action? Changed;

    internal void Clear()
    {
        _panel.Children.Clear();
        _setupEditors.Clear();
        _setupFieldContainers.Clear();
        _portErrors.Clear();
        _setupFields = Array.Empty<GamePackageSetupField>();
    }

    internal void Build(IReadOnlyList<GamePackageSetupField> fields)
    {
        _panel.Children.Clear();
        _setupEditors.Clear();
        _setupFieldContainers.Clear();
        _portErrors.Clear();
        _setupFields = fields;
        foreach (var field in fields)
        {
            // This field gets no editor or container, so it never appears in RawValues, and
            // ReadAndValidate skips it because its TryGetValue fails.
            if (string.Equals(field.Id, "allow-public-firewall", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var panel = new StackPanel();
            FrameworkElement editor;
            if (field.Kind == GamePackageSetupFieldKind.Boolean)
            {
                var checkBox = new CheckBox
                {
                    Content = field.DisplayName,
                    IsChecked = bool.TryParse(field.DefaultValue, out var value) && value,
                    ToolTip = field.HelpText,
                    Margin = new Thickness(0, 7, 0, 5)
                };
                editor = checkBox;
                panel.Children.Add(checkBox);
                // WPF raises Checked and Unchecked separately, so both are needed to refresh on
                // every toggle.
                checkBox.Checked += (_, _) => RefreshConditionalSetupFields();
                checkBox.Unchecked += (_, _) => RefreshConditionalSetupFields();
            }
            else if (field.ChoicesOnly)
            {
                var label = new Label
                {
                    Content = field.DisplayName,
                    ToolTip = field.HelpText,
                    Margin = new Thickness(0, 7, 0, 5)
                };
                var choices = field.Choices ?? Array.Empty<GameAdapterSettingChoice>();
                var comboBox = new ComboBox
                {
                    ItemsSource = choices,
                    DisplayMemberPath = nameof(GameAdapterSettingChoice.Label),
                    SelectedValuePath = nameof(GameAdapterSettingChoice.Value),
                    IsEditable = false,
                    IsEnabled = !field.IsReadOnly && choices.Count > 0,
                    ToolTip = BuildFieldToolTip(field)
                };
                // The default is preselected only when it exactly matches a choice value;
                // otherwise nothing is selected and the raw value is an empty string.
                if (choices.Any(choice => choice.Value == field.DefaultValue))
                {
                    comboBox.SelectedValue = field.DefaultValue;
                }

                editor = comboBox;
                panel.Children.Add(label);
                panel.Children.Add(comboBox);
                comboBox.SelectionChanged += (_, _) => RefreshConditionalSetupFields();
            }
            else
            {
                var label = new Label
                {
                    Content = field.DisplayName,
                    ToolTip = field.HelpText,
                    Margin = new Thickness(0, 7, 0, 5)
                };
                var textBox = new TextBox { Text = field.DefaultValue, IsReadOnly = field.IsReadOnly, ToolTip = BuildFieldToolTip(field) };
                editor = textBox;
                panel.Children.Add(label);
                panel.Children.Add(textBox);
                textBox.TextChanged += (_, _) => RefreshConditionalSetupFields();
            }

            if (field.PortSpan is not null)
            {
                var error = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 4, 0, 0),
                    Foreground = _panel.TryFindResource("WarningBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.OrangeRed,
                    Visibility = Visibility.Collapsed
                };
                _portErrors.Add(field.Id, error);
                panel.Children.Add(error);
            }

            // Dictionary.Add throws on a duplicate id, including ids that differ only in case.
            _setupEditors.Add(field.Id, editor);
            _setupFieldContainers.Add(field.Id, panel);
            _panel.Children.Add(panel);
        }

        // Initial values were set before the handlers were attached, so this is the first refresh;
        // it applies active states and raises Changed once.
        RefreshConditionalSetupFields();
    }

    internal void SetPortIssues(IReadOnlyList<GameSetupPortIssue> issues)
    {
        foreach (var (id, text) in _portErrors)
        {
            // Joins all messages for this field with spaces; issues for unknown ids are ignored,
            // and no matching issues hides the line.
            text.Text = string.Join(" ", issues.Where(issue => issue.FieldId == id).Select(issue => issue.Message));
            text.Visibility = text.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    IReadOnlyDictionary<string, string> ReadRawSetupValues() => _setupEditors.ToDictionary(
        pair => pair.Key,
        pair =>
        {
            // Single always finds one match because every editor key was taken from a field id.
            var field = _setupFields.Single(candidate => candidate.Id == pair.Key);
            // Read-only fields report their default, not the control's content.
            if (field is { IsReadOnly: true })
            {
                return field.DefaultValue;
            }

            // Produces lowercase "true"/"false", trimmed text, or an empty string when nothing is
            // selected.
            return pair.Value switch
            {
                CheckBox checkBox => checkBox.IsChecked == true ? "true" : "false",
                TextBox textBox => textBox.Text.Trim(),
                ComboBox comboBox => comboBox.SelectedValue as string ?? string.Empty,
                _ => throw new InvalidOperationException("The package setup editor is not supported.")
            };
        },
        StringComparer.OrdinalIgnoreCase);

    void RefreshConditionalSetupFields()
    {
        var rawValues = ReadRawSetupValues();
        foreach (var field in _setupFields)
        {
            if (_setupFieldContainers.TryGetValue(field.Id, out var container))
            {
                // IsActive receives the full value map, so one field's current value can switch
                // another on or off.
                var active = GamePackageSetupFieldRules.IsActive(field, rawValues);
                container.IsEnabled = active;
                container.Opacity = active ? 1 : 0.5;
            }
        }

        Changed?.Invoke();
    }

    /// <summary>
    /// The fields passed in are checked against the built editors; fields with no editor are
    /// skipped.
    /// </summary>
    internal IReadOnlyDictionary<string, string> ReadAndValidate(IReadOnlyList<GamePackageSetupField> fields)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var rawValues = ReadRawSetupValues();
        foreach (var field in fields)
        {
            if (!rawValues.TryGetValue(field.Id, out var value)
                || !GamePackageSetupFieldRules.IsActive(field, rawValues))
            {
                continue;
            }

            // A null choice list fails this check as well.
            if (field.ChoicesOnly && !(field.Choices?.Any(choice => choice.Value == value) ?? false))
            {
                throw new InvalidOperationException("Select an existing " + field.DisplayName + " before adding the server.");
            }

            // Requires the literal "true", which is exactly what a checked box yields.
            if (field.RequiresExplicitAcceptance && value != "true")
            {
                throw new InvalidOperationException("Explicit acceptance is required for " + field.DisplayName + ".");
            }

            if (field.Kind == GamePackageSetupFieldKind.Integer)
            {
                // NumberStyles.None rejects signs, spaces and separators, so "-5" and "1,000"
                // fail; with bounds 1 and 65535, "70000" throws "... must be a whole number from 1
                // through 65535."
                if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var number)
                    || field.Minimum is { } minimum && number < minimum
                    || field.Maximum is { } maximum && number > maximum)
                {
                    throw new InvalidOperationException(field.DisplayName + " must be a whole number" + FormatRange(field) + ".");
                }
            }
            else if (field.Kind == GamePackageSetupFieldKind.Text)
            {
                // Bounds apply to the length of the trimmed text, and any control character such
                // as a tab fails; with bounds 3 and 16 the message reads "... must contain from 3
                // through 16 non-control characters."
                if ((field.Minimum is { } minimum && value.Length < minimum)
                    || (field.Maximum is { } maximum && value.Length > maximum)
                    || value.Any(char.IsControl))
                {
                    throw new InvalidOperationException(field.DisplayName + " must contain" + FormatRange(field) + " non-control characters.");
                }
            }

            // Only active fields that passed every check reach the result.
            values.Add(field.Id, value);
        }

        return values;
    }

    static string BuildFieldToolTip(GamePackageSetupField field)
    {
        var base_ = field.HelpText;
        // FormatRange's leading space is trimmed here, so bounds 1 and 10 give " Accepted range:
        // from 1 through 10."
        var range = field.Minimum is null && field.Maximum is null ? "" : " Accepted range: " + FormatRange(field).Trim() + ".";
        return base_ + range;
    }

    /// <summary>
    /// The leading space lets the text be appended mid-sentence; with no bounds it is empty, giving
    /// "must be a whole number."
    /// </summary>
    static string FormatRange(GamePackageSetupField field) => field switch
    {
        { Minimum: not null, Maximum: not null } => $" from {field.Minimum} through {field.Maximum}",
        { Minimum: not null } => $" of at least {field.Minimum}",
        { Maximum: not null } => $" of at most {field.Maximum}",
        _ => string.Empty
    };
}
