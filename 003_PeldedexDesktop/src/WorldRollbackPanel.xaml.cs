/*
 * Shows and edits one server's World Rollback state through the service pipe. Loading the panel or
 * changing ProfileId calls RefreshAsync, which fetches the status and hands it to Render. Render
 * fills the toggle, the describing line and the slider while _rendering is set, so the control
 * events it raises are ignored. A toggle click saves the setting, then re-renders from the reply
 * or reverts the switch on failure. The roll-back button confirms, streams progress into a
 * temporary panel while the rollback runs, and refreshes afterwards. While _busy is set, refreshes
 * and further clicks return early.
 */
using System.Windows;
using System.Windows.Controls;
using Peldedex.Core.Ipc;
using Peldedex.Core.Paths;

namespace Peldedex.Desktop;

/// <summary>
/// World Rollback on a server's dialog: whether to keep restorable points at all, and, with that on, which
/// past point to step back to.
/// </summary>
public partial class WorldRollbackPanel : UserControl
{
    /// <summary>
    /// The panel owns its own client instead of borrowing one from the main window.
    /// </summary>
    private readonly PeldedexServiceClient _client = DesktopServiceClients.Create();
    /// <summary>
    /// Holds the points sorted oldest first, and each slider position indexes into this list. It
    /// stays empty until a status with points is rendered.
    /// </summary>
    private IReadOnlyList<WorldRollbackPointItem> _points = [];
    /// <summary>
    /// Set while code, not the user, is changing the controls, so the ValueChanged and Click
    /// handlers skip their work.
    /// </summary>
    private bool _rendering;
    /// <summary>
    /// Set while a save or a rollback is in flight. RefreshAsync returns early while it is set, so
    /// a half-finished operation is never redrawn over.
    /// </summary>
    private bool _busy;

    public WorldRollbackPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// A profile change starts a refresh without awaiting it. Reading task.Exception in the
    /// continuation observes any fault, so none is left unobserved. The default Guid.Empty makes
    /// RefreshAsync do nothing.
    /// </summary>
    public readonly static DependencyProperty ProfileIdProperty = DependencyProperty.Register(
        nameof(ProfileId),
        typeof(Guid),
        typeof(WorldRollbackPanel),
        new PropertyMetadata(
            Guid.Empty,
            (panel, change) => _ = ((WorldRollbackPanel)panel).RefreshAsync().ContinueWith(task => task.Exception, TaskScheduler.Default)));

    public readonly static DependencyProperty ServerNameProperty = DependencyProperty.Register(
        nameof(ServerName),
        typeof(string),
        typeof(WorldRollbackPanel),
        new PropertyMetadata(string.Empty));

    /// <summary>The server's profile id.</summary>
    public Guid ProfileId
    {
        get => (Guid)GetValue(ProfileIdProperty);
        set => SetValue(ProfileIdProperty, value);
    }

    /// <summary>The server's display name, used only to word the confirmation.</summary>
    public string ServerName
    {
        get => (string)GetValue(ServerNameProperty);
        set => SetValue(ServerNameProperty, value);
    }

    /// <summary>
    /// A ProfileId set before the panel is loaded is skipped by the IsLoaded guard, as happens in
    /// WorldRollbackWindow. This load-time refresh is what then fetches the status.
    /// </summary>
    private async void Panel_Loaded(object sender, RoutedEventArgs e)
    {
        await RefreshAsync();
    }

    internal async Task RefreshAsync()
    {
        // Not yet loaded, no server chosen, or an operation still running: nothing is fetched.
        if (!IsLoaded || ProfileId == Guid.Empty || _busy)
        {
            return;
        }

        try
        {
            var status = await _client.SendAsync<ServerIdPayload, WorldRollbackStatusResult>(
                PipeOperation.GetWorldRollback,
                new ServerIdPayload(ProfileId));
            Render(status);
        }
        catch (Exception)
        {
            // Quietly nothing: a status glance that cannot be taken is not worth a sentence of
            // its own, and the world itself is unaffected either way.
            Visibility = Visibility.Collapsed;
        }
    }

    private void Render(WorldRollbackStatusResult status)
    {
        // Every control change from here to the finally block is programmatic, so the handlers
        // must ignore it.
        _rendering = true;
        try
        {
            // An unsupported server hides the whole panel and disables the switch.
            Visibility = status.Supported ? Visibility.Visible : Visibility.Collapsed;
            EnabledToggle.IsEnabled = status.Supported;
            EnabledToggle.IsChecked = status.Enabled;
            SavedField.Acknowledge(EnabledToggle);

            OptionsPanel.Visibility = status.Enabled ? Visibility.Visible : Visibility.Collapsed;
            PointsText.Text = WorldRollbackPresentation.PointsLine(status, DateTimeOffset.Now);

            // Sorting makes index 0 the oldest point and ^1 the newest, which matches the Oldest
            // and Newest labels at the slider's ends.
            _points = status.Points.OrderBy(point => point.CapturedAtUtc).ToArray();
            ChoosePanel.Visibility = _points.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (_points.Count == 0)
            {
                return;
            }

            // For example, 5 points give slider positions 0 to 4. A single point gives a maximum
            // of 0, and the slider is disabled.
            PointSlider.Maximum = Math.Max(0, _points.Count - 1);
            PointSlider.IsEnabled = _points.Count > 1;
            OldestText.Text = WorldRollbackPresentation.Time(_points[0].CapturedAtUtc);
            NewestText.Text = WorldRollbackPresentation.Time(_points[^1].CapturedAtUtc);
            // Opens on the point closest to 30 minutes ago. ValueChanged is suppressed at this
            // moment, so ShowChosen is called explicitly next.
            PointSlider.Value = WorldRollbackPresentation.DefaultIndex(_points, DateTimeOffset.Now);
            ShowChosen();
        }
        finally
        {
            // The flag is cleared in finally, so a throw partway through cannot leave the handlers
            // permanently muted.
            _rendering = false;
        }
    }

