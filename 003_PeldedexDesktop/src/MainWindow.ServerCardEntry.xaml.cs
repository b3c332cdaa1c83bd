/*
 * Holds the display state of one server tile as bindable properties and raises PropertyChanged for
 * them. Most properties are plain auto-properties that callers assign directly. Two paths raise
 * events immediately: the DirectConnectPort setter and SetShortcutNumber. The reporting methods
 * (feedback, runtime and action errors, external port tests, installation fading) assign through
 * Set with each property's name and finish with one NotifyChanges call. Error text and next-step
 * hints come from a private ServerTileErrorState and are copied into read-only properties after
 * every change to it.
 */
using System.Collections.Concurrent;
using System.Buffers;
using System.Buffers.Binary;
using System.ComponentModel;
using System.Security.Cryptography;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Peldedex.Core.Windows;
using Peldedex.Core.Administration;
using Peldedex.Core.Events;
using Peldedex.Core.Firewall;
using Peldedex.Core.Locale;
using Peldedex.Core.Ipc;
using Peldedex.Core.Games;
using Peldedex.Core.Monitoring;
using Peldedex.Core.Packages;
using Peldedex.Core.ProductInstance;
using Peldedex.Core.Profiles;
using Peldedex.Core.Runtime;
using PeldedexAppRuntime = Peldedex.Core.Runtime.PeldedexRuntime;
using Peldedex.Core.Security;
using FileShare = Peldedex.Core.Security.FileShare;
using WindowsRuntimeDetector = Peldedex.Core.Runtime.WindowsRuntimeDetector;
using WpfBrush = System.Windows.Media.Brush;
using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfSlider = System.Windows.Controls.Slider;
using WpfListBox = System.Windows.Controls.ListBox;
using WpfPasswordBox = System.Windows.Controls.PasswordBox;
using WpfTextBox = System.Windows.Controls.TextBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;

namespace Peldedex.Desktop;

public partial class MainWindow : Window
{
    private sealed partial class ServerCardEntry : INotifyPropertyChanged
    {
        /// <summary>
        /// Ordinal comparison means names differing only in case are distinct entries, and adding
        /// the same string twice keeps a single entry.
        /// </summary>
        private readonly HashSet<string> _changedProperties = new(StringComparer.Ordinal);

