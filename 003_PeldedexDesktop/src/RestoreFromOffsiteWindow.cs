/*
 * Runs a three-step WPF window that restores game servers from offsite backups through the service
 * client. Step 1 loads the offsite backup status and lists backup locations, and lets the user
 * restore keys, open the settings restore window or pick a new backup folder. Each of these
 * replaces `_status` and redraws the list. Step 2 searches every location and shows the found
 * servers as tickable rows. Step 3 restores the ticked rows one after another, and each row
 * reports its own progress. `_step` and `_busy` gate every handler, and `RestoredAny` tells the
 * caller whether anything was added.
 */
using Peldedex.Core.Backup.Offsite;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Peldedex.Desktop;

public partial class RestoreFromOffsiteWindow : Window
{
    /// <summary>
    /// Wait between install status polls; both install loops in RestoreOneAsync use it.
    /// </summary>
    private static readonly TimeSpan InstallPoll = TimeSpan.FromSeconds(5);

    private readonly PeldedexServiceClient _client;
    private readonly ObservableCollection<SourceRow> _sources = new();
    private readonly ObservableCollection<FoundServerRow> _servers = new();
    private readonly ObservableCollection<ProgressRow> _progress = new();
    /// <summary>
    /// Created in code rather than markup; the constructor puts it into FindProgressHost, and it
    /// shows progress for the server search request.
    /// </summary>
    private readonly OperationProgressPanel FindProgress = new() { Visibility = Visibility.Collapsed };
    /// <summary>
    /// Stays null until a status load, key restore or folder change succeeds; ChooseFolder_Click
    /// does nothing while it is null.
    /// </summary>
    private OffsiteBackupStatus? _status;
    /// <summary>
    /// 1 is locations, 2 is found servers and 3 is restore progress; only ShowStep changes it, and
    /// Primary_Click branches on it.
    /// </summary>
    private int _step = 1;
    /// <summary>
    /// True while a search or restore runs; click handlers return early and closing asks for
    /// confirmation while it is set.
    /// </summary>
    private bool _busy;

    internal RestoreFromOffsiteWindow(PeldedexServiceClient client)
    {
        _client = client;
        InitializeComponent();
        PeldedexWindowChrome.Apply(this);
        FindProgressHost.Content = FindProgress;
        SourcesList.ItemsSource = _sources;
        ServersList.ItemsSource = _servers;
        ProgressList.ItemsSource = _progress;
        // Status loads once the window is shown, so a failed request appears in the status line
        // instead of breaking construction.
        Loaded += async (_, _) => await LoadSourcesAsync();
        ShowStep(1);
    }

    /// <summary>
    /// Becomes true as soon as a server is created or reused, even if its install or world restore
    /// then fails.
    /// </summary>
    public bool RestoredAny { get; private set; }

    /// <summary>
    /// A null result marks an in-progress message; nothing is shown when the owner is not a
    /// MainWindow.
    /// </summary>
    private void Notify(string message, bool? succeeded)
        => (Owner as MainWindow)?.ShowTileFeedback(message, succeeded);

    private async Task LoadSourcesAsync()
    {
        try
        {
            // On failure `_status` keeps its previous value, so after a failed first load the
            // folder button stays inert.
            _status = await _client.SendAsync<OffsiteBackupStatus>(PipeOperation.GetOffsiteBackupStatus);
            RenderSources(_status);
        }
        catch (Exception ex)
        {
            ShowStatus("Offsite backup status is unavailable: " + ex.Message, "BadBrush");
        }
    }

