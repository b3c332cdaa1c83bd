/*
 * View model for one setting tile, holding the edited value, the last saved value and presentation
 * state fixed at construction. The constructor derives which editors show from the field kind, the
 * choices, and the map-list and network-port flags, so those visibilities never change afterwards.
 * Value edits raise notifications for Value and for every property computed from it, while
 * SavedValue moves only through AcknowledgeSavedValue.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Peldedex.Core.Packages;

namespace Peldedex.Desktop;

internal sealed class TileSettingViewModel
    : INotifyPropertyChanged
{
    private string _value;
    /// <summary>
    /// Baseline from the last acknowledged save. It starts equal to the initial value and Value
    /// edits leave it untouched, so the two can be compared.
    /// </summary>
    private string _savedValue;

    public TileSettingViewModel(
        string id, string displayName, string value,
        bool isReadOnly, Cursor? cursor, string toolTip,
        string automationHelpText, bool isPassword,
        GamePackageSetupFieldKind kind,
        IReadOnlyList<GameAdapterSettingChoice>? choices = null,
        bool isNetworkPort = false,
        bool choicesOnly = false,
        string? trueLabel = null,
        string? falseLabel = null,
        bool isMapList = false,
        uint? workshopMapsAppId = null)
    {
        _value = value;
        _savedValue = value;
        Id = id;
        DisplayName = displayName;
        IsReadOnly = isReadOnly;
        Cursor = cursor;
        ToolTip = toolTip;
        AutomationHelpText = automationHelpText;
        IsPassword = isPassword;
        IsBoolean = kind ==
            GamePackageSetupFieldKind.Boolean;
        // Map lists take precedence over choices. choicesOnly turns on the choice editor even when
        // choices is null or empty, which leaves an empty list.
        IsChoice = !isMapList && (choicesOnly ||
            choices is { Count: > 0 });
        IsMapList = isMapList;
        WorkshopMapsAppId = workshopMapsAppId;
        MapListEditorVisibility = isMapList
            ? Visibility.Visible : Visibility.Collapsed;
        Choices = choices
            ?? [];
        ChoiceEditorVisibility = !isMapList &&
            (choicesOnly || choices is { Count: > 0 })
            ? Visibility.Visible : Visibility.Collapsed;
        // Order matters: index 0 is true and index 1 is false, and BooleanLabel relies on this.
        BooleanChoices =
        [
            new("true", NativePresentationRules.BooleanSettingLabel(
                true, trueLabel,
                falseLabel)),
            new("false", NativePresentationRules.BooleanSettingLabel(
                false, trueLabel,
                falseLabel))
        ];
        CanEdit = !isReadOnly;
        PasswordCopyVisibility = isPassword
            ? Visibility.Visible : Visibility.Collapsed;
        PasswordCopyAutomationName = "Copy " + displayName;
        IsPort = isNetworkPort;
        PortCopyVisibility = isNetworkPort
            ? Visibility.Visible : Visibility.Collapsed;
        PortCopyAutomationName = "Copy " + displayName;
        // The text editor is the fallback, hidden for map lists, any choice mode, Boolean kinds
        // and network ports. A port with no choices therefore shows none of these four editors.
        TextEditorVisibility = !isMapList &&
            !choicesOnly && choices is not { Count: > 0 } &&
            kind != GamePackageSetupFieldKind.Boolean &&
            !isNetworkPort
            ? Visibility.Visible : Visibility.Collapsed;
        // This ignores the map-list and choice checks, so a Boolean field with choices shows both
        // editors.
        BooleanEditorVisibility = kind ==
            GamePackageSetupFieldKind.Boolean
            ? Visibility.Visible : Visibility.Collapsed;
    }

    public string SavedValue => _savedValue;

    /// <summary>
    /// Only the baseline and its notification change; Value is left as it is.
    /// </summary>
    public void AcknowledgeSavedValue(string saved)
    {
        _savedValue = saved;
        PropertyChanged?.Invoke(this, new(nameof(SavedValue)));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Id { get; }
    public string DisplayName { get; }
    public bool IsReadOnly { get; }
    public Cursor? Cursor { get; }
    public string ToolTip { get; }
    public string AutomationHelpText { get; }
    public bool IsPassword { get; }
    public bool IsBoolean { get; }
    public bool IsChoice { get; }
    public bool IsMapList { get; }
    public uint? WorkshopMapsAppId { get; }
    public Visibility MapListEditorVisibility { get; }
    public string MapListSummary =>
        NativePresentationRules.MapListSummary(_value);
    public IReadOnlyList<GameAdapterSettingChoice> Choices { get; }
    public Visibility ChoiceEditorVisibility { get; }
    public IReadOnlyList<GameAdapterSettingChoice> BooleanChoices { get; }

    /// <summary>
    /// Returns the label a read-only Boolean should display.
    /// </summary>
    public string BooleanLabel(bool value) => BooleanChoices[value ? 0 : 1].Label;
    public bool CanEdit { get; }
    public Visibility PasswordCopyVisibility { get; }
    public string PasswordCopyAutomationName { get; }
    public bool CanCopyPassword => IsPassword && !string.IsNullOrEmpty(Value);
    public bool IsPort { get; }
    public Visibility PortCopyVisibility { get; }
    public string PortCopyAutomationName { get; }
    public bool CanCopyPort =>
        IsPort &&
        NativePresentationRules.TryGetPortCopyValue(Value, out _);
    public Visibility TextEditorVisibility { get; }
    public Visibility BooleanEditorVisibility { get; }

    public string Value
    {
        get => _value;
        set
        {
            // String equality is ordinal, so setting identical text raises no events.
            if (_value == value) return;
            _value = value;
            PropertyChanged?.Invoke(this,
                new(nameof(Value)));
            // MapListSummary, CanCopyPassword and CanCopyPort are computed from the value and
            // raise no events of their own, so any new derived property needs a notification here
            // too.
            PropertyChanged?.Invoke(this,
                new(nameof(MapListSummary)));
            PropertyChanged?.Invoke(this,
                new(nameof(CanCopyPassword)));
            PropertyChanged?.Invoke(this,
                new(nameof(CanCopyPort)));
        }
    }
}
