/*
 * Runs a window that lets the user pick one world source for a single server profile, preview it,
 * tick any offered saved settings and import it, and that also exports the profile's worlds to a
 * ZIP. A source can come from scanning usual folders, from a chosen folder or ZIP, or from
 * drag-and-drop. Every scan, preview, import and export is a request sent through `_client` with
 * `_profileId`, and each runs inside RunBusyAsync, so only one operation runs at a time and the
 * controls stay disabled while it does. Found sources collect in `_sources`, kept unique by path
 * through `_sourcePaths`. The list selection drives the preview pane and the settings offer, and
 * ImportButton_Click reads the selected row and the ticked settings. The provider kind resolved in
 * the constructor decides the captions and which actions are enabled.
 */
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Runtime;
using Microsoft.Win32;

namespace Peldedex.Desktop;

public partial class WorldImportWindow
{
    /// <summary>
    /// These are the only setting ids IsValidSettingsOffer accepts. A preview that offers any other
    /// id is rejected as a whole, so no settings panel is shown for it. The comparison is ordinal,
    /// so the case must match exactly.
    /// </summary>
    private static readonly HashSet<string> ReviewedImportSettingIds = new(
        ["server-name", "world-name", "password", "max-players", "use-direct-connection", "direct-connection-port"],
        StringComparer.Ordinal);

    /// <summary>
    /// Identifies the server profile in every payload sent to the service: discovery, preview,
    /// import, export and the start and stop requests.
    /// </summary>
    private readonly Guid _profileId;
    private readonly PeldedexServiceClient _client;
    private readonly PeldedexPaths _paths;
    private readonly string _gameDisplayName;
    /// <summary>
    /// The constructor derives each of these flags by comparing the single resolved provider kind,
    /// so at most one of them is true. All of them are false when no provider resolves, or when it
    /// resolves to a kind without its own flag.
    /// </summary>
    private readonly bool _isCoreKeeper;
    private readonly bool _isWindRose;
    private readonly bool _isValheim;
    private readonly bool _isIcarus;
    private readonly bool _isConan;
    private readonly SaveProviderPresentation? _savePresentation;
    /// <summary>
    /// True only when a provider kind was resolved. When false, the browse, drop, import and export
    /// handlers return early, and SetControlsEnabled keeps those controls disabled.
    /// </summary>
    private readonly bool _saveSupported;
    private readonly bool _isPortableDirectory;
    /// <summary>
    /// Backs SourceListBox. AddSource checks `_sourcePaths` first, so the list holds at most one
    /// row per source path.
    /// </summary>
    private readonly ObservableCollection<WorldSourceChoice> _sources = [];
    /// <summary>
    /// Backs ImportSettingsItems. ShowSettingsOffer rebuilds it for each selected source, and
    /// ImportButton_Click reads the ticked entries from it.
    /// </summary>
    private readonly ObservableCollection<WorldImportSettingChoice> _settingChoices = [];
    /// <summary>
    /// Case-insensitive set of the paths already listed. A folder found from two scan roots, or
    /// spelled with different letter case, is listed only once. ClearSources clears it together
    /// with `_sources` so the two stay in step.
    /// </summary>
    private readonly HashSet<string> _sourcePaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Exists only while an import request is in flight. StartImportCopyProgress creates it and
    /// StopImportCopyProgress discards it.
    /// </summary>
    private DispatcherTimer? _importProgressTimer;
    /// <summary>
    /// The estimate in ImportProgressTimer_Tick measures elapsed time from this value.
    /// </summary>
    private DateTimeOffset _importProgressStartedAtUtc;
    private string _importProgressOperation = string.Empty;
    /// <summary>
    /// The source size that the tick estimate divides, floored at 1 byte.
    /// </summary>
    private long _importProgressTotalBytes;
    /// <summary>
    /// Re-entrancy guard. Only RunBusyAsync sets and clears it. SourceListBox_SelectionChanged also
    /// reads it so the Import button is not enabled mid-operation.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set once by the Closed handler. Export continuations and RunBusyAsync check it so they leave
    /// the UI alone after the window has gone.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// The cancellation source of the export in progress, or null. WorldImportWindow_Closing checks
    /// it to decide whether to warn the user, and the Closed handler cancels it.
    /// </summary>
    private CancellationTokenSource? _exportCancellation;

    private bool UsesGenericPresentation =>
        SavePresentationRules.UsesGenericPresentation(_savePresentation);

    /// <summary>
    /// Scanning and folder browsing need a resolved provider and, when a presentation exists, its
    /// SupportsDirectoryImport flag. A resolved provider with a null presentation counts as
    /// supporting directories.
    /// </summary>
    private bool SupportsDirectoryImport => _saveSupported && (_savePresentation?.SupportsDirectoryImport ?? true);

    /// <summary>
    /// One row of the source list, built from either a directory discovery result or an archive
    /// preview. IsArchive selects the import request that is sent. SettingsPreview carries the
    /// token sent back on import. Only archive rows set SavePresentation; readers fall back to
    /// `_savePresentation` when it is null.
    /// </summary>
    private sealed record WorldSourceChoice(
        string DisplayTitle,
        string SourcePath,
        string Summary,
        bool IsArchive,
        int ActiveWorldCount,
        int FileCount,
        long TotalBytes,
        bool WillCreateSafetyBackup,
        int ExistingDestinationFileCount,
        string DestinationDataDirectory,
        WorldImportSettingsPreview? SettingsPreview,
        string? SelectedWorldName,
        SaveProviderPresentation? SavePresentation = null);

    /// <summary>
    /// Bindable wrapper for one offered setting. IsSelected is its only mutable member. It starts
    /// true, so every offered setting is applied unless the user unticks it.
    /// </summary>
    private sealed class WorldImportSettingChoice
    {
        internal WorldImportSettingChoice(WorldImportSettingSuggestion suggestion)
        {
            SettingId = suggestion.SettingId;
            DisplayName = suggestion.DisplayName;
            // A non-empty sensitive value is never displayed; fixed text stands in for it. An
            // empty value shows the supplier's description or a default phrase. For example, an
            // empty value with no description displays "Use an empty value".
            DisplayValue = suggestion.Value.Length > 0
                ? suggestion.IsSensitive ? "Saved password found (value hidden)" : suggestion.Value
                : suggestion.EmptyValueDescription ?? "Use an empty value";
            IsSelected = true;
        }

        public string SettingId { get; }
        public string DisplayName { get; }
        public string DisplayValue { get; }
        public bool IsSelected { get; set; }
    }

    internal WorldImportWindow(
        Guid profileId,
        PeldedexServiceClient client,
        PeldedexPaths paths,
        string? packageId,
        string gameDisplayName,
        SaveProviderPresentation? savePresentation = null)
    {
        _profileId = profileId;
        _client = client;
        _paths = paths;
        _gameDisplayName = gameDisplayName;
        _savePresentation = savePresentation;
        // The provider kind is resolved once, from the presentation and packageId. Every flag
        // below comes from it and none of them changes afterwards.
        var providerKind = SavePresentationRules.ResolveProvider(savePresentation, packageId);
        _saveSupported = providerKind is not null;
        _isPortableDirectory = providerKind == GameAdapterSaveProviderKind.PortableDirectory;
        _isCoreKeeper = providerKind == GameAdapterSaveProviderKind.CoreKeeperCompressedWorld;
        _isWindRose = providerKind == GameAdapterSaveProviderKind.WindRoseRocksDb;
        _isValheim = providerKind == GameAdapterSaveProviderKind.ValheimWorldSet;
        _isIcarus = providerKind == GameAdapterSaveProviderKind.IcarusProspects;
        _isConan = providerKind == GameAdapterSaveProviderKind.ConanSqliteWorldSet;
        // Named controls do not exist until InitializeComponent has run, and the lines below use
        // them.
        InitializeComponent();
        NativeWindowChrome.Attach(this);
        NativeDialogPlacement.Attach(this);
        // Binding the lists to the observable collections means later Add and Clear calls refresh
        // the UI without any further code.
        SourceListBox.ItemsSource = _sources;
        ImportSettingsItems.ItemsSource = _settingChoices;
        // Sets all captions before the first SetControlsEnabled call. Both rely on the provider
        // flags and the presentation fixed above.
        ConfigurePackagePresentation();
        SetControlsEnabled(enabled: true);
        // Closing may veto a close while an export is running. Closed marks the window as closed,
        // cancels any export and stops the progress timer, so no tick or continuation updates a
        // closed window.
        Closing += WorldImportWindow_Closing;
        Closed += (_, _) =>
        {
            _closed = true;
            _exportCancellation?.Cancel();
            StopImportCopyProgress();
        };
    }

