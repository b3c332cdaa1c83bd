namespace Peldedex.Desktop;

public partial class WorldImportWindow
{
    /// <summary>
    /// A transfer ZIP handed in by the caller: it is loaded as the import source once the window
    /// shows, as if it had been browsed to.
    /// </summary>
    internal string? PreloadArchivePath
    {
        get => _preloadArchivePath;
        init
        {
            _preloadArchivePath = value;
            if (value is not null)
            {
                Loaded += async (_, _) => await LoadArchiveSelectionAsync(value);
            }
        }
    }

    private readonly string? _preloadArchivePath;
}
