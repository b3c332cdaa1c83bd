/*
 * Declares the contracts the desktop UI's parts use to reach each other, with no behaviour of
 * their own: views that render host schedule and managed-ports status, the host that game-server
 * pages call back into, the updater handoff, and a shell that exposes the service client, paths,
 * user feedback and dialogs. The enums name progress slots, dashboard pages, badge and port tones,
 * and dialog kinds and choices.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Peldedex.Core.Ipc;
using Peldedex.Core.Paths;
using Peldedex.Core.ManagedPorts;
using Peldedex.Core.Power;

namespace Peldedex.Desktop;

internal interface IHostScheduleView
{
    void Render(HostPowerStatus status);

    void RenderUnavailable(string message);

    void ShowScheduleValidation(string text, bool failed);

    /// <summary>
    /// Each host-schedule progress display has its own slot, so several operations can show
    /// progress side by side.
    /// </summary>
    void ShowProgress(HostScheduleProgressSlot slot, OperationProgressView view);

    void DisableRunMissedSchedule();
}

internal interface IGameServersHost : IServerPageHost
{
    IReadOnlyList<ActivityEntry> Activities { get; }

    ManagedPortsStatus ManagedPortsStatus { get; }

    Brush FindBrush(string key);

    /// <summary>
    /// The external port test status is looked up per server profile id.
    /// </summary>
    ServerExternalPortTestStatus GetExternalPortTestStatus(Guid profileId);

    Task RefreshRemotePortalAsync();

    void ShowTileRecentLog(ServerCardViewModel tile, string text);

    string LanIpAddress { get; }

    string ExternalIpAddress { get; }

    void ShowCopyConfirmation(string message);

    void SetCompletionFeedbackPending(bool pending);

    IUpdateAllView UpdateAllView { get; }

    Task<PortalUpdateOutcome> InstallConfirmedPortalUpdateAsync();

    void RebuildOperationsCenter();
}

internal interface IManagedPortsView
{
    bool ManagementEnabled { get; }

    string RouterAddress { get; }

    string RouterUserName { get; }

    string RouterPassword { get; }

    void ClearPassword();

    void Render(ManagedPortsStatus status);

    void ShowCheckProgress(OperationProgressView view);

    void ShowStatusText(string text);

    void UpdateEditorControls();

    void ApplyHostReservationChange();

    void ShowHostReservationProgress(OperationProgressView view);

    void RenderHostReservation(ManagedPortsStatus status);
}

internal interface IPeldedexUpdateHandoff
{
    void StartUpdater(ProcessStartInfo startInfo, string failure);

    /// <summary>
    /// The shutdown is given the servers still running at the moment the updater takes over.
    /// </summary>
    Task CompleteHandoffShutdownAsync(IReadOnlyList<ServerListItem> runningServers);
}

internal interface IDesktopShell
{
    PeldedexServiceClient Client { get; }

    PeldedexPaths Paths { get; }

    bool ServiceOnline { get; }

    bool IsBusy { get; }

    /// <summary>
    /// This lets callers tell a shutdown that is already under way apart from a normal idle state.
    /// </summary>
    bool ShutdownRequested { get; }

    /// <summary>
    /// showDialog: false keeps the message on the status line without its pop-up toast;
    /// announceAssertive: false lets screen readers announce it politely, after current speech.
    /// </summary>
    void Feedback(string message, FeedbackKind kind = FeedbackKind.Info, bool addToActivity = false,
        bool showDialog = true, bool announceAssertive = true);

    Task RunUiOperationAsync(Func<Task> action);

    /// <summary>
    /// Returns true only for the primary choice. With no arguments, the dialog shows "Continue" and
    /// "Cancel" as a Warning and focuses the primary button.
    /// </summary>
    bool Confirm(
        string title,
        string heading,
        string message,
        string primaryText = "Continue",
        string cancelText = "Cancel",
        DsmDialogKind kind = DsmDialogKind.Warning,
        bool defaultToCancel = false,
        bool closeAfterConfirm = true);

    void ShowMessage(string title, string heading, string message, DsmDialogKind kind = DsmDialogKind.Info);

    /// <summary>
    /// The nullable result follows the shape of the WPF Window.ShowDialog result.
    /// </summary>
    bool? ShowDialog(Window dialog);
}

/// <summary>
/// Unavailable is the zero member, so a default value of this enum reads as no known size source.
/// </summary>
internal enum GamePackageSizeSource
{
    Unavailable,
    ReviewedMinimum,
    SteamAppManifest,
    InstalledDirectory
}

internal enum HostScheduleProgressSlot
{
    AllDay,
    Schedule,
    ScheduleOverride,
    SleepTimeout
}

internal enum DashboardPage
{
    Activity,
    Network,
    Host,
    Settings
}

internal enum DiscordBadgeTone
{
    Connected,
    Unavailable,
    NotConfigured,
    Warning
}


internal enum ExternalPortTone
{
    Good,
    Bad,
    Warning,
    Accent,
    Muted
}

/// <summary>
/// Info is the zero member. Confirm defaults to Warning instead, and the rollback confirmation asks
/// for Danger.
/// </summary>
internal enum DsmDialogKind
{
    Info,
    Warning,
    Danger
}

/// <summary>
/// Cancel is the zero member, so an unset choice counts as cancelling.
/// </summary>
internal enum DsmDialogChoice
{
    Cancel,
    Primary,
    Secondary
}
