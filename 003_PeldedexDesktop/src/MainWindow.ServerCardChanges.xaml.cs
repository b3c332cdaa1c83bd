/*
 * Merges a freshly built server card into an existing one in place, so the bound view keeps the
 * same object and only hears about values that actually changed. Each assignment goes through Set,
 * which compares the old and new value and queues the property name in _changedProperties;
 * NotifyChanges then raises PropertyChanged for every queued name and empties the queue, and each
 * public method here ends by calling it. A dirty flag set by MarkDirty and cleared by MarkSaved
 * stops incoming refreshes from overwriting the world fields and settings the user is editing. The
 * recent log is carried over only while details are expanded. The file also holds the activity
 * list row record, whose keys and visibility are derived from its fields.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using Peldedex.Core.Activity;

namespace Peldedex.Desktop;

public partial class MainWindow
{
    private sealed partial class ServerCardEntry
    {
        /// <summary>
        /// Placeholder that stands in for the recent log while the details area is collapsed;
        /// UpdateFrom and SetDetailsExpanded both fall back to it.
        /// </summary>
        private const string CollapsedRecentLogText = "Open Details to load the recent log.";

        /// <summary>
        /// Copies every displayed value from a newly built card into this one. Because Set returns
        /// the current field when values are equal, an unchanged refresh queues no names and
        /// NotifyChanges raises nothing. Fields the user can edit, feedback text and the recent log
        /// are copied only under the conditions checked below.
        /// </summary>
        public void UpdateFrom(ServerCardEntry source)
        {
            DisplayName = Set(DisplayName, source.DisplayName, nameof(DisplayName));
            PackageName = Set(PackageName, source.PackageName, nameof(PackageName));
            // The raw encoded data is stored here, but the change is reported under Artwork, so
            // bindings on Artwork re-read it whenever the encoded data differs.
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
            HealthSummary = Set(HealthSummary, source.HealthSummary, nameof(HealthSummary));
            HealthBrush = Set(HealthBrush, source.HealthBrush, nameof(HealthBrush));
            HealthSignals = Set(HealthSignals, source.HealthSignals, nameof(HealthSignals));
            InstallationStatusVisibility = Set(InstallationStatusVisibility, source.InstallationStatusVisibility, nameof(InstallationStatusVisibility));
            InstallationStatusMessage = Set(InstallationStatusMessage, source.InstallationStatusMessage, nameof(InstallationStatusMessage));
            InstallationFeedbackOpacity = Set(InstallationFeedbackOpacity, source.InstallationFeedbackOpacity, nameof(InstallationFeedbackOpacity));
            InstallationStatusHeading = Set(InstallationStatusHeading, source.InstallationStatusHeading, nameof(InstallationStatusHeading));
            InstallationFeedbackBrush = Set(InstallationFeedbackBrush, source.InstallationFeedbackBrush, nameof(InstallationFeedbackBrush));
            InstallationFeedbackBackground = Set(InstallationFeedbackBackground, source.InstallationFeedbackBackground, nameof(InstallationFeedbackBackground));
            InstallationProgressVisibility = Set(InstallationProgressVisibility, source.InstallationProgressVisibility, nameof(InstallationProgressVisibility));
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
            if (!IsDirty)
            {
                // Unsaved edits on the tile win over incoming values.
                WorldName = Set(WorldName, source.WorldName, nameof(WorldName));
                MaximumPlayers = Set(MaximumPlayers, source.MaximumPlayers, nameof(MaximumPlayers));
                DirectConnectPort = Set(DirectConnectPort, source.DirectConnectPort, nameof(DirectConnectPort));
                WindRoseServerName = Set(WindRoseServerName, source.WindRoseServerName, nameof(WindRoseServerName));
            }

            SettingsReadOnly = Set(SettingsReadOnly, source.SettingsReadOnly, nameof(SettingsReadOnly));
            SettingsCursor = Set(SettingsCursor, source.SettingsCursor, nameof(SettingsCursor));
            SettingsToolTip = Set(SettingsToolTip, source.SettingsToolTip, nameof(SettingsToolTip));
            // The settings list is compared entry by entry instead of through Set's default
            // comparer, so a newly built list with identical entries does not replace the current
            // one and Settings is not reported as changed on each refresh. A dirty tile keeps its
            // own list whatever the source holds.
            if (!IsDirty && !TileSettingsEqual(Settings, source.Settings))
            {
                Settings = Set(Settings, source.Settings, nameof(Settings));
            }

            PlayersValue = Set(PlayersValue, source.PlayersValue, nameof(PlayersValue));
            ActivePlayerNamesValue = Set(ActivePlayerNamesValue, source.ActivePlayerNamesValue, nameof(ActivePlayerNamesValue));
            ActivePlayerNamesVisibility = Set(ActivePlayerNamesVisibility, source.ActivePlayerNamesVisibility, nameof(ActivePlayerNamesVisibility));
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
            SteamUpdateNotice = Set(SteamUpdateNotice, source.SteamUpdateNotice, nameof(SteamUpdateNotice));
            SteamUpdateAlertKey = Set(SteamUpdateAlertKey, source.SteamUpdateAlertKey, nameof(SteamUpdateAlertKey));
            SteamUpdateAvailable = Set(SteamUpdateAvailable, source.SteamUpdateAvailable, nameof(SteamUpdateAvailable));
            SteamUpdateAvailableVisibility = Set(SteamUpdateAvailableVisibility, source.SteamUpdateAvailableVisibility, nameof(SteamUpdateAvailableVisibility));
            UpdateGameToolTip = Set(UpdateGameToolTip, source.UpdateGameToolTip, nameof(UpdateGameToolTip));
            ReorderCursor = Set(ReorderCursor, source.ReorderCursor, nameof(ReorderCursor));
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
            // These two names are queued on every merge even though no field is assigned for them
            // here, so PropertyChanged fires for both each time UpdateFrom runs.
            _changedProperties.Add(nameof(FirewallShortcutToolTip));
            _changedProperties.Add(nameof(ExternalPortTestShortcutToolTip));
            ImportVisibility = Set(ImportVisibility, source.ImportVisibility, nameof(ImportVisibility));
            CanImport = Set(CanImport, source.CanImport, nameof(CanImport));
            BackupVisibility = Set(BackupVisibility, source.BackupVisibility, nameof(BackupVisibility));
            CanBackup = Set(CanBackup, source.CanBackup, nameof(CanBackup));
            ConnectionTestVisibility = Set(ConnectionTestVisibility, source.ConnectionTestVisibility, nameof(ConnectionTestVisibility));
            CanTestConnection = Set(CanTestConnection, source.CanTestConnection, nameof(CanTestConnection));
            CanOpenFolder = Set(CanOpenFolder, source.CanOpenFolder, nameof(CanOpenFolder));
            CanRemove = Set(CanRemove, source.CanRemove, nameof(CanRemove));
            RemovalToolTip = Set(RemovalToolTip, source.RemovalToolTip, nameof(RemovalToolTip));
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
            // While collapsed the card keeps the placeholder instead of the source log. For
            // example, a collapsed card that already shows the placeholder compares equal, queues
            // nothing, and ignores whatever log text the source carries.
            RecentLog = Set(RecentLog, IsDetailsExpanded ? source.RecentLog : CollapsedRecentLogText, nameof(RecentLog));
            // Source feedback is taken only when the tile shows no message of its own, so a
            // message set by MarkDirty or MarkSaved stays until ClearFeedback empties it. The
            // brush sits inside the same check so text and colour stay paired.
            if (string.IsNullOrWhiteSpace(TileFeedback))
            {
                TileFeedback = Set(TileFeedback, source.TileFeedback, nameof(TileFeedback));
                TileFeedbackBrush = Set(TileFeedbackBrush, source.TileFeedbackBrush, nameof(TileFeedbackBrush));
            }

            // The runtime error is refreshed from the source's error state before NotifyChanges,
            // so anything it queues through _changedProperties is raised in this same batch.
            UpdateRuntimeError(source._serverError.RuntimeCause, false, false);
            NotifyChanges();
        }

        /// <summary>
        /// Marks the tile as holding unsaved edits, which makes later UpdateFrom calls leave the
        /// world name, player limit, port, server name and settings list untouched. With isError
        /// the message goes through ReportActionError under the Settings kind instead of into
        /// TileFeedback, but the brush is applied either way. IsDirty is assigned directly, so no
        /// change notification is queued for it here.
        /// </summary>
        public void MarkDirty(string message, Brush brush, bool isError = false)
        {
            TileFeedbackOpacity = Set(TileFeedbackOpacity, 1D, nameof(TileFeedbackOpacity));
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
        /// Ends the dirty state so the next UpdateFrom copies incoming world values and settings
        /// again, and resolves any Settings error that MarkDirty may have reported. The message
        /// becomes the tile feedback, which keeps source feedback out until ClearFeedback runs.
        /// </summary>
        public void MarkSaved(string message, Brush brush)
        {
            TileFeedbackOpacity = Set(TileFeedbackOpacity, 1D, nameof(TileFeedbackOpacity));
            IsDirty = false;
            ResolveActionError(ServerTileActionErrorKind.Settings);
            TileFeedback = Set(TileFeedback, message, nameof(TileFeedback));
            TileFeedbackBrush = Set(TileFeedbackBrush, brush, nameof(TileFeedbackBrush));
            NotifyChanges();
        }

        /// <summary>
        /// Emptying TileFeedback lets the next UpdateFrom copy feedback from the source again.
        /// Opacity is reset to fully visible, while the brush is left as it was.
        /// </summary>
        public void ClearFeedback()
        {
            TileFeedback = Set(TileFeedback, string.Empty, nameof(TileFeedback));
            TileFeedbackOpacity = Set(TileFeedbackOpacity, 1D, nameof(TileFeedbackOpacity));
            NotifyChanges();
        }

        /// <summary>
        /// Sets the log whether or not details are expanded. If the card is collapsed, the next
        /// UpdateFrom replaces this text with the placeholder again.
        /// </summary>
        public void SetRecentLog(string text)
        {
            RecentLog = Set(RecentLog, text, nameof(RecentLog));
            NotifyChanges();
        }

        /// <summary>
        /// Collapsing swaps the log back to the placeholder right away. Expanding loads nothing by
        /// itself; log text appears only after SetRecentLog or a later UpdateFrom that finds the
        /// card expanded.
        /// </summary>
        public void SetDetailsExpanded(bool expanded)
        {
            IsDetailsExpanded = Set(IsDetailsExpanded, expanded, nameof(IsDetailsExpanded));
            if (!expanded)
            {
                RecentLog = Set(RecentLog, CollapsedRecentLogText, nameof(RecentLog));
            }

            NotifyChanges();
        }

        /// <summary>Returns the new value and records the property as changed only when it differs from the current one.</summary>
        private T Set<T>(T field, T value, string propertyName)
        {
            // Worked example: Set(5, 5, "X") returns 5 and queues nothing, while Set(5, 6, "X")
            // queues "X" and returns 6. Callers must assign the result back to the field, and the
            // queued name is raised only when NotifyChanges runs.
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return field;
            }

            _changedProperties.Add(propertyName);
            return value;
        }

        /// <summary>
        /// Returns true only when both lists have the same length and entries match position by
        /// position on every listed field. Zip pairs entries by index, so order counts: [A, B]
        /// against [B, A] returns false. The count check runs first because Zip stops at the
        /// shorter list and would otherwise treat a list as equal to a longer one that starts with
        /// the same entries.
        /// </summary>
        private static bool TileSettingsEqual(IReadOnlyList<TileSettingEntry> left, IReadOnlyList<TileSettingEntry> right)
        {
            if (left.Count != right.Count)
            {
                return false;
            }

            return left.Zip(right).All(pair =>
                pair.First.Id == pair.Second.Id &&
                pair.First.DisplayName == pair.Second.DisplayName &&
                pair.First.Value == pair.Second.Value &&
                pair.First.IsReadOnly == pair.Second.IsReadOnly &&
                pair.First.IsPassword == pair.Second.IsPassword &&
                pair.First.IsPort == pair.Second.IsPort &&
                pair.First.IsBoolean == pair.Second.IsBoolean &&
                pair.First.ToolTip == pair.Second.ToolTip &&
                pair.First.AutomationHelpText == pair.Second.AutomationHelpText);
        }

        /// <summary>
        /// Raises one PropertyChanged per queued entry, in queue order, with handlers running
        /// synchronously inside the loop. Clearing afterwards makes the next batch start empty, so
        /// names are not raised again on a later call.
        /// </summary>
        private void NotifyChanges()
        {
            foreach (var propertyName in _changedProperties)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            _changedProperties.Clear();
        }
    }

    private sealed partial record ActivityEntry(
        string Title,
        string Status,
        string Message,
        string MessageSummary,
        Visibility MessageDetailsVisibility,
        double Progress,
        Brush AccentBrush,
        string TimeLabel,
        Guid? ActivityId = null,
        DateTimeOffset? UpdatedAt = null,
        Guid? ProfileId = null,
        PeldedexActivityOperation? Operation = null,
        PeldedexActivityOrigin? Origin = null)
    {
        /// <summary>
        /// Defaults to the Message constructor argument, but an initializer can supply a longer
        /// text while Message keeps its original value.
        /// </summary>
        public string DetailsText { get; init; } = Message;

        /// <summary>
        /// The only settable member. Because the record's generated equality includes it, two
        /// entries that differ only in expansion compare as unequal.
        /// </summary>
        public bool IsDetailsExpanded { get; set; }

        /// <summary>
        /// With an id the key is the 32-digit hex form without hyphens; without one it falls back
        /// to title and message joined by a bar. Two id-less entries with the same title and
        /// message therefore share a key.
        /// </summary>
        public string ExpansionKey => ActivityId?.ToString("N") ?? Title + "|" + Message;

        /// <summary>
        /// Computed on each read from the id, profile, title, status, message and update time, so
        /// changing any of these gives a different key.
        /// </summary>
        public string AlertKey => OperationsAlertDismissalStore.ActivityKey(ActivityId, ProfileId, Title, Status, Message, UpdatedAt);

        /// <summary>
        /// Visible only for scheduled-run operations whose status the presentation rules flag as
        /// needing attention. A null Operation never equals ScheduledRun, so entries without an
        /// operation stay collapsed.
        /// </summary>
        public Visibility RunMissedScheduleVisibility =>
            Operation == PeldedexActivityOperation.ScheduledRun && OperationsCenterPresentationRules.NeedsAttention(Status)
                ? Visibility.Visible
                : Visibility.Collapsed;
    }
}