    private void PointSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_rendering)
        {
            ShowChosen();
        }
    }

    /// <summary>
    /// Rounds the slider value and clamps it into range. For example, 2.6 with 3 points rounds to 3
    /// and clamps to 2. Math.Round rounds halves to even, so 2.5 gives 2.
    /// </summary>
    private WorldRollbackPointItem? Chosen()
        => _points.Count == 0
            ? null
            : _points[Math.Clamp((int)Math.Round(PointSlider.Value), 0, _points.Count - 1)];

    private void ShowChosen()
    {
        var point = Chosen();
        if (point is null)
        {
            return;
        }

        ChosenText.Text = WorldRollbackPresentation.ChosenLine(point, DateTimeOffset.Now);
        RollBackButton.Content = "Roll back to " + WorldRollbackPresentation.Time(point.CapturedAtUtc);
    }

    private async void EnabledToggle_Click(object sender, RoutedEventArgs e)
    {
        if (_rendering || _busy)
        {
            return;
        }

        // The toggle has already flipped by the time Click fires, so this is the state being
        // requested.
        var enabled = EnabledToggle.IsChecked == true;
        _busy = true;
        try
        {
            var status = await _client.SendAsync<WorldRollbackSettingsPayload, WorldRollbackStatusResult>(
                PipeOperation.SaveWorldRollbackSettings,
                new WorldRollbackSettingsPayload(ProfileId, enabled));
            ShowInline(null);
            _busy = false;
            Render(status);
            Notify(WorldRollbackPresentation.SavedMessage(status.Enabled), succeeded: true);
        }
        catch (Exception exception)
        {
            var reason = Reason(exception);
            ShowInline("Not saved: " + reason);
            // Puts the switch back where the saved setting still has it, with _rendering set while
            // doing so.
            _rendering = true;
            try
            {
                EnabledToggle.IsChecked = !enabled;
            }
            finally
            {
                _rendering = false;
            }

            Notify("World rollback was not saved: " + reason, succeeded: false);
        }
        finally
        {
            _busy = false;
        }
    }

    private async void RollBackButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        var point = Chosen();
        if (point is null)
        {
            return;
        }

        // Without an owner window, no confirmation can be shown, so nothing is rolled back.
        var owner = Window.GetWindow(this);
        var at = WorldRollbackPresentation.Time(point.CapturedAtUtc);
        // The dialog is a Danger dialog that defaults to Cancel, so pressing Enter by reflex does
        // not discard world progress.
        if (owner is null
            || !DsmDialogWindow.Confirm(
                owner,
                "World rollback",
                "Roll back to " + at + "?",
                WorldRollbackPresentation.ConfirmMessage(ServerName, point.CapturedAtUtc),
                "Roll back to " + at,
                DsmDialogKind.Danger,
                "Cancel",
                defaultToCancel: true))
        {
            return;
        }

        // Only the roll-back button is re-enabled in finally. The switch and the slider get their
        // enabled state back from the render that RefreshAsync triggers.
        _busy = true;
        RollBackButton.IsEnabled = false;
        EnabledToggle.IsEnabled = false;
        PointSlider.IsEnabled = false;
        Notify("Rolling back the world to " + at + "…", succeeded: true);

        var progress = new OperationProgressPanel();
        progress.Show(OperationProgressPresentationRules.Starting("Starting…"));
        ProgressHost.Content = progress;
        try
        {
            // The service call is made with an operation id, and that id is used to poll progress.
            // Each update is folded into the panel's current view by
            // OperationProgressPresentationRules.Next.
            var result = await OperationProgressWatcher.RunAsync<RollBackWorldResult>(
                operationId => _client.SendAsync<RollBackWorldPayload, RollBackWorldResult>(
                    PipeOperation.RollBackWorld,
                    new RollBackWorldPayload(ProfileId, point.PointId),
                    operationId),
                (operationId, cancellationToken) => _client.ReadOperationProgressAsync(operationId, cancellationToken),
                update => progress.Show(OperationProgressPresentationRules.Next(progress.View, update)));
            Notify(result.Detail, succeeded: true);
        }
        catch (Exception exception)
        {
            Notify("The world was not rolled back: " + Reason(exception), succeeded: false);
        }
        finally
        {
            // _busy is cleared before RefreshAsync is awaited, because RefreshAsync returns
            // without fetching anything while _busy is still set.
            ProgressHost.Content = null;
            _busy = false;
            RollBackButton.IsEnabled = true;
            await RefreshAsync();
        }
    }

    /// <summary>
    /// The reason to show for a failed request. An <see cref="InvalidOperationException"/> already
    /// says what happened and what to do next; anything else gets a general hint about the service.
    /// </summary>
    private static string Reason(Exception exception)
        => exception is InvalidOperationException
            ? exception.Message
            : "Peldedex could not complete this. Check that Peldedex Service is running and try again.";

    /// <summary>
    /// Reports a result through the main window's <see cref="MainWindow.ReportCardResult"/>, the same
    /// way the other actions on the server dialog do.
    /// </summary>
    private void Notify(string message, bool succeeded)
    {
        (Window.GetWindow(this) as MainWindow ?? Application.Current?.MainWindow as MainWindow)?.ReportCardResult(message, succeeded);
    }

    /// <summary>
    /// A null or empty message hides the line instead of leaving an empty gap.
    /// </summary>
    private void ShowInline(string? message)
    {
        ValidationText.Text = message ?? string.Empty;
        ValidationText.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
    }
}
