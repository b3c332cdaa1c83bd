/*
 * A WPF card for the operations center. It shows running, waiting and attention operations, a
 * paged recent-activity list, and alert panels for package, Steam and portal updates,
 * prerequisites and server errors. Attach must be called first: it stores the view model and host
 * and binds the model's collections to the lists. Until then, Model and Host throw. Render copies
 * a summary snapshot into counts, panel visibility and button states. Click handlers either
 * forward to the host (dismissing alerts, updating, stopping, managing servers) or change the
 * model (expanding rows, paging history). The IUpdateAllView members let the update-all workflow
 * toggle its button and show or hide its progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Input;
using System.Globalization;

namespace Peldedex.Desktop;

public partial class OperationsCenterCard : UserControl, IUpdateAllView
{
    /// <summary>
    /// Set only by Attach and read through Model, which throws while this is still null.
    /// </summary>
    private OperationsCenterViewModel? _model;
    private IOperationsCenterHost? _host;
    /// <summary>
    /// Where the left button last went down on an activity row, in this control's coordinates; the
    /// release handler compares against it to tell a click from a drag.
    /// </summary>
    private Point _rowPressedAt;

    public OperationsCenterCard()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Render and the handlers go through this, so using the card before Attach fails with a clear
    /// InvalidOperationException rather than a null reference.
    /// </summary>
    private OperationsCenterViewModel Model =>
        _model ?? throw new InvalidOperationException("The Operations Center is not attached.");

    private IOperationsCenterHost Host =>
        _host ?? throw new InvalidOperationException("The Operations Center is not attached.");

    /// <summary>
    /// Must run before Render or any click handler. The lists are given the model's own collection
    /// objects as ItemsSource; calling it again rebinds them to the new model.
    /// </summary>
    internal void Attach(OperationsCenterViewModel model, IOperationsCenterHost host)
    {
        _model = model;
        _host = host;
        ActivityItemsControl.ItemsSource = model.Recent;
        ActiveOperationsItemsControl.ItemsSource = model.Active;
        WaitingOperationsItemsControl.ItemsSource = model.Waiting;
        AttentionOperationsItemsControl.ItemsSource = model.Attention;
        HistoryPageLinksItemsControl.ItemsSource = model.HistoryPageLinks;
    }

    /// <summary>
    /// Each call replaces both the border brush and the background with a new solid brush.
    /// </summary>
    internal void ShowToastAccent(Brush brush)
    {
        CardBorder.BorderBrush = brush;
        CardBorder.Background = new SolidColorBrush(Color.FromRgb(0x0C, 0x20, 0x38));
    }

    internal void SetStatusLine(string? message)
    {
        if (message is null)
        {
            StatusBarText.Clear();
        }
        else
        {
            StatusBarText.Text = message;
        }

        StatusBarText.Visibility = Visibility.Collapsed;
    }

    internal void ShowPortConflict(Visibility visibility, string text)
    {
        OperationsPortConflictNotice.Visibility = visibility;
        OperationsPortConflictText.Text = text;
    }

    void IUpdateAllView.SetUpdateAllEnabled(bool enabled)
    {
        UpdateAllButton.IsEnabled = enabled;
    }

    void IUpdateAllView.ShowUpdateAllProgress(OperationProgressView view)
    {
        UpdateAllProgress.Show(view);
    }

    void IUpdateAllView.HideUpdateAllProgress()
    {
        UpdateAllProgress.Hide();
    }

    /// <summary>
    /// Counts are formatted with the invariant culture, so the digits do not depend on the user's
    /// locale. Most panels hide when their collection is empty, but the package panel follows the
    /// summary's ShowPackageUpdates flag instead. The history status and pager come from Model
    /// rather than the summary, so this also needs Attach.
    /// </summary>
    internal void Render(OperationsCenterSummary summary)
    {
        OperationsRunningCountText.Text = summary.Running.ToString(CultureInfo.InvariantCulture);
        OperationsWaitingCountText.Text = summary.Waiting.ToString(CultureInfo.InvariantCulture);
        PackageUpdateAttentionItemsControl.ItemsSource = summary.PackageUpdates;
        PackageUpdateAttentionPanel.Visibility = summary.ShowPackageUpdates
            ? Visibility.Visible
            : Visibility.Collapsed;
        SteamUpdateAttentionItemsControl.ItemsSource = summary.SteamUpdates;
        SteamUpdateAttentionPanel.Visibility = summary.SteamUpdates.Count == 0
            ? Visibility.Collapsed
            : Visibility.Visible;
        UpdateAllButton.Content = summary.UpdateAllText;
        UpdateAllButton.Visibility = summary.ShowUpdateAll ? Visibility.Visible : Visibility.Collapsed;
        UpdateAllButton.IsEnabled = summary.CanUpdateAll;
        // A null portal notice hides the panel, blanks the label and disables the install button.
        PortalUpdateAttentionPanel.Visibility = summary.PortalNotice is null
            ? Visibility.Collapsed
            : Visibility.Visible;
        OperationsPortalUpdateText.Text = summary.PortalNotice?.Label ?? string.Empty;
        OperationsPortalUpdateButton.IsEnabled = summary.PortalNotice?.CanUpdate ?? false;
        OperationsPrerequisitesItemsControl.ItemsSource = summary.LibraryWarnings;
        OperationsPrerequisitesPanel.Visibility = summary.LibraryWarnings.Count == 0
            ? Visibility.Collapsed
            : Visibility.Visible;
        ServerErrorAttentionItemsControl.ItemsSource = summary.ServerErrors;
        ServerErrorAttentionPanel.Visibility = summary.ServerErrors.Count == 0
            ? Visibility.Collapsed
            : Visibility.Visible;
        // The badge shows AttentionTotal, while the attention list's visibility depends only on
        // AttentionOperations.
        OperationsAttentionCountText.Text = summary.AttentionTotal.ToString(CultureInfo.InvariantCulture);
        ClearAllAlertsButton.IsEnabled = summary.CanClearAll;
        AttentionOperationsPanel.Visibility = summary.AttentionOperations == 0
            ? Visibility.Collapsed
            : Visibility.Visible;
        OperationsCompletedCountText.Text = summary.CompletedToday.ToString(CultureInfo.InvariantCulture);
        // Empty-state text appears when a count is zero; for example, Running = 0 shows
        // ActiveOperationsEmptyText.
        ActiveOperationsEmptyText.Visibility = summary.Running == 0 ? Visibility.Visible : Visibility.Collapsed;
        WaitingOperationsEmptyText.Visibility = summary.Waiting == 0 ? Visibility.Visible : Visibility.Collapsed;
        HistoryPageStatusText.Text = Model.HistoryPageStatus;
        HistoryPagerPanel.Visibility = Model.HistoryPageLinks.Count == 0
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    /// <summary>
    /// Copies the cards an items control currently shows into an array, so later changes to the
    /// source during an await do not alter what was passed. If ItemsSource is null or not a
    /// sequence of ServerCardViewModel, it returns an empty array.
    /// </summary>
    private IReadOnlyList<ServerCardViewModel> Listed(ItemsControl list)
    {
        return list.ItemsSource as IEnumerable<ServerCardViewModel> is { } listed
            ? listed.ToArray()
            : [];
    }

    /// <summary>
    /// One clear button serves two row kinds. An activity row dismisses its own alert key. A server
    /// card dismisses its package alert key only when the model allows it. Any other data context
    /// does nothing.
    /// </summary>
    private async void ClearAlertButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: ActivityEntry entry })
        {
            await Host.DismissAlertsAsync([entry.AlertKey]);
        }
        else if (sender is FrameworkElement { DataContext: ServerCardViewModel card } &&
                 Model.CanClearPackageAlert(card))
        {
            await Host.DismissAlertsAsync([Model.PackageAlertKey(card)]);
        }
    }

    private async void ClearAllAlertsButton_Click(object sender, RoutedEventArgs e)
    {
        // The model builds the key set from its own alerts plus the cards currently listed in the
        // package and Steam attention panels.
        await Host.DismissAlertsAsync(Model.AllAlertKeys(
            Listed(PackageUpdateAttentionItemsControl),
            Listed(SteamUpdateAttentionItemsControl)));
    }

    private async void ClearSteamUpdateAlertButton_Click(object sender, RoutedEventArgs e)
    {
        // A null or empty Steam alert key makes the click do nothing.
        if (sender is FrameworkElement { DataContext: ServerCardViewModel card } &&
            card.SteamUpdateAlertKey is { Length: > 0 })
        {
            await Host.DismissAlertsAsync([card.SteamUpdateAlertKey]);
        }
    }

    private void ActivityRow_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _rowPressedAt = e.GetPosition(this);
    }

    private void ActivityRow_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement row || row.DataContext is not ActivityEntry entry ||
            !entry.CanExpand)
        {
            return;
        }

        // If the pointer moved more than the system drag distance on either axis, the gesture
        // counts as a drag or text selection and the row is not toggled.
        var movement = e.GetPosition(this) - _rowPressedAt;
        if (Math.Abs(movement.X) > SystemParameters.MinimumHorizontalDragDistance ||
            Math.Abs(movement.Y) > SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        // Walks up from the element actually clicked toward the row. It uses the visual parent for
        // visuals and the logical parent for other elements, such as text content. Hitting a
        // button, scroll bar or the details panel stops the toggle, so those keep their own
        // behaviour and clicks inside the expanded details don't collapse them.
        for (DependencyObject? current = e.OriginalSource as DependencyObject;
             current is not null && current != row;
             current = current is Visual or Visual3D
                 ? VisualTreeHelper.GetParent(current)
                 : LogicalTreeHelper.GetParent(current))
        {
            if (current is ButtonBase or ScrollBar ||
                (current is FrameworkElement { Name: "ActivityDetailsPanel" }))
            {
                return;
            }
        }

        Model.SetExpanded(entry, !entry.IsDetailsExpanded);
    }

    private void ActivityExpandToggle_Click(object sender, RoutedEventArgs e)
    {
        if (sender is ToggleButton { DataContext: ActivityEntry entry } toggle)
        {
            // Expands only when the toggle is checked and the entry can expand; every other case
            // collapses.
            Model.SetExpanded(entry, toggle.IsChecked == true && entry.CanExpand);
        }
    }

    private void CollapseAllButton_Click(object sender, RoutedEventArgs e)
    {
        Model.CollapseAll();
    }

    private async void HistoryPageButton_Click(object sender, RoutedEventArgs e)
    {
        // Links whose PageIndex is null are ignored.
        if (sender is not FrameworkElement { DataContext: ActivityPageLink { PageIndex: { } pageIndex } })
        {
            return;
        }

        // On success the list scrolls back to its heading; a false result is reported to the host.
        if (await Model.RefreshHistoryAsync(pageIndex))
        {
            RecentOperationsHeading.BringIntoView();
        }
        else
        {
            Host.HistoryPageFailed();
        }
    }

    private async void UpdateAllButton_Click(object sender, RoutedEventArgs e)
    {
        // Passes the current portal notice and snapshots of both update lists, so the host sees
        // exactly what the panels show.
        await Host.UpdateAllAsync(
            Model.PortalNotice,
            Listed(PackageUpdateAttentionItemsControl),
            Listed(SteamUpdateAttentionItemsControl));
    }

    private async void OperationsPortalUpdateButton_Click(object sender, RoutedEventArgs e)
    {
        await Host.InstallPortalUpdateAsync();
    }

    private async void OperationsClearPortalUpdateButton_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when there is no portal notice.
        if (Model.PortalNotice is { } portalNotice)
        {
            await Host.DismissAlertsAsync([portalNotice.AlertKey]);
        }
    }

    private void StopActivityButton_Click(object sender, RoutedEventArgs e)
    {
        // These handlers pass the raw sender and event args to the host, which does the work.
        Host.StopActivity(sender, e);
    }

    private void RunMissedScheduleButton_Click(object sender, RoutedEventArgs e)
    {
        Host.RunMissedSchedule(sender, e);
    }

    private void TileUpdateButton_Click(object sender, RoutedEventArgs e)
    {
        Host.UpdateGame(sender, e);
    }

    private void TilePackageUpdateButton_Click(object sender, RoutedEventArgs e)
    {
        Host.UpdateAdapterPackage(sender, e);
    }

    private void PrerequisiteDownload_Click(object sender, RoutedEventArgs e)
    {
        Host.DownloadPrerequisite(sender, e);
    }

    private void ManageServerButton_Click(object sender, RoutedEventArgs e)
    {
        Host.ManageServer(sender, e);
    }

    private async void BackupSavesButton_Click(object sender, RoutedEventArgs e)
    {
        // Only a Button whose data context is a server card acts; its Tag is passed on unchanged
        // as an extra argument.
        if (sender is Button { DataContext: ServerCardViewModel card } button)
        {
            await Model.Servers.BackupBlockedServerSavesWithProgressAsync(card, button.Tag);
        }
    }

    private void SteamConsoleTextBox_Loaded(object sender, RoutedEventArgs e)
    {
        // The Steam console text box's lifecycle and scroll events are all forwarded to the host
        // as they arrive.
        Host.SteamConsoleLoaded(sender, e);
    }

    private void SteamConsoleTextBox_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        Host.SteamConsoleScrolled(sender, e);
    }

    private void SteamConsoleTextBox_Unloaded(object sender, RoutedEventArgs e)
    {
        Host.SteamConsoleUnloaded(sender, e);
    }

    private void SteamConsoleTextBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        Host.SteamConsoleVisibilityChanged(sender, e);
    }

    private void SteamConsoleTextBox_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        Host.SteamConsoleDataContextChanged(sender, e);
    }
}

/// <summary>
/// Portal update alert for the card: AlertKey is what gets dismissed, Label is the panel text, and
/// CanUpdate enables the install button.
/// </summary>
internal sealed record PortalOperationsUpdateNotice(
    string AlertKey,
    string Label,
    bool CanUpdate);
