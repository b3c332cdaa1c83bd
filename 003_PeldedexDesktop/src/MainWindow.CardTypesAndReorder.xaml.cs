/*
 * Holds the data records behind the activity feed, tile settings and server cards, together with
 * an adorner that animates a server card being dragged into a new position. It also keeps the
 * layout constants, the log-severity palette and the drag state used while reordering, plus
 * methods that rebuild the remote portal and mod update plumbing. ResetReachabilityState creates a
 * fresh portal client and the services that depend on its URL, refreshes the related UI and starts
 * background resume work. ReloadUiSurfaceAfterMoveAsync runs that reset only when a reload request
 * is pending and then reloads the servers. RefreshAfterModUpdateInstallationAsync uses that reload
 * to retry once when a refresh fails during a pending transport change.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Net;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using Peldedex.Core.Activity;
using Peldedex.Core.Configuration;
using Peldedex.Core.Discord;
using Peldedex.Core.DryRun;
using Peldedex.Core.Ipc;
using Peldedex.Core.ManagedPorts;
using Peldedex.Core.Packages;
using Peldedex.Core.PortMappings;
using Peldedex.Core.References;
using Peldedex.Core.RemotePortal;
using Peldedex.Core.Runtime;
using Microsoft.Win32;

namespace Peldedex.Desktop;
public partial class MainWindow
{
    /// <summary>
    /// One activity feed row; UpdatedAt sits outside the positional parameters, so it is optional
    /// and only set through an initializer.
    /// </summary>
    private sealed record ActivityEntry(Guid Id, Guid? ProfileId, string ProfileName, PeldedexActivityOrigin? Origin, PeldedexActivityKind Kind, string Severity, string Title, string Message, string RelativeTime, bool RequiresAttention)
    {
        /// <summary>
        /// Ordinal comparison means only the exact text "Fatal" counts; "fatal" or "FATAL" would
        /// not mark the entry fatal.
        /// </summary>
        public bool IsFatal => string.Equals(Severity, "Fatal", StringComparison.Ordinal);

        public DateTimeOffset? UpdatedAt { get; init; }
    }

    /// <summary>
    /// One setting row in the tile details view, with the cursor, status text and help text already
    /// worked out so the view can bind to them directly.
    /// </summary>
    private sealed record TileSettingEntry(string Id, string DisplayName, string Value, bool IsReadOnly, Cursor FieldCursor, string StatusText, string HelpText, bool IsPassword, PeldedexSettingKind Kind, IReadOnlyList<PeldedexSettingChoice> Choices, bool IsNetworkPort, bool IsPackageDeclared, bool ChoicesOnly)
    {
        /// <summary>
        /// True once at least one choice exists; Choices must not be null, or reading this property
        /// throws.
        /// </summary>
        public bool HasChoices => Choices.Count > 0;
    }

    /// <summary>
    /// Snapshot of one server card; the computed properties below turn State, IsLoading and the
    /// package fields into display text and button enablement.
    /// </summary>
    private sealed record ServerCardEntry(
        Guid ProfileId,
        Guid? RuntimeInstanceId,
        string Name,
        ServerState State,
        string? EndPoint,
        long? RestartCount,
        long? PlayerCount,
        bool DirectConnection,
        bool IsLoading,
        string? CurrentPackageVersion,
        string? RelativeStateChanged,
        string? RelativeStartedAt,
        string? PackageName,
        string? PackageVersion)
    {
        public bool IsOnline => State == ServerState.Online;
        public string NameToolTip => $"Open {Name}.";

        /// <summary>
        /// The endpoint is shown only while online and non-blank; a stopped server that still has
        /// an endpoint reads "Not connected".
        /// </summary>
        public string EndPointDisplay => IsOnline && !string.IsNullOrWhiteSpace(EndPoint)
            ? EndPoint!
            : "Not connected";

        public string URL => GameNetworkEndpointFormatter.GetPublicUrl(EndPoint);

        public string UpdateStatusText => CurrentPackageVersion is null
            ? "Install a verified update to set an active update marker."
            : $"Active update marker: {CurrentPackageVersion}.";


        /// <summary>
        /// Empty unless the server is stopped and a relative time is known, e.g. Stopped with "5
        /// minutes ago" gives "Stopped 5 minutes ago".
        /// </summary>
        public string StoppedTimeText => State == ServerState.Stopped && !string.IsNullOrWhiteSpace(RelativeStateChanged)
            ? $"Stopped {RelativeStateChanged}"
            : string.Empty;

        /// <summary>
        /// The pattern binds inside "is", so this reads as not loading and state neither Stopped
        /// nor FailedCritical.
        /// </summary>
        public bool CanStop => !IsLoading && State is not ServerState.Stopped and not ServerState.FailedCritical;
        /// <summary>
        /// Not loading and state is Stopped or FailedRecoverable; a FailedCritical server can
        /// neither start nor stop, leaving Restart as its only action.
        /// </summary>
        public bool CanStart => !IsLoading && State is ServerState.Stopped or ServerState.FailedRecoverable;
        public bool CanRestart => !IsLoading;
        /// <summary>
        /// Depends only on an available package version, so it stays enabled while the card is
        /// loading.
        /// </summary>
        public bool CanUpdate => PackageVersion is not null;
        /// <summary>
        /// Setup is needed when a direct connection is configured, the server is offline and the
        /// formatter gives an empty URL for the endpoint.
        /// </summary>
        public bool RequiresDirectConnectionSetup => DirectConnection && !IsOnline && URL.Length == 0;
        public Visibility PlayerInfoVisibility => State == ServerState.Online ? Visibility.Visible : Visibility.Collapsed;
        public Visibility LoadingIndicatorVisibility => IsLoading ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Keeps the two rendered TextBlocks of an info row together with their default text and the
    /// profile and column they belong to.
    /// </summary>
    private readonly record struct RenderedServerInfoRow(
        TextBlock Row,
        TextBlock Value,
        string DefaultText,
        Guid ProfileId,
        PackageInformationColumn Column);

    private readonly record struct ConstrainedImageContent(
        Uri UriSource,
        double DisplayWidth,
        double DisplayHeight);

    private readonly record struct TileLayoutModeDefinition(
        string Value,
        string Title,
        string DetailsTitle);

    /// <summary>
    /// Adorner drawn over a card during reordering: the card moves through a shared
    /// TranslateTransform while a translucent copy of it animates toward the drop slot.
    /// </summary>
    private sealed class ReorderableServerCardAdorner : Adorner
    {
        private readonly Grid _card;
        private readonly FrameworkElement _visual;
        private readonly TranslateTransform _transform;
        private double _verticalOffset;
        private double _horizontalOffset;
        /// <summary>
        /// NaN in either coordinate means there is no drop target, and the placeholder then just
        /// follows the card.
        /// </summary>
        private double _dropTargetX = double.NaN;
        private double _dropTargetY = double.NaN;
        /// <summary>
        /// Both rectangles are assigned by BuildTransferSurface in the constructor, before any
        /// layout pass or visual-child query can reach them.
        /// </summary>
        private Rectangle _transferPreview = null!;
        private Rectangle _dropTargetPlaceholder = null!;

        /// <summary>
        /// Construction changes the card itself: its background turns transparent and the given
        /// visual is moved out of the card into the preview.
        /// </summary>
        public ReorderableServerCardAdorner(Grid card, FrameworkElement visual, TranslateTransform transform, Brush highlightBrush)
            : base(card)
        {
            _card = card;
            _visual = visual;
            _transform = transform;
            BuildTransferSurface(highlightBrush);
        }

        /// <summary>
        /// Must match the two indexes GetVisualChild accepts and the two AddVisualChild calls.
        /// </summary>
        protected override int VisualChildrenCount => 2;

        public void SetVerticalOffset(double verticalOffset)
        {
            _verticalOffset = verticalOffset;
            ApplyCurrentTransform();
        }

        /// <summary>
        /// Passing NaN for either value clears the target, so the next transform puts the
        /// placeholder back on the card's own transform.
        /// </summary>
        public void SetDropTarget(double horizontalOffset, double verticalOffset)
        {
            _dropTargetX = horizontalOffset;
            _dropTargetY = verticalOffset;
            ApplyCurrentTransform();
        }

        public void SetHorizontalOffset(double horizontalOffset)
        {
            _horizontalOffset = horizontalOffset;
            ApplyCurrentTransform();
        }

        /// <summary>
        /// Index 0 is the placeholder, so it draws beneath the highlight rectangle.
        /// </summary>
        protected override Visual GetVisualChild(int index)
            => index switch
            {
                0 => _dropTargetPlaceholder,
                1 => _transferPreview,
                _ => throw new ArgumentOutOfRangeException(nameof(index))
            };

        /// <summary>
        /// Both children take the card's rendered size whatever the constraint is, so the adorner
        /// always covers the card exactly.
        /// </summary>
        protected override Size MeasureOverride(Size constraint)
        {
            _transferPreview.Measure(_card.RenderSize);
            _dropTargetPlaceholder.Measure(_card.RenderSize);
            return _card.RenderSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // Math.Max(1, ...) keeps the bounds non-empty before the card has been laid out.
            var bounds = new Rect(
                0,
                0,
                Math.Max(1, _card.RenderSize.Width),
                Math.Max(1, _card.RenderSize.Height));
            _transferPreview.Arrange(bounds);
            _dropTargetPlaceholder.Arrange(bounds);
            return finalSize;
        }

        /// <summary>
        /// The preview stacks a copy of the card background (white when none), a rectangle in the
        /// visual's foreground masked to the visual's shape, and then the visual itself.
        /// </summary>
        private void BuildTransferSurface(Brush highlightBrush)
        {
            var preview = new Grid();
            preview.Children.Add(_card.Background is null
                ? new Border { Background = Brushes.White }
                : new Border { Background = _card.Background });
            // The background is cleared only after the Border above has taken the original brush,
            // so the preview still shows it.
            _card.Background = Brushes.Transparent;
            preview.Children.Add(new Rectangle
            {
                Fill = _visual switch
                {
                    Control control => control.Foreground is null ? Brushes.Black : control.Foreground.Clone(),
                    TextBlock textBlock => textBlock.Foreground is null ? Brushes.Black : textBlock.Foreground.Clone(),
                    _ => Brushes.Black
                },
                OpacityMask = new VisualBrush(_visual)
                {
                    Stretch = Stretch.None,
                    AlignmentX = AlignmentX.Center,
                    AlignmentY = AlignmentY.Center,
                }
            });
            // A WPF element can have only one logical parent, so the visual must leave the card
            // before it is added to the preview, or Add throws.
            _card.Children.Remove(_visual);
            preview.Children.Add(_visual);

            // Freezing makes the brush unmodifiable; brushes that cannot freeze are used as they
            // are.
            if (highlightBrush.CanFreeze)
                highlightBrush.Freeze();

            _transferPreview = new Rectangle
            {
                Fill = highlightBrush,
                Opacity = 0.005,
            };

            // The placeholder paints the whole preview through a VisualBrush stretched to its
            // size, at 0.42 opacity.
            _dropTargetPlaceholder = new Rectangle
            {
                Fill = new VisualBrush(preview)
                {
                    Stretch = System.Windows.Media.Stretch.Fill,
                    AlignmentX = AlignmentX.Center,
                    AlignmentY = AlignmentY.Center,
                },
                Opacity = 0.42
            };

            // Added in the same order as GetVisualChild's indexes.
            AddVisualChild(_dropTargetPlaceholder);
            AddVisualChild(_transferPreview);
        }

        /// <summary>
        /// X follows the drop target when one is set and the drag offset otherwise, while Y always
        /// follows the drag; with a full target the placeholder is resized and slides from its last
        /// offset to the target over 220 ms.
        /// </summary>
        private void ApplyCurrentTransform()
        {
            var width = Math.Max(1, AdornedElement.RenderSize.Width);
            var height = Math.Max(1, AdornedElement.RenderSize.Height);
            // The translate from an earlier call sits at index 2 of the group built below; despite
            // their names, previousWidth and previousHeight hold its X and Y.
            var previousX = _dropTargetPlaceholder.RenderTransform is TransformGroup { Children.Count: > 2 } transformGroup
                ? transformGroup.Children[2] as TranslateTransform
                : null;
            // A plain ScaleTransform instead gives a start value from scale times size, e.g.
            // ScaleX 0.5 on width 300 gives 150.
            var previousWidth = previousX is null && _dropTargetPlaceholder.RenderTransform is ScaleTransform legacyScale
                ? legacyScale.ScaleX * width
                : previousX?.X ?? 0;
            var previousHeight = previousX is null && _dropTargetPlaceholder.RenderTransform is ScaleTransform legacyScale2
                ? legacyScale2.ScaleY * height
                : previousX?.Y ?? 0;
            // Room already used by the previous vertical offset on both sides, e.g. height 200
            // with previous Y 40 gives 120.
            var previousMandatory = previousX is null ? 0 : height - (previousHeight * 2);

            _transform.X = double.IsNaN(_dropTargetX) ? _horizontalOffset : _dropTargetX;
            _transform.Y = _verticalOffset;

            if (double.IsNaN(_dropTargetX) || double.IsNaN(_dropTargetY))
            {
                _dropTargetPlaceholder.RenderTransform = _transform;
                return;
            }

            // How far the card is wider than the adorner's own ActualWidth, never below zero.
            var horizontalInset = Math.Max(0, width - Math.Max(1, ActualWidth));
            // 15% of the card height, e.g. 30 for a 200-pixel card.
            var verticalInset = Math.Max(0, height * ServerCardDropWindowVerticalInsetRatio);
            // With height 200, inset 30 and previousMandatory 0 this is 200 - 30 - 30 = 140; with
            // previousMandatory 120 it is 50, raised to the adorner's ActualHeight if that is
            // larger.
            var renderedHeight = Math.Max(
                Math.Max(1, ActualHeight),
                height - verticalInset - Math.Max(verticalInset, previousMandatory));
            _dropTargetPlaceholder.Width = Math.Max(1, width - horizontalInset);
            _dropTargetPlaceholder.Height = renderedHeight;
            _dropTargetPlaceholder.HorizontalAlignment = HorizontalAlignment.Left;
            _dropTargetPlaceholder.VerticalAlignment = VerticalAlignment.Top;
            // X starts from the previous offset, or from half the horizontal inset when that
            // offset is zero or less; Y has no From value, so it starts from the new translate's
            // value, previousHeight.
            var animatedX = new DoubleAnimation(
                previousWidth > 0 ? previousWidth : horizontalInset / 2,
                _dropTargetX,
                TimeSpan.FromMilliseconds(220))
            {
                EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.035 },
                FillBehavior = FillBehavior.HoldEnd,
            };
            var animatedY = new DoubleAnimation(
                _dropTargetY,
                TimeSpan.FromMilliseconds(220))
            {
                EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.035 },
                FillBehavior = FillBehavior.HoldEnd,
            };
            // Order matters: both scales come first, so the translate offsets are not scaled, and
            // the translate must stay third because the next call looks for it at index 2.
            var transform = new TransformGroup();
            transform.Children.Add(new ScaleTransform { ScaleX = 0.6, ScaleY = 0.6 });
            transform.Children.Add(new ScaleTransform { ScaleX = _dropTargetPlaceholder.Width / width, ScaleY = renderedHeight / height });
            transform.Children.Add(new TranslateTransform(previousWidth, previousHeight));
            _dropTargetPlaceholder.RenderTransform = transform;
            // SnapshotAndReplace takes over from any animation still running on that property, so
            // a quick change of target does not jump.
            transform.Children[2].BeginAnimation(TranslateTransform.XProperty, animatedX, HandoffBehavior.SnapshotAndReplace);
            transform.Children[2].BeginAnimation(TranslateTransform.YProperty, animatedY, HandoffBehavior.SnapshotAndReplace);
        }
    }

    /// <summary>
    /// Everything the server management view needs for one profile; the trailing parameters default
    /// to unknown readiness and an inactive external check.
    /// </summary>
    private sealed record ServerManagementData(
        Dictionary<string, EditableServerSetting> Settings,
        string RuntimeDirectory,
        ExternalPortTestResult LocalTest,
        ExternalPortTestResult LocalContinuousTest,
        ExternalPortTestResult ExternalTest,
        string Version,
        PeldedexGameConfiguration? SelectCandidateGame,
        string LogDirectory,
        string GameAllocation,
        string PeldedexAllocation,
        string UserInterfaceAllocation,
        bool IsImportedPackage,
        bool? DirectConnectionReady = null,
        DirectConnectionReadinessPhase ExternalCheckPhase = DirectConnectionReadinessPhase.Inactive,
        bool LocalFirewallUnverified = false);

    private enum ServerCardRuntimeScope
    {
        CurrentSession,
        AllSessions
    }

    /// <summary>
    /// Every enum value in ascending order, computed once for the type.
    /// </summary>
    private static readonly PackageInformationColumn[] AllPackageInformationColumns = Enum
        .GetValues<PackageInformationColumn>()
        .Order()
        .ToArray();


    private readonly record struct CachedPackageInformation(
        Guid PackageId,
        PackageInformationColumn Column,
        string Value);

    private readonly record struct CachedPackageDisplayImage(
        Uri CacheUri,
        Guid PackageId,
        PackageVisualVariant Variant,
        string RoleName);

    private readonly record struct PortiqPackageSelectorRow(
        string Value,
        string Name,
        string DownloadCountText,
        string FavoriteCountText,
        string Description);

    private readonly record struct PortiqSaveTargetRow(
        Guid ProfileId,
        string DisplayName,
        string IdentityText,
        bool CanReplace);

    private const double ServerCardHorizontalMargin = 6;
    private const double ServerCardVerticalMargin = 3;
    private const double ServerCardDropWindowVerticalInsetRatio = 0.15;
    private const double DefaultServerCardColumnWidth = 299;
    private const double TileWorkspaceHorizontalMargin = 24;
    private const double DefaultTileWorkspaceWidth = 900;
    private const double TileDetailsWidth = 600;
    /// <summary>
    /// 600 - 52 = 548.
    /// </summary>
    private const double TileSettingRowWidth = TileDetailsWidth - 52;
    private const int FirstLoadServerSettlePollCount = 180;
    private readonly record struct LogSeverityPreference(string Key, string Label, Color Color);
    /// <summary>
    /// Static, so a single ProgressBar is shared by every MainWindow instance.
    /// </summary>
    private static readonly ProgressBar CompletedProgressSentinel = new();
    /// <summary>
    /// Holds only the default layout mode right now.
    /// </summary>
    private static readonly TileLayoutModeDefinition[] TileLayoutModes =
    [
        new(
            TileLayout.DefaultMode,
            "Standard",
            "Player activity, community reach, and runtime pressure."),


    ];
    /// <summary>
    /// Listed from most to least severe, each key paired with its label and indicator colour.
    /// </summary>
    private static readonly LogSeverityPreference[] LogSeverityPreferences =
    [
        new(LogViewerPreferences.FatalSeverity, "Fatal", AccessibleIndicatorColor.FromRgb(0xB9, 0x1C, 0x1C)),
        new(LogViewerPreferences.ErrorSeverity, "Error", AccessibleIndicatorColor.FromRgb(0xD9, 0x3A, 0x3A)),
        new(LogViewerPreferences.WarningSeverity, "Warning", AccessibleIndicatorColor.FromRgb(0xD9, 0x8F, 0x1B)),
        new(LogViewerPreferences.InformationSeverity, "Information", AccessibleIndicatorColor.FromRgb(0x2E, 0x8A, 0x55)),
        new(LogViewerPreferences.DebugSeverity, "Debug", AccessibleIndicatorColor.FromRgb(0x5F, 0x52, 0xC5)),
        new(LogViewerPreferences.VerboseSeverity, "Verbose", AccessibleIndicatorColor.FromRgb(0x44, 0x49, 0x53)),
    ];

    /// <summary>
    /// Drag state for card reordering; the drop target coordinates use NaN for no target, matching
    /// the adorner's rule.
    /// </summary>
    private FrameworkElement? _reorderDragElement;
    private Grid? _reorderDragPreview;
    private ReorderableServerCardAdorner? _reorderDragAdorner;
    private AdornerLayer? _reorderDragAdornerLayer;
    private Point _reorderDragStartPoint;
    private Point _reorderDragPreviewStartPoint;
    private double _reorderDragVerticalOffset;
    private double _reorderDragHorizontalOffset;
    private double _reorderDropTargetX = double.NaN;
    private double _reorderDropTargetY = double.NaN;
    private bool _reorderDragging;
    private int _reorderDragCommitStage;
    private ReachabilityFailure? _uiSurfaceReloadRequest;
    private ReachabilityFailure? _visibleUiSurfaceReloadRequest;
    private DateTimeOffset? _ecoscentralUpdateIgnoredCommitted;
    private RuntimeServerView _ecoscentralRuntimeFact = default!;
    private UpdateResult? _ecoscentralInstalledTransaction;

    /// <summary>
    /// Rebuilds the portal client from the configured URL, then the mod update client and
    /// enablement gateway that depend on it, refreshes the portal UI and inventory, and starts
    /// three background tasks without awaiting them.
    /// </summary>
    private void ResetReachabilityState()
    {
        _ecoscentralInstalledTransaction = null;

        var configuredPortalUrl = SettingsViewModel.DefaultRemotePortalUrl;
        // Only a missing settings directory or file falls back to the default URL; any other error
        // propagates to the caller.
        try
        {
            configuredPortalUrl = _core.Configurations.GetApplicationSettings().RemotePortalUrl
                ?? SettingsViewModel.DefaultRemotePortalUrl;
        }
        catch (DirectoryNotFoundException)
        {
        }
        catch (FileNotFoundException)
        {
        }

        // Each reset creates a new HttpClient from the current network settings.
        _portalClient = new RemotePortalClient(
            _networkSettings.CreateHttpClient(),
            configuredPortalUrl
        );
        // Shows the client's own PortalUrl rather than the raw configured value.
        RemotePortalUrlText.Text = _portalClient.PortalUrl;
        PortalReachabilityStatusIcon.Candidates = ReachabilityIconAtlas.Candidates(
            ReachabilityTarget.Portal,
            PortalCheckingReachabilityKind,
            _connectionState,
            _networkSettings.ReachabilityIconResource
        );
        IModUpdateClient modUpdateClient = new ModUpdateClient(
            _networkSettings.CreateHttpClient(),
            _portalClient.PortalUrl
        );
        _modEnablementGateway = new ModEnablementGateway(
            _core.Mods,
            modUpdateClient,
            _coreRuntime.PackageCommandService);
        ExecuteAttentionalUiOperation(() =>
        {
            RenderInstalledGameInventory();
        }, "reset game configuration state");
        // The data router endpoint is read from the new client, so it matches the URL just
        // applied.
        _dataRouterEndpoint = _portalClient.GetDataRouterSeed();

        // The tasks are discarded, so their failures are not observed here.
        _ = LoadReleaseDescriptorAsync();
        _ = ResumeOptionalUpdateInstallationAsync();
        _ = ResumeModUpdateInstallationAsync();

    }

    /// <summary>
    /// Reports just the exception type name and message, leaving out the stack trace.
    /// </summary>
    private static object GetReferenceDiagnostic(Exception error)
        => new { name = error.GetType().Name, message = error.Message };

    /// <summary>
    /// Does nothing without a pending request; the request is cleared before the reset, so a later
    /// call returns at once unless a new request has been set.
    /// </summary>
    private Task ReloadUiSurfaceAfterMoveAsync(bool settledAfterConfirmation)
    {
        if (_uiSurfaceReloadRequest is null)
            return Task.CompletedTask;

        _uiSurfaceReloadRequest = null;
        ResetReachabilityState();
        SetInitialLoadMode(loading: true);
        // The flag picks the message and is also passed on as the last argument.
        SetFeedback(
            settledAfterConfirmation
                ? "Connection confirmed. Reloading the background worker."
                : "Background reconnection is still bleeding. Reloading its generation.",
            FeedbackKind.Info,
            "Peldedex is reloading the background worker after an attempted transport transition.",
            null,
            settledAfterConfirmation
        );
        return LoadServersAsync();
    }

    /// <summary>
    /// Refreshes the main view first and then the portal page; a failure in either drops straight
    /// to the handlers below.
    /// </summary>
    private async Task RefreshAfterModUpdateInstallationAsync()
    {
        try
        {
            await RefreshAsync();
            await _portalPage.LoadAsync(false);
        }
        catch (Exception ex) when (_uiSurfaceReloadRequest is not null && _connectionState.IsConnecting
            && IsReachableOperationFailure(ex, ReachabilityTarget.LocalService, null))
        {
            // Reached only while a reload is pending, a connection is in progress and the local
            // service is unreachable. The reload clears the pending request, so a failure in the
            // retry goes to the general handler unless a new request has arrived.
            try
            {
                await ReloadUiSurfaceAfterMoveAsync(false);
                await RefreshAfterModUpdateInstallationAsync();
            }
            catch (Exception reloadError)
            {
                // A failure of the reload or the retry is reported under the same label as the
                // first attempt.
                HandleUnexpectedUiFailure("refresh mod update state", reloadError);
            }
        }
        catch (Exception error)
        {
            HandleUnexpectedUiFailure("refresh mod update state", error);
        }
    }

}
