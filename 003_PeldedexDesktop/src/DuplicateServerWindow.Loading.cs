/*
 * Fills the duplicate-server form once the window has loaded. Three service reads run side by
 * side, and the source's package is picked from the catalog. Only after that are the option
 * labels, the name and port editors and the validation built.
 */
using System.Windows;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;

namespace Peldedex.Desktop;

public partial class DuplicateServerWindow
{
    /// <summary>
    /// Reads the catalog, the source's backups and its mods, then builds the name and port fields.
    /// Without the source's package in the catalog the form stays off.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // All three reads start before the first await, so they run at the same time. Each result
        // is treated as possibly null below.
        var catalogRead = TryAsync(() => _client.SendAsync<GamePackageCatalogResult>(PipeOperation.ListGamePackages));
        var backupsRead = TryAsync(GetBackupsAsync);
        var modsRead = TryAsync(GetModsAsync);
        _catalog = await catalogRead;
        _package = _catalog?.Packages.FirstOrDefault(ItemIsServer);
        var backups = await backupsRead;
        var mods = await modsRead;
        // Returning here leaves _loaded false and the editors unbuilt, and the loading text shows
        // this message instead.
        if (_package is null)
        {
            LoadingText.Text = $"The {_gameName} package could not be read. Refresh the Gallery and try again.";
            return;
        }

        // With no backups, or a read that gave null, this stays null. Given two backups, it takes
        // the later CreatedAtUtc.
        _latestBackupUtc = backups?.Backups.Count > 0 ? backups.Backups.Max(backup => backup.CreatedAtUtc) : null;
        WorldBackupOption.Content = DuplicateServerPresentation.LatestBackupOption(_latestBackupUtc);
        CopyModsOption.Content = mods is { Mods.Count: > 0 } ? $"Copy mods ({mods.Mods.Count})" : "Copy mods";
        CopyModsOption.IsChecked = true;
        // The box is checked even while collapsed. It shows only when the read says mods are
        // supported and lists at least one.
        CopyModsOption.Visibility = mods is { IsSupported: true, Mods.Count: > 0 } ? Visibility.Visible : Visibility.Collapsed;
        GameFilesPanel.Visibility = DuplicateServerPresentation.OffersSharedGameFiles(_package) ? Visibility.Visible : Visibility.Collapsed;
        ShareGameFilesOption.Content = DuplicateServerPresentation.ShareGameFilesOption;
        OwnGameFilesOption.Content = DuplicateServerPresentation.OwnGameFilesOption(_details?.Package.InstalledSizeBytes);
        _nameEditor.Build([DuplicateServerPresentation.NameField(_package, _gameName)]);
        _portEditor.Build(DuplicateServerPresentation.PortFields(_package));
        LoadingText.Visibility = Visibility.Collapsed;
        WorldNoteText.Text = DuplicateServerPresentation.WorldNote(World, _source.DisplayName);
        // This is set before the two refresh calls, which come last so they run against the built
        // editors.
        _loaded = true;
        RefreshGameFilesText();
        RefreshValidation();
    }
}
