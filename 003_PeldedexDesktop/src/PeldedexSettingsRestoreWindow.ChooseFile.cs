using System.IO;
using System.Windows;
using Microsoft.Win32;
using Peldedex.Core.Backup.PeldedexSettings;

namespace Peldedex.Desktop;

public sealed partial class PeldedexSettingsRestoreWindow
{
    /// <summary>
    /// Adds a settings backup file from disk at the top of the list and selects it, which starts
    /// reading it. The service judges the text; only its size is checked here.
    /// </summary>
    private async void ChooseFile_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog picker = new()
        {
            Title = "Choose a Peldedex settings backup",
            Filter = $"Peldedex settings backup (*{PeldedexSettingsBackupFile.FileExtension})|*{PeldedexSettingsBackupFile.FileExtension}",
            Multiselect = false,
        };
        if (picker.ShowDialog(this) != true)
        {
            return;
        }

        string text;
        DateTimeOffset written;
        try
        {
            var file = new FileInfo(picker.FileName);
            // A file larger than the longest accepted text could be, at four bytes a character,
            // is not read at all.
            if (file.Length == 0 || file.Length > PeldedexSettingsBackupFile.MaximumLength * 4L)
            {
                throw new InvalidDataException();
            }

            written = file.LastWriteTimeUtc;
            text = await File.ReadAllTextAsync(picker.FileName);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            ListNoteText.Text = "That file could not be read as a Peldedex settings backup.";
            return;
        }

        var choice = new PeldedexSettingsBackupChoice(
            new PeldedexSettingsSource(FileText: text), written, PeldedexVersion: null, Path.GetFileName(picker.FileName));
        _choices.Insert(0, choice);
        BackupsList.SelectedItem = choice;
    }
}
