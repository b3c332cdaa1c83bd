/*
 * Builds WPF input controls for a list of package setup fields inside a given panel, then reads,
 * checks and validates what the user enters. Build must run first: it wipes earlier state and
 * makes a checkbox, dropdown or text box for each field. Every edit is wired to
 * RefreshConditionalSetupFields, which re-reads all editors, enables or dims each field by
 * GamePackageSetupFieldRules.IsActive, recomputes the problem text under each text box and raises
 * Changed. The editor and container dictionaries, keyed by field id ignoring case, are shared by
 * all these steps, along with the current fields and port issues. ReadAndValidate throws on the
 * first bad active field; otherwise it returns the values of the active fields.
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

/// <summary>
/// Build and Clear empty the whole panel, including any children placed there by other code.
/// </summary>
internal sealed class GamePackageSetupEditor(Panel panel)
{
    private readonly Panel _panel = panel;
    private readonly Dictionary<string, FrameworkElement> _setupEditors = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, FrameworkElement> _setupFieldContainers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Only text-box fields get a problem box, so checkboxes and dropdowns never count toward
    /// ProblemCount or ProblemFor.
    /// </summary>
    private readonly Dictionary<string, FieldProblemBox> _problemBoxes = new(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyList<GameSetupPortIssue> _portIssues = [];
    private IReadOnlyList<GamePackageSetupField> _setupFields = [];
    internal IReadOnlyDictionary<string, FrameworkElement> Editors => _setupEditors;
    internal event Action? Changed;
    /// <summary>
    /// Computed again from the live controls on each read.
    /// </summary>
    internal IReadOnlyDictionary<string, string?> RawValues => ReadRawSetupValues();

    internal void Clear()
    {
        _panel.Children.Clear();
        _setupEditors.Clear();
        _setupFieldContainers.Clear();
        _problemBoxes.Clear();
        _portIssues = [];
        _setupFields = [];
    }

    /// <summary>
    /// RefreshProblems sets read-only and inactive fields to null, so only editable active fields
    /// with a current problem are counted.
    /// </summary>
    internal int ProblemCount => _problemBoxes.Values.Count(static box => box.Problem is not null);

    /// <summary>Explanation under a setup field, or null when there is none.</summary>
    internal string? ProblemFor(string fieldId) =>
        _problemBoxes.TryGetValue(fieldId, out var box) ? box.Problem : null;

    internal void Build(IReadOnlyList<GamePackageSetupField> fields)
    {
        _panel.Children.Clear();
        _setupEditors.Clear();
        _setupFieldContainers.Clear();
        _problemBoxes.Clear();
        _portIssues = [];
        _setupFields = fields;
        foreach (var field in fields)
        {
            // This field gets no editor, so it is missing from RawValues and ReadAndValidate skips
            // it.
            if (string.Equals(field.Id, "allow-public-firewall", StringComparison.OrdinalIgnoreCase))
                continue;
            var container = new StackPanel();
            FrameworkElement editor;
            if (field.Kind == GamePackageSetupFieldKind.Boolean)
            {
                var checkBox = new CheckBox
                {
                    Content = field.DisplayName,
                    IsChecked = bool.TryParse(field.DefaultValue, out var isChecked) && isChecked,
                    ToolTip = field.HelpText,
                    Margin = new Thickness(0, 7, 0, 5)
                };
                editor = checkBox;
                container.Children.Add(checkBox);
                checkBox.Checked += (_, _) => RefreshConditionalSetupFields();
                checkBox.Unchecked += (_, _) => RefreshConditionalSetupFields();
            }
            else if (field.ChoicesOnly)
            {
                var choices = field.Choices ?? System.Array.Empty<GameAdapterSettingChoice>();
                var comboBox = new ComboBox
                {
                    ItemsSource = choices,
                    DisplayMemberPath = nameof(GameAdapterSettingChoice.Label),
                    SelectedValuePath = nameof(GameAdapterSettingChoice.Value),
                    IsEditable = false,
                    IsEnabled = !field.IsReadOnly && choices.Count > 0,
                    ToolTip = BuildFieldToolTip(field)
                };
                // Preselected only when a choice Value exactly equals DefaultValue; otherwise
                // nothing is selected and the field reads as an empty string.
                if (choices.Any(choice => choice.Value == field.DefaultValue))
                    comboBox.SelectedValue = field.DefaultValue;
                var label = new Label
                {
                    Content = field.DisplayName,
                    ToolTip = field.HelpText,
                    Margin = new Thickness(0, 7, 0, 5)
                };
                container.Children.Add(label);
                editor = comboBox;
                container.Children.Add(comboBox);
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
                var textBox = new TextBox
                {
                    Text = field.DefaultValue,
                    IsReadOnly = field.IsReadOnly,
                    ToolTip = BuildFieldToolTip(field)
                };
                editor = textBox;
                // A length limit is passed only for editable Text fields; Integer and read-only
                // fields get null. The wrapped element, not the bare text box, is what gets added
                // to the container.
                _problemBoxes.Add(field.Id, FieldProblemBox.Wrap(
                    textBox,
                    field.Kind == GamePackageSetupFieldKind.Text && !field.IsReadOnly
                        ? field.Maximum
                        : null));
                // Whole numbers are typed with the number keys.
                if (field.Kind == GamePackageSetupFieldKind.Integer)
                    DigitsOnlyInput.Attach(textBox);
                container.Children.Add(label);
                container.Children.Add(_problemBoxes[field.Id].Element);
                // Each keystroke reruns the full refresh over every field.
                textBox.TextChanged += (_, _) => RefreshConditionalSetupFields();
            }
            // Ids are compared ignoring case, so two fields whose ids differ only in case make
            // Build throw here, or at the earlier problem-box Add.
            _setupEditors.Add(field.Id, editor);
            _setupFieldContainers.Add(field.Id, container);
            _panel.Children.Add(container);
        }
        // Sets the starting enabled state and problem text from the defaults, and raises Changed
        // once.
        RefreshConditionalSetupFields();
    }

    internal void SetPortIssues(IReadOnlyList<GameSetupPortIssue> issues)
    {
        _portIssues = issues;
        // Re-runs the problem check against the current values so the new messages show at once.
        RefreshProblems(ReadRawSetupValues());
    }

    private void RefreshProblems(IReadOnlyDictionary<string, string?> values)
    {
        foreach (var field in _setupFields)
        {
            if (!_problemBoxes.TryGetValue(field.Id, out var box))
                continue;
            string? problem = null;
            // Read-only and inactive fields have any problem cleared.
            if (!field.IsReadOnly
                && GamePackageSetupFieldRules.IsActive(field, values))
            {
                var portIssue = string.Join(" ",
                    _portIssues.Where(issue => string.Equals(issue.FieldId, field.Id, StringComparison.OrdinalIgnoreCase))
                               .Select(issue => issue.Message));
                // A field's own problem takes precedence; port messages show only when Find
                // returns null. Several messages for one field are joined with spaces, so "A" and
                // "B" become "A B".
                problem = values.TryGetValue(field.Id, out var value)
                    ? GamePackageSetupFieldProblems.Find(field, value ?? string.Empty)
                    : null;
                if (problem is null && portIssue.Length > 0)
                    problem = portIssue;
            }
            box.SetProblem(problem);
        }
    }

    /// <summary>
    /// Read-only fields report DefaultValue whatever their control shows. Text is trimmed, and a
    /// dropdown with no selection gives an empty string. Single needs exactly one field whose id
    /// matches exactly.
    /// </summary>
    private IReadOnlyDictionary<string, string?> ReadRawSetupValues() => _setupEditors.ToDictionary(pair => pair.Key, pair =>
    {
        var field = _setupFields.Single(candidate => candidate.Id == pair.Key);
        if (field.IsReadOnly)
            return field.DefaultValue;
        return pair.Value switch
        {
            CheckBox checkBox => checkBox.IsChecked.GetValueOrDefault() ? "true" : "false",
            TextBox textBox => textBox.Text.Trim(),
            ComboBox comboBox => comboBox.SelectedValue as string ?? string.Empty,
            _ => throw new InvalidOperationException("The package setup editor is not supported.")
        };
    }, StringComparer.OrdinalIgnoreCase);

    private void RefreshConditionalSetupFields()
    {
        var values = ReadRawSetupValues();
        foreach (var field in _setupFields)
        {
            if (!_setupFieldContainers.TryGetValue(field.Id, out var container))
                continue;
            var active = GamePackageSetupFieldRules.IsActive(field, values);
            container.IsEnabled = active;
            // Inactive fields are greyed to half opacity and disabled, but they still appear in
            // the values read.
            container.Opacity = active ? 1 : 0.5;
        }
        RefreshProblems(values);
        // Raised after the problems are refreshed, so handlers already see the updated
        // ProblemCount.
        Changed?.Invoke();
    }

    /// <summary>
    /// Fields with no editor, or ones inactive under the current values, are skipped and left out
    /// of the result.
    /// </summary>
    internal IReadOnlyDictionary<string, string> ReadAndValidate(IReadOnlyList<GamePackageSetupField> fields)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var rawValues = ReadRawSetupValues();
        foreach (var field in fields)
        {
            if (!rawValues.TryGetValue(field.Id, out var rawValue) || !GamePackageSetupFieldRules.IsActive(field, rawValues))
                continue;
            var value = rawValue!;
            // A null Choices list counts as no match, so a choices-only field without choices
            // always throws here.
            if (field.ChoicesOnly && !(field.Choices?.Any(choice => choice.Value == value) ?? false))
                throw new InvalidOperationException($"Select an existing {field.DisplayName} before adding the server.");
            // Needs the exact string "true", which a ticked checkbox produces.
            if (field.RequiresExplicitAcceptance && value != "true")
                throw new InvalidOperationException($"Explicit acceptance is required for {field.DisplayName}.");
            if (field.Kind == GamePackageSetupFieldKind.Integer)
            {
                // NumberStyles.None rejects signs, spaces and separators, so "-5" and "1,000"
                // fail. With Minimum 1 and Maximum 32, "40" gives "... must be a whole number from
                // 1 through 32."
                if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var number)
                    || (field.Minimum is { } minimum && number < minimum)
                    || (field.Maximum is { } maximum && number > maximum))
                    throw new InvalidOperationException($"{field.DisplayName} must be a whole number{FormatRange(field)}.");
            }
            else if (field.Kind == GamePackageSetupFieldKind.Text
                && ((field.Minimum is { } minimumLength && value.Length < minimumLength)
                    || (field.Maximum is { } maximumLength && value.Length > maximumLength)
                    || value.Any(char.IsControl)))
            {
                // For Minimum 3 and Maximum 16, "ab" or any text with a tab fails with "... must
                // contain from 3 through 16 non-control characters."
                throw new InvalidOperationException($"{field.DisplayName} must contain{FormatRange(field)} non-control characters.");
            }
            values.Add(field.Id, value);
        }
        return values;
    }

    /// <summary>Field text plus a plain-words range, so hovering the box
    /// says what it accepts.</summary>
    private static string BuildFieldToolTip(GamePackageSetupField field)
    {
        // For help "Players allowed." with limits 1 and 32, the result is "Players allowed.
        // Accepted range: from 1 through 32."
        var range = field.Minimum is null && field.Maximum is null
            ? string.Empty
            : " Accepted range: " + FormatRange(field).Trim() + ".";
        return field.HelpText + range;
    }

    /// <summary>
    /// The result starts with a space so callers can append it straight after a word. It is empty
    /// when neither limit is set.
    /// </summary>
    private static string FormatRange(GamePackageSetupField field) => field.Minimum is { } minimum && field.Maximum is { } maximum
        ? $" from {minimum} through {maximum}"
        : field.Minimum is not null ? $" of at least {field.Minimum}" : field.Maximum is not null ? $" of at most {field.Maximum}" : string.Empty;
}