    /// <summary>
    /// Summary of the last successful import or export, set before DialogResult is set or in the
    /// export's success path. Stays null if neither completed. The caller reads it after the dialog
    /// returns.
    /// </summary>
    public string? ResultMessage { get; private set; }

    /// <summary>
    /// Sets the title, button captions, tooltips and guidance once for the resolved provider. The
    /// first branch applies when no provider resolved or when the presentation asks for generic
    /// wording, and it replaces every game-specific text. The other branches are tried in a fixed
    /// order. The final else covers any other resolved provider and changes only the description.
    /// </summary>
    private void ConfigurePackagePresentation()
    {
        Title = $"Import/Export {_gameDisplayName} Worlds — Peldedex";
        ImportTitleText.Text = $"Import/Export {_gameDisplayName} Worlds";
        // Set before the branches because the generic branch overwrites it with save-data wording.
        ExportButton.Content = _isIcarus ? "Export Prospects ZIP…" : "Export Worlds ZIP…";
        if (!_saveSupported || UsesGenericPresentation)
        {
            Title = $"Import/Export {_gameDisplayName} Save Data — Peldedex";
            ImportTitleText.Text = $"Import/Export {_gameDisplayName} Save Data";
            // Without a supported presentation, the description explains that transfer is
            // unavailable. Several captions below reuse this same text.
            ImportDescriptionText.Text = _saveSupported && _savePresentation is not null
                ? $"{SavePresentationRules.ImportInstruction(_savePresentation, _gameDisplayName)} {SavePresentationRules.RestoreDescription(_savePresentation)}"
                : "This server has no supported save-provider presentation. Update or repair its installed package before transferring save data.";
            // On ZIP-only providers the button stays labelled but is disabled by
            // SetControlsEnabled, and the tooltip explains why.
            ScanButton.Content = SupportsDirectoryImport ? "Scan selected folder" : "Directory scan unavailable";
            ScanButton.ToolTip = SupportsDirectoryImport
                ? "Select a complete stopped native save folder; Peldedex inspects it before import."
                : "This provider supports ZIP archives only; directory discovery is not available.";
            BrowseDirectoryButton.ToolTip = ScanButton.ToolTip;
            BrowseArchiveButton.ToolTip = _saveSupported && _savePresentation is not null
                ? $"Choose a supported ZIP with one of these reviewed layouts: {SavePresentationRules.ArchiveLayout(_savePresentation).Replace('\n', ' ')}"
                : "Save transfer unavailable.";
            // The drop hint mentions folders only when directory import is supported, so it
            // matches what UpdateDropVisual accepts.
            DropInstructionText.Text = !_saveSupported || _savePresentation is null
                ? "Save transfer unavailable"
                : $"Drop a supported {SavePresentationRules.DataLabel(_savePresentation, _gameDisplayName)} {(SupportsDirectoryImport ? "folder or ZIP" : "ZIP")} here";
            DropTarget.ToolTip = BrowseArchiveButton.ToolTip;
            EligibleContentText.Text = _saveSupported && _savePresentation is not null
                ? SavePresentationRules.ArchiveLayout(_savePresentation)
                : "No supported archive layout.";
            ActiveWorldsLabel.Text = _saveSupported && _savePresentation is not null
                ? SavePresentationRules.CountLabel(_savePresentation)
                : "World count";
            // These three copies read ImportDescriptionText, so it must be assigned before them.
            ImportSafetyText.Text = ImportDescriptionText.Text;
            TransferInstructionText.Text = ImportDescriptionText.Text;
            ImportButton.Content = "Import Save Data";
            ImportButton.ToolTip = ImportDescriptionText.Text;
            ExportButton.Content = "Export Save Data ZIP…";
            ExportButton.ToolTip = _saveSupported && _savePresentation is not null
                ? $"Creates a reviewed ZIP containing only {SavePresentationRules.DataLabel(_savePresentation, _gameDisplayName)}."
                : "Save transfer unavailable.";
            // Picks one of three messages: the description when no provider resolved, a
            // folder-or-ZIP prompt when directories are supported, or a ZIP-only prompt otherwise.
            OperationStatusText.Text = !_saveSupported
                ? ImportDescriptionText.Text
                : SupportsDirectoryImport
                    ? "Choose or drop a complete native save folder or supported ZIP."
                    : "Choose or drop one supported ZIP. Directory import is not supported.";
        }
        else if (_isConan)
        {
            ImportDescriptionText.Text = "Import or export the stopped Conan Exiles SQLite world set, including recent changes held in its write-ahead logs. Existing worlds receive a safety backup before replacement.";
            ScanButton.Content = "Scan for Conan Worlds";
            ScanButton.ToolTip = "Finds a ConanSandbox/Saved directory containing recognizable Conan world databases.";
            BrowseDirectoryButton.ToolTip = "Select ConanSandbox/Saved or its parent folder. World databases and matching write-ahead logs are copied; host settings and logs stay on their current host.";
            BrowseArchiveButton.ToolTip = "Select a Peldedex export containing Saved/ world files, or a ZIP with the world database and matching write-ahead log at its root.";
            DropInstructionText.Text = "Drop a Conan Saved directory or world ZIP here";
            EligibleContentText.Text = "Conan game_N.db worlds, their automatic database backups, upgrade tags, and matching .db-wal files are included. SQLite integrity and Conan world tables are checked.";
            ActiveWorldsLabel.Text = "Worlds found";
            ImportSafetyText.Text = "Stop Conan on both hosts before copying. Keep each database with its matching .db-wal file. Peldedex validates a disposable copy, creates a safety backup, and replaces the world set through a recoverable transaction. Local configuration, passwords, logs and server identity are retained.";
            TransferInstructionText.Text = "Stop the source server and use Export Worlds ZIP. For a manual ZIP, include the game_N.db files and matching .db-wal files, plus their automatic database backups, either directly at the ZIP root or under Saved/. Do not include Config, Logs, serveruid.txt or .db-shm files.";
            ImportButton.Content = "Import Selected Worlds";
            ImportButton.ToolTip = "Validate and import the selected Conan world set, retaining a safety backup of the current worlds.";
        }
        else if (_isWindRose)
        {
            ImportDescriptionText.Text = "Local import safely replaces only WindRose R5/Saved/SaveProfiles world data. The source remains unchanged, the current destination receives a safety ZIP when needed, the replacement is atomic, and every WindRose process on this host must remain stopped.";
            ScanButton.Content = "Scan for WindRose Worlds";
            ScanButton.ToolTip = "Checks common DedicatedServerManager and portable SteamCMD locations for exact WindRose R5/Saved/SaveProfiles directories containing recognizable RocksDB Worlds/<world-id> data. It does not change any files.";
            BrowseDirectoryButton.ToolTip = "Choose an exact WindRose SaveProfiles directory or a broader DedicatedServerManager/SteamCMD folder. Peldedex discovers only validated R5/Saved/SaveProfiles world data and rejects links, unsafe paths, live LOCK files, configuration, logs and credential metadata.";
            BrowseArchiveButton.ToolTip = "Choose either a focused ZIP whose root is SaveProfiles/, or a full R5 ZIP containing Saved/SaveProfiles and ServerDescription.json. Peldedex imports only recognizable world data and can offer the reviewed server/world settings; it never imports logs, backups or unrelated files.";
            DropInstructionText.Text = "Drop a WindRose SaveProfiles directory or full R5 ZIP here";
            EligibleContentText.Text = "Select a discovered source to preview it. A directory must resolve to R5/Saved/SaveProfiles. A ZIP may begin with SaveProfiles/, or may be a full R5 export with Saved/SaveProfiles and one root ServerDescription.json.";
            ActiveWorldsLabel.Text = "Worlds found";
            ImportSafetyText.Text = "WindRose import accepts only validated SaveProfiles world data. It rejects a live RocksDB LOCK file, configuration, logs, credential metadata, links, unsafe paths and unrelated files. The source remains untouched; the stopped destination is swapped atomically with safety recovery.";
            TransferInstructionText.Text = "For transfer from another computer, stop WindRose completely. Peldedex accepts either SaveProfiles directly at the ZIP root, or a full R5 export containing Saved/SaveProfiles and ServerDescription.json. Only reviewed world data and explicitly offered settings are used.";
            ImportButton.Content = "Import Selected Worlds";
            ImportButton.ToolTip = "After confirmation, imports only the previewed WindRose SaveProfiles world data into this stopped server. Existing destination data receives a safety ZIP and the final replacement uses an atomic swap.";
        }
        else if (_isValheim)
        {
            ImportDescriptionText.Text = "Local import safely replaces complete Valheim dedicated worlds_local data: legacy world pairs or current Valheim 1.0 folder/chunk worlds, with their game-created automatic backups. The source remains unchanged, current supported worlds receive a safety ZIP when needed, the replacement is crash-recoverable, and every Valheim process on this host must remain stopped.";
            ScanButton.Content = "Scan for Valheim Worlds";
            ScanButton.ToolTip = "Checks selected legacy/portable locations for an exact worlds_local directory containing reviewed legacy world pairs or Valheim 1.0 world folders with chunk files. It does not change any files.";
            BrowseDirectoryButton.ToolTip = "Choose an exact Valheim worlds_local directory or a broader copied savedir, DedicatedServerManager, or SteamCMD folder. Peldedex discovers complete legacy .db/.fwl pairs or reviewed Valheim 1.0 world folders with chunk files; it rejects links and unrelated files.";
            BrowseArchiveButton.ToolTip = "Choose a ZIP containing legacy direct root-level world files, one worlds_local/ root, or Valheim 1.0 world folders below worlds_local/. Legacy worlds require matching .db and .fwl files; current folders retain their chunk files and automatic backups. Unsafe paths, links and unrelated files are rejected.";
            DropInstructionText.Text = "Drop a Valheim worlds_local directory or world ZIP here";
            EligibleContentText.Text = "Select a discovered worlds_local source to preview it. Filenames and bytes are preserved; complete legacy world pairs or current Valheim 1.0 folder/chunk worlds and their automatic backups are accepted.";
            ActiveWorldsLabel.Text = "Worlds found";
            ImportSafetyText.Text = "Valheim import accepts complete legacy worlds_local .db/.fwl pairs or current Valheim 1.0 folder/chunk worlds, retaining their game-created automatic backups. Permissions, configuration, logs, links and unrelated files are excluded. The source remains untouched; the stopped destination is published through a crash-recoverable atomic swap.";
            TransferInstructionText.Text = "For transfer from another computer, stop Valheim completely and ZIP the exact worlds_local contents. Legacy worlds use matching <name>.db and <name>.fwl files; Valheim 1.0 worlds use their complete world folders with chunk files and automatic-backup folders. Use either direct legacy files at the ZIP root or one worlds_local/ root; do not add an outer wrapper folder.";
            ImportButton.Content = "Import Selected Worlds";
            ImportButton.ToolTip = "After confirmation, imports only the previewed complete Valheim legacy pairs or current folder/chunk worlds into this stopped server and creates a safety backup when supported destination worlds exist.";
        }
        else if (_isIcarus)
        {
            // This branch also replaces the title set at the top of the method with wording for
            // prospects.
            Title = $"Import {_gameDisplayName} Prospects — Peldedex";
            ImportTitleText.Text = $"Import {_gameDisplayName} Prospects";
            ImportDescriptionText.Text = "Local import safely replaces only Icarus dedicated-server Prospects JSON files. The source remains unchanged, current prospects receive a safety ZIP when needed, the replacement is crash-recoverable, and every Icarus process on this host must remain stopped.";
            ScanButton.Content = "Scan for Icarus Prospects";
            ScanButton.ToolTip = "Checks selected legacy/portable locations for the exact Saved/PlayerData/DedicatedServer/Prospects dataset. It does not change any files.";
            BrowseDirectoryButton.ToolTip = "Choose an exact Icarus Prospects directory or a broader copied UserDir, DedicatedServerManager, or SteamCMD folder. Peldedex discovers only direct JSON prospects and rejects links, nested content and unrelated files.";
            BrowseArchiveButton.ToolTip = "Choose a ZIP whose root is Prospects/. It may contain only direct prospect JSON files retaining their original names; wrappers, nested content and unrelated files are rejected.";
            DropInstructionText.Text = "Drop an Icarus Prospects directory or ZIP here";
            EligibleContentText.Text = "Select a discovered Prospects source to preview it. Prospect filenames and bytes are preserved; renamed, nested or non-JSON content is rejected.";
            ActiveWorldsLabel.Text = "Prospects found";
            ImportSafetyText.Text = "Icarus import accepts only direct prospect JSON files with their original names. Server settings, logs, other PlayerData, links and unrelated files are excluded. The source remains untouched; the stopped destination is published through a crash-recoverable atomic swap.";
            TransferInstructionText.Text = "For transfer from another computer, stop Icarus completely and create a ZIP with Prospects directly at its root. Copy the original prospect JSON files without renaming or editing them, and do not add an outer wrapper folder.";
            ImportButton.Content = "Import Selected Prospects";
            ImportButton.ToolTip = "After confirmation, imports only the previewed Icarus prospect JSON files into this stopped server and creates a safety backup when supported destination prospects exist.";
        }
        else
        {
            // Only the description changes here; every other caption keeps its designer default.
            ImportDescriptionText.Text = "Local import copies recognized Core Keeper dedicated-server worlds and server maps into this Peldedex game. The source remains unchanged, existing destination worlds receive a safety backup, and the server must stay stopped.";
        }
    }

