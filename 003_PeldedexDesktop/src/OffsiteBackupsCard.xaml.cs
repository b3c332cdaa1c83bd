/*
 * Shows and edits the offsite backup settings for three places (Backblaze B2, S3 and a local or
 * network folder), and starts Backup Now runs against a background service over a pipe client. A
 * dispatcher timer polls the service for status every 15 seconds, or every 3 seconds while a
 * Backup Now run is being watched, and Render pushes each status into the boxes, badges and
 * buttons. Edits are autosaved per place, after a short pause in typing, on lost focus or on
 * toggle, and these saves are serialized through a one-slot semaphore. The _drafts and _rendering
 * flags keep polling from overwriting what the user is typing and keep programmatic updates from
 * counting as edits.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Peldedex.Core.Backup.Offsite;
using Peldedex.Core.Ipc;
using Microsoft.Win32;

namespace Peldedex.Desktop;

public partial class OffsiteBackupsCard : UserControl
{
    private static readonly TimeSpan IdleRefresh = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan WatchRefresh = TimeSpan.FromSeconds(3);
    private readonly PeldedexServiceClient _client = DesktopServiceClients.Create();
    /// <summary>
    /// Its interval moves between IdleRefresh and WatchRefresh: BackupNowAsync shortens it when a
    /// run starts, and ReportFinishedCopies restores it once the watch reports the run finished.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = IdleRefresh };
    /// <summary>
    /// Debounce timer for typed edits: Field_Changed restarts it on each keystroke, so a save fires
    /// 900 ms after the last change.
    /// </summary>
    private readonly DispatcherTimer _saveTimer = new() { Interval = TimeSpan.FromMilliseconds(900) };
    /// <summary>
    /// Lets only one settings save or key removal talk to the service at a time, so two saves for
    /// the same place cannot overlap.
    /// </summary>
    private readonly SemaphoreSlim _saveGate = new(1, 1);
    /// <summary>
    /// Places with edits on screen that are not yet saved. Render leaves these places' boxes alone,
    /// so a poll cannot overwrite what the user is changing.
    /// </summary>
    private readonly HashSet<OffsiteTargetKind> _drafts = [];
    /// <summary>
    /// Places with typed text (not passwords) waiting for the debounce timer. A place typed into
    /// again while its save is in flight stays in _drafts after that save.
    /// </summary>
    private readonly HashSet<OffsiteTargetKind> _typed = [];
    private OffsiteBackupStatus? _status;
    private OffsiteBackupNowWatch? _watch;
    private bool _busy;
    private bool _refreshing;
    /// <summary>
    /// True while code, not the user, is changing boxes, so Field_Changed and Toggle_Changed ignore
    /// the change events this causes.
    /// </summary>
    private bool _rendering;

    public OffsiteBackupsCard()
    {
        InitializeComponent();
        _timer.Tick += async (_, _) => await RefreshAsync();
        _saveTimer.Tick += async (_, _) =>
        {
            // Stops itself so each burst of typing produces one save, not one save every 900 ms.
            _saveTimer.Stop();
            // A snapshot is iterated because SaveTargetAsync removes each kind from _typed while
            // the loop runs.
            foreach (var kind in _typed.ToArray()) await SaveTargetAsync(kind);
        };
    }

    private async void Card_Loaded(object sender, RoutedEventArgs e)
    {
        _timer.Start();
        await RefreshAsync();
    }

    private void Card_Unloaded(object sender, RoutedEventArgs e)
    {
        // Stopping both timers ends polling and pending autosaves while the card is off screen;
        // RefreshAsync also checks IsLoaded in case a tick is already queued.
        _timer.Stop();
        _saveTimer.Stop();
    }

    private async Task RefreshAsync()
    {
        // Skips the poll while an action is running or a poll is still in flight, so an older
        // status cannot land on top of an action's result.
        if (_busy || _refreshing || !IsLoaded) return;
        _refreshing = true;
        try
        {
            Render(await _client.SendAsync<OffsiteBackupStatus>(PipeOperation.GetOffsiteBackupStatus));
        }
        catch (Exception)
        {
            // On failure the last rendered values stay on screen; only the next-check line changes
            // to explain why.
            NextCheckText.Text = "Offsite backup status is unavailable until the matching Peldedex Service is ready.";
        }
        finally
        {
            _refreshing = false;
        }
    }

    private void Render(OffsiteBackupStatus status)
    {
        _status = status;
        var configuration = status.Configuration;
        _rendering = true;
        try
        {
            // Each place is refreshed only when it has no unsaved edits; a place being edited
            // keeps what the user typed until its save succeeds.
            if (!_drafts.Contains(OffsiteTargetKind.LocalDrive))
            {
                DriveEnabledToggle.IsChecked = configuration.DriveEnabled;
                Show(DriveFolderText, configuration.DriveFolder);
                Show(DriveRetentionText, Retention(configuration.DriveRetentionCount));
            }
            if (!_drafts.Contains(OffsiteTargetKind.BackblazeB2))
            {
                B2EnabledToggle.IsChecked = configuration.B2Enabled;
                Show(B2BucketText, configuration.B2BucketName);
                Show(B2RetentionText, Retention(configuration.B2RetentionCount));
                // Secrets are never sent back to the card; only whether credentials are saved is
                // shown.
                ShowSecret(B2KeyIdBox, status.HasB2Credentials);
                ShowSecret(B2KeyBox, status.HasB2Credentials);
            }
            if (!_drafts.Contains(OffsiteTargetKind.S3))
            {
                S3EnabledToggle.IsChecked = configuration.S3Enabled;
                Show(S3EndpointText, configuration.S3Endpoint);
                Show(S3RegionText, configuration.S3Region);
                Show(S3BucketText, configuration.S3BucketName);
                Show(S3RetentionText, Retention(configuration.S3RetentionCount));
                ShowSecret(S3KeyIdBox, status.HasS3Credentials);
                ShowSecret(S3SecretBox, status.HasS3Credentials);
            }
        }
        finally
        {
            _rendering = false;
        }
        // Everything from here on is read-only display, so it runs outside the _rendering block
        // and is updated even for places in _drafts.
        var (keyLine, keyBrush) = OffsitePresentationRules.KeyLine(status);
        KeyLineText.Text = keyLine;
        KeyLineText.Foreground = (System.Windows.Media.Brush)FindResource(keyBrush);
        var (keysLabel, keysBrush) = OffsitePresentationRules.KeysBadge(status);
        SetBadge(KeysBadge, KeysBadgeText, keysLabel, keysBrush);

        var b2 = status.Targets.FirstOrDefault(target => target.Target == OffsiteTargetKind.BackblazeB2);
        var s3 = status.Targets.FirstOrDefault(target => target.Target == OffsiteTargetKind.S3);
        var drive = status.Targets.FirstOrDefault(target => target.Target == OffsiteTargetKind.LocalDrive);
        RenderTarget(b2, B2Badge, B2BadgeText, B2StatusText, B2CopiesValue, B2SpaceValue, B2NewestValue);
        // Formats with thousands separators in the user's culture, for example 1234 becomes
        // "1,234" in English (US); a place with no figure shows an em dash.
        B2ServersValue.Text = b2?.ServersCovered is { } b2Count ? b2Count.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) : "—";
        RenderTarget(s3, S3Badge, S3BadgeText, S3StatusText, S3CopiesValue, S3SpaceValue, S3NewestValue);
        S3ServersValue.Text = s3?.ServersCovered is { } s3Count ? s3Count.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) : "—";
        RenderTarget(drive, DriveBadge, DriveBadgeText, DriveStatusText, DriveCopiesValue, DriveSpaceValue, DriveNewestValue);
        // Only the local drive place reports free space; it uses the same byte formatting as
        // stored space.
        DriveFreeValue.Text = drive?.DriveFreeBytes is { } free ? OffsitePresentationRules.FormatBytes(free) : "—";
        NextCheckText.Text = OffsitePresentationRules.NextCheck(status, DateTimeOffset.UtcNow);
        ReportFinishedCopies(status);
        UpdateButtons();
    }

    /// <summary>
    /// Formats with the invariant culture so the box holds plain digits whatever the user's locale;
    /// a null count goes through OffsiteBackupRules.Retention first.
    /// </summary>
    private static string Retention(int? count)
        => OffsiteBackupRules.Retention(count).ToString(System.Globalization.CultureInfo.InvariantCulture);

    private static void Show(TextBox box, string? saved)
    {
        // A box the user is typing in is left untouched so the cursor and text do not jump.
        if (box.IsKeyboardFocusWithin) return;
        box.Text = saved ?? string.Empty;
        ClearInvalid(box);
        // An empty or null saved value clears the box's saved marker to null rather than an empty
        // string.
        SavedField.SetSavedValue(box, string.IsNullOrEmpty(saved) ? null : box.Text);
    }

    private static void ShowSecret(PasswordBox box, bool saved)
    {
        // Skips boxes holding typed secrets, which is why ClearSecrets empties them after a
        // successful save before Render runs.
        if (box.IsKeyboardFocusWithin || box.Password.Length > 0) return;
        ClearInvalid(box);
        // Saved credentials get an empty-string marker and missing ones get null; the secret
        // itself is never placed in the box.
        SavedField.SetSavedValue(box, saved ? string.Empty : null);
    }

    private void RenderTarget(OffsiteTargetStatus? target, Border badge, TextBlock badgeText, TextBox statusText, TextBlock copies, TextBlock space, TextBlock newest)
    {
        // The badge reflects whether any offsite pass is running, taken from the last stored
        // status, not from this place alone.
        var (label, brush) = OffsitePresentationRules.Badge(target, _status?.PassRunning == true);
        SetBadge(badge, badgeText, label, brush);
        statusText.Text = OffsitePresentationRules.Describe(target);
        // Warning colour is used only for an enabled place whose last problem is not one of the
        // quiet kinds; a disabled place, or one with no problem, uses the normal text colour.
        statusText.Foreground = (System.Windows.Media.Brush)FindResource(
            target is { Enabled: true, LastProblem: not null } && !OffsitePresentationRules.IsQuiet(target.LastProblem)
                ? "WarningBrush" : "TextBrush");
        copies.Text = target?.CopiesStored is { } count ? count.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) : "—";
        space.Text = target?.StoredBytes is { } bytes ? OffsitePresentationRules.FormatBytes(bytes) : "—";
        newest.Text = target?.LastCopyUtc is { } when ? OffsitePresentationRules.FormatWhen(when, DateTimeOffset.Now) : "—";
    }

    private void SetBadge(Border badge, TextBlock text, string label, string brush)
    {
        var value = (System.Windows.Media.Brush)FindResource(brush);
        text.Text = label;
        text.Foreground = value;
        badge.BorderBrush = value;
    }

    private void UpdateButtons()
    {
        var configuration = _status?.Configuration;
        var watching = _watch is not null;
        // Backup Now buttons are off while an action runs or a run is being watched; Backup All
        // needs at least one enabled place.
        BackupAllNowButton.IsEnabled = !_busy && !watching && configuration is { } c
            && (c.B2Enabled || c.DriveEnabled || c.S3Enabled);
        B2BackupNowButton.IsEnabled = !_busy && !watching && configuration?.B2Enabled == true;
        S3BackupNowButton.IsEnabled = !_busy && !watching && configuration?.S3Enabled == true;
        DriveBackupNowButton.IsEnabled = !_busy && !watching && configuration?.DriveEnabled == true;
        // Forget and key buttons do not depend on a watched run, only on not being busy and on the
        // last status.
        ForgetB2Button.IsEnabled = !_busy && _status?.HasB2Credentials == true;
        ForgetS3Button.IsEnabled = !_busy && _status?.HasS3Credentials == true;
        ExportKeysButton.IsEnabled = !_busy && _status is not null;
        RestoreKeysButton.IsEnabled = !_busy && _status is not null;
    }

    private async void ExportKeys_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        _busy = true;
        UpdateButtons();
        try
        {
            // The service supplies both the file text and the key id used for the suggested file
            // name.
            var export = await _client.SendAsync<OffsiteKeysExport>(PipeOperation.ExportOffsiteKeys);
            var dialog = new SaveFileDialog
            {
                Title = "Export the offsite keys",
                FileName = OffsiteKeysFile.SuggestedFileName(export.KeyId),
                DefaultExt = ".json",
                Filter = "Peldedex keys file (*.json)|*.json",
                AddExtension = true,
                OverwritePrompt = true,
            };
            // A null result, from a closed dialog, is treated the same as Cancel.
            if (dialog.ShowDialog(Window.GetWindow(this)) != true)
            {
                Notify("The keys were not exported.", null);
                return;
            }
            await File.WriteAllTextAsync(dialog.FileName, export.FileText);
            // Read back and verify before anyone trusts the file.
            var back = await File.ReadAllTextAsync(dialog.FileName);
            // Sending the read-back text to the restore operation makes the service check what was
            // actually written; if it rejects the file, the general catch below reports the keys
            // as not exported.
            var restored = await _client.SendAsync<RestoreOffsiteKeysPayload, OffsiteBackupStatus>(
                PipeOperation.RestoreOffsiteKeys, new RestoreOffsiteKeysPayload(back));
            Render(restored);
            Notify("Keys exported. Keep the file somewhere other than this PC.", true, addToActivity: true);
        }
        catch (Exception problem) when (problem is IOException or UnauthorizedAccessException)
        {
            // Only file-system errors get the advice to choose another folder; every other failure
            // shows its own message.
            Notify("The keys file could not be written there. Choose another folder.", false);
        }
        catch (Exception problem)
        {
            Notify("The keys were not exported: " + problem.Message, false);
        }
        finally
        {
            // Runs on every path, including Cancel, so the buttons come back.
            _busy = false;
            UpdateButtons();
        }
    }

    private async void RestoreKeys_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var owner = Window.GetWindow(this);
        // The picker needs an owner window; without one nothing happens.
        if (owner is null) return;
        var outcome = await OffsiteKeysPicker.PickAndRestoreAsync(owner, _client, _status);
        // A null outcome means nothing was restored, so the screen is left as it is.
        if (outcome is null) return;
        Render(outcome.Value.Status);
        Notify(outcome.Value.Feedback, true, addToActivity: true);
    }

    /// <summary>
    /// Maps a control's Tag to a place: "B2" and "S3" pick those services, and any other tag,
    /// including none, means the local drive.
    /// </summary>
    private static OffsiteTargetKind KindOf(object sender) =>
        (sender as FrameworkElement)?.Tag as string switch
        {
            "B2" => OffsiteTargetKind.BackblazeB2,
            "S3" => OffsiteTargetKind.S3,
            _ => OffsiteTargetKind.LocalDrive,
        };

    private void Field_Changed(object sender, RoutedEventArgs e)
    {
        // Ignores change events raised while Render or ClearSecrets set boxes.
        if (_rendering) return;
        var kind = KindOf(sender);
        _drafts.Add(kind);
        if (sender is Control control) ClearInvalid(control);
        // Password boxes are marked as drafts but do not start the timer; their edits are saved on
        // lost focus or with another save of the same place.
        if (sender is PasswordBox) return;
        _typed.Add(kind);
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    private async void Field_LostFocus(object sender, RoutedEventArgs e)
    {
        var kind = KindOf(sender);
        // Saves at once on leaving a box, which covers password boxes that never start the
        // debounce timer.
        if (_drafts.Contains(kind)) await SaveTargetAsync(kind);
    }

    private async void Toggle_Changed(object sender, RoutedEventArgs e)
    {
        // A toggle change saves right away instead of waiting for the debounce timer.
        if (_rendering) return;
        var kind = KindOf(sender);
        _drafts.Add(kind);
        await SaveTargetAsync(kind);
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Choose a folder on another drive or a network share for offsite backups",
            Multiselect = false,
        };
        // Starts the dialog in the current folder only when it exists; an empty or stale path
        // leaves the dialog's default.
        if (Directory.Exists(DriveFolderText.Text)) dialog.InitialDirectory = DriveFolderText.Text;
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            DriveFolderText.Text = dialog.FolderName;
            // Not awaited; SaveTargetAsync goes on only if the local drive place is already in
            // _drafts.
            _ = SaveTargetAsync(OffsiteTargetKind.LocalDrive);
        }
    }

    /// <summary>
    /// Collects one place's raw box values for validation and payload building; the local drive has
    /// no endpoint, region or keys and never reports saved credentials.
    /// </summary>
    private OffsiteLocationInputs Inputs(OffsiteTargetKind kind) => kind switch
    {
        OffsiteTargetKind.BackblazeB2 => new OffsiteLocationInputs(
            B2EnabledToggle.IsChecked == true, B2BucketText.Text, null, null, B2RetentionText.Text,
            B2KeyIdBox.Password, B2KeyBox.Password, _status?.HasB2Credentials == true),
        OffsiteTargetKind.S3 => new OffsiteLocationInputs(
            S3EnabledToggle.IsChecked == true, S3BucketText.Text, S3EndpointText.Text, S3RegionText.Text, S3RetentionText.Text,
            S3KeyIdBox.Password, S3SecretBox.Password, _status?.HasS3Credentials == true),
        _ => new OffsiteLocationInputs(DriveEnabledToggle.IsChecked == true, DriveFolderText.Text, null, null, DriveRetentionText.Text,
            string.Empty, string.Empty, false),
    };

    private async Task SaveTargetAsync(OffsiteTargetKind kind)
    {
        // Clears the pending-typing mark first, so typing that arrives while this save awaits
        // marks the place again.
        _typed.Remove(kind);
        if (_status is null || !_drafts.Contains(kind)) return;
        await _saveGate.WaitAsync();
        try
        {
            // Checked again after the wait because a save that held the gate may already have
            // saved this place and removed its draft.
            if (_status is null || !_drafts.Contains(kind)) return;
            var inputs = Inputs(kind);
            var problem = OffsiteAutosaveRules.Check(kind, inputs);
            if (problem is not null)
            {
                // A validation problem leaves the place in _drafts, so Render keeps the user's
                // text and BackupNowAsync refuses to start.
                ShowProblem(kind, problem.Message, problem.Field, problem.Waiting);
                return;
            }
            // Builds on the last saved configuration, so only this place's settings change and the
            // other places keep their saved values.
            var payload = OffsiteAutosaveRules.Payload(_status.Configuration, kind, inputs);
            var saved = await _client.SendAsync<OffsiteBackupSettingsPayload, OffsiteBackupStatus>(
                PipeOperation.SaveOffsiteBackupSettings, payload);
            // Clearing typed keys first lets Render's ShowSecret update the saved markers, which
            // it skips while a box holds text.
            ClearSecrets(kind);
            // A place typed into again during the request stays a draft so the newer text is not
            // overwritten by this result and is saved by the next tick.
            if (!_typed.Contains(kind)) _drafts.Remove(kind);
            ShowProblem(kind, null, OffsiteField.None, waiting: false);
            Render(saved);
            Notify(OffsiteAutosaveRules.Name(kind) + " settings saved.", true);
        }
        catch (Exception problem)
        {
            // The field to mark red is worked out from the service's error text.
            ShowProblem(kind, problem.Message, OffsiteAutosaveRules.FieldFor(problem.Message), false);
            Notify(OffsiteAutosaveRules.Name(kind) + " settings were not saved: " + problem.Message, false);
        }
        finally
        {
            _saveGate.Release();
        }
    }

    private void ClearSecrets(OffsiteTargetKind kind)
    {
        _rendering = true;
        try
        {
            if (kind == OffsiteTargetKind.BackblazeB2) { B2KeyIdBox.Clear(); B2KeyBox.Clear(); }
            if (kind == OffsiteTargetKind.S3) { S3KeyIdBox.Clear(); S3SecretBox.Clear(); }
        }
        finally
        {
            _rendering = false;
        }
    }

    /// <summary>
    /// Shows or hides one place's problem line and marks the matching box; a null message hides the
    /// line.
    /// </summary>
    private void ShowProblem(OffsiteTargetKind kind, string? message, OffsiteField field, bool waiting)
    {
        var (text, boxes) = kind switch
        {
            OffsiteTargetKind.BackblazeB2 => (B2ProblemText, new Dictionary<OffsiteField, Control>
            {
                [OffsiteField.Name] = B2BucketText, [OffsiteField.Retention] = B2RetentionText,
                [OffsiteField.KeyId] = B2KeyIdBox, [OffsiteField.Secret] = B2KeyBox,
            }),
            OffsiteTargetKind.S3 => (S3ProblemText, new Dictionary<OffsiteField, Control>
            {
                [OffsiteField.Name] = S3BucketText, [OffsiteField.Endpoint] = S3EndpointText,
                [OffsiteField.Region] = S3RegionText, [OffsiteField.Retention] = S3RetentionText,
                [OffsiteField.KeyId] = S3KeyIdBox, [OffsiteField.Secret] = S3SecretBox,
            }),
            _ => (DriveProblemText, new Dictionary<OffsiteField, Control>
            {
                [OffsiteField.Name] = DriveFolderText, [OffsiteField.Retention] = DriveRetentionText,
            }),
        };
        text.Text = message ?? string.Empty;
        text.Foreground = (System.Windows.Media.Brush)FindResource(waiting ? "WarningBrush" : "BadBrush");
        text.Visibility = message is null ? Visibility.Collapsed : Visibility.Visible;
        // A waiting problem is shown in warning colour and marks no box; a field with no box for
        // this place, such as Endpoint for B2, also marks none.
        if (!waiting && boxes.TryGetValue(field, out var box)) MarkInvalid(box);
    }

    private void MarkInvalid(Control box)
    {
        box.BorderBrush = (System.Windows.Media.Brush)FindResource("BadBrush");
        // Clears the saved marker so the box no longer shows as saved.
        SavedField.SetSavedValue(box, null);
    }

    private static void ClearInvalid(Control box) => box.ClearValue(Control.BorderBrushProperty);

    private async void RestoreServers_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing unless the card is hosted in MainWindow.
        if (Window.GetWindow(this) is MainWindow window) await window.OpenRestoreFromOffsiteAsync();
    }

    private async void ForgetB2_Click(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        if (owner is null || !DsmDialogWindow.Confirm(owner, "Forget B2 keys",
                "Forget the saved Backblaze B2 keys?",
                "B2 copies turn off and the key ID and key are removed from this PC. Copies already in the bucket stay there; enter the keys again to list or restore them.",
                "Yes, forget the keys", DsmDialogKind.Warning, "No")) return;
        // With no status yet, a default configuration supplies the values to keep.
        var configuration = _status?.Configuration ?? new OffsiteBackupConfiguration();
        // Keeps the saved B2 bucket and retention and the drive settings, switches B2 off and
        // passes null for both key values.
        await ForgetAsync(OffsiteTargetKind.BackblazeB2, new OffsiteBackupSettingsPayload(
            false, configuration.B2BucketName, configuration.B2RetentionCount, null, null, true,
            configuration.DriveEnabled, configuration.DriveFolder, configuration.DriveRetentionCount, null),
            "The saved B2 keys were removed.");
    }

    private async void ForgetS3_Click(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        if (owner is null || !DsmDialogWindow.Confirm(owner, "Forget S3 keys",
                "Forget the saved S3 keys?",
                "S3 copies turn off and the access key ID and secret access key are removed from this PC. Copies already in the bucket stay there; enter the keys again to list or restore them.",
                "Yes, forget the keys", DsmDialogKind.Warning, "No")) return;
        var configuration = _status?.Configuration ?? new OffsiteBackupConfiguration();
        // Keeps B2 and drive settings as saved and sends the S3 block switched off with its
        // endpoint, region, bucket and retention kept and null keys.
        await ForgetAsync(OffsiteTargetKind.S3, new OffsiteBackupSettingsPayload(
            configuration.B2Enabled, configuration.B2BucketName, configuration.B2RetentionCount, null, null, false,
            configuration.DriveEnabled, configuration.DriveFolder, configuration.DriveRetentionCount,
            new OffsiteS3SettingsPayload(false, configuration.S3Endpoint, configuration.S3Region, configuration.S3BucketName,
                configuration.S3RetentionCount, null, null, true)), "The saved S3 keys were removed.");
    }

    private async Task ForgetAsync(OffsiteTargetKind kind, OffsiteBackupSettingsPayload payload, string success)
    {
        if (_busy) return;
        _busy = true;
        UpdateButtons();
        // Waits for any autosave in flight, so a removal cannot interleave with a save of the same
        // settings.
        await _saveGate.WaitAsync();
        try
        {
            var status = await _client.SendAsync<OffsiteBackupSettingsPayload, OffsiteBackupStatus>(
                PipeOperation.SaveOffsiteBackupSettings, payload);
            ClearSecrets(kind);
            // Unlike SaveTargetAsync, the draft is dropped unconditionally, because the forget
            // result replaces whatever was being typed for this place.
            _drafts.Remove(kind);
            ShowProblem(kind, null, OffsiteField.None, false);
            Render(status);
            Notify(success, true, addToActivity: true);
        }
        catch (Exception problem)
        {
            Notify("The keys were not removed: " + problem.Message, false);
        }
        finally
        {
            _saveGate.Release();
            _busy = false;
            UpdateButtons();
        }
    }

    private async void BackupAllNow_Click(object sender, RoutedEventArgs e)
        => await BackupNowAsync(null);

    private async void B2BackupNow_Click(object sender, RoutedEventArgs e)
        => await BackupNowAsync(OffsiteTargetKind.BackblazeB2);

    private async void S3BackupNow_Click(object sender, RoutedEventArgs e)
        => await BackupNowAsync(OffsiteTargetKind.S3);

    private async void DriveBackupNow_Click(object sender, RoutedEventArgs e)
        => await BackupNowAsync(OffsiteTargetKind.LocalDrive);

    private async Task BackupNowAsync(OffsiteTargetKind? target)
    {
        if (_busy || _watch is not null) return;
        // The Service runs the settings on disk, not what is typed here. Save any
        // place that still has unsaved edits first, so Backup Now runs the places
        // that are on screen rather than last week's values.
        foreach (var kind in _drafts.Where(kind => target is null || kind == target).ToArray())
            await SaveTargetAsync(kind);
        // Any draft left after the saves above belongs to a save that failed or was rejected; for
        // example, if the S3 save fails validation with target null, S3 is named here.
        var unsaved = _drafts.Where(kind => target is null || kind == target).Select(kind => (OffsiteTargetKind?)kind).FirstOrDefault();
        if (unsaved is { } kept)
        {
            Notify("Backup Now did not start: " + OffsiteAutosaveRules.Name(kept)
                + " settings are not saved yet. Fix the box marked in red.", false);
            return;
        }
        _busy = true;
        UpdateButtons();
        try
        {
            // Works out from the last known configuration which places the run covers, for its
            // start message and for judging when the run has finished.
            var places = OffsiteBackupNowWatch.Places(_status?.Configuration ?? new OffsiteBackupConfiguration(), target);
            var started = DateTimeOffset.UtcNow.AddSeconds(-1);
            var status = await _client.SendAsync<RunOffsiteBackupsNowPayload, OffsiteBackupStatus>(
                PipeOperation.RunOffsiteBackupsNow, new RunOffsiteBackupsNowPayload(target));
            // The watch is set only after the service accepts the request, so a failed start
            // leaves normal polling in place.
            _watch = new OffsiteBackupNowWatch(places, started);
            _timer.Interval = WatchRefresh;
            Notify(OffsiteBackupNowWatch.StartedText(places), null);
            // Cleared before Render, whose UpdateButtons call then sees only the new watch, which
            // keeps the backup buttons off until the run finishes.
            _busy = false;
            Render(status);
        }
        catch (Exception problem)
        {
            Notify("Backup Now did not start: " + problem.Message, false);
        }
        finally
        {
            _busy = false;
            UpdateButtons();
        }
    }

    private void ReportFinishedCopies(OffsiteBackupStatus status)
    {
        if (_watch is null) return;
        // Returns while the watch reports the run still going; once it reports finished, the watch
        // is dropped and polling slows back to the idle interval.
        if (_watch.Finished(status, DateTimeOffset.UtcNow) is not var (message, succeeded)) return;
        _watch = null;
        _timer.Interval = IdleRefresh;
        Notify(message, succeeded, addToActivity: true);
    }

    private void Notify(string message, bool? succeeded, bool addToActivity = false)
    {
        // Feedback is shown only when the card sits inside MainWindow; otherwise messages are
        // dropped.
        if (Window.GetWindow(this) is MainWindow window) window.ShowTileFeedback(message, succeeded, addToActivity);
    }
}
