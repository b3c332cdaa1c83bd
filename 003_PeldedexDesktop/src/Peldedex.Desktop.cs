/*
 * A WPF row model for one activity entry: an immutable record of title, status, message and
 * optional identifiers, plus one mutable flag, IsDetailsExpanded. Most display properties are
 * computed on each read from those values and that flag, with time, status, stop-button and
 * alert-key rules delegated to OperationsCenterPresentationRules, OperationsAlertDismissalStore
 * and DesktopLanguage. Computed properties raise no events of their own, so only the expansion
 * setter notifies bindings.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using Peldedex.Core.Activity;

namespace Peldedex.Desktop;

internal sealed record ActivityEntry(
    string Title,
    string Status,
    string Message,
    string MessageSummary,
    Visibility MessageDetailsVisibility,
    double Progress,
    Brush AccentBrush,
    string TimeLabel,
    Guid? ActivityId = null,
    DateTimeOffset? UpdatedAt = null,
    Guid? ProfileId = null,
    PeldedexActivityOperation? Operation = null,
    PeldedexActivityOrigin? Origin = null) : INotifyPropertyChanged
{
    private bool _isDetailsExpanded;
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Defaults to Message unless an object initializer sets it.
    /// </summary>
    public string DetailsText { get; init; } = Message;

    public bool IsDetailsExpanded
    {
        get => _isDetailsExpanded;
        set
        {
            if (_isDetailsExpanded == value)
            {
                return;
            }

            _isDetailsExpanded = value;
            // These are the notified properties that read IsDetailsExpanded; a new property
            // depending on the flag must be added here or its binding goes stale.
            var propertyNames = new[]
            {
                nameof(IsDetailsExpanded), nameof(DetailsVisibility),
                nameof(FullMessageVisibility), nameof(SteamConsoleBoxVisibility)
            };
            foreach (var propertyName in propertyNames)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    /// <summary>
    /// Keeps only the first line and collapses whitespace runs, so "Copy  files\n done" becomes
    /// "Copy files".
    /// </summary>
    public string MessageLine =>
        string.Join(' ', Message.Split('\n', 2)[0].Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries));
    /// <summary>
    /// A set UpdatedAt gives a time relative to now in local time; otherwise the fixed TimeLabel is
    /// shown.
    /// </summary>
    public string WhenText => UpdatedAt is { } when
        ? OperationsCenterPresentationRules.RowTime(when.ToLocalTime(), DateTimeOffset.Now)
        : TimeLabel;
    public string StatusKind => OperationsCenterPresentationRules.StatusKind(Status);
    public Visibility RunningVisibility => StatusKind == "running" ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Hidden when DetailsText already starts with Message, so the same text is not shown twice.
    /// </summary>
    public Visibility FullMessageVisibility =>
        !IsDetailsExpanded || DetailsText.StartsWith(Message, StringComparison.Ordinal)
            ? Visibility.Collapsed
            : Visibility.Visible;
    public bool CanExpand =>
        MessageDetailsVisibility == Visibility.Visible ||
        SteamConsoleVisibility == Visibility.Visible;
    public Visibility ExpandArrowVisibility => CanExpand ? Visibility.Visible : Visibility.Collapsed;

    public Visibility DetailsVisibility =>
        IsDetailsExpanded && MessageDetailsVisibility == Visibility.Visible
            ? Visibility.Visible
            : Visibility.Collapsed;

    public Visibility SteamConsoleBoxVisibility =>
        IsDetailsExpanded && SteamConsoleVisibility == Visibility.Visible
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// Without an ActivityId, rows with equal title and message share one key.
    /// </summary>
    public string ExpansionKey =>
        ActivityId?.ToString("N") ??
        $"{Title}|{Message}";
    public string AlertKey =>
        OperationsAlertDismissalStore.ActivityKey(
            ActivityId,
            ProfileId,
            Title,
            Status,
            Message,
            UpdatedAt);

    public PeldedexActivityStop? Stop { get; init; }
    public bool HasSteamConsole { get; init; }
    /// <summary>
    /// Requires an ActivityId as well as the flag.
    /// </summary>
    public Visibility SteamConsoleVisibility =>
        HasSteamConsole && ActivityId is not null ? Visibility.Visible : Visibility.Collapsed;

    private StopButtonPresentation StopPresentation =>
        OperationsCenterPresentationRules.StopButton(Status, ActivityId, Stop);
    public Visibility StopVisibility =>
        StopPresentation.Visible ? Visibility.Visible : Visibility.Collapsed;
    public bool CanStop => StopPresentation.Enabled;
    public string StopLabel => DesktopLanguage.Translate(StopPresentation.Label);
    public string StopToolTip => DesktopLanguage.Translate(StopPresentation.ToolTip);
    /// <summary>
    /// Only host-power activities whose status needs attention offer this action.
    /// </summary>
    public Visibility RunMissedScheduleVisibility =>
        Operation == PeldedexActivityOperation.HostPower &&
        OperationsCenterPresentationRules.NeedsAttention(Status)
            ? Visibility.Visible
            : Visibility.Collapsed;
}