    /// <summary>
    /// Clears the list, then asks the service to discover sources under each existing usual
    /// directory, one at a time in sorted order. A directory that is denied, or that the service
    /// rejects with InvalidOperationException, is skipped so the rest still run. Any other
    /// exception ends the scan and reaches RunBusyAsync's error message. Results from all
    /// directories merge into one de-duplicated list.
    /// </summary>
    private async void ScanButton_Click(object sender, RoutedEventArgs e)
    {
        // The button is already disabled in this case; the guard also stops a direct call from
        // scanning.
        if (!SupportsDirectoryImport)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            ClearSources();
            // Only the status wording depends on the provider. The directories scanned come from
            // GetUsualSearchDirectories.
            OperationStatusText.Text = _isWindRose
                ? "Scanning usual DedicatedServerManager and SteamCMD locations for WindRose SaveProfiles…"
                : _isValheim
                    ? "Scanning usual DedicatedServerManager and SteamCMD locations for Valheim worlds_local data…"
                    : _isIcarus
                        ? "Scanning usual DedicatedServerManager and SteamCMD locations for Icarus Prospects…"
                        : "Scanning usual AppData, DedicatedServerManager, and SteamCMD locations…";

            foreach (var directory in GetUsualSearchDirectories())
            {
                try
                {
                    await DiscoverDirectoryAsync(directory);
                }
                catch (UnauthorizedAccessException)
                {
                    // A denied usual location does not prevent scanning the other locations.
                }
                catch (InvalidOperationException)
                {
                    // Unrelated or unsafe directories are silently skipped by usual scan.
                }
            }

            // Selects the first source found, or reports that none were found.
            FinishSourceDiscovery($"usual locations");
        });
    }

    /// <summary>
    /// Asks for one folder and hands it to LoadDirectorySelectionAsync. That method checks
    /// directory support again and does the work inside RunBusyAsync.
    /// </summary>
    private async void BrowseDirectoryButton_Click(object sender, RoutedEventArgs e)
    {
        if (!SupportsDirectoryImport)
        {
            return;
        }

        var dialog = new OpenFolderDialog
        {
            Title = _isConan
                ? "Choose a ConanSandbox/Saved directory or its parent folder"
                : _isWindRose
                    ? "Choose WindRose SaveProfiles, DedicatedServerManager, or SteamCMD directory"
                    : _isValheim
                        ? "Choose Valheim worlds_local, savedir, DedicatedServerManager, or SteamCMD directory"
                        : _isIcarus
                            ? "Choose Icarus Prospects, UserDir, DedicatedServerManager, or SteamCMD directory"
            : "Choose Core Keeper data, AppData, DedicatedServerManager, appdata, or SteamCMD directory",
            Multiselect = false
        };
        // Opens in the user profile only when that folder exists; otherwise the dialog uses its
        // own starting folder.
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (Directory.Exists(userProfile))
        {
            dialog.InitialDirectory = userProfile;
        }

        // ShowDialog returns a nullable bool; both null and false mean the user cancelled, and
        // nothing changes.
        if (dialog.ShowDialog(this) is not true)
        {
            return;
        }

        await LoadDirectorySelectionAsync(dialog.FolderName);
    }

    /// <summary>
    /// Archive import needs only a resolved provider, not directory support, so this handler also
    /// works for ZIP-only providers.
    /// </summary>
    private async void BrowseArchiveButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_saveSupported)
        {
            return;
        }

        // The title wording depends on the provider. CheckFileExists makes the dialog refuse names
        // that do not exist.
        var dialog = new OpenFileDialog
        {
            Title = _isConan
                ? "Choose a Conan world ZIP"
                : _isWindRose
                    ? "Choose a WindRose SaveProfiles ZIP"
                    : _isValheim
                        ? "Choose a Valheim world ZIP"
                        : _isIcarus
                            ? "Choose an Icarus Prospects ZIP"
            : _isCoreKeeper
                ? "Choose a Core Keeper world ZIP"
                : "Choose a Peldedex save-data ZIP",
            Filter = "ZIP archives (*.zip)|*.zip",
            Multiselect = false,
            CheckFileExists = true
        };

        if (dialog.ShowDialog(this) is not true)
        {
            return;
        }

        await LoadArchiveSelectionAsync(dialog.FileName);
    }

    /// <summary>
    /// Fills the preview pane from the selected row. When nothing is selected, for example after
    /// the list is cleared, the preview resets and Import is disabled. The settings offer is
    /// rebuilt for each row, so ticks from a previously selected source do not carry over.
    /// </summary>
    private void SourceListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (SourceListBox.SelectedItem is not WorldSourceChoice source)
        {
            ClearPreview();
            return;
        }

        PreviewSourceText.Text = source.SourcePath;
        // The row's own presentation takes priority. Directory rows have none, so the window's
        // presentation is used for them.
        PreviewWorldsText.Text = SavePresentationRules.WorldCount(source.ActiveWorldCount, source.SavePresentation ?? _savePresentation);
        PreviewFilesText.Text = source.FileCount.ToString("N0");
        PreviewSizeText.Text = FormatBytes(source.TotalBytes);
        // For example, 1234 existing files shows as "Yes — 1,234 existing destination files" when
        // the culture groups digits with commas.
        PreviewBackupText.Text = source.WillCreateSafetyBackup ? $"Yes — {source.ExistingDestinationFileCount:N0} existing destination files" : "Not required";
        PreviewDestinationText.Text = source.DestinationDataDirectory;
        ShowSettingsOffer(source.SettingsPreview);
        // Import is enabled only when no operation is running and a provider is resolved.
        ImportButton.IsEnabled = !_busy && _saveSupported;
    }

    /// <summary>
    /// DragEnter and DragOver run the same check. DragOver repeats it so the effect and border stay
    /// set while the pointer moves over the target.
    /// </summary>
    private void DropTarget_DragEnter(object sender, System.Windows.DragEventArgs e)
    {
        UpdateDropVisual(e);
    }

    private void DropTarget_DragOver(object sender, System.Windows.DragEventArgs e)
    {
        UpdateDropVisual(e);
    }

    /// <summary>
    /// Restores the idle border, AccentBrush at 1 px, that UpdateDropVisual replaced.
    /// </summary>
    private void DropTarget_DragLeave(object sender, System.Windows.DragEventArgs e)
    {
        DropTarget.BorderBrush = (System.Windows.Media.Brush)FindResource("AccentBrush");
        DropTarget.BorderThickness = new System.Windows.Thickness(1);
    }

    /// <summary>
    /// Resets the border first, then accepts exactly one path. A directory goes to
    /// LoadDirectorySelectionAsync, which refuses it itself when directories are unsupported. An
    /// existing file ending in .zip, in any letter case, goes to LoadArchiveSelectionAsync.
    /// Anything else only changes the status text.
    /// </summary>
    private async void DropTarget_Drop(object sender, System.Windows.DragEventArgs e)
    {
        DropTarget.BorderBrush = (System.Windows.Media.Brush)FindResource("AccentBrush");
        DropTarget.BorderThickness = new System.Windows.Thickness(1);

        if (!TryGetSingleDroppedPath(e.Data, out var path))
        {
            OperationStatusText.Text = "Drop exactly one directory or one .zip archive.";
            return;
        }

        // The directory check comes before the file check, so a folder whose name ends in .zip is
        // still treated as a folder.
        if (Directory.Exists(path))
        {
            await LoadDirectorySelectionAsync(path);
        }
        else if (File.Exists(path) && string.Equals(Path.GetExtension(path), ".zip", StringComparison.OrdinalIgnoreCase))
        {
            await LoadArchiveSelectionAsync(path);
        }
        else
        {
            OperationStatusText.Text = "The dropped item is not a directory or ZIP archive.";
        }
    }

    /// <summary>
    /// Builds a confirmation from the selected row and the ticked settings, then imports only if
    /// the user confirms. The ticked ids are captured before the dialog, so exactly that list is
    /// sent.
    /// </summary>
    private async void ImportButton_Click(object sender, RoutedEventArgs e)
    {
        if (SourceListBox.SelectedItem is not WorldSourceChoice source)
        {
            return;
        }

        // The backup wording comes from the flag captured at preview time; nothing is checked
        // again here.
        var backupMessage = source.WillCreateSafetyBackup
            ? $"Peldedex will first back up {source.ExistingDestinationFileCount:N0} existing destination files."
            : "No destination safety backup is needed because no supported destination files exist.";
        var selectedSettings = _settingChoices
            .Where(setting => setting.IsSelected)
            .Select(setting => setting.SettingId)
            .ToArray();
        // When no setting is ticked, ImportSourceAsync also leaves out the settings token, so only
        // world data is requested.
        var settingsMessage = selectedSettings.Length == 0
            ? "No saved settings are selected; Peldedex will import only the reviewed world data."
            : $"Peldedex will also apply {selectedSettings.Length:N0} explicitly selected saved setting(s).";
        // Applies only under `_isValheim`. It names the world when the service picked one, warns
        // when there are several worlds and no name, and is otherwise empty.
        var valheimWorldNameMessage = _isValheim && source.SelectedWorldName is not null
            ? $"\nValheim World name: {source.SelectedWorldName} — Peldedex will synchronize this exact filename base so Valheim loads the imported world."
            : _isValheim && source.ActiveWorldCount > 1
                ? "\nThis source contains multiple Valheim worlds. Peldedex will not guess which filename should be the active World name."
                : string.Empty;
        // Under a generic presentation, adds the presentation's selection label and the chosen
        // name, but only when both exist.
        var selectedWorldMessage = UsesGenericPresentation
            && (source.SavePresentation ?? _savePresentation) is { } selectedPresentation
            && !string.IsNullOrEmpty(source.SelectedWorldName)
                ? $"\n{SavePresentationRules.SelectionLabel(selectedPresentation)}: {source.SelectedWorldName}"
                : string.Empty;
        // Falls back to "Active worlds" when neither the row nor the window has a presentation.
        var sourceCountLabel = (source.SavePresentation ?? _savePresentation) is { } workspacePresentation
            ? SavePresentationRules.CountLabel(workspacePresentation)
            : "Active worlds";
        // Nothing is sent to the service unless this returns true. On refusal, the status confirms
        // that no files changed.
        if (!DsmDialogWindow.Confirm(
                this,
                $"Confirm {_gameDisplayName} world import — Peldedex",
                $"Import the selected {_gameDisplayName} world source?",
                $"Source:\n{source.SourcePath}\n\n{sourceCountLabel}: {SavePresentationRules.WorldCount(source.ActiveWorldCount, source.SavePresentation ?? _savePresentation)}\nFiles: {source.FileCount:N0}\nSize: {FormatBytes(source.TotalBytes)}\n\n{backupMessage}\n{settingsMessage}{valheimWorldNameMessage}{selectedWorldMessage}\n\n{(
                    UsesGenericPresentation && _savePresentation is not null ? $"{SavePresentationRules.ImportInstruction(_savePresentation, _gameDisplayName)} {SavePresentationRules.RestoreDescription(_savePresentation)}"
                    : _isConan ? "Only validated Conan world databases and matching write-ahead logs are copied. Local settings, passwords, logs and server identity are retained. The source stays unchanged."
                    : _isWindRose ? "Only recognized WindRose SaveProfiles world data is copied. A reviewed ServerDescription can supply the checked settings above, but it is never copied wholesale; logs, backups, unrelated files and RocksDB LOCK are excluded. The source stays unchanged."
                    : _isValheim ? "Only complete legacy Valheim .db/.fwl pairs or current Valheim 1.0 world folders with chunk files and automatic backups are copied. Other ordinary files are ignored; links are rejected. The source stays unchanged."
                    : _isIcarus ? "Only direct Icarus prospect JSON files with their original names are copied. Other ordinary files are ignored; links and nested content are rejected. The source stays unchanged."
                    : "Only recognized Core Keeper world/server-map files are copied. The source stays unchanged.")}",
                "Import Worlds",
                DsmDialogKind.Warning,
                "Cancel",
                defaultIsPrimary: false))
        {
            OperationStatusText.Text = "Import cancelled; no files were changed.";
            return;
        }

        // Runs inside RunBusyAsync, so a failure shows a warning and leaves the dialog open with
        // the same selection.
        await RunBusyAsync(async () =>
        {
            try
            {
                // Sets 15 % before the request; StartImportCopyProgress then moves the bar to 35 %
                // and the timer continues from there.
                SetImportProgress(15, "Preparing the reviewed world import…");
                ResultMessage = await ImportSourceAsync(source, selectedSettings);
                SetImportProgress(100, "World import completed.");
            }
            catch (InvalidOperationException exception) when (_isWindRose && RequiresWindRoseFirstStart(exception))
            {
                // Reached only under `_isWindRose`, when the service's message says the server
                // identity is missing. Declining rethrows the original exception, which
                // RunBusyAsync reports. Accepting starts the server, stops it, and then repeats
                // the import once with the same source and settings. A failure of the repeated
                // import is not retried.
                if (!DsmDialogWindow.Confirm(
                        this,
                        "Initialize WindRose before import — Peldedex",
                        "WindRose must create its server identity once before Peldedex can select an imported world.",
                        "Start WindRose now, let Peldedex wait for its first-start request, then stop it cleanly and continue this import?",
                        "Start, Stop, and Import",
                        DsmDialogKind.Warning,
                        "Cancel",
                        defaultIsPrimary: false))
                {
                    throw;
                }

                SetImportProgress(25, "Starting WindRose once to create its server identity…");
                // The start and stop requests are awaited in turn, so the import runs only after
                // the stop request returns.
                await _client.SendAsync<StartServerPayload, ServerStatus>(PipeOperation.StartServer, new StartServerPayload(_profileId));
                SetImportProgress(55, "WindRose created its initial identity. Stopping it cleanly before import…");
                await _client.SendAsync<ServerIdPayload, ServerStatus>(PipeOperation.StopServer, new ServerIdPayload(_profileId));
                ResultMessage = await ImportSourceAsync(source, selectedSettings);
                SetImportProgress(100, "WindRose world import completed.");
            }
            // Setting DialogResult closes the dialog and returns true to the ShowDialog caller,
            // which can then read ResultMessage. It is skipped when the window is no longer
            // visible.
            if (IsVisible)
            {
                DialogResult = true;
            }
        });
    }

    /// <summary>
    /// Sends one of two import requests, chosen by IsArchive. Each carries the profile id, the
    /// source path, the settings token (only when at least one setting is ticked) and the ticked
    /// ids. The result becomes a summary sentence. The estimate timer runs for the whole request,
    /// and the finally block stops it even when the request throws.
    /// </summary>
    private async Task<string> ImportSourceAsync(WorldSourceChoice source, IReadOnlyList<string> selectedSettings)
    {
        // This text prefixes every timer update, so it names the operation being estimated.
        var operation = UsesGenericPresentation && _savePresentation is not null
            ? $"Importing the validated {SavePresentationRules.DataLabel(_savePresentation, _gameDisplayName)} ZIP through a safety transaction…"
            : _isConan
            ? "Importing the validated Conan SQLite world set…"
            : _isWindRose
                ? "Importing the validated WindRose SaveProfiles world data through an atomic safety transaction…"
                : _isValheim
                    ? "Importing the validated Valheim worlds through an atomic safety transaction…"
                    : _isIcarus
                        ? "Importing the validated Icarus Prospects through an atomic safety transaction…"
                        : "Importing recognized Core Keeper world and server-map files…";
        StartImportCopyProgress(source, operation);
        try
        {
        if (source.IsArchive)
        {
                // Sends the path returned by the preview, not the one the user picked, so the
                // import uses the same archive the service inspected.
                var archiveResult = await _client.SendAsync<ImportWorldArchivePayload, WorldArchiveImportResult>(
                    PipeOperation.ImportWorldArchive,
                    new ImportWorldArchivePayload(
                        _profileId,
                        source.SourcePath,
                        selectedSettings.Count == 0 ? null : source.SettingsPreview?.Token,
                        selectedSettings));
                SetImportProgress(98, "Finalizing the imported world data…");
            // Joins four parts: the file count and size; the generic selection label when one
            // applies; the note from CreateValheimWorldOutcome; and the note from
            // CreateSettingsOutcome. Each part is empty when it does not apply.
            return $"Imported {archiveResult.FilesCopied:N0} {_gameDisplayName} world-data files ({FormatBytes(archiveResult.BytesCopied)}) from ZIP.{(UsesGenericPresentation && _savePresentation is not null && !string.IsNullOrEmpty(archiveResult.SelectedWorldName) ? $" {SavePresentationRules.SelectionLabel(_savePresentation)}: {archiveResult.SelectedWorldName}." : string.Empty)}{CreateValheimWorldOutcome(_isValheim, archiveResult.SelectedWorldName, archiveResult.SettingsUpdate)}{CreateSettingsOutcome(archiveResult.SettingsUpdate, selectedSettings.Count, _isValheim)}";
        }

        // Directory sources use the migration import request, with the same token rule as
        // archives.
        var result = await _client.SendAsync<ImportWorldsPayload, WorldMigrationImportResult>(
            PipeOperation.ImportWorlds,
            new ImportWorldsPayload(
                _profileId,
                source.SourcePath,
                selectedSettings.Count == 0 ? null : source.SettingsPreview?.Token,
                selectedSettings));
        SetImportProgress(98, "Finalizing the imported world data…");
        return $"Imported {result.FilesCopied:N0} {_gameDisplayName} world-data files ({FormatBytes(result.BytesCopied)}) from local directory.{CreateValheimWorldOutcome(_isValheim, result.SelectedWorldName, result.SettingsUpdate)}{CreateSettingsOutcome(result.SettingsUpdate, selectedSettings.Count, _isValheim)}";
        }
        finally
        {
            StopImportCopyProgress();
        }
    }

    /// <summary>
    /// Recognises the first-start requirement only by this exact message prefix, compared
    /// ordinally. Any other wording takes the normal error path.
    /// </summary>
    private static bool RequiresWindRoseFirstStart(InvalidOperationException exception) =>
        exception.Message.StartsWith("Start WindRose once so it can generate its server identity", StringComparison.Ordinal);

    /// <summary>
    /// Stops any leftover timer first so only one timer ticks. The bar starts at 35 %, and the
    /// timer adds an estimated copy share every half second.
    /// </summary>
    private void StartImportCopyProgress(WorldSourceChoice source, string operation)
    {
        StopImportCopyProgress();
        _importProgressOperation = operation;
        // A zero or negative size becomes 1 byte. The tick estimate then falls back to its
        // 20-second minimum.
        _importProgressTotalBytes = Math.Max(1, source.TotalBytes);
        _importProgressStartedAtUtc = DateTimeOffset.UtcNow;
        SetImportProgress(35, $"{operation} 35% (estimated)…");

        // Background priority lets ticks wait behind input and rendering on the UI thread.
        _importProgressTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        _importProgressTimer.Tick += ImportProgressTimer_Tick;
        _importProgressTimer.Start();
    }

    /// <summary>
    /// Assumes copying at 8 MiB per second with at least 20 seconds expected, then maps the elapsed
    /// share, capped at 0.99, onto 35–93 %. For example, 400 MiB gives 50 s expected; after 25 s
    /// the share is 0.5, and 35 + floor(29.5) = 64 %. However long the request takes, the bar stops
    /// at 93 % until it returns and 98 % is set.
    /// </summary>
    private void ImportProgressTimer_Tick(object? sender, EventArgs e)
    {
        var elapsed = Math.Max(0, (DateTimeOffset.UtcNow - _importProgressStartedAtUtc).TotalSeconds);
        var expectedSeconds = Math.Max(20.0, _importProgressTotalBytes / (8.0 * 1024 * 1024));
        var copyFraction = Math.Min(0.99, elapsed / expectedSeconds);
        var progressPercent = 35 + (int)Math.Floor(59.0 * copyFraction);
        SetImportProgress(progressPercent, $"{_importProgressOperation} {progressPercent}% (estimated)…");
    }

    /// <summary>
    /// Does nothing when no timer exists, so both the import's finally block and the Closed handler
    /// can call it. It also removes the Tick handler before dropping the timer.
    /// </summary>
    private void StopImportCopyProgress()
    {
        if (_importProgressTimer is null)
        {
            return;
        }

        _importProgressTimer.Stop();
        _importProgressTimer.Tick -= ImportProgressTimer_Tick;
        _importProgressTimer = null;
    }

    /// <summary>
    /// Always shows a determinate bar with the value clamped to 0–100. It resets the accessible
    /// name, which SetExportProgress changes to the export wording.
    /// </summary>
    private void SetImportProgress(int progressPercent, string message)
    {
        System.Windows.Automation.AutomationProperties.SetName(ImportProgressBar, "World import progress");
        ImportProgressBar.Visibility = Visibility.Visible;
        ImportProgressBar.IsIndeterminate = false;
        ImportProgressBar.Value = Math.Clamp(progressPercent, 0, 100);
        OperationStatusText.Text = message;
    }

    /// <summary>
    /// Asks the service to build a ZIP for the profile; no byte progress is available during this
    /// step, so the bar is indeterminate. The user then picks a destination, and the service's file
    /// is copied there with a size and SHA-256 check by
    /// BackupRestoreWindow.CopyVerifiedDownloadAsync. The cancellation source is stored in
    /// `_exportCancellation` so closing the window can cancel the wait or the copy.
    /// </summary>
    private async void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_saveSupported)
        {
            return;
        }


        await RunBusyAsync(async () =>
        {
            // The finally block clears `_exportCancellation` before this source is disposed at the
            // end of the lambda.
            using var cancellation = new CancellationTokenSource();
            _exportCancellation = cancellation;
            // Progress<T> posts its callbacks to the UI thread asynchronously, so a report can
            // arrive after the copy returns. Clearing this flag makes such late reports do
            // nothing, so they cannot overwrite the final text.
            var progressActive = true;
            try
            {
                OperationStatusText.Foreground = (System.Windows.Media.Brush)FindResource("MutedBrush");
                SetExportProgress(
                    null,
                    "Preparing world export… Validating and compressing world data; large maps can take several minutes. Keep this window open. Byte progress is unavailable until the ZIP is ready.");
                // Yielding at Render priority lets the indeterminate bar and the status text paint
                // before the request starts.
                await Dispatcher.Yield(DispatcherPriority.Render);
                // Catches a window close that happened during the yield, before any request is
                // sent.
                cancellation.Token.ThrowIfCancellationRequested();
                var result = await _client.SendAsync<ExportWorldsPayload, ExportWorldsResult>(
                    PipeOperation.ExportWorlds,
                    new ExportWorldsPayload(_profileId),
                    cancellation.Token);
                // A cancellation that arrives just as the request returns still stops here, before
                // the save dialog opens.
                cancellation.Token.ThrowIfCancellationRequested();

                var descriptor = result.Download;
                SetExportProgress(
                    null,
                    $"Export ZIP is ready ({FormatBytes(descriptor.SizeBytes)}; ZIP size, not expanded world size). Choose where to save it…");

                var dialog = new SaveFileDialog
                {
                    Title = $"Export {_gameDisplayName} worlds — Peldedex",
                    FileName = descriptor.FileName,
                    DefaultExt = ".zip",
                    Filter = "ZIP archives (*.zip)|*.zip",
                    AddExtension = true,
                    OverwritePrompt = true
                };

                // Cancelling the save dialog is not an error. The bar is hidden and the lambda
                // returns normally.
                if (dialog.ShowDialog(this) is not true)
                {
                    OperationStatusText.Text = "Export download cancelled; no selected file was changed.";
                    ImportProgressBar.Visibility = Visibility.Collapsed;
                    return;
                }

                // The descriptor gives a path relative to the local root. Once resolved, the copy
                // reads the service's ZIP straight from disk.
                var sourcePath = _paths.ResolveRootRelative(descriptor.PortableRelativePath);
                var copyProgress = new Progress<BackupRestoreWindow.VerifiedDownloadProgress>(value =>
                {
                    if (_closed || !progressActive || cancellation.IsCancellationRequested)
                    {
                        return;
                    }

                    var status = value.Stage switch
                    {
                        BackupRestoreWindow.VerifiedDownloadStage.Copying =>
                            $"Saving export ZIP: {FormatBytes(value.BytesCopied)} of {FormatBytes(value.TotalBytes)} ZIP data copied. Verification follows.",
                        BackupRestoreWindow.VerifiedDownloadStage.Verifying =>
                            "Verifying the saved export ZIP's size and SHA-256…",
                        _ => "Finishing the verified export ZIP…"
                    };
                    // Gives a percentage only while copying with bytes still left. A zero total, a
                    // finished copy or a later stage gives null, which makes the bar
                    // indeterminate. For example, 30 MiB copied of 120 MiB gives 25.0.
                    var percent = value.Stage == BackupRestoreWindow.VerifiedDownloadStage.Copying && value.TotalBytes > 0 && value.BytesCopied < value.TotalBytes
                        ? 100.0 * value.BytesCopied / value.TotalBytes
                        : (double?)null;
                    SetExportProgress(percent, status);
                });
                await BackupRestoreWindow.CopyVerifiedDownloadAsync(
                    sourcePath,
                    dialog.FileName,
                    descriptor.SizeBytes,
                    descriptor.Sha256,
                    copyProgress,
                    cancellation.Token);
                // Cleared before the success text below so that queued progress reports cannot
                // replace it.
                progressActive = false;
                // The window was closed during the copy, so the result is not written anywhere.
                if (_closed)
                {
                    return;
                }

                ResultMessage = $"Exported {_gameDisplayName} worlds to {dialog.FileName}.";
                OperationStatusText.Foreground = (System.Windows.Media.Brush)FindResource("GoodBrush");
                OperationStatusText.Text = ResultMessage;
                SetExportProgress(100, ResultMessage);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                // Only cancellations this source requested reach this block. Any other
                // OperationCanceledException goes on to RunBusyAsync as an error. After a close,
                // the UI is left untouched.
                if (!_closed)
                {
                    ImportProgressBar.Visibility = Visibility.Collapsed;
                    OperationStatusText.Text = "Export cancelled; no selected file was replaced.";
                }
            }
            finally
            {
                // Runs on success, cancellation and error, so no stale cancellation source
                // survives for the Closing handler to find.
                progressActive = false;
                _exportCancellation = null;
                if (!_closed)
                {
                    // Leaves the bar determinate so it does not keep animating after an error or a
                    // cancelled save.
                    ImportProgressBar.IsIndeterminate = false;
                }
            }
        });
    }

    /// <summary>
    /// A null percent means the bar is indeterminate with its value at 0; any other value is
    /// clamped to 0–100.
    /// </summary>
    private void SetExportProgress(double? percent, string message)
    {
        ImportProgressBar.Visibility = Visibility.Visible;
        ImportProgressBar.IsIndeterminate = !percent.HasValue;
        ImportProgressBar.Value = Math.Clamp(percent ?? 0, 0, 100);
        System.Windows.Automation.AutomationProperties.SetName(ImportProgressBar, "World export progress");
        OperationStatusText.Text = message;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult to false requests a close; WorldImportWindow_Closing may still veto
        // it while an export runs.
        DialogResult = false;
    }

    /// <summary>
    /// Acts only while an export runs whose source has not already been cancelled. During
    /// dispatcher shutdown no prompt is shown and the export is cancelled at once. Otherwise the
    /// user must confirm. Declining sets e.Cancel and keeps the window open; confirming cancels,
    /// and the export then takes its cancellation path.
    /// </summary>
    private void WorldImportWindow_Closing(object? sender, CancelEventArgs e)
    {
        var cancellation = _exportCancellation;
        if (cancellation is null || cancellation.IsCancellationRequested)
        {
            return;
        }

        if (!Dispatcher.HasShutdownStarted &&
            !DsmDialogWindow.Confirm(
                this,
                "World export is still in progress — Peldedex",
                "The world export has not finished yet.",
                "Keep this window open until the export reports it was saved. Closing now cancels waiting or local copying; Peldedex.Service may still finish preparing its portable ZIP. No game is started or stopped, and a partial ZIP never replaces your selected file.",
                "Cancel export and close",
                DsmDialogKind.Warning,
                "Cancel",
                defaultIsPrimary: false))
        {
            e.Cancel = true;
            return;
        }

        cancellation.Cancel();
    }

    /// <summary>
    /// Refuses with a status message when directories are unsupported. Otherwise it replaces the
    /// list with the sources found in this one directory. Unlike the usual-locations scan,
    /// discovery errors are not swallowed here; they reach RunBusyAsync's warning.
    /// </summary>
    private async Task LoadDirectorySelectionAsync(string directory)
    {
        if (!SupportsDirectoryImport)
        {
            OperationStatusText.Text = "Directory import is not supported by this provider. Choose a Peldedex save-data ZIP instead.";
            return;
        }

        await RunBusyAsync(async () =>
        {
            ClearSources();
            OperationStatusText.Text = $"Scanning {directory}…";
            await DiscoverDirectoryAsync(directory);
            FinishSourceDiscovery("selected directory");
        });
    }

    /// <summary>
    /// Asks the service to preview the archive, then lists it as a single archive row. Any previous
    /// rows are cleared first, so the list never mixes this ZIP with earlier sources.
    /// </summary>
    private async Task LoadArchiveSelectionAsync(string archivePath)
    {
        if (!_saveSupported)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            ClearSources();
            OperationStatusText.Text = $"Previewing {Path.GetFileName(archivePath)}…";

            var preview = await _client.SendAsync<PreviewWorldArchivePayload, WorldArchivePreviewResult>(
                PipeOperation.PreviewWorldArchive,
                new PreviewWorldArchivePayload(_profileId, archivePath));
            // Archive rows always use this fixed title instead of a layout name.
            var layout = "ZIP archive";
            var sourcePath = preview.ArchivePath;
            // The summary holds the count label (from the preview's presentation, the window's, or
            // "Worlds"), the count, the file count and the size. When there is a selected world
            // name and a presentation, the selection label and the name follow. For example, "… ·
            // 12 files · 3.50 MiB".
            AddSource(new WorldSourceChoice(
                layout,
                sourcePath,
                $"{((preview.SavePresentation ?? _savePresentation) is { } countPresentation ? SavePresentationRules.CountLabel(countPresentation) : "Worlds")}: {SavePresentationRules.WorldCount(preview.ActiveWorldCount, preview.SavePresentation ?? _savePresentation)} · {preview.FileCount:N0} files · {FormatBytes(preview.TotalBytes)}{(string.IsNullOrEmpty(preview.SelectedWorldName) || (preview.SavePresentation ?? _savePresentation) is null ? string.Empty : $" · {SavePresentationRules.SelectionLabel(preview.SavePresentation ?? _savePresentation!)}: {preview.SelectedWorldName}")}",
                IsArchive: true,
                preview.ActiveWorldCount,
                preview.FileCount,
                preview.TotalBytes,
                preview.WillCreateSafetyBackup,
                preview.ExistingDestinationFileCount,
                preview.DestinationDataDirectory,
                preview.SettingsPreview,
                preview.SelectedWorldName,
                preview.SavePresentation));
            FinishSourceDiscovery("selected ZIP");
        });
    }

    /// <summary>
    /// Returns silently when the directory does not exist. Otherwise it sends one discovery request
    /// and adds every returned source; rows whose path is already listed are dropped. All rows
    /// share the discovery's destination directory and leave SavePresentation null.
    /// </summary>
    private async Task DiscoverDirectoryAsync(string directory)
    {
        if (!Directory.Exists(directory))
        {
            return;
        }

        var discovery = await _client.SendAsync<DiscoverWorldSourcesPayload, WorldMigrationDiscoveryResult>(
            PipeOperation.DiscoverWorldSources,
            new DiscoverWorldSourcesPayload(_profileId, directory));

        foreach (var source in discovery.Sources)
        {
            AddSource(new WorldSourceChoice(
                source.Layout.ToString(),
                source.DataDirectory,
                $"{source.ActiveWorldCount:N0} active world(s) · {source.FileCount:N0} files · {FormatBytes(source.TotalBytes)}",
                IsArchive: false,
                source.ActiveWorldCount,
                source.FileCount,
                source.TotalBytes,
                source.WillCreateSafetyBackup,
                source.ExistingDestinationFileCount,
                discovery.DestinationDataDirectory,
                source.SettingsPreview,
                source.SelectedWorldName));
        }
    }

    /// <summary>
    /// Collects candidate folders case-insensitively and returns only those that exist, in
    /// case-insensitive order. Under `_isCoreKeeper` it also adds a per-profile data path under
    /// each subfolder of the user profile's parent. The fixed DedicatedServerManager locations and
    /// the runtime SteamCMD folder are always included. Directory.Exists is evaluated lazily, when
    /// the result is enumerated.
    /// </summary>
    private IEnumerable<string> GetUsualSearchDirectories()
    {
        var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The parent of the user profile; each of its subfolders is treated as another profile.
        var parentUsersDirectory = Directory.GetParent(userProfile)?.FullName;

        if (_isCoreKeeper && !string.IsNullOrWhiteSpace(parentUsersDirectory) && Directory.Exists(parentUsersDirectory))
        {
            try
            {
                foreach (var profile in Directory.EnumerateDirectories(parentUsersDirectory))
                {
                    directories.Add(Path.Combine(profile, "AppData", "LocalLow", "Pugstorm", "Core Keeper", "DedicatedServer"));
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Another personal profile may be inaccessible; other known locations remain scannable.
            }
        }

        directories.Add(Path.Combine(userProfile, "DedicatedServerManager"));
        directories.Add(Path.Combine(userProfile, "Documents", "DedicatedServerManager"));
        directories.Add(Path.Combine(userProfile, "Desktop", "DedicatedServerManager"));
        // Uses C:\ when the profile path yields no root.
        directories.Add(Path.Combine(Path.GetPathRoot(userProfile) ?? @"C:\", "DedicatedServerManager"));
        directories.Add(Path.Combine(_paths.RuntimeDirectory, "SteamCMD"));

        return directories
            .Where(Directory.Exists)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Single-flight gate. A call made while another operation runs returns at once, and its action
    /// is dropped, not queued. Every exception from the action becomes status text, plus a warning
    /// dialog when the window is visible. Nothing is rethrown to the async void handlers. The
    /// controls are re-enabled unless the window has closed.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> action)
    {
        if (_busy)
        {
            return;
        }

        _busy = true;
        SetControlsEnabled(false);
        try
        {
            await action();
        }
        catch (Exception exception)
        {
            OperationStatusText.Text = exception.Message;
            if (IsVisible)
            {
                DsmDialogWindow.ShowMessage(
                    this,
                    "Peldedex world transfer",
                    "World import/export could not complete",
                    exception.Message,
                    DsmDialogKind.Warning);
            }
        }
        finally
        {
            _busy = false;
            if (!_closed)
            {
                SetControlsEnabled(true);
            }
        }
    }

    /// <summary>
    /// Directory controls need SupportsDirectoryImport. Archive browsing, drop and export need
    /// `_saveSupported`. Import also needs a selected row.
    /// </summary>
    private void SetControlsEnabled(bool enabled)
    {
        ScanButton.IsEnabled = enabled && SupportsDirectoryImport;
        BrowseDirectoryButton.IsEnabled = enabled && SupportsDirectoryImport;
        BrowseArchiveButton.IsEnabled = enabled && _saveSupported;
        SourceListBox.IsEnabled = enabled;
        DropTarget.AllowDrop = enabled && _saveSupported;
        ImportButton.IsEnabled = enabled && _saveSupported && SourceListBox.SelectedItem is not null;
        ExportButton.IsEnabled = enabled && _saveSupported;
    }

    /// <summary>
    /// The first row for a path wins; later rows whose path matches, ignoring case, are dropped.
    /// </summary>
    private void AddSource(WorldSourceChoice source)
    {
        if (_sourcePaths.Add(source.SourcePath))
        {
            _sources.Add(source);
        }
    }

    /// <summary>
    /// Reports how many sources were found. Selecting index 0 raises SelectionChanged, which fills
    /// the preview and the settings offer. With no sources, the preview is reset instead.
    /// </summary>
    private void FinishSourceDiscovery(string locationDescription)
    {
        if (_sources.Count == 0)
        {
            OperationStatusText.Text = $"No compatible {_gameDisplayName} dedicated-server worlds were found in the {locationDescription}.";
            ClearPreview();
            return;
        }

        // Pluralises by count; for example, 1 gives "source" and 3 gives "sources".
        OperationStatusText.Text = $"Found {_sources.Count:N0} compatible source{(_sources.Count == 1 ? string.Empty : "s")}. Select one and review the preview.";
        SourceListBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Both collections are cleared together so the de-duplication set matches the visible list.
    /// </summary>
    private void ClearSources()
    {
        _sources.Clear();
        _sourcePaths.Clear();
        ClearPreview();
    }

    /// <summary>
    /// Import stays disabled until a row is selected again.
    /// </summary>
    private void ClearPreview()
    {
        PreviewSourceText.Text = "No source selected";
        PreviewWorldsText.Text = "—";
        PreviewFilesText.Text = "—";
        PreviewSizeText.Text = "—";
        PreviewBackupText.Text = "—";
        PreviewDestinationText.Text = "—";
        _settingChoices.Clear();
        ImportSettingsPanel.Visibility = Visibility.Collapsed;
        ImportButton.IsEnabled = false;
    }

    /// <summary>
    /// Accepts one existing directory, but only when directories are supported, or one existing
    /// file ending in .zip, in any letter case. Accepted drags get the Copy effect and a 2 px
    /// GoodBrush border; rejected drags get None and BadBrush. Marking the event handled keeps the
    /// effect chosen here.
    /// </summary>
    private void UpdateDropVisual(System.Windows.DragEventArgs e)
    {
        var accepted = _saveSupported &&
                       TryGetSingleDroppedPath(e.Data, out var path)
                       && ((SupportsDirectoryImport && Directory.Exists(path))
                           || (File.Exists(path) && string.Equals(Path.GetExtension(path), ".zip", StringComparison.OrdinalIgnoreCase)));
        e.Effects = accepted ? System.Windows.DragDropEffects.Copy : System.Windows.DragDropEffects.None;
        e.Handled = true;
        DropTarget.BorderBrush = (System.Windows.Media.Brush)FindResource(accepted ? "GoodBrush" : "BadBrush");
        DropTarget.BorderThickness = new System.Windows.Thickness(2);
    }

    /// <summary>
    /// Succeeds only for a file-drop with exactly one entry. Several files or a non-file drag
    /// return false with an empty path.
    /// </summary>
    private static bool TryGetSingleDroppedPath(System.Windows.IDataObject data, out string path)
    {
        path = string.Empty;
        if (!data.GetDataPresent(System.Windows.DataFormats.FileDrop) ||
            data.GetData(System.Windows.DataFormats.FileDrop) is not string[] paths ||
            paths.Length != 1)
        {
            return false;
        }

        path = paths[0];
        return true;
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit reaches TiB. Plain bytes show as
    /// the whole original number; larger units show two decimals. For example, 1023 gives "1,023
    /// bytes" and 1536 gives "1.50 KiB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] units = ["bytes", "KiB", "MiB", "GiB", "TiB"];
        double value = Math.Max(0, bytes);
        var unitIndex = 0;
        while (value >= 1024 && unitIndex < units.Length - 1)
        {
            value /= 1024;
            unitIndex++;
        }

        return unitIndex == 0 ? $"{bytes:N0} {units[unitIndex]}" : $"{value:N2} {units[unitIndex]}";
    }

    /// <summary>
    /// Always clears the previous offer first. An invalid offer hides the whole panel; partial
    /// offers are never shown. Each suggestion in a valid offer becomes a ticked choice.
    /// </summary>
    private void ShowSettingsOffer(WorldImportSettingsPreview? preview)
    {
        _settingChoices.Clear();
        if (!IsValidSettingsOffer(preview))
        {
            ImportSettingsPanel.Visibility = Visibility.Collapsed;
            return;
        }

        foreach (var suggestion in preview!.Suggestions)
        {
            _settingChoices.Add(new WorldImportSettingChoice(suggestion));
        }

        ImportSettingsPanel.Visibility = _settingChoices.Count == 0
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    /// <summary>
    /// A null preview fails at once. The token must be exactly 64 characters of 0–9 or uppercase
    /// A–F. There must be 1–6 suggestions with distinct ids, each in the reviewed set. Each display
    /// name must be 1–64 characters and each value at most 128, both free of control characters. An
    /// empty value may carry a description only if it is 1–128 characters with no control
    /// characters. IsSensitive must be true exactly for "password".
    /// </summary>
    private static bool IsValidSettingsOffer(WorldImportSettingsPreview? preview) =>
        preview?.Token?.Length == 64 &&
        preview.Token.All(character => character is (>= '0' and <= '9') or (>= 'A' and <= 'F')) &&
        preview.Suggestions is { Count: >= 1 and <= 6 } &&
        preview.Suggestions.Select(suggestion => suggestion.SettingId).Distinct(StringComparer.Ordinal).Count() == preview.Suggestions.Count &&
        preview.Suggestions.All(suggestion =>
            ReviewedImportSettingIds.Contains(suggestion.SettingId) &&
            suggestion.DisplayName is { Length: >= 1 and <= 64 } &&
            !suggestion.DisplayName.Any(char.IsControl) &&
            suggestion.Value is { Length: <= 128 } &&
            !suggestion.Value.Any(char.IsControl) &&
            (suggestion.Value.Length > 0 || suggestion.EmptyValueDescription is null or { Length: >= 1 and <= 128 }) &&
            !(suggestion.Value.Length == 0 && suggestion.EmptyValueDescription?.Any(char.IsControl) == true) &&
            suggestion.IsSensitive == (suggestion.SettingId == "password"));

    /// <summary>
    /// Maps the settings result to a trailing sentence. Applied and NotRequested produce text only
    /// when valheimAutomaticWorldName is false; when it is true, they produce nothing here. Failed
    /// always produces the recovery warning. A null result, or any other status, produces a "did
    /// not report" note only when settings were ticked. For example, Applied with a count of 2
    /// gives " Applied 2 selected saved setting(s)."
    /// </summary>
    private static string CreateSettingsOutcome(
        WorldImportSettingsApplyResult? result,
        int selectedCount,
        bool valheimAutomaticWorldName) => result?.Status switch
        {
            WorldImportSettingsApplyStatus.Applied when !valheimAutomaticWorldName =>
                $" Applied {result.SelectedSettingCount:N0} selected saved setting(s).",
            WorldImportSettingsApplyStatus.NotRequested when !valheimAutomaticWorldName =>
                " The world import completed, but the selected settings were unchanged because Peldedex could not apply them.",
            WorldImportSettingsApplyStatus.Failed =>
                " The world import completed, but Peldedex could not confirm the selected settings outcome. Local recovery is required before WindRose is started.",
            WorldImportSettingsApplyStatus.Applied or WorldImportSettingsApplyStatus.NotRequested => string.Empty,
            _ when selectedCount > 0 =>
                " The world import completed, but Peldedex did not report a settings-update result.",
            _ => string.Empty
        };

    /// <summary>
    /// Empty unless isValheim is set and a non-blank world name exists. It reports success only
    /// when the settings result is Applied; any other status, including a null result, gives the
    /// warning to correct the World name before starting the server.
    /// </summary>
    private static string CreateValheimWorldOutcome(
        bool isValheim,
        string? selectedWorldName,
        WorldImportSettingsApplyResult? result) =>
        !isValheim || string.IsNullOrWhiteSpace(selectedWorldName)
            ? string.Empty
            : result?.Status == WorldImportSettingsApplyStatus.Applied
                ? $" Valheim World name was set to {selectedWorldName} so the imported files will load."
                : " The world files were imported, but Peldedex could not synchronize Valheim's World name; correct it to the imported filename before starting the server.";
}