    private void RenderSources(OffsiteBackupStatus status)
    {
        _ = status.Configuration;
        // Three cases: an export date gives the key id and local short date, no key id gives the
        // not-restored text, otherwise the PC's own key is named.
        KeysTitleText.Text = status.KeysExportedUtc is { } exported
            ? $"Keys {status.EncryptionKeyId} are on this PC (restored or exported {exported.ToLocalTime():d})."
            : status.EncryptionKeyId is null ? "No keys file restored on this PC yet." :
                $"This PC has its own key {status.EncryptionKeyId}.";
        _sources.Clear();
        foreach (SourceRow row in RestoreFromOffsiteRules.Sources(status, this))
        {
            _sources.Add(row);
        }

        // Find servers and the settings step are offered only when at least one location row is
        // usable.
        PrimaryButton.IsEnabled = _sources.Any(row => row.Usable);
        SettingsStepPanel.Visibility = PrimaryButton.IsEnabled ? Visibility.Visible : Visibility.Collapsed;
        // An empty list tells the user to restore keys first; otherwise the footer is cleared.
        FooterText.Text = _sources.Count == 0
            ? "Restore keys first: the keys file names your backup locations."
            : string.Empty;
    }

    private void RestoreSettings_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        // Modal, with this window as owner, so this code waits until the settings window closes.
        PeldedexSettingsRestoreWindow window = new(_client, true) { Owner = this };
        window.ShowDialog();
        // The heading and status change only when the settings window reports a restore; a cancel
        // leaves everything as it was.
        if (window.RestoredAny)
        {
            SettingsStepTitleText.Text = "Peldedex settings restored. Next, find your servers.";
            ShowStatus("Peldedex settings restored. Choose Find servers to bring back your servers.", "GoodBrush");
        }
    }

    private async void RestoreKeys_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        (OffsiteBackupStatus Status, string Message)? result = await OffsiteKeysPicker.PickAndRestoreAsync(this, _client, _status);
        // A null result leaves the status, rows and status line untouched.
        if (result is not { } pair)
        {
            return;
        }

        // Keeping the returned status means a later folder change builds on the restored
        // configuration.
        _status = pair.Status;
        RenderSources(_status);
        ShowStatus(pair.Message, "GoodBrush");
    }

    private async void ChooseFolder_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _status is null)
        {
            return;
        }

        Microsoft.Win32.OpenFolderDialog folder = new() { Title = "Choose where the backup folder is now", Multiselect = false };
        if (folder.ShowDialog(this) != true)
        {
            return;
        }

        // Only the B2 values and the drive retention count come from the current configuration;
        // the other positional values are fixed, and the picked folder path is among them.
        OffsiteBackupConfiguration configuration = _status.Configuration;
        try
        {
            _status = await _client.SendAsync<OffsiteBackupSettingsPayload, OffsiteBackupStatus>(
                PipeOperation.SaveOffsiteBackupSettings,
                new OffsiteBackupSettingsPayload(
                    configuration.B2Enabled,
                    configuration.B2BucketName,
                    configuration.B2RetentionCount,
                    null,
                    null,
                    false,
                    true,
                    folder.FolderName,
                    configuration.DriveRetentionCount));
            // Redrawing from the returned status makes the location rows reflect the new folder.
            RenderSources(_status);
            ShowStatus("Backup folder updated.", "GoodBrush");
        }
        catch (Exception ex)
        {
            ShowStatus(ex.Message, "BadBrush");
        }
    }

    private async void Primary_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }
        // At step 3 a click does nothing.
        if (_step == 1)
        {
            await FindServersAsync();
        }
        else if (_step == 2)
        {
            await RestoreChosenAsync();
        }
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // Only step 2 can go back; once the restore starts there is no way back to the list.
        if (!_busy && _step == 2)
        {
            ShowStep(1);
        }
    }

    private async Task FindServersAsync()
    {
        // Set before the first await, so further clicks are ignored until the finally block runs.
        _busy = true;
        PrimaryButton.IsEnabled = false;
        ShowStatus("Looking for servers in every backup location…", "MutedBrush");
        Notify("Looking for servers in every backup location…", null);
        try
        {
            OffsiteServersResult result = await FindProgress.RunRequestAsync<object, OffsiteServersResult>(
                _client,
                PipeOperation.FindOffsiteServers,
                null);
            _servers.Clear();
            // True when any found server matches a local server that is the same server and not
            // blocked; every row gets this flag when it decides whether it can be restored.
            bool thisPcMakesCopies = result.Servers.Any(server => server.Local is { SameServer: true, Blocked: false });
            foreach (OffsiteFoundServer server in result.Servers)
            {
                FoundServerRow row = new(server, thisPcMakesCopies);
                // Ticking or unticking a row refreshes the count on the primary button.
                row.PropertyChanged += (_, _) => UpdateFooter();
                _servers.Add(row);
            }

            // ShowStep sets no heading for step 2, so the heading is set right after it: 0 gives
            // "No servers found", 1 gives "1 server found", and 1234 gives "1,234 servers found"
            // in an English culture.
            ShowStep(2);
            HeadingText.Text = result.Servers.Count == 0
                ? "No servers found"
                : result.Servers.Count == 1 ? "1 server found" : $"{result.Servers.Count:N0} servers found";
            // Problems are joined with spaces into one warning line; with none the status line is
            // cleared.
            ShowStatus(
                result.Problems.Count == 0 ? string.Empty : string.Join(" ", result.Problems),
                result.Problems.Count == 0 ? "MutedBrush" : "WarningBrush");
            Notify(
                result.Problems.Count == 0
                    ? RestoreFromOffsiteRules.ServerCount(result.Servers.Count) + " found."
                    : "Server search finished with problems. Review the status line for the reason.",
                result.Problems.Count == 0);
        }
        catch (Exception ex)
        {
            ShowStatus(ex.Message, "BadBrush");
            Notify("Could not find servers. Review the status line for the reason.", false);
        }
        finally
        {
            // These run on failure too; UpdateFooter acts only if step 2 was reached, so a failed
            // search leaves the button as Find servers.
            _busy = false;
            PrimaryButton.IsEnabled = true;
            UpdateFooter();
        }
    }

    private async Task RestoreChosenAsync()
    {
        // A row counts only if it is ticked, restorable and has a chosen backup.
        FoundServerRow[] chosen = _servers
            .Where(row => row.Selected && row.CanRestore && row.Chosen is not null)
            .ToArray();
        if (chosen.Length == 0)
        {
            ShowStatus("Tick at least one server to restore.", "WarningBrush");
            return;
        }

        // Nothing changes before the user confirms; a cancel stays on step 2.
        if (!DsmDialogWindow.Confirm(this,
            "Restore servers", "Install and restore " + RestoreFromOffsiteRules.ServerCount(chosen.Length) + "?",
            RestoreFromOffsiteRules.ConfirmText(chosen.Select(row => row.Name).ToArray()),
            "Install and restore", DsmDialogKind.Warning, "Cancel"))
        {
            return;
        }

        // Busy is set only after confirmation, so closing the window from here on asks first.
        _busy = true;
        ShowStep(3);
        Notify("Restoring servers from offsite…", null);
        _progress.Clear();
        (FoundServerRow Found, ProgressRow Row)[] rows = chosen.Select(row => (row, new ProgressRow(row.Name))).ToArray();
        // All rows are added up front in the waiting state so the user sees the whole queue.
        foreach ((_, ProgressRow row) in rows)
        {
            _progress.Add(row);
        }

        try
        {
            // Servers are restored one at a time. RestoreOneAsync catches its own errors, so one
            // failed server does not stop the rest.
            foreach ((FoundServerRow server, ProgressRow progress) in rows)
            {
                await RestoreOneAsync(server, progress);
            }
        }
        finally
        {
            // Succeeded becomes true only after a completed world restore, so rows that failed or
            // stopped at a failed install make this false.
            bool allOk = rows.All(row => row.Row.Succeeded);
            Notify(allOk ? "Servers restored. They are stopped." : "Some servers could not be fully restored. Review each server's row for the reason.", allOk);
            _busy = false;
            // Hiding the primary button keeps the finished restore from being started again; only
            // Close remains.
            PrimaryButton.Visibility = Visibility.Collapsed;
            CloseButton.Content = "Close";
            FooterText.Text = "Firewall rules and router ports for each server are on its page.";
        }
    }

    private async Task RestoreOneAsync(FoundServerRow server, ProgressRow progress)
    {
        // RestoreChosenAsync passes only rows whose Chosen is set.
        BackupChoice backup = server.Chosen!;
        try
        {
            Guid profileId;
            CreateServerFromOffsiteResult created;
            // ExistingProfileId is set only for a restorable row whose local match is not the same
            // server and is not blocked.
            if (server.ExistingProfileId is { } existing)
            {
                // This PC already holds this server (an earlier restore, or one of its own): bring it back around
                // its own world instead of creating a duplicate.
                created = new CreateServerFromOffsiteResult(existing, server.Name, false, null);
                // An existing profile that is already installed goes straight to the world
                // restore.
                if ((await _client.SendAsync<ServerIdPayload, GamePackageInstallationResult>(
                        PipeOperation.GetGamePackageInstallation, new ServerIdPayload(existing))).Status.State
                    != GamePackageInstallationState.Installed)
                {
                    progress.Set("…", "AccentBrush", "Installing the server…");
                    // The install request is started without awaiting, so the loop below can poll
                    // its status while it runs.
                    Task<GamePackageInstallationResult> install = _client.SendAsync<InstallGamePackagePayload, GamePackageInstallationResult>(
                        PipeOperation.InstallGamePackage, new InstallGamePackagePayload(existing));
                    while (!install.IsCompleted)
                    {
                        // Wakes when the install finishes or after five seconds, whichever comes
                        // first; each pass polls once more, so the panel also shows the status
                        // after completion.
                        await Task.WhenAny(install, Task.Delay(InstallPoll));
                        GamePackageInstallationStatus status = (await _client.SendAsync<ServerIdPayload, GamePackageInstallationResult>(
                            PipeOperation.GetGamePackageInstallation, new ServerIdPayload(existing))).Status;
                        progress.Panel.Show(RestoreFromOffsiteRules.InstallationProgress(status));
                    }
                    // Awaiting here rethrows an install error, which the catch below shows on the
                    // row.
                    await install;
                    // Marking the install as queued sends this server through the polling loop
                    // below. That loop reports a Failed final state instead of going
                    // on to restore the world.
                    created = created with { InstallationQueued = true };
                }
            }
            else
            {
                // No local profile to reuse: the service creates one from the source profile and
                // the chosen backup.
                progress.Set("…", "AccentBrush", "Setting the server up from its saved settings…");
                created = await progress.Panel.RunRequestAsync<CreateServerFromOffsitePayload, CreateServerFromOffsiteResult>(
                    _client,
                    PipeOperation.CreateServerFromOffsite,
                    new CreateServerFromOffsitePayload(server.SourceProfileId, backup.BackupId));
            }

            // Set before any install wait or world restore, so the caller learns a server was
            // added even if a later step fails.
            RestoredAny = true;
            profileId = created.ProfileId;
            if (created.InstallationQueued)
            {
                // This loop has no time limit. It ends only on Installed or Failed; any
                // other state is polled again every five seconds.
                while (true)
                {
                    GamePackageInstallationStatus status = (await _client.SendAsync<ServerIdPayload, GamePackageInstallationResult>(
                        PipeOperation.GetGamePackageInstallation, new ServerIdPayload(profileId))).Status;
                    if (status.State is GamePackageInstallationState.Installed)
                    {
                        break;
                    }
                    if (status.State is GamePackageInstallationState.Failed)
                    {
                        progress.Set("!", "WarningBrush", "The server was added, but its install did not finish. Retry the install on its page, then restore its world from Backups / Restore; its backups are linked.");
                        return;
                    }
                    progress.Set("…", "AccentBrush", "Installing the server…");
                    progress.Panel.Show(RestoreFromOffsiteRules.InstallationProgress(status));
                    await Task.Delay(InstallPoll);
                }
            }

            // Both paths reach this point with `profileId`; the backup is read from the target
            // that PreferredTarget picks among the backup's locations.
            progress.Set("…", "AccentBrush", "Reading the backup back, checking it, and restoring the world and settings…");
            RestoreServerBackupResult result = await progress.Panel.RunRequestAsync<RestoreOffsiteBackupPayload, RestoreServerBackupResult>(
                _client,
                PipeOperation.RestoreOffsiteBackup,
                new RestoreOffsiteBackupPayload(profileId, backup.Target, backup.BackupId, null, true));
            progress.Set("✓", "GoodBrush", RestoreFromOffsiteRules.DoneText(result));
            // The row shows a tick either way, but only an explicit false for SettingsRestored
            // counts as failure; null or true counts as success.
            progress.Succeeded = result.SettingsRestored != false;
        }
        catch (Exception ex)
        {
            // Any error shows its message on the row, and Succeeded stays false.
            progress.Set("!", "BadBrush", ex.Message);
        }
        finally
        {
            // The row's progress panel is hidden whatever the outcome.
            progress.Panel.Hide();
        }
    }

    private void ServerRow_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Ignores clicks while busy, clicks from elements not bound to a found server, and rows
        // that cannot be restored.
        if (_busy || sender is not FrameworkElement { DataContext: FoundServerRow row } || !row.CanRestore)
        {
            return;
        }

        // A click that landed on one of the row's buttons or tick boxes is that control's click, not a row toggle.
        for (DependencyObject? origin = e.OriginalSource as DependencyObject; origin is not null && origin != sender;
             origin = origin is Visual or System.Windows.Media.Media3D.Visual3D
                 ? System.Windows.Media.VisualTreeHelper.GetParent(origin)
                 : LogicalTreeHelper.GetParent(origin))
        {
            // The walk uses the visual parent for Visual and Visual3D and the logical parent
            // otherwise, and stops at the row element itself.
            if (origin is System.Windows.Controls.Primitives.ButtonBase or ComboBox)
            {
                return;
            }
        }

        row.Selected = !row.Selected;
        // Marking the event handled stops it going further after the toggle.
        e.Handled = true;
    }

    /// <summary>
    /// Shows the panel for one step and hides the others, then updates buttons, texts and the step
    /// indicator to match.
    /// </summary>
    private void ShowStep(int step)
    {
        _step = step;
        WherePanel.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
        ServersPanel.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
        ProgressList.Visibility = step == 3 ? Visibility.Visible : Visibility.Collapsed;
        BackButton.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
        PrimaryButton.Content = step == 1 ? "Find servers" : "Restore servers…";
        IntroText.Text = step switch
        {
            1 => "Open the keys file you exported from your old PC. Peldedex uses it to reach your backups.",
            2 => "Each restores its newest backup with its settings. The servers are installed first and stay stopped afterwards.",
            _ => "Peldedex installs each server, then reads its backup back, checks it and restores it. This can take a while.",
        };
        // The step 2 heading comes from FindServersAsync, which knows the server count.
        if (step == 1)
        {
            HeadingText.Text = "Restore servers from your backups";
        }
        if (step == 3)
        {
            HeadingText.Text = "Restoring servers";
        }

        // The current step's indicator gets the accent brush and the other two get the panel
        // brush.
        foreach ((Border border, int number) in new[] { (StepWhere, 1), (StepServers, 2), (StepRestore, 3) })
        {
            border.Background = (System.Windows.Media.Brush)FindResource(number == step ? "AccentBrush" : "PanelTwoBrush");
        }
        // At step 2 this replaces the generic primary text set above with the ticked count.
        UpdateFooter();
    }

    private void UpdateFooter()
    {
        // The footer and button count apply only to the server list.
        if (_step != 2)
        {
            return;
        }
        // With 3 ticked restorable rows the button reads "Restore " plus ServerCount(3) plus an
        // ellipsis; with none it keeps the generic text.
        int count = _servers.Count(row => row.Selected && row.CanRestore);
        PrimaryButton.Content = count == 0
            ? "Restore servers…"
            : "Restore " + RestoreFromOffsiteRules.ServerCount(count) + "…";
        FooterText.Text = "Servers stay stopped afterwards.";
    }

    private void ShowStatus(string text, string brush)
    {
        StatusText.Text = text;
        StatusText.Foreground = (System.Windows.Media.Brush)FindResource(brush);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Closing is free unless a search or restore runs; then the user must confirm, and declining
    /// cancels the close.
    /// </summary>
    private void Window_Closing(object sender, CancelEventArgs e)
    {
        if (!_busy)
        {
            return;
        }
        if (!DsmDialogWindow.Confirm(this,
            "Restore servers", "Stop watching the restore?",
            "Installs that already started keep going. A server whose world was not restored yet can be restored later from its Backups / Restore; its offsite backups stay linked.",
            "Close", DsmDialogKind.Warning, "Keep watching"))
        {
            e.Cancel = true;
        }
    }

    /// <summary>
    /// One backup location in step 1; Usable decides whether Find servers is offered.
    /// </summary>
    internal sealed class SourceRow
    {
        public required string Name { get; init; }
        public required string Location { get; init; }
        public required string State { get; init; }
        public required System.Windows.Media.Brush StateBrush { get; init; }
        public required string Glyph { get; init; }
        public Visibility ChooseVisibility { get; init; } = Visibility.Collapsed;
        public string Note { get; init; } = string.Empty;
        /// <summary>
        /// The note line is collapsed when the note is empty.
        /// </summary>
        public Visibility NoteVisibility => string.IsNullOrEmpty(Note) ? Visibility.Collapsed : Visibility.Visible;
        public bool Usable { get; init; }
    }

    /// <summary>
    /// A backup shown as a choice: its label is "Today" plus the short local time for backups from
    /// today, otherwise BackupWhen's text, with " (world only)" added when the backup has no
    /// settings.
    /// </summary>
    internal sealed class BackupChoice
    {
        public BackupChoice(OffsiteFoundBackup backup)
        {
            Backup = backup;
            Label = (backup.CreatedAtUtc.ToLocalTime().Date == DateTime.Today
                    ? "Today " + backup.CreatedAtUtc.ToLocalTime().ToString("t", CultureInfo.CurrentCulture)
                    : RestoreFromOffsiteRules.BackupWhen(backup.CreatedAtUtc.ToLocalTime().DateTime))
                + (backup.HasSettings ? string.Empty : " (world only)");
        }

        public string Label { get; }
        public OffsiteFoundBackup Backup { get; }

        public string BackupId => Backup.BackupId;

        /// <summary>
        /// Worked out again on each read from the backup's target list.
        /// </summary>
        public OffsiteTargetKind Target => RestoreFromOffsiteRules.PreferredTarget(Backup.Targets);
    }

    internal sealed class FoundServerRow : INotifyPropertyChanged
    {
        private bool _selected;

        /// <summary>
        /// Builds a row's display text and selection state from a found server; the
        /// `thisPcMakesCopies` flag feeds the restorability rule.
        /// </summary>
        public FoundServerRow(OffsiteFoundServer server, bool thisPcMakesCopies = false)
        {
            SourceProfileId = server.SourceProfileId;
            Name = RestoreFromOffsiteRules.RowName(server);
            Game = RestoreFromOffsiteRules.RowGame(server);
            Count = server.Backups.Count.ToString("N0", CultureInfo.CurrentCulture);
            // Newest reads the first backup and Oldest the last, so the list order decides which
            // is which; an empty list shows a dash for both.
            Newest = server.Backups.Count == 0 ? "—" : OffsitePresentationRules.FormatWhen(server.Backups[0].CreatedAtUtc, DateTimeOffset.Now);
            Oldest = server.Backups.Count == 0 ? "—" : OffsitePresentationRules.FormatWhen(server.Backups[^1].CreatedAtUtc, DateTimeOffset.Now);
            Places = server.Places.Select(place => $"{ServerBackupRows.PlaceLabel(place.Target)} · {place.Count:N0}").ToArray();
            // Only backups with settings become choices, and the first of them is preselected.
            Choices = server.Backups.Where(backup => backup.HasSettings).Select(backup => new BackupChoice(backup)).ToArray();
            Chosen = Choices.FirstOrDefault();
            (CanRestore, Note) = RestoreFromOffsiteRules.Restorable(server, Chosen is not null, thisPcMakesCopies);
            // A restorable row that matches a different, unblocked local profile reuses that
            // profile instead of creating a new one.
            ExistingProfileId = CanRestore && server.Local is { ProfileId: var id, SameServer: false, Blocked: false } ? id : null;
            // Rows start ticked exactly when they can be restored.
            _selected = CanRestore;
        }

        public Guid SourceProfileId { get; }
        public string Name { get; }
        public string Game { get; }
        public string Count { get; }
        public string Newest { get; }
        public string Oldest { get; }
        public IReadOnlyList<string> Places { get; }
        public IReadOnlyList<BackupChoice> Choices { get; }
        /// <summary>
        /// Settable so the row's backup choice can be changed after construction.
        /// </summary>
        public BackupChoice? Chosen { get; set; }
        public bool CanRestore { get; }
        public string Note { get; }
        public Visibility NoteVisibility => string.IsNullOrEmpty(Note) ? Visibility.Collapsed : Visibility.Visible;
        /// <summary>
        /// Hidden rather than Collapsed keeps the row layout aligned when the tick box is not
        /// shown.
        /// </summary>
        public Visibility CheckVisibility => CanRestore ? Visibility.Visible : Visibility.Hidden;
        public Visibility ChoiceVisibility => CanRestore && Choices.Count > 0 ? Visibility.Visible : Visibility.Hidden;
        public Guid? ExistingProfileId { get; }
        public System.Windows.Media.Brush NoteBrush => (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource(CanRestore ? "MutedBrush" : "WarningBrush");
        public System.Windows.Input.Cursor? RowCursor => CanRestore ? System.Windows.Input.Cursors.Hand : null;
        public string RowToolTip => RestoreFromOffsiteRules.RowToolTip(CanRestore, Note);
        public event PropertyChangedEventHandler? PropertyChanged;

        public bool Selected
        {
            get => _selected;
            // Raises PropertyChanged on every set, which the window uses to refresh the footer
            // count.
            set
            {
                _selected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
            }
        }
    }

    internal sealed class ProgressRow : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts as a grey bullet with "Waiting…" until RestoreOneAsync reaches this row.
        /// </summary>
        public ProgressRow(string name)
        {
            Name = name;
            Glyph = "•";
            Brush = System.Windows.Media.Brushes.Gray;
            Status = "Waiting…";
        }

        /// <summary>
        /// Each row owns its own progress panel, so requests for different servers never share one.
        /// </summary>
        public OperationProgressPanel Panel { get; } = new() { Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };

        /// <summary>
        /// Stays false until the world restore completes with settings not reported as failed.
        /// </summary>
        public bool Succeeded { get; set; }

        public string Name { get; }
        public string Glyph { get; private set; }
        public System.Windows.Media.Brush Brush { get; private set; }
        public string Status { get; private set; }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Brush keys are looked up in application resources, and a change is raised for all three
        /// properties so the bound row redraws together.
        /// </summary>
        public void Set(string glyph, string brushKey, string status)
        {
            Glyph = glyph;
            Brush = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource(brushKey);
            Status = status;
            Changed(nameof(Glyph));
            Changed(nameof(Brush));
            Changed(nameof(Status));
        }

        /// <summary>
        /// The caller-name default is unused here because Set passes each name explicitly.
        /// </summary>
        private void Changed([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