        /// <summary>
        /// The profile id is fixed for the entry's lifetime, so PopOutKey and any lookup keyed on
        /// it stay stable.
        /// </summary>
        public ServerCardEntry(Guid profileId)
        {
            ProfileId = profileId;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public Guid ProfileId { get; }

        /// <summary>
        /// Auto-properties like this one raise nothing in their setters, so a binding sees a new
        /// value only after a PropertyChanged event naming it is raised.
        /// </summary>
        public string DisplayName { get; set; } = string.Empty;

        public string PackageName { get; set; } = string.Empty;

        public int ShortcutNumber => _shortcutNumber;

        /// <summary>
        /// This and the other shortcut tooltips are rebuilt from _shortcutNumber on every read.
        /// They reach bindings only through the events raised in SetShortcutNumber.
        /// </summary>
        public string StartShortcutToolTip =>
            $"Starts this server through Peldedex's authoritative local engine. Shortcut: Ctrl+|, then {_shortcutNumber} to start or stop this visible tile.";

        public string StopShortcutToolTip =>
            $"Stops this server through Peldedex's authoritative local engine. Shortcut: Ctrl+|, then {_shortcutNumber} to start or stop this visible tile.";

        /// <summary>
        /// The text combines FirewallToolTip with the shortcut number, reading both at the moment
        /// the binding asks.
        /// </summary>
        public string FirewallShortcutToolTip =>
            $"{FirewallToolTip} Shortcut: Ctrl+|, then F{_shortcutNumber} to open or close Windows Firewall access for this visible tile.";

        public string ExternalPortTestShortcutToolTip =>
            $"{ExternalPortTestToolTip} Shortcut: Ctrl+|, then T, then {_shortcutNumber} to test this visible tile's external ports.";

        public IReadOnlyList<GameLibraryRequirement> Prerequisites { get; set; } =
            Array.Empty<GameLibraryRequirement>();

        public string? ArtworkPngBase64 { get; set; }

        public ImageSource? Artwork
        {
            get
            {
                // Decoding runs only when the Base64 text differs from the text decoded last time,
                // compared by string value. Repeated reads with unchanged text return the cached
                // image without decoding the PNG again.
                if (_decodedArtworkBase64 != ArtworkPngBase64)
                {
                    // The source text is recorded before decoding, so a decode that yields null is
                    // cached the same way and is not retried until the text changes.
                    _decodedArtworkBase64 = ArtworkPngBase64;
                    _artwork = PackageArtworkImage.Decode(ArtworkPngBase64);
                }

                return _artwork;
            }
        }

        public ServerState State { get; set; }

        public string StateLabel { get; set; } = string.Empty;

        public string DesiredLabel { get; set; } = string.Empty;

        /// <summary>
        /// Brushes.Gray and the other Brushes members are shared frozen instances, so these
        /// defaults are safe to hand to several tiles at once.
        /// </summary>
        public Brush StatusBrush { get; set; } = Brushes.Gray;

        public string ReadinessLabel { get; set; } = "Not running";

        public string ReadinessDetail { get; set; } = "The server is not running.";

        public Brush ReadinessBrush { get; set; } = Brushes.Gray;

        public string HealthLabel { get; set; } = "Stopped";

        public string HealthSummary { get; set; } = "The server is not running.";

        public Brush HealthBrush { get; set; } = Brushes.Gray;

        public IReadOnlyList<HealthSignalEntry> HealthSignals { get; set; } =
            Array.Empty<HealthSignalEntry>();

        public Visibility InstallationStatusVisibility { get; set; } = Visibility.Collapsed;

        public string InstallationStatusMessage { get; set; } = string.Empty;

        public double InstallationFeedbackOpacity { get; set; } = 1d;

        public string InstallationStatusHeading { get; set; } = string.Empty;

        public Brush InstallationFeedbackBrush { get; set; } = Brushes.Gray;

        public Brush InstallationFeedbackBackground { get; set; } = Brushes.Transparent;

        public Visibility InstallationProgressVisibility { get; set; } = Visibility.Collapsed;

        public bool InstallationProgressIsIndeterminate { get; set; }

        public double InstallationProgressValue { get; set; }

        public Visibility InstallationNetworkGraphVisibility { get; set; } = Visibility.Collapsed;

        public string InstallationNetworkSummary { get; set; } = string.Empty;

        public IReadOnlyList<InstallationNetworkGraphBar> InstallationNetworkGraph { get; set; } =
            Array.Empty<InstallationNetworkGraphBar>();

        /// <summary>
        /// Unlike the shared defaults, each entry creates its own accent brush instance.
        /// </summary>
        public Brush PackageAccentBrush { get; set; } =
            new SolidColorBrush(Color.FromRgb(130, 146, 173));

        public string PackageColorToolTip { get; set; } = string.Empty;

        public string PackageColorAutomationName { get; set; } = string.Empty;

        public string TileAutomationName { get; set; } = string.Empty;

        public string WorldName { get; set; } = string.Empty;

        /// <summary>
        /// Visibility properties with no initializer start as Visibility.Visible, the enum's zero
        /// value. The same holds for the install, open-ports, import, backup and connection-test
        /// visibility properties.
        /// </summary>
        public Visibility CoreKeeperVisibility { get; set; }

        public Visibility WindRoseVisibility { get; set; }

        public string MaximumPlayers { get; set; } = string.Empty;

        private string _directConnectPort = string.Empty;
        public string DirectConnectPort
        {
            get => _directConnectPort;
            set
            {
                // An ordinal-equal value returns early, so rebinding the same text raises no
                // events.
                if (string.Equals(_directConnectPort, value, StringComparison.Ordinal))
                {
                    return;
                }

                _directConnectPort = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DirectConnectPort)));
                // CanCopyDirectConnectPort is computed from this field, so it must be announced as
                // well or a copy button bound to it keeps its old enabled state.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanCopyDirectConnectPort)));
            }
        }

        /// <summary>
        /// Only the success of the parse matters here; the extracted port value is discarded.
        /// </summary>
        public bool CanCopyDirectConnectPort =>
            NativePresentationRules.TryGetPortCopyValue(DirectConnectPort, out _);

        public string WindRoseServerName { get; set; } = string.Empty;

        public Cursor SettingsCursor { get; set; } = Cursors.No;

        public string SettingsToolTip { get; set; } = string.Empty;

        public bool SettingsReadOnly { get; set; }

        public IReadOnlyList<TileSettingEntry> Settings { get; set; } =
            Array.Empty<TileSettingEntry>();

        public string PlayersValue { get; set; } = "—";

        public string ActivePlayerNamesValue { get; set; } = string.Empty;

        public Visibility ActivePlayerNamesVisibility { get; set; } = Visibility.Collapsed;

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

        public string InstallActionText { get; set; } = string.Empty;

        public Visibility InstallVisibility { get; set; }

        public Visibility PauseInstallVisibility { get; set; } = Visibility.Collapsed;

        public bool CanPauseInstall { get; set; }

        public bool CanInstall { get; set; }

        public bool CanUpdate { get; set; }

        public string InstallToolTip { get; set; } = string.Empty;

        public bool CanUpdateAdapterPackage { get; set; }

        public string AdapterPackageUpdateActionText { get; set; } = "Check for updates";

        public string AdapterPackageUpdateToolTip { get; set; } = string.Empty;

        public string PackageUpdateNotice { get; set; } = string.Empty;

        public string SteamUpdateNotice { get; set; } = string.Empty;

        public string SteamUpdateAlertKey { get; set; } = string.Empty;

        public bool SteamUpdateAvailable { get; set; }

        public Visibility SteamUpdateAvailableVisibility { get; set; } = Visibility.Collapsed;

        public string UpdateGameToolTip { get; set; } =
            "Creates a backup, stops this server when necessary, updates and validates the installed game through its update provider, then restarts it when it was previously running.";

        /// <summary>
        /// Formats the id with hyphens, for example "server-" followed by the 36-character
        /// 8-4-4-4-12 form of the Guid.
        /// </summary>
        public string PopOutKey => $"server-{ProfileId:D}";

        public Cursor ReorderCursor { get; set; } = Cursors.SizeAll;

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

        /// <summary>
        /// These two timestamps are written only by ReportExternalPortTest and raise no change
        /// events of their own.
        /// </summary>
        public DateTimeOffset? ExternalPortTestStartedAtUtc { get; private set; }

        public DateTimeOffset? ExternalPortTestCompletedAtUtc { get; private set; }

        public Visibility OpenPortsVisibility { get; set; }

        public bool CanOpenPorts { get; set; }

        public string FirewallActionText { get; set; } = string.Empty;

        public Brush FirewallStatusBrush { get; set; } = Brushes.Gray;

        public string FirewallToolTip { get; set; } = string.Empty;

        public Visibility ImportVisibility { get; set; }

        public bool CanImport { get; set; }

        public Visibility BackupVisibility { get; set; }

        public bool CanBackup { get; set; }

        public Visibility ConnectionTestVisibility { get; set; }

        public bool CanTestConnection { get; set; }

        public bool CanOpenFolder { get; set; }

        public bool CanRemove { get; set; }

        public string RemovalToolTip { get; set; } =
            "Permanent removal is unavailable until Peldedex Service verifies this server's removal support.";

        public string PackageVersion { get; set; } = "—";

        public string UpdateProvider { get; set; } = "—";

        public string SteamApp { get; set; } = "—";

        public string InstalledSize { get; set; } = "Unavailable";

        public string GameVersion { get; set; } = "—";

        public string LastUpdateCheck { get; set; } = "—";

        public string Maintenance { get; set; } = "—";

        public string ExecutablePath { get; set; } = string.Empty;

        public string DataPath { get; set; } = string.Empty;

        public string LogTitle { get; set; } = string.Empty;

        public string RecentLog { get; set; } =
            "Open Details to load the recent log.";

        /// <summary>
        /// The viewport state object is created once per entry and never replaced, so the log view
        /// keeps one instance across refreshes.
        /// </summary>
        public NativeLogViewportState LogViewport { get; } = new();

        public bool IsDetailsExpanded { get; set; }

        public string TileFeedback { get; set; } = string.Empty;

        public Brush TileFeedbackBrush { get; set; } = Brushes.LightGray;

        public double TileFeedbackOpacity { get; set; } = 1d;

        public double ExternalPortTestProgressOpacity { get; set; } = 1d;

        public bool IsDirty { get; private set; }

        private readonly ServerTileErrorState _serverError = new();

        public Visibility ServerErrorVisibility { get; private set; } = Visibility.Collapsed;

        public string ServerErrorMessage { get; private set; } = string.Empty;

        public string ServerErrorNextStep { get; private set; } = string.Empty;

        public void ReportFeedback(string message, Brush brush)
        {
            // Opacity is reset to full before the message changes, so new feedback is fully
            // visible even if earlier feedback had been faded by UpdateExternalPortTestFeedback.
            TileFeedbackOpacity = Set(TileFeedbackOpacity, 1d, nameof(TileFeedbackOpacity));
            TileFeedback = Set(TileFeedback, message, nameof(TileFeedback));
            TileFeedbackBrush = Set(TileFeedbackBrush, brush, nameof(TileFeedbackBrush));
            NotifyChanges();
        }

        public void UpdateRuntimeError(string cause, bool isErrorState = false, bool lifecycleSucceeded = false)
        {
            // isErrorState and lifecycleSucceeded default to false, so a caller that passes only a
            // cause gets the plain runtime-cause behaviour of the error state.
            _serverError.UpdateRuntimeCause(cause, isErrorState, lifecycleSucceeded);
            RefreshServerErrorPresentation();
        }

        public void ReportActionError(string cause, ServerTileActionErrorKind kind)
        {
            _serverError.ReportActionError(cause, kind);
            // Clears plain tile feedback so it does not appear next to the action error. The
            // NotifyChanges at the end of the refresh below covers this assignment too.
            TileFeedback = Set(TileFeedback, string.Empty, nameof(TileFeedback));
            RefreshServerErrorPresentation();
        }

        public void ResolveActionError(ServerTileActionErrorKind kind)
        {
            // Only the error of the given kind is cleared in the error state. Whatever message it
            // still holds for other kinds is shown after the refresh.
            _serverError.ResolveActionError(kind);
            RefreshServerErrorPresentation();
        }

        private void RefreshServerErrorPresentation()
        {
            // The message is copied first because the visibility below is computed from the new
            // ServerErrorMessage. A null or empty message collapses the error area.
            ServerErrorMessage = Set(ServerErrorMessage, _serverError.Message, nameof(ServerErrorMessage));
            ServerErrorVisibility = Set(
                ServerErrorVisibility,
                string.IsNullOrEmpty(ServerErrorMessage) ? Visibility.Collapsed : Visibility.Visible,
                nameof(ServerErrorVisibility));
            // The next-step hint is copied separately, so it can change while the message text
            // stays the same.
            ServerErrorNextStep = Set(ServerErrorNextStep, _serverError.NextStep, nameof(ServerErrorNextStep));
            NotifyChanges();
        }

        public void SetShortcutNumber(int shortcutNumber)
        {
            // Repeating the same number raises nothing, which keeps re-numbering passes cheap when
            // tile order is unchanged.
            if (_shortcutNumber == shortcutNumber)
            {
                return;
            }

            _shortcutNumber = shortcutNumber;
            // Besides ShortcutNumber, every tooltip built from _shortcutNumber is announced. If
            // one of these events were left out, that tooltip would keep showing the old number.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShortcutNumber)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StartShortcutToolTip)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StopShortcutToolTip)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FirewallShortcutToolTip)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ExternalPortTestShortcutToolTip)));
        }

        public void ReportExternalPortTest(
            NativeExternalPortTestProgressPresentation presentation,
            Brush brush)
        {
            var now = DateTimeOffset.UtcNow;

            // An indeterminate presentation marks a test that has just started. It records a fresh
            // start time and clears any completion time left from a previous run.
            if (presentation.IsIndeterminate)
            {
                ExternalPortTestStartedAtUtc = now;
                ExternalPortTestCompletedAtUtc = null;
            }
            else
            {
                // A determinate presentation keeps the recorded start time and stamps completion
                // now. For example, a start at T followed by a determinate report at T+5s leaves
                // start T and completion T+5s. With no recorded start, both become the same
                // instant, giving a zero duration.
                var expectedStart = ExternalPortTestStartedAtUtc ?? now;
                ExternalPortTestStartedAtUtc ??= expectedStart;
                ExternalPortTestCompletedAtUtc = now;
            }

            // Opacity and visibility are forced back to full and Visible, so a progress panel
            // faded or collapsed after an earlier successful test appears again for this one.
            ExternalPortTestProgressOpacity = Set(
                ExternalPortTestProgressOpacity,
                1d,
                nameof(ExternalPortTestProgressOpacity));
            ExternalPortTestProgressVisibility = Set(
                ExternalPortTestProgressVisibility,
                Visibility.Visible,
                nameof(ExternalPortTestProgressVisibility));
            ExternalPortTestProgressTitle = Set(
                ExternalPortTestProgressTitle,
                presentation.Title,
                nameof(ExternalPortTestProgressTitle));
            ExternalPortTestProgressDetail = Set(
                ExternalPortTestProgressDetail,
                presentation.Detail,
                nameof(ExternalPortTestProgressDetail));
            ExternalPortTestProgressIsIndeterminate = Set(
                ExternalPortTestProgressIsIndeterminate,
                presentation.IsIndeterminate,
                nameof(ExternalPortTestProgressIsIndeterminate));
            ExternalPortTestProgressValue = Set(
                ExternalPortTestProgressValue,
                presentation.ProgressValue,
                nameof(ExternalPortTestProgressValue));
            ExternalPortTestProgressBrush = Set(
                ExternalPortTestProgressBrush,
                brush,
                nameof(ExternalPortTestProgressBrush));
            NotifyChanges();
        }

        public void UpdateSuccessfulInstallationFeedback(
            SuccessfulInstallationFeedback feedback,
            bool hasNetworkFeedback)
        {
            // The status banner is shown only when the feedback is visible and a message exists.
            // For example, IsVisible true with an empty InstallationStatusMessage still collapses
            // the banner.
            InstallationStatusVisibility = Set(
                InstallationStatusVisibility,
                feedback.IsVisible && !string.IsNullOrEmpty(InstallationStatusMessage)
                    ? Visibility.Visible
                    : Visibility.Collapsed,
                nameof(InstallationStatusVisibility));

            // The network graph follows the same visibility flag but also needs the caller to
            // report network data through hasNetworkFeedback.
            InstallationNetworkGraphVisibility = Set(
                InstallationNetworkGraphVisibility,
                feedback.IsVisible && hasNetworkFeedback
                    ? Visibility.Visible
                    : Visibility.Collapsed,
                nameof(InstallationNetworkGraphVisibility));

            // Opacity is copied on every call, so repeated calls with falling values fade both the
            // banner and the graph together.
            InstallationFeedbackOpacity = Set(
                InstallationFeedbackOpacity,
                feedback.Opacity,
                nameof(InstallationFeedbackOpacity));

            NotifyChanges();
        }

        public void UpdateExternalPortTestFeedback(SuccessfulInstallationFeedback feedback)
        {
            // Only a successful completion fades the external port test panel. Any other result
            // leaves it exactly as ReportExternalPortTest set it.
            if (!feedback.IsSuccessfulCompletion)
            {
                return;
            }

            ExternalPortTestProgressVisibility = Set(
                ExternalPortTestProgressVisibility,
                feedback.IsVisible ? Visibility.Visible : Visibility.Collapsed,
                nameof(ExternalPortTestProgressVisibility));
            ExternalPortTestProgressOpacity = Set(
                ExternalPortTestProgressOpacity,
                feedback.Opacity,
                nameof(ExternalPortTestProgressOpacity));

            // Tile feedback is faded alongside the panel only when it shows the same text as the
            // test detail. Feedback from a different action keeps its own opacity.
            if (string.Equals(
                TileFeedback,
                ExternalPortTestProgressDetail,
                StringComparison.Ordinal))
            {
                TileFeedbackOpacity = Set(
                    TileFeedbackOpacity,
                    feedback.Opacity,
                    nameof(TileFeedbackOpacity));

                // Once the fade reaches the invisible state, the matching tile feedback is cleared
                // instead of staying behind at zero opacity.
                if (!feedback.IsVisible)
                {
                    ClearFeedback();
                }
            }

            // A single NotifyChanges covers every property assigned through Set above, including
            // those on the early-cleared feedback path.
            NotifyChanges();
        }
    }
}
