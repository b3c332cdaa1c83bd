/*
 * Lists one server's backups from the service, newest first, and runs each action through
 * RunAsync. RunAsync disables the buttons, shows the busy bar and turns any failure into status
 * text. Backup and restore reload the list afterwards, then put ResultMessage back into the status
 * line, because the reload overwrites it. Download asks the service to prepare a file, lets the
 * user pick a destination and copies from the resolved local path. CopyVerifiedDownloadAsync
 * writes a partial file and puts it in place only after its size and SHA-256 match.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using Peldedex.Core.Ipc;
using Peldedex.Core.Paths;

namespace Peldedex.Desktop;

/// <summary>
/// One server's local backups: back up now, restore one (with its saved settings when it has
/// them) and download one as a verified copy.
/// </summary>
public partial class BackupRestoreWindow : Window
{
    /// <summary>
    /// Reported in order: Copying once per chunk, then Verifying, then Finishing.
    /// </summary>
    internal enum VerifiedDownloadStage
    {
        Copying,
        Verifying,
        Finishing
    }

    /// <summary>
    /// TotalBytes is the size the service reported, not one measured from the source.
    /// </summary>
    internal sealed record VerifiedDownloadProgress(VerifiedDownloadStage Stage, long BytesCopied, long TotalBytes);

    private readonly Guid _profileId;
    private readonly PeldedexServiceClient _client;
    private readonly string _displayName;

    internal BackupRestoreWindow(
        Guid profileId,
        PeldedexServiceClient client,
        string packageId,
        string displayName,
        SaveProviderPresentation? savePresentation)
    {
        InitializeComponent();
        _profileId = profileId;
        _client = client;
        _displayName = displayName;
        HeadingText.Text = $"Backups of {displayName}";
        Title = $"Backup and Restore — {displayName}";
        // The list is read once the window has loaded, and again after each backup or restore.
        Loaded += async (_, _) => await LoadBackupsAsync();
    }

    /// <summary>What this window changed, for the caller's feedback; null when nothing changed.</summary>
    internal string? ResultMessage { get; private set; }

    /// <summary>
    /// Each list entry is a ListBoxItem that carries its backup in Tag.
    /// </summary>
    private ServerBackupItem? SelectedBackup => (BackupList.SelectedItem as ListBoxItem)?.Tag as ServerBackupItem;

    private async Task LoadBackupsAsync()
    {
        await RunAsync("Reading the backup list…", async () =>
        {
            var catalog = await _client.SendAsync<ServerIdPayload, ServerBackupCatalogResult>(
                PipeOperation.GetServerBackups, new ServerIdPayload(_profileId));
            BackupList.Items.Clear();
            // Sorted by creation time, newest first.
            foreach (var backup in catalog.Backups.OrderByDescending(static backup => backup.CreatedAtUtc))
            {
                BackupList.Items.Add(new ListBoxItem { Content = Describe(backup), Tag = backup });
            }
            StatusText.Text = catalog.Backups.Count == 0
                ? $"{_displayName} has no backups yet."
                : $"{catalog.Backups.Count} backup(s).";
        });
    }

    /// <summary>
    /// For example, a backup of 3 files and 5,242,880 bytes reads as the local short date and time,
    /// its kind, then "3 file(s), 5.0 MB".
    /// </summary>
    private static string Describe(ServerBackupItem backup) =>
        string.Format(
            CultureInfo.CurrentCulture,
            "{0:g} · {1} · {2} file(s), {3:N1} MB",
            backup.CreatedAtUtc.ToLocalTime(),
            backup.Kind,
            backup.FileCount,
            backup.SizeBytes / 1024d / 1024d);

    private void BackupList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var backup = SelectedBackup;
        // Settings can be chosen only when the backup has them. The box is unchecked on every
        // selection, so a choice doesn't carry over to another backup.
        RestoreSettingsCheckBox.IsEnabled = backup?.HasSettings == true;
        RestoreSettingsCheckBox.IsChecked = false;
        WorldComboBox.ItemsSource = backup?.WorldOptions;
        // The world picker shows only when there is more than one world. With exactly one it stays
        // hidden but still selected, so a restore sends that world's id.
        WorldComboBox.Visibility = backup?.WorldOptions is { Count: > 1 } ? Visibility.Visible : Visibility.Collapsed;
        // Preselects the world the backup marks as selected, falling back to the first one. With
        // no options nothing is selected.
        WorldComboBox.SelectedItem = backup?.WorldOptions?.FirstOrDefault(option => option.WorldId == backup.SelectedWorldId)
            ?? backup?.WorldOptions?.FirstOrDefault();
    }

    private async void CreateBackupButton_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync($"Backing up {_displayName}…", async () =>
        {
            var result = await _client.SendAsync<ServerIdPayload, CreateServerBackupResult>(
                PipeOperation.CreateServerBackup, new ServerIdPayload(_profileId));
            // ResultMessage is set only when the request succeeded, since a throw skips this line.
            ResultMessage = $"Backed up {_displayName} ({result.Backup.FileCount} file(s)).";
        });
        // The reload replaces the status with the backup count, so the result message is shown
        // again afterwards.
        await LoadBackupsAsync();
        if (ResultMessage is not null) StatusText.Text = ResultMessage;
    }

    private async void RestoreButton_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedBackup is not { } backup)
        {
            StatusText.Text = "Choose a backup to restore.";
            return;
        }
        // Anything but OK leaves the server as it is.
        if (MessageBox.Show(
                this,
                $"Restore {_displayName} from the backup of {backup.CreatedAtUtc.ToLocalTime():g}? The current files are backed up first.",
                "Restore backup",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Warning) != MessageBoxResult.OK)
        {
            return;
        }
        await RunAsync($"Restoring {_displayName}…", async () =>
        {
            // The world id is null when no world is selected, and settings are restored only when
            // the box is checked.
            var result = await _client.SendAsync<RestoreServerBackupPayload, RestoreServerBackupResult>(
                PipeOperation.RestoreServerBackup,
                new RestoreServerBackupPayload(
                    _profileId,
                    backup.BackupId,
                    (WorldComboBox.SelectedItem as ServerBackupWorldOption)?.WorldId,
                    RestoreSettingsCheckBox.IsChecked == true));
            // Ends with " of " and the world's name when the service names one, and with a plain
            // full stop otherwise.
            ResultMessage = $"Restored {_displayName}: {result.FilesRestored} file(s)"
                + (result.SelectedWorldName is null ? "." : $" of {result.SelectedWorldName}.");
        });
        await LoadBackupsAsync();
        if (ResultMessage is not null) StatusText.Text = ResultMessage;
    }

    private async void DownloadButton_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedBackup is not { } backup)
        {
            StatusText.Text = "Choose a backup to download.";
            return;
        }
        await RunAsync("Preparing the download…", async () =>
        {
            var prepared = await _client.SendAsync<PrepareBackupDownloadPayload, PrepareBackupDownloadResult>(
                PipeOperation.PrepareBackupDownload, new PrepareBackupDownloadPayload(_profileId, backup.BackupId));
            var download = prepared.Download;
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Download backup",
                FileName = download.FileName,
                AddExtension = true,
                OverwritePrompt = true
            };
            // ShowDialog returns a nullable bool, and only true goes on. Returning here ends the
            // action normally, so RunAsync shows no error.
            if (dialog.ShowDialog(this) != true)
            {
                StatusText.Text = "Download cancelled; no file was created.";
                return;
            }
            // The service gives a portable path, which is resolved against the root found from the
            // app's base directory.
            var source = PeldedexPaths.Discover(AppContext.BaseDirectory).ResolveRootRelative(download.PortableRelativePath);
            // Progress was created on the UI thread, so its callback runs there and can set
            // StatusText safely.
            await CopyVerifiedDownloadAsync(
                source,
                dialog.FileName,
                download.SizeBytes,
                download.Sha256,
                new Progress<VerifiedDownloadProgress>(progress =>
                    StatusText.Text = DownloadCopyProgress(progress.Stage, DownloadOperationProgress.BackupSteps).Text));
            StatusText.Text = $"Saved {Path.GetFileName(dialog.FileName)}.";
        });
    }

    private async Task RunAsync(string status, Func<Task> action)
    {
        // The chained assignment turns all three buttons off in one statement.
        CreateBackupButton.IsEnabled = DownloadButton.IsEnabled = RestoreButton.IsEnabled = false;
        BusyProgressBar.Visibility = Visibility.Visible;
        StatusText.Text = status;
        try
        {
            await action();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Failures end the action with their message in the status line.
            StatusText.Text = exception.Message;
        }
        finally
        {
            BusyProgressBar.Visibility = Visibility.Collapsed;
            // Runs on both success and failure, so the buttons never stay disabled.
            CreateBackupButton.IsEnabled = DownloadButton.IsEnabled = RestoreButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// The last named step is the local save; every step before it is done by the time the copy
    /// runs.
    /// </summary>
    internal static OperationProgressView DownloadCopyProgress(VerifiedDownloadStage stage, IReadOnlyList<string> steps)
    {
        // Finishing and any other stage fall to the last text.
        var text = stage switch
        {
            VerifiedDownloadStage.Copying => "Saving the download…",
            VerifiedDownloadStage.Verifying => "Checking the saved file's size and SHA-256…",
            _ => "Finishing the verified download…"
        };
        // For example, with 3 steps the first two are Done and the third is Current.
        var views = steps.Select((label, index) => new OperationStepView(
            label,
            index < steps.Count - 1 ? OperationStepState.Done : OperationStepState.Current)).ToArray();
        // With 3 steps the bar stands at 2.5 of 3, the last step half done, under the label "Step
        // 3 of 3".
        return new OperationProgressView(
            true, false, steps.Count - .5, steps.Count, text, $"Step {steps.Count} of {steps.Count}", views);
    }

    /// <summary>
    /// Copies into a partial file beside the destination, checks its size and SHA-256 against
    /// what the service reported, and only then puts it in place. A mismatch deletes the partial
    /// file and leaves any existing destination untouched.
    /// </summary>
    internal static async Task CopyVerifiedDownloadAsync(
        string sourcePath,
        string destinationPath,
        long expectedSizeBytes,
        string expectedSha256,
        IProgress<VerifiedDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The partial file sits beside the destination, in the same folder, so the final move only
        // renames it into place.
        var partialPath = destinationPath + ".partial";
        try
        {
            // FileMode.Create empties any partial file left over from before, and FileShare.None
            // keeps others from opening it while it is being written.
            await using (var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true))
            await using (var destination = new FileStream(partialPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            {
                var buffer = new byte[81920];
                long copied = 0;
                int read;
                // Reported at 0 first and then after each read of up to 81,920 bytes. A
                // 200,000-byte file reports 0, 81,920, 163,840 and 200,000.
                progress?.Report(new VerifiedDownloadProgress(VerifiedDownloadStage.Copying, 0, expectedSizeBytes));
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    copied += read;
                    progress?.Report(new VerifiedDownloadProgress(VerifiedDownloadStage.Copying, copied, expectedSizeBytes));
                }
            }

            // Both streams are closed by this point, so every byte written has reached the file
            // before its length and hash are read.
            progress?.Report(new VerifiedDownloadProgress(VerifiedDownloadStage.Verifying, expectedSizeBytes, expectedSizeBytes));
            var length = new FileInfo(partialPath).Length;
            // Size is checked before hashing because it is cheap and already rules out a short or
            // long copy.
            if (length != expectedSizeBytes)
            {
                throw new InvalidDataException(
                    $"The saved file has {length} bytes, but the service reported {expectedSizeBytes}. Nothing was saved.");
            }
            string actualSha256;
            await using (var written = new FileStream(partialPath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true))
            {
                // The hex string is uppercase, so the comparison below ignores case and a
                // lowercase expected hash still matches.
                actualSha256 = Convert.ToHexString(await SHA256.HashDataAsync(written, cancellationToken));
            }
            if (!string.Equals(actualSha256, expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The saved file's SHA-256 does not match the service's. Nothing was saved.");
            }

            progress?.Report(new VerifiedDownloadProgress(VerifiedDownloadStage.Finishing, expectedSizeBytes, expectedSizeBytes));
            // Overwrites an existing destination; the save dialog already asked about replacing
            // it.
            File.Move(partialPath, destinationPath, overwrite: true);
        }
        finally
        {
            // After a successful move the partial file is gone, so this removes it only when a
            // step failed or was cancelled. The exception still propagates.
            if (File.Exists(partialPath))
            {
                File.Delete(partialPath);
            }
        }
    }
}
