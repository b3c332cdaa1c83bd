/*
 * Holds the bindable state of one server tile in a WPF view and tells bindings which of its
 * properties changed. Most properties are plain auto-properties; UpdateFrom copies another
 * instance's values onto this one, passing each through Set, which queues the property name only
 * when the value differs. NotifyChanges raises PropertyChanged once per queued name and empties
 * the queue, so the public mutators end by calling it. The demo strip, shortcut number, backup
 * flag and direct-connect port raise PropertyChanged at once instead of queuing. Local edits, tile
 * feedback and action errors survive UpdateFrom under rules noted at each member.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Peldedex.Core.Packages;
using Peldedex.Core.Runtime;

namespace Peldedex.Desktop;

/// <summary>
/// Serves both as the snapshot and as the bound target: UpdateFrom reads a second instance of this
/// same class, including its private _serverError.
/// </summary>
internal sealed class ServerCardViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Default text for UpdateGameToolTip; being a public const, other code can read it without an
    /// instance.
    /// </summary>
    public const string UpdateGameHelp = "Creates a backup, stops this server when necessary, updates and validates the installed game through its update provider, then restarts it when it was previously running.";
    /// <summary>
    /// Shared by every tile. Freeze makes each brush unmodifiable, which is what allows one static
    /// instance to be used by all tiles and across threads. The warning pair applies unless the
    /// strip is urgent.
    /// </summary>
    private static readonly Brush DemoWarningBrush = Freeze(new SolidColorBrush(Color.FromRgb(240, 200, 108)));
    private static readonly Brush DemoUrgentBrush = Freeze(new SolidColorBrush(Color.FromRgb(236, 102, 113)));
    private static readonly Brush DemoWarningBackground = Freeze(new SolidColorBrush(Color.FromRgb(46, 38, 20)));
    private static readonly Brush DemoUrgentBackground = Freeze(new SolidColorBrush(Color.FromRgb(54, 25, 36)));
    /// <summary>
    /// Null means no strip. Every DemoStrip* property is computed from this one field, and only
    /// ApplyDemoStrip changes it.
    /// </summary>
    private DemoStripPresentation? _demoStrip;
    public System.Windows.Visibility DemoStripVisibility => _demoStrip is null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    public string DemoStripText => _demoStrip?.Text ?? string.Empty;
    public string DemoStripLabel => _demoStrip?.Label ?? string.Empty;
    public string DemoStripDetail => _demoStrip?.Detail ?? string.Empty;
    /// <summary>
    /// IsNullOrEmpty makes an empty detail collapse the same way as a missing strip.
    /// </summary>
    public System.Windows.Visibility DemoStripDetailVisibility => string.IsNullOrEmpty(_demoStrip?.Detail) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    public double DemoStripProgress => _demoStrip?.Progress ?? 0;
    /// <summary>
    /// The bar hides only on a null Progress, so a strip whose Progress is 0 shows an empty bar,
    /// while a strip with no value shows none; DemoStripProgress still reads 0 in both cases.
    /// </summary>
    public System.Windows.Visibility DemoStripProgressVisibility => _demoStrip?.Progress is null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    /// <summary>
    /// Comparing with true treats a null strip like a non-urgent one, so with no strip these return
    /// the warning brushes even though the strip is collapsed.
    /// </summary>
    public Brush DemoStripBorder => _demoStrip?.Urgent == true ? DemoUrgentBrush : DemoWarningBrush;
    public Brush DemoStripBackground => _demoStrip?.Urgent == true ? DemoUrgentBackground : DemoWarningBackground;
    /// <summary>
    /// Returns the same instance it froze, so it can sit inside a static field initializer.
    /// </summary>
    private static Brush Freeze(Brush brush)
    {
        brush.Freeze();
        return brush;
    }
    /// <summary>
    /// Uses static object.Equals, so null to null returns early, and a strip equal by its type's
    /// Equals raises nothing. Otherwise it stores the strip and raises all nine DemoStrip* names
    /// immediately rather than through the queue, since these computed properties have no setter
    /// that could pass through Set.
    /// </summary>
    public void ApplyDemoStrip(DemoStripPresentation? strip)
    {
        if (Equals(_demoStrip, strip))
        {
            return;
        }

        _demoStrip = strip;
        foreach (var property in new[] { nameof(DemoStripVisibility), nameof(DemoStripText), nameof(DemoStripLabel), nameof(DemoStripDetail), nameof(DemoStripDetailVisibility), nameof(DemoStripProgress), nameof(DemoStripProgressVisibility), nameof(DemoStripBorder), nameof(DemoStripBackground) })
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }
    }
    /// <summary>
    /// Stays 0 until SetShortcutNumber runs, so the shortcut tooltips read "then 0" until then.
    /// </summary>
    private int _shortcutNumber;
    /// <summary>
    /// Names waiting for NotifyChanges. Being a set, a name queued twice in one batch is raised
    /// once; ordinal comparison matches the nameof strings exactly.
    /// </summary>
    private readonly HashSet<string> _changedProperties = new(StringComparer.Ordinal);
    public ServerCardViewModel(Guid profileId)
    {
        ProfileId = profileId;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Fixed at construction and never copied by UpdateFrom; PopOutKey is built from it.
    /// </summary>
    public Guid ProfileId { get; }
    public int ShortcutNumber => _shortcutNumber;
    /// <summary>
    /// Interpolates the current shortcut number, e.g. 3 gives "then 3". Only SetShortcutNumber
    /// changes the number, and it raises this and the other three shortcut tooltips.
    /// </summary>
    public string StartShortcutToolTip => $"Starts this server through Peldedex's authoritative local engine. Shortcut: Ctrl+|, then {_shortcutNumber} to start or stop this visible tile.";
    public string StopShortcutToolTip => $"Stops this server through Peldedex's authoritative local engine. Shortcut: Ctrl+|, then {_shortcutNumber} to start or stop this visible tile.";
    /// <summary>
    /// Embeds FirewallToolTip, so it has to be re-announced whenever that changes; UpdateFrom
    /// queues it on every call for this reason. With number 2 the shortcut reads "F2".
    /// </summary>
    public string FirewallShortcutToolTip => $"{FirewallToolTip} Shortcut: Ctrl+|, then F{_shortcutNumber} to open or close Windows Firewall access for this visible tile.";
    public string ExternalPortTestShortcutToolTip => $"{ExternalPortTestToolTip} Shortcut: Ctrl+|, then T, then {_shortcutNumber} to test this visible tile's external ports.";
    public string DisplayName { get; set; } = string.Empty;
    public string PackageName { get; set; } = string.Empty;
    /// <summary>
    /// Raw artwork text. UpdateFrom announces a change to it under the name Artwork, because
    /// bindings read the decoded image, not this string.
    /// </summary>
    public string? ArtworkPngBase64 { get; set; }
    private string? _decodedArtworkBase64;
    private System.Windows.Media.ImageSource? _artwork;

    /// <summary>
    /// Decodes lazily on read and caches the image against the string it last decoded. String !=
    /// compares by value, so an equal string does not re-decode. Both start null, so until a
    /// non-null string arrives the getter returns null without calling Decode; going from a string
    /// back to null calls Decode(null) once.
    /// </summary>
    public System.Windows.Media.ImageSource? Artwork
    {
        get
        {
            if (_decodedArtworkBase64 != ArtworkPngBase64)
            {
                _decodedArtworkBase64 = ArtworkPngBase64;
                _artwork = PackageArtworkImage.Decode(ArtworkPngBase64);
            }

            return _artwork;
        }
    }
    /// <summary>
    /// UpdateFrom replaces this through Set with the default comparer, which compares arrays and
    /// List&lt;T&gt; by reference, so a new list with the same items still counts as a change.
    /// </summary>
    public IReadOnlyList<GameLibraryRequirement> Prerequisites { get; set; } = Array.Empty<GameLibraryRequirement>();
    public ServerState State { get; set; }
    public string StateLabel { get; set; } = string.Empty;
    public string DesiredLabel { get; set; } = string.Empty;
    /// <summary>
    /// UpdateFrom copies this and InstallationPhase without Set, so neither raises PropertyChanged;
    /// both only feed TrackInstallationSteps.
    /// </summary>
    public bool InstallationSucceeded { get; set; }

    /// <summary>
    /// Picks one action by precedence: a non-empty phase is reported; an empty phase with success
    /// completes the trail; an empty phase without success clears it. For example ("Downloading",
    /// false) reports, ("", true) completes and ("", false) clears. phase must not be null, since
    /// its Length is read. UpdateFrom calls this on every copy, so an unchanged phase reaches
    /// Report each time.
    /// </summary>
    internal void TrackInstallationSteps(string phase, bool succeeded)
    {
        if (phase.Length > 0)
        {
            InstallationSteps.Report(phase);
        }
        else if (succeeded)
        {
            InstallationSteps.Complete();
        }
        else
        {
            InstallationSteps.Clear();
        }
    }

    public bool InstallationProgressIsIndeterminate { get; set; }
    public double InstallationProgressValue { get; set; }
    /// <summary>
    /// Brushes, like the other reference-typed values below, are compared by reference in Set.
    /// </summary>
    public Brush StatusBrush { get; set; } = Brushes.Gray;
    public string ReadinessLabel { get; set; } = "Not running";
    public string ReadinessDetail { get; set; } = "The server is not running.";
    public Brush ReadinessBrush { get; set; } = Brushes.Gray;
    public string HealthLabel { get; set; } = "Stopped";
    public string HealthLeadLabel { get; set; } = string.Empty;
    public Brush HealthLeadBrush { get; set; } = Brushes.Gray;
    public string HealthRestLabel { get; set; } = "Stopped";
    public string HealthSummary { get; set; } = "The server is not running.";
    public Brush HealthBrush { get; set; } = Brushes.Gray;
    public IReadOnlyList<HealthSignalEntry> HealthSignals { get; set; } = Array.Empty<HealthSignalEntry>();
    public Visibility InstallationStatusVisibility { get; set; } = Visibility.Collapsed;
    public string InstallationStatusMessage { get; set; } = string.Empty;
    public double InstallationFeedbackOpacity { get; set; } = 1;
    public string InstallationStatusHeading { get; set; } = string.Empty;
    public Brush InstallationFeedbackBrush { get; set; } = Brushes.Gray;
    public Brush InstallationFeedbackBackground { get; set; } = Brushes.Transparent;
    public Visibility InstallationProgressVisibility { get; set; } = Visibility.Collapsed;
    public string InstallationPhase { get; set; } = string.Empty;
    /// <summary>
    /// Get-only and created once per instance; UpdateFrom never replaces it and only drives it
    /// through TrackInstallationSteps, so bindings to this object stay attached.
    /// </summary>
    public OperationStepTrailSteps InstallationSteps { get; } = new();
    public Visibility InstallationNetworkGraphVisibility { get; set; } = Visibility.Collapsed;
    public string InstallationNetworkSummary { get; set; } = string.Empty;
    public IReadOnlyList<InstallationNetworkGraphBar> InstallationNetworkGraph { get; set; } = Array.Empty<InstallationNetworkGraphBar>();
    /// <summary>
    /// A per-instance brush that is not frozen, unlike the static demo brushes.
    /// </summary>
    public Brush PackageAccentBrush { get; set; } = new SolidColorBrush(Color.FromRgb(130, 146, 173));
    public string PackageColorToolTip { get; set; } = string.Empty;
    public string PackageColorAutomationName { get; set; } = string.Empty;
    public string TileAutomationName { get; set; } = string.Empty;
    public Visibility CoreKeeperVisibility { get; set; }
    public Visibility WindRoseVisibility { get; set; }
    public string WorldName { get; set; } = string.Empty;
    public string MaximumPlayers { get; set; } = string.Empty;
    private string _directConnectPort = string.Empty;
    /// <summary>
    /// Compares ordinally and raises DirectConnectPort and CanCopyDirectConnectPort immediately,
    /// outside the queue; the second name has to go with the first because it is computed from the
    /// port. When UpdateFrom assigns it through Set, the name is also queued and raised again by
    /// the next NotifyChanges.
    /// </summary>
    public string DirectConnectPort { get => _directConnectPort; set { if (!string.Equals(_directConnectPort, value, StringComparison.Ordinal)) { _directConnectPort = value; PropertyChanged?.Invoke(this, new(nameof(DirectConnectPort))); PropertyChanged?.Invoke(this, new(nameof(CanCopyDirectConnectPort))); } } }
    /// <summary>
    /// Recomputed from the port text on each read through TryGetPortCopyValue; the parsed value is
    /// discarded.
    /// </summary>
    public bool CanCopyDirectConnectPort => NativePresentationRules.TryGetPortCopyValue(DirectConnectPort, out _);
    public string WindRoseServerName { get; set; } = string.Empty;
    public bool SettingsReadOnly { get; set; }
    public Cursor SettingsCursor { get; set; } = Cursors.No;
    public string SettingsToolTip { get; set; } = string.Empty;
    public IReadOnlyList<TileSettingViewModel> Settings { get; set; } = Array.Empty<TileSettingViewModel>();
    /// <summary>
    /// The dash placeholders stay until UpdateFrom copies real values.
    /// </summary>
    public string PlayersValue { get; set; } = "—";
    public string ActivePlayerNamesValue { get; set; } = string.Empty;
    public Visibility ActivePlayerNamesVisibility { get; set; } = Visibility.Collapsed;
    public Visibility RenameButtonVisibility { get; set; } = Visibility.Collapsed;
    public string UptimeValue { get; set; } = "—";
    public string ProcessIdValue { get; set; } = "—";
    public string MemoryValue { get; set; } = "—";
    public Visibility GameIdVisibility { get; set; } = Visibility.Collapsed;
    public string GameIdLabel { get; set; } = "Join code";
    public string GameIdValue { get; set; } = "Not available";
    public bool CanCopyGameId { get; set; }
    public Visibility WorldStatVisibility { get; set; } = Visibility.Collapsed;
    public string WorldStatLabel { get; set; } = "World";
    public string WorldStatValue { get; set; } = "—";
    public string WorldStatToolTip { get; set; } = string.Empty;
    public string WorldStatAutomationName { get; set; } = "Current world";
    public string JoinLabel { get; set; } = string.Empty;
    public string JoinValue { get; set; } = "—";
    public Visibility InstallVisibility { get; set; }
    public string InstallActionText { get; set; } = string.Empty;
    public Visibility PauseInstallVisibility { get; set; } = Visibility.Collapsed;
    public bool CanPauseInstall { get; set; }
    public string InstallToolTip { get; set; } = string.Empty;
    public bool CanInstall { get; set; }
    public bool CanUpdate { get; set; }
    public bool CanUpdateAdapterPackage { get; set; }
    public string AdapterPackageUpdateActionText { get; set; } = "Check for updates";
    public string AdapterPackageUpdateToolTip { get; set; } = string.Empty;
    public string PackageUpdateNotice { get; set; } = string.Empty;
    public bool AdapterUpdateAvailable { get; set; }
    public string SteamUpdateNotice { get; set; } = string.Empty;
    public string SteamUpdateAlertKey { get; set; } = string.Empty;
    public bool SteamUpdateAvailable { get; set; }
    public Visibility SteamUpdateAvailableVisibility { get; set; } = Visibility.Collapsed;
    /// <summary>
    /// Built from ProfileId in "D" format (hyphenated 8-4-4-4-12 hex groups) after "server-", so it
    /// does not depend on the display name and a rename leaves it unchanged.
    /// </summary>
    public string PopOutKey => $"server-{ProfileId:D}";
    /// <summary>
    /// Starts as UpdateGameHelp; UpdateFrom then overwrites it with the source's value.
    /// </summary>
    public string UpdateGameToolTip { get; set; } = UpdateGameHelp;
    public string TileGroupKey { get; set; } = string.Empty;
    public bool CanStart { get; set; }
    public bool CanStop { get; set; }
    public bool CanRestart { get; set; }
    public Visibility ExternalPortTestVisibility { get; set; } = Visibility.Collapsed;
    public bool CanTestExternalPorts { get; set; }
    public string ExternalPortTestActionText { get; set; } = "Retry External Ports";
    public string ExternalPortTestToolTip { get; set; } = string.Empty;
    public Visibility ExternalPortBadgeVisibility { get; set; } = Visibility.Collapsed;
    public string ExternalPortBadgeText { get; set; } = "External Ports Pending";
    public Brush ExternalPortBadgeBrush { get; set; } = Brushes.Gray;
    public string ExternalPortBadgeHelpText { get; set; } = string.Empty;
    public Visibility ExternalPortTestProgressVisibility { get; set; } = Visibility.Collapsed;
    public string ExternalPortTestProgressTitle { get; set; } = string.Empty;
    public string ExternalPortTestProgressDetail { get; set; } = string.Empty;
    public Brush ExternalPortTestProgressBrush { get; set; } = Brushes.Gray;
    public bool ExternalPortTestProgressIsIndeterminate { get; set; }
    public double ExternalPortTestProgressValue { get; set; }
    public Visibility OpenPortsVisibility { get; set; } = Visibility.Collapsed;
    public bool CanOpenPorts { get; set; }
    public string FirewallActionText { get; set; } = string.Empty;
    public Brush FirewallStatusBrush { get; set; } = Brushes.Gray;
    public string FirewallToolTip { get; set; } = string.Empty;
    public IReadOnlyList<RetiredSettingRow> RetiredSettings { get; set; } = Array.Empty<RetiredSettingRow>();
    public Visibility ImportVisibility { get; set; } = Visibility.Collapsed;
    public bool CanImport { get; set; }
    public Visibility BackupVisibility { get; set; } = Visibility.Collapsed;
    public bool CanBackup { get; set; }
    /// <summary>
    /// UpdateFrom assigns this by hand rather than through Set, because BlockedVisibility and
    /// CanBackupSaves depend on it and must be queued with it.
    /// </summary>
    public bool IsBlocked { get; set; }
    public Visibility BlockedVisibility => IsBlocked ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Changed only through SetBackupSavesRunning.
    /// </summary>
    public bool BackupSavesRunning { get; private set; }
    /// <summary>
    /// True only when the tile is blocked and no save backup is running; blocked with a backup
    /// running gives false, and unblocked always gives false.
    /// </summary>
    public bool CanBackupSaves => IsBlocked && !BackupSavesRunning;
    /// <summary>
    /// Gives the fixed sentence only for an empty list; any rows give an empty string. Re-announced
    /// whenever UpdateFrom replaces RetiredSettings.
    /// </summary>
    public string RetiredSettingsEmptyText => RetiredSettings.Count is 0 ? "Peldedex has no recorded settings for this server." : string.Empty;
    public Visibility ModsVisibility { get; set; } = Visibility.Collapsed;
    public bool CanOpenMods { get; set; }
    public Visibility RollbackVisibility { get; set; } = Visibility.Collapsed;
    public bool CanOpenRollback { get; set; }
    public bool CanOpenFolder { get; set; }
    public bool AutomaticGameUpdates { get; set; } = true;
    public bool CanSetGameUpdates { get; set; }
    public bool CanRemove { get; set; }
    public string RemovalToolTip { get; set; } = "Permanent removal is unavailable until Peldedex Service verifies this server's removal support.";
    public Visibility DuplicateVisibility { get; set; } = Visibility.Collapsed;
    public string DuplicateSentence { get; set; } = string.Empty;
    public bool CanDuplicate { get; set; }
    public string DuplicateToolTip { get; set; } = string.Empty;
    public string PackageVersion { get; set; } = "—";
    public string UpdateProvider { get; set; } = "—";
    public string SteamApp { get; set; } = "—";
    public string InstalledSize { get; set; } = "Unavailable";
    public string GameVersion { get; set; } = "—";
    public string LastUpdateCheck { get; set; } = "—";
    public string Maintenance { get; set; } = "—";
    public string ExecutablePath { get; set; } = string.Empty;
    public string DataPath { get; set; } = string.Empty;
    /// <summary>
    /// Written only by ReportExternalPortTest; UpdateFrom never copies them, so they describe runs
    /// seen by this instance.
    /// </summary>
    public DateTimeOffset? ExternalPortTestStartedAtUtc { get; private set; }
    public DateTimeOffset? ExternalPortTestCompletedAtUtc { get; private set; }
    public string LogTitle { get; set; } = string.Empty;
    /// <summary>
    /// This placeholder is restored on collapse and by every UpdateFrom that runs while details are
    /// collapsed.
    /// </summary>
    public string RecentLog { get; set; } = "Loading the recent log…";
    public string TileFeedback { get; set; } = string.Empty;
    public Brush TileFeedbackBrush { get; set; } = Brushes.LightGray;
    public double TileFeedbackOpacity { get; set; } = 1;
    public double ExternalPortTestProgressOpacity { get; set; } = 1;
    /// <summary>
    /// Owned by this instance and never replaced. UpdateFrom passes in only the source's runtime
    /// cause, so action errors reported on this tile persist across copies.
    /// </summary>
    private readonly ServerTileErrorState _serverError = new();
    /// <summary>
    /// The three error properties have private setters and are written only by
    /// RefreshServerErrorPresentation from _serverError.
    /// </summary>
    public Visibility ServerErrorVisibility { get; private set; } = Visibility.Collapsed;
    public string ServerErrorMessage { get; private set; } = string.Empty;
    public string ServerErrorNextStep { get; private set; } = string.Empty;
    /// <summary>
    /// Get-only and never copied by UpdateFrom.
    /// </summary>
    public NativeLogViewportState LogViewport { get; } = new();
    public bool IsDetailsExpanded { get; set; }
    /// <summary>
    /// MarkDirty sets it and MarkSaved clears it; while it is true UpdateFrom leaves the editable
    /// fields and Settings alone. Changes to it are not announced.
    /// </summary>
    public bool IsDirty { get; private set; }
    public string RenameLabel { get; set; } = string.Empty;
    public string GameName { get; set; } = string.Empty;
    /// <summary>
    /// Drives the five computed rename properties below; only BeginRename and EndRename change it,
    /// and they queue those names.
    /// </summary>
    public bool IsRenaming { get; private set; }
    /// <summary>
    /// For a GameName "Foo" this gives "Foo ·".
    /// </summary>
    public string RenamePrefix => $"{GameName} ·";
    public string RenameGlyph => IsRenaming ? "✓" : "✎";
    public string RenameToolTip => IsRenaming ? "Save the new label" : "Rename this server (its label after the game's name)";
    public Visibility NameVisibility => IsRenaming ? Visibility.Collapsed : Visibility.Visible;
    public Visibility RenameEditorVisibility => IsRenaming ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Seeds RenameLabel from DisplayName and GameName through LabelOf, overwriting any earlier
    /// draft. RenamePrefix is queued too so the prefix reflects the current GameName.
    /// </summary>
    public void BeginRename()
    {
        IsRenaming = true;
        RenameLabel = Peldedex.Core.Configuration.ServerLabels.LabelOf(DisplayName, GameName);
        foreach (var property in new[] { nameof(IsRenaming), nameof(RenameLabel), nameof(RenameGlyph), nameof(RenameToolTip), nameof(NameVisibility), nameof(RenameEditorVisibility), nameof(RenamePrefix) })
        {
            _changedProperties.Add(property);
        }

        NotifyChanges();
    }
    /// <summary>
    /// Only leaves edit mode: it writes nothing back, so RenameLabel keeps the typed text and
    /// DisplayName is unchanged.
    /// </summary>
    public void EndRename()
    {
        IsRenaming = false;
        foreach (var property in new[] { nameof(IsRenaming), nameof(RenameGlyph), nameof(RenameToolTip), nameof(NameVisibility), nameof(RenameEditorVisibility) })
        {
            _changedProperties.Add(property);
        }

        NotifyChanges();
    }
    /// <summary>
    /// Replaced only by SetGameTabs.
    /// </summary>
    public IReadOnlyList<ServerGameTab> GameTabs { get; private set; } = Array.Empty<ServerGameTab>();
    /// <summary>
    /// Shown only for two or more tabs; a single tab is hidden just like none.
    /// </summary>
    public Visibility GameTabsVisibility => GameTabs.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
    public string GameTabsSummary { get; private set; } = string.Empty;
    /// <summary>
    /// Falls back to DisplayName only while _groupTitle is null, i.e. before SetGameTabs runs;
    /// since ?? skips only null, an empty groupTitle yields an empty title.
    /// </summary>
    public string TileTitle => _groupTitle ?? DisplayName;
    private string? _groupTitle;

    /// <summary>
    /// Compares tabs by content through SameTabs before replacing them, so an equal newly built
    /// list keeps the old instance and raises nothing. The group title is compared ordinally and
    /// queues TileTitle; the summary goes through Set. All of it is flushed at the end.
    /// </summary>
    internal void SetGameTabs(IReadOnlyList<ServerGameTab> tabs, string groupTitle, string summary)
    {
        if (!SameTabs(GameTabs, tabs))
        {
            GameTabs = tabs;
            _changedProperties.Add(nameof(GameTabs));
            _changedProperties.Add(nameof(GameTabsVisibility));
        }

        if (!string.Equals(_groupTitle, groupTitle, StringComparison.Ordinal))
        {
            _groupTitle = groupTitle;
            _changedProperties.Add(nameof(TileTitle));
        }

        GameTabsSummary = Set(GameTabsSummary, summary, nameof(GameTabsSummary));
        NotifyChanges();
    }

    /// <summary>
    /// Requires equal counts first, because Zip stops at the shorter list. Each pair must share the
    /// same Server instance and have equal Label and IsSelected; moving the selection from the
    /// first tab to the second changes IsSelected and so counts as a change.
    /// </summary>
    private static bool SameTabs(IReadOnlyList<ServerGameTab> left, IReadOnlyList<ServerGameTab> right) =>
        left.Count == right.Count && left.Zip(right).All(pair => ReferenceEquals(pair.First.Server, pair.Second.Server) && pair.First.Label == pair.Second.Label && pair.First.IsSelected == pair.Second.IsSelected);

    /// <summary>
    /// Returns early for the same number; otherwise raises the number and the four shortcut
    /// tooltips built from it immediately.
    /// </summary>
    public void SetShortcutNumber(int shortcutNumber)
    {
        if (_shortcutNumber == shortcutNumber)
        {
            return;
        }

        _shortcutNumber = shortcutNumber;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShortcutNumber)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StartShortcutToolTip)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StopShortcutToolTip)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FirewallShortcutToolTip)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ExternalPortTestShortcutToolTip)));
    }
    /// <summary>
    /// Collapsing resets RecentLog to the placeholder, so the previous text is not shown on the
    /// next expand. Expanding loads nothing here; SetRecentLog supplies the text.
    /// </summary>
    public void SetDetailsExpanded(bool expanded)
    {
        IsDetailsExpanded = Set(IsDetailsExpanded, expanded, nameof(IsDetailsExpanded));
        if (!expanded)
        {
            RecentLog = Set(RecentLog, "Loading the recent log…", nameof(RecentLog));
        }

        NotifyChanges();
    }
    /// <summary>
    /// Resets opacity to 1 first, since UpdateExternalPortTestFeedback may have dimmed the
    /// feedback.
    /// </summary>
    public void ReportFeedback(string message, Brush brush)
    {
        TileFeedbackOpacity = Set(TileFeedbackOpacity, 1, nameof(TileFeedbackOpacity));
        TileFeedback = Set(TileFeedback, message, nameof(TileFeedback));
        TileFeedbackBrush = Set(TileFeedbackBrush, brush, nameof(TileFeedbackBrush));
        NotifyChanges();
    }

    /// <summary>
    /// Returns early when unchanged; otherwise raises the flag and CanBackupSaves, which is derived
    /// from it, immediately.
    /// </summary>
    public void SetBackupSavesRunning(bool running)
    {
        if (BackupSavesRunning == running)
        {
            return;
        }

        BackupSavesRunning = running;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BackupSavesRunning)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanBackupSaves)));
    }
    /// <summary>
    /// Forwards the cause and flags to _serverError, then refreshes and flushes. That flush also
    /// raises anything else still queued.
    /// </summary>
    public void UpdateRuntimeError(string cause, bool isErrorState = false, bool lifecycleSucceeded = false)
    {
        _serverError.UpdateRuntimeCause(cause, isErrorState, lifecycleSucceeded);
        RefreshServerErrorPresentation();
    }

    /// <summary>
    /// Records the error under its kind and clears the tile feedback line, leaving the cause to the
    /// error fields.
    /// </summary>
    public void ReportActionError(string cause, ServerTileActionErrorKind kind)
    {
        _serverError.ReportActionError(cause, kind);
        TileFeedback = Set(TileFeedback, string.Empty, nameof(TileFeedback));
        RefreshServerErrorPresentation();
    }

    /// <summary>
    /// Removes the error of that kind; the message shown afterwards is whatever _serverError then
    /// reports.
    /// </summary>
    public void ResolveActionError(ServerTileActionErrorKind kind)
    {
        _serverError.ResolveActionError(kind);
        RefreshServerErrorPresentation();
    }

    /// <summary>
    /// The message is set first because visibility is computed from the stored ServerErrorMessage;
    /// reversing the two lines would base visibility on the previous message. A null or empty
    /// message collapses the panel.
    /// </summary>
    private void RefreshServerErrorPresentation()
    {
        ServerErrorMessage = Set(ServerErrorMessage, _serverError.Message, nameof(ServerErrorMessage));
        ServerErrorVisibility = Set(ServerErrorVisibility, string.IsNullOrEmpty(ServerErrorMessage) ? Visibility.Collapsed : Visibility.Visible, nameof(ServerErrorVisibility));
        ServerErrorNextStep = Set(ServerErrorNextStep, _serverError.NextStep, nameof(ServerErrorNextStep));
        NotifyChanges();
    }

    /// <summary>
    /// An indeterminate report starts a run; a determinate one records a result. Trace:
    /// indeterminate at T sets start T and completion null; determinate at T+2 s keeps start T and
    /// sets completion T+2 s. A determinate report with no earlier start sets both to the same
    /// instant.
    /// </summary>
    public void ReportExternalPortTest(NativeExternalPortTestProgressPresentation presentation, Brush brush)
    {
        var now = DateTimeOffset.UtcNow;
        if (presentation.IsIndeterminate)
        {
            ExternalPortTestStartedAtUtc = now;
            ExternalPortTestCompletedAtUtc = null;
        }
        else
        {
            ExternalPortTestStartedAtUtc ??= now;
            ExternalPortTestCompletedAtUtc = now;
        }

        // Each report forces the panel visible at full opacity, undoing a faded or hidden state
        // left by UpdateExternalPortTestFeedback.
        ExternalPortTestProgressOpacity = Set(ExternalPortTestProgressOpacity, 1, nameof(ExternalPortTestProgressOpacity));
        ExternalPortTestProgressVisibility = Set(ExternalPortTestProgressVisibility, Visibility.Visible, nameof(ExternalPortTestProgressVisibility));
        ExternalPortTestProgressTitle = Set(ExternalPortTestProgressTitle, presentation.Title, nameof(ExternalPortTestProgressTitle));
        ExternalPortTestProgressDetail = Set(ExternalPortTestProgressDetail, presentation.Detail, nameof(ExternalPortTestProgressDetail));
        ExternalPortTestProgressIsIndeterminate = Set(ExternalPortTestProgressIsIndeterminate, presentation.IsIndeterminate, nameof(ExternalPortTestProgressIsIndeterminate));
        ExternalPortTestProgressValue = Set(ExternalPortTestProgressValue, presentation.ProgressValue, nameof(ExternalPortTestProgressValue));
        ExternalPortTestProgressBrush = Set(ExternalPortTestProgressBrush, brush, nameof(ExternalPortTestProgressBrush));
        NotifyChanges();
    }

    /// <summary>
    /// Shows the status only when the feedback is visible and InstallationStatusMessage is
    /// non-empty, and the graph only when it is visible and hasNetworkFeedback is true; IsVisible
    /// true with an empty message still collapses the status. Opacity is copied as given.
    /// </summary>
    public void UpdateSuccessfulInstallationFeedback(SuccessfulInstallationFeedback feedback, bool hasNetworkFeedback)
    {
        InstallationStatusVisibility = Set(
            InstallationStatusVisibility,
            feedback.IsVisible && !string.IsNullOrEmpty(InstallationStatusMessage) ? Visibility.Visible : Visibility.Collapsed,
            nameof(InstallationStatusVisibility));
        InstallationNetworkGraphVisibility = Set(
            InstallationNetworkGraphVisibility,
            feedback.IsVisible && hasNetworkFeedback ? Visibility.Visible : Visibility.Collapsed,
            nameof(InstallationNetworkGraphVisibility));
        InstallationFeedbackOpacity = Set(InstallationFeedbackOpacity, feedback.Opacity, nameof(InstallationFeedbackOpacity));
        NotifyChanges();
    }

    /// <summary>
    /// Does nothing unless the feedback marks a successful completion, leaving the progress panel
    /// as it is for other outcomes.
    /// </summary>
    public void UpdateExternalPortTestFeedback(SuccessfulInstallationFeedback feedback)
    {
        if (!feedback.IsSuccessfulCompletion)
        {
            return;
        }

        ExternalPortTestProgressVisibility = Set(
            ExternalPortTestProgressVisibility,
            feedback.IsVisible ? Visibility.Visible : Visibility.Collapsed,
            nameof(ExternalPortTestProgressVisibility));
        ExternalPortTestProgressOpacity = Set(ExternalPortTestProgressOpacity, feedback.Opacity, nameof(ExternalPortTestProgressOpacity));

        // The tile feedback follows only when it holds exactly the progress detail text (ordinal).
        // Once hidden, ClearFeedback empties it and resets its opacity to 1, flushing the queue
        // itself.
        if (string.Equals(TileFeedback, ExternalPortTestProgressDetail, StringComparison.Ordinal))
        {
            TileFeedbackOpacity = Set(TileFeedbackOpacity, feedback.Opacity, nameof(TileFeedbackOpacity));
            if (!feedback.IsVisible)
            {
                ClearFeedback();
            }
        }

        NotifyChanges();
    }

    /// <summary>
    /// Copies the source's values onto this bound instance, each through Set so only differences
    /// are announced. Exceptions: list values are content-checked first; edit fields and Settings
    /// are kept while IsDirty; local tile feedback wins over the source's; RecentLog follows
    /// IsDetailsExpanded; only the runtime error cause is copied. Timestamps, LogViewport, rename,
    /// tab and demo-strip state are left alone.
    /// </summary>
    public void UpdateFrom(ServerCardViewModel source)
    {
        DisplayName = Set(DisplayName, source.DisplayName, nameof(DisplayName));
        // TileTitle reads DisplayName, so a DisplayName change queues it too.
        if (_changedProperties.Contains(nameof(DisplayName)))
        {
            _changedProperties.Add(nameof(TileTitle));
        }
        PackageName = Set(PackageName, source.PackageName, nameof(PackageName));
        GameName = Set(GameName, source.GameName, nameof(GameName));
        // Queued as Artwork, whose getter re-decodes on the next read.
        ArtworkPngBase64 = Set(ArtworkPngBase64, source.ArtworkPngBase64, nameof(Artwork));
        Prerequisites = Set(Prerequisites, source.Prerequisites, nameof(Prerequisites));
        State = Set(State, source.State, nameof(State));
        StateLabel = Set(StateLabel, source.StateLabel, nameof(StateLabel));
        DesiredLabel = Set(DesiredLabel, source.DesiredLabel, nameof(DesiredLabel));
        StatusBrush = Set(StatusBrush, source.StatusBrush, nameof(StatusBrush));
        ReadinessLabel = Set(ReadinessLabel, source.ReadinessLabel, nameof(ReadinessLabel));
        ReadinessDetail = Set(ReadinessDetail, source.ReadinessDetail, nameof(ReadinessDetail));
        ReadinessBrush = Set(ReadinessBrush, source.ReadinessBrush, nameof(ReadinessBrush));
        HealthLabel = Set(HealthLabel, source.HealthLabel, nameof(HealthLabel));
        HealthLeadLabel = Set(HealthLeadLabel, source.HealthLeadLabel, nameof(HealthLeadLabel));
        HealthLeadBrush = Set(HealthLeadBrush, source.HealthLeadBrush, nameof(HealthLeadBrush));
        HealthRestLabel = Set(HealthRestLabel, source.HealthRestLabel, nameof(HealthRestLabel));
        HealthSummary = Set(HealthSummary, source.HealthSummary, nameof(HealthSummary));
        HealthBrush = Set(HealthBrush, source.HealthBrush, nameof(HealthBrush));
        // Checked by content before Set, because Set would treat any new list as changed; equal
        // entries, including brushes of the same solid color, keep the old list and raise nothing.
        if (!HealthSignalsEqual(HealthSignals, source.HealthSignals))
        {
            HealthSignals = Set(HealthSignals, source.HealthSignals, nameof(HealthSignals));
        }
        InstallationStatusVisibility = Set(InstallationStatusVisibility, source.InstallationStatusVisibility, nameof(InstallationStatusVisibility));
        InstallationStatusMessage = Set(InstallationStatusMessage, source.InstallationStatusMessage, nameof(InstallationStatusMessage));
        InstallationFeedbackOpacity = Set(InstallationFeedbackOpacity, source.InstallationFeedbackOpacity, nameof(InstallationFeedbackOpacity));
        InstallationStatusHeading = Set(InstallationStatusHeading, source.InstallationStatusHeading, nameof(InstallationStatusHeading));
        InstallationFeedbackBrush = Set(InstallationFeedbackBrush, source.InstallationFeedbackBrush, nameof(InstallationFeedbackBrush));
        InstallationFeedbackBackground = Set(InstallationFeedbackBackground, source.InstallationFeedbackBackground, nameof(InstallationFeedbackBackground));
        InstallationProgressVisibility = Set(InstallationProgressVisibility, source.InstallationProgressVisibility, nameof(InstallationProgressVisibility));
        // Assigned without Set; TrackInstallationSteps then runs on every copy.
        InstallationPhase = source.InstallationPhase;
        InstallationSucceeded = source.InstallationSucceeded;
        TrackInstallationSteps(InstallationPhase, InstallationSucceeded);
        InstallationProgressIsIndeterminate = Set(InstallationProgressIsIndeterminate, source.InstallationProgressIsIndeterminate, nameof(InstallationProgressIsIndeterminate));
        InstallationProgressValue = Set(InstallationProgressValue, source.InstallationProgressValue, nameof(InstallationProgressValue));
        InstallationNetworkGraphVisibility = Set(InstallationNetworkGraphVisibility, source.InstallationNetworkGraphVisibility, nameof(InstallationNetworkGraphVisibility));
        InstallationNetworkSummary = Set(InstallationNetworkSummary, source.InstallationNetworkSummary, nameof(InstallationNetworkSummary));
        InstallationNetworkGraph = Set(InstallationNetworkGraph, source.InstallationNetworkGraph, nameof(InstallationNetworkGraph));
        PackageAccentBrush = Set(PackageAccentBrush, source.PackageAccentBrush, nameof(PackageAccentBrush));
        PackageColorToolTip = Set(PackageColorToolTip, source.PackageColorToolTip, nameof(PackageColorToolTip));
        PackageColorAutomationName = Set(PackageColorAutomationName, source.PackageColorAutomationName, nameof(PackageColorAutomationName));
        TileAutomationName = Set(TileAutomationName, source.TileAutomationName, nameof(TileAutomationName));
        CoreKeeperVisibility = Set(CoreKeeperVisibility, source.CoreKeeperVisibility, nameof(CoreKeeperVisibility));
        WindRoseVisibility = Set(WindRoseVisibility, source.WindRoseVisibility, nameof(WindRoseVisibility));
        // While dirty these user-editable fields keep their local values.
        if (!IsDirty)
        {
            WorldName = Set(WorldName, source.WorldName, nameof(WorldName));
            MaximumPlayers = Set(MaximumPlayers, source.MaximumPlayers, nameof(MaximumPlayers));
            DirectConnectPort = Set(DirectConnectPort, source.DirectConnectPort, nameof(DirectConnectPort));
            WindRoseServerName = Set(WindRoseServerName, source.WindRoseServerName, nameof(WindRoseServerName));
        }

        SettingsReadOnly = Set(SettingsReadOnly, source.SettingsReadOnly, nameof(SettingsReadOnly));
        SettingsCursor = Set(SettingsCursor, source.SettingsCursor, nameof(SettingsCursor));
        SettingsToolTip = Set(SettingsToolTip, source.SettingsToolTip, nameof(SettingsToolTip));
        // Also kept while dirty, and otherwise replaced only when TileSettingsEqual finds a
        // difference.
        if (!IsDirty && !TileSettingsEqual(Settings, source.Settings))
        {
            Settings = Set(Settings, source.Settings, nameof(Settings));
        }
        PlayersValue = Set(PlayersValue, source.PlayersValue, nameof(PlayersValue));
        ActivePlayerNamesValue = Set(ActivePlayerNamesValue, source.ActivePlayerNamesValue, nameof(ActivePlayerNamesValue));
        ActivePlayerNamesVisibility = Set(ActivePlayerNamesVisibility, source.ActivePlayerNamesVisibility, nameof(ActivePlayerNamesVisibility));
        RenameButtonVisibility = Set(RenameButtonVisibility, source.RenameButtonVisibility, nameof(RenameButtonVisibility));
        UptimeValue = Set(UptimeValue, source.UptimeValue, nameof(UptimeValue));
        ProcessIdValue = Set(ProcessIdValue, source.ProcessIdValue, nameof(ProcessIdValue));
        MemoryValue = Set(MemoryValue, source.MemoryValue, nameof(MemoryValue));
        GameIdVisibility = Set(GameIdVisibility, source.GameIdVisibility, nameof(GameIdVisibility));
        GameIdLabel = Set(GameIdLabel, source.GameIdLabel, nameof(GameIdLabel));
        GameIdValue = Set(GameIdValue, source.GameIdValue, nameof(GameIdValue));
        CanCopyGameId = Set(CanCopyGameId, source.CanCopyGameId, nameof(CanCopyGameId));
        WorldStatVisibility = Set(WorldStatVisibility, source.WorldStatVisibility, nameof(WorldStatVisibility));
        WorldStatLabel = Set(WorldStatLabel, source.WorldStatLabel, nameof(WorldStatLabel));
        WorldStatValue = Set(WorldStatValue, source.WorldStatValue, nameof(WorldStatValue));
        WorldStatToolTip = Set(WorldStatToolTip, source.WorldStatToolTip, nameof(WorldStatToolTip));
        WorldStatAutomationName = Set(WorldStatAutomationName, source.WorldStatAutomationName, nameof(WorldStatAutomationName));
        JoinLabel = Set(JoinLabel, source.JoinLabel, nameof(JoinLabel));
        JoinValue = Set(JoinValue, source.JoinValue, nameof(JoinValue));
        InstallVisibility = Set(InstallVisibility, source.InstallVisibility, nameof(InstallVisibility));
        InstallActionText = Set(InstallActionText, source.InstallActionText, nameof(InstallActionText));
        PauseInstallVisibility = Set(PauseInstallVisibility, source.PauseInstallVisibility, nameof(PauseInstallVisibility));
        CanPauseInstall = Set(CanPauseInstall, source.CanPauseInstall, nameof(CanPauseInstall));
        InstallToolTip = Set(InstallToolTip, source.InstallToolTip, nameof(InstallToolTip));
        CanInstall = Set(CanInstall, source.CanInstall, nameof(CanInstall));
        CanUpdate = Set(CanUpdate, source.CanUpdate, nameof(CanUpdate));
        CanUpdateAdapterPackage = Set(CanUpdateAdapterPackage, source.CanUpdateAdapterPackage, nameof(CanUpdateAdapterPackage));
        AdapterPackageUpdateActionText = Set(AdapterPackageUpdateActionText, source.AdapterPackageUpdateActionText, nameof(AdapterPackageUpdateActionText));
        AdapterPackageUpdateToolTip = Set(AdapterPackageUpdateToolTip, source.AdapterPackageUpdateToolTip, nameof(AdapterPackageUpdateToolTip));
        PackageUpdateNotice = Set(PackageUpdateNotice, source.PackageUpdateNotice, nameof(PackageUpdateNotice));
        AdapterUpdateAvailable = Set(AdapterUpdateAvailable, source.AdapterUpdateAvailable, nameof(AdapterUpdateAvailable));
        SteamUpdateNotice = Set(SteamUpdateNotice, source.SteamUpdateNotice, nameof(SteamUpdateNotice));
        SteamUpdateAlertKey = Set(SteamUpdateAlertKey, source.SteamUpdateAlertKey, nameof(SteamUpdateAlertKey));
        SteamUpdateAvailable = Set(SteamUpdateAvailable, source.SteamUpdateAvailable, nameof(SteamUpdateAvailable));
        SteamUpdateAvailableVisibility = Set(SteamUpdateAvailableVisibility, source.SteamUpdateAvailableVisibility, nameof(SteamUpdateAvailableVisibility));
        UpdateGameToolTip = Set(UpdateGameToolTip, source.UpdateGameToolTip, nameof(UpdateGameToolTip));
        TileGroupKey = Set(TileGroupKey, source.TileGroupKey, nameof(TileGroupKey));
        CanStart = Set(CanStart, source.CanStart, nameof(CanStart));
        CanStop = Set(CanStop, source.CanStop, nameof(CanStop));
        CanRestart = Set(CanRestart, source.CanRestart, nameof(CanRestart));
        ExternalPortTestVisibility = Set(ExternalPortTestVisibility, source.ExternalPortTestVisibility, nameof(ExternalPortTestVisibility));
        CanTestExternalPorts = Set(CanTestExternalPorts, source.CanTestExternalPorts, nameof(CanTestExternalPorts));
        ExternalPortTestActionText = Set(ExternalPortTestActionText, source.ExternalPortTestActionText, nameof(ExternalPortTestActionText));
        ExternalPortTestToolTip = Set(ExternalPortTestToolTip, source.ExternalPortTestToolTip, nameof(ExternalPortTestToolTip));
        ExternalPortBadgeVisibility = Set(ExternalPortBadgeVisibility, source.ExternalPortBadgeVisibility, nameof(ExternalPortBadgeVisibility));
        ExternalPortBadgeText = Set(ExternalPortBadgeText, source.ExternalPortBadgeText, nameof(ExternalPortBadgeText));
        ExternalPortBadgeBrush = Set(ExternalPortBadgeBrush, source.ExternalPortBadgeBrush, nameof(ExternalPortBadgeBrush));
        ExternalPortBadgeHelpText = Set(ExternalPortBadgeHelpText, source.ExternalPortBadgeHelpText, nameof(ExternalPortBadgeHelpText));
        ExternalPortTestProgressVisibility = Set(ExternalPortTestProgressVisibility, source.ExternalPortTestProgressVisibility, nameof(ExternalPortTestProgressVisibility));
        ExternalPortTestProgressTitle = Set(ExternalPortTestProgressTitle, source.ExternalPortTestProgressTitle, nameof(ExternalPortTestProgressTitle));
        ExternalPortTestProgressDetail = Set(ExternalPortTestProgressDetail, source.ExternalPortTestProgressDetail, nameof(ExternalPortTestProgressDetail));
        ExternalPortTestProgressIsIndeterminate = Set(ExternalPortTestProgressIsIndeterminate, source.ExternalPortTestProgressIsIndeterminate, nameof(ExternalPortTestProgressIsIndeterminate));
        ExternalPortTestProgressValue = Set(ExternalPortTestProgressValue, source.ExternalPortTestProgressValue, nameof(ExternalPortTestProgressValue));
        ExternalPortTestProgressBrush = Set(ExternalPortTestProgressBrush, source.ExternalPortTestProgressBrush, nameof(ExternalPortTestProgressBrush));
        ExternalPortTestProgressOpacity = Set(ExternalPortTestProgressOpacity, source.ExternalPortTestProgressOpacity, nameof(ExternalPortTestProgressOpacity));
        OpenPortsVisibility = Set(OpenPortsVisibility, source.OpenPortsVisibility, nameof(OpenPortsVisibility));
        CanOpenPorts = Set(CanOpenPorts, source.CanOpenPorts, nameof(CanOpenPorts));
        FirewallActionText = Set(FirewallActionText, source.FirewallActionText, nameof(FirewallActionText));
        FirewallStatusBrush = Set(FirewallStatusBrush, source.FirewallStatusBrush, nameof(FirewallStatusBrush));
        FirewallToolTip = Set(FirewallToolTip, source.FirewallToolTip, nameof(FirewallToolTip));
        // These composite tooltips embed FirewallToolTip and ExternalPortTestToolTip and are not
        // compared, so they are queued on every copy.
        _changedProperties.Add(nameof(FirewallShortcutToolTip));
        _changedProperties.Add(nameof(ExternalPortTestShortcutToolTip));
        ImportVisibility = Set(ImportVisibility, source.ImportVisibility, nameof(ImportVisibility));
        CanImport = Set(CanImport, source.CanImport, nameof(CanImport));
        BackupVisibility = Set(BackupVisibility, source.BackupVisibility, nameof(BackupVisibility));
        CanBackup = Set(CanBackup, source.CanBackup, nameof(CanBackup));
        // Assigned by hand so that its two derived properties are queued along with it.
        if (IsBlocked != source.IsBlocked)
        {
            IsBlocked = source.IsBlocked;
            _changedProperties.Add(nameof(IsBlocked));
            _changedProperties.Add(nameof(BlockedVisibility));
            _changedProperties.Add(nameof(CanBackupSaves));
        }

        // SequenceEqual compares rows with their default equality; on a difference the list and
        // its derived empty text are both queued.
        if (!RetiredSettings.SequenceEqual(source.RetiredSettings))
        {
            RetiredSettings = source.RetiredSettings;
            _changedProperties.Add(nameof(RetiredSettings));
            _changedProperties.Add(nameof(RetiredSettingsEmptyText));
        }
        ModsVisibility = Set(ModsVisibility, source.ModsVisibility, nameof(ModsVisibility));
        CanOpenMods = Set(CanOpenMods, source.CanOpenMods, nameof(CanOpenMods));
        RollbackVisibility = Set(RollbackVisibility, source.RollbackVisibility, nameof(RollbackVisibility));
        CanOpenRollback = Set(CanOpenRollback, source.CanOpenRollback, nameof(CanOpenRollback));
        CanOpenFolder = Set(CanOpenFolder, source.CanOpenFolder, nameof(CanOpenFolder));
        AutomaticGameUpdates = Set(AutomaticGameUpdates, source.AutomaticGameUpdates, nameof(AutomaticGameUpdates));
        CanSetGameUpdates = Set(CanSetGameUpdates, source.CanSetGameUpdates, nameof(CanSetGameUpdates));
        CanRemove = Set(CanRemove, source.CanRemove, nameof(CanRemove));
        RemovalToolTip = Set(RemovalToolTip, source.RemovalToolTip, nameof(RemovalToolTip));
        DuplicateVisibility = Set(DuplicateVisibility, source.DuplicateVisibility, nameof(DuplicateVisibility));
        DuplicateSentence = Set(DuplicateSentence, source.DuplicateSentence, nameof(DuplicateSentence));
        CanDuplicate = Set(CanDuplicate, source.CanDuplicate, nameof(CanDuplicate));
        DuplicateToolTip = Set(DuplicateToolTip, source.DuplicateToolTip, nameof(DuplicateToolTip));
        PackageVersion = Set(PackageVersion, source.PackageVersion, nameof(PackageVersion));
        UpdateProvider = Set(UpdateProvider, source.UpdateProvider, nameof(UpdateProvider));
        SteamApp = Set(SteamApp, source.SteamApp, nameof(SteamApp));
        InstalledSize = Set(InstalledSize, source.InstalledSize, nameof(InstalledSize));
        GameVersion = Set(GameVersion, source.GameVersion, nameof(GameVersion));
        LastUpdateCheck = Set(LastUpdateCheck, source.LastUpdateCheck, nameof(LastUpdateCheck));
        Maintenance = Set(Maintenance, source.Maintenance, nameof(Maintenance));
        ExecutablePath = Set(ExecutablePath, source.ExecutablePath, nameof(ExecutablePath));
        DataPath = Set(DataPath, source.DataPath, nameof(DataPath));
        LogTitle = Set(LogTitle, source.LogTitle, nameof(LogTitle));
        // While collapsed the placeholder is kept instead of the source's log.
        RecentLog = Set(RecentLog, IsDetailsExpanded ? source.RecentLog : "Loading the recent log…", nameof(RecentLog));
        // Local feedback wins: the source's text is taken only when the local one is empty or
        // whitespace, and its brush only together with it.
        if (string.IsNullOrWhiteSpace(TileFeedback))
        {
            TileFeedback = Set(TileFeedback, source.TileFeedback, nameof(TileFeedback));
            TileFeedbackBrush = Set(TileFeedbackBrush, source.TileFeedbackBrush, nameof(TileFeedbackBrush));
        }

        // Copies just the source's runtime cause, with both flags false. This call flushes the
        // whole queue through RefreshServerErrorPresentation, so the following NotifyChanges finds
        // nothing left.
        UpdateRuntimeError(source._serverError.RuntimeCause);
        NotifyChanges();
    }

    /// <summary>
    /// Marks the tile dirty, so UpdateFrom stops overwriting edits. With isError the message goes
    /// to the error fields as a Settings error (which clears TileFeedback and flushes); otherwise
    /// it becomes the tile feedback. The brush is set in both cases.
    /// </summary>
    public void MarkDirty(string message, Brush brush, bool isError = false)
    {
        TileFeedbackOpacity = Set(TileFeedbackOpacity, 1, nameof(TileFeedbackOpacity));
        IsDirty = true;
        if (isError)
        {
            ReportActionError(message, ServerTileActionErrorKind.Settings);
        }
        else
        {
            TileFeedback = Set(TileFeedback, message, nameof(TileFeedback));
        }
        TileFeedbackBrush = Set(TileFeedbackBrush, brush, nameof(TileFeedbackBrush));
        NotifyChanges();
    }

    /// <summary>
    /// Clears the dirty flag, so the next UpdateFrom copies editable fields again, resolves any
    /// Settings error and then shows the message as feedback.
    /// </summary>
    public void MarkSaved(string message, Brush brush)
    {
        TileFeedbackOpacity = Set(TileFeedbackOpacity, 1, nameof(TileFeedbackOpacity));
        IsDirty = false;
        ResolveActionError(ServerTileActionErrorKind.Settings);
        TileFeedback = Set(TileFeedback, message, nameof(TileFeedback));
        TileFeedbackBrush = Set(TileFeedbackBrush, brush, nameof(TileFeedbackBrush));
        NotifyChanges();
    }

    /// <summary>
    /// Empties the text and restores full opacity; the brush is left as it was.
    /// </summary>
    public void ClearFeedback()
    {
        TileFeedback = Set(TileFeedback, string.Empty, nameof(TileFeedback));
        TileFeedbackOpacity = Set(TileFeedbackOpacity, 1, nameof(TileFeedbackOpacity));
        NotifyChanges();
    }

    /// <summary>
    /// Does not check IsDetailsExpanded; a later collapse, or an UpdateFrom while collapsed,
    /// replaces the text with the placeholder.
    /// </summary>
    public void SetRecentLog(string text)
    {
        RecentLog = Set(RecentLog, text, nameof(RecentLog));
        NotifyChanges();
    }

    /// <summary>
    /// Used as X = Set(X, value, name): when equal it returns the old field, so the assignment
    /// changes nothing. The name may differ from the property, as with Artwork. The default
    /// comparer gives value equality for strings, numbers, enums and bools and reference equality
    /// for types without their own Equals. It only queues; a later NotifyChanges must raise it.
    /// </summary>
    private T Set<T>(T field, T value, string propertyName)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return field;
        }

        _changedProperties.Add(propertyName);
        return value;
    }

    /// <summary>
    /// Equal counts, then five fields per pair, with brushes compared by SameBrush rather than by
    /// reference.
    /// </summary>
    private static bool HealthSignalsEqual(IReadOnlyList<HealthSignalEntry> left, IReadOnlyList<HealthSignalEntry> right) =>
        left.Count == right.Count && left.Zip(right).All(pair =>
            pair.First.ProfileId == pair.Second.ProfileId &&
            pair.First.Name == pair.Second.Name &&
            pair.First.Symbol == pair.Second.Symbol &&
            pair.First.Detail == pair.Second.Detail &&
            SameBrush(pair.First.Brush, pair.Second.Brush));

    /// <summary>
    /// The same instance is equal; otherwise both must be solid brushes with equal Color and
    /// Opacity, so two new brushes from the same RGB at opacity 1 match. Any other brush type that
    /// is not the same instance counts as different.
    /// </summary>
    private static bool SameBrush(Brush left, Brush right)
    {
        if (ReferenceEquals(left, right))
        {
            return true;
        }

        return left is SolidColorBrush leftSolid &&
            right is SolidColorBrush rightSolid &&
            leftSolid.Color == rightSolid.Color &&
            leftSolid.Opacity == rightSolid.Opacity;
    }

    /// <summary>
    /// Equal counts, then nine fields per pair; members not listed here do not affect the result.
    /// </summary>
    private static bool TileSettingsEqual(IReadOnlyList<TileSettingViewModel> left, IReadOnlyList<TileSettingViewModel> right) =>
        left.Count == right.Count && left.Zip(right).All(pair =>
            pair.First.Id == pair.Second.Id &&
            pair.First.DisplayName == pair.Second.DisplayName &&
            pair.First.Value == pair.Second.Value &&
            pair.First.IsReadOnly == pair.Second.IsReadOnly &&
            pair.First.IsPassword == pair.Second.IsPassword &&
            pair.First.IsPort == pair.Second.IsPort &&
            pair.First.IsBoolean == pair.Second.IsBoolean &&
            pair.First.ToolTip == pair.Second.ToolTip &&
            pair.First.AutomationHelpText == pair.Second.AutomationHelpText);

    /// <summary>
    /// Raises each queued name once, in the set's enumeration order, then clears the queue. With no
    /// subscribers the names are still cleared, and an empty queue raises nothing.
    /// </summary>
    private void NotifyChanges()
    {
        foreach (var property in _changedProperties)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }
        _changedProperties.Clear();
    }
}
