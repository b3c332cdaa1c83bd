/*
 * Connects the desktop update and rollback controls to the service pipe client and to the updater
 * handoff. A check sends CheckForPeldedexUpdate, and ShowCheckResult turns the reply into status
 * text, a brush key, the check button label and an optional pending update. Pressing the button
 * again while an applicable update is pending checks again and, if the fresh result still
 * qualifies, InstallAsync asks the service to prepare the package and starts the updater with
 * --apply. Rollback reads the newest retained folder found by RefreshRollbackAvailability, checks
 * the server states, copies the updater into a fresh runner folder and starts it with --rollback.
 * Both paths start the updater before CompleteHandoffShutdownAsync closes the companions.
 */
using System.IO;
using Peldedex.Core.Ipc;
using Peldedex.Core.Runtime;
using Peldedex.Core.Updates;

namespace Peldedex.Desktop;

/// <summary>
/// Drives the Peldedex update check, install and rollback controls. On a Steam-managed install,
/// checks and rollback always stay disabled.
/// </summary>
internal sealed class PeldedexUpdatesViewModel : ViewModelBase
{
    /// <summary>
    /// Six hours. Nothing in this class reads it, so changing it only affects code that reads it
    /// from outside.
    /// </summary>
    internal static readonly TimeSpan QuietCheckInterval = TimeSpan.FromHours(6);

    private readonly IDesktopShell shell;
    private readonly IPeldedexUpdateHandoff handoff;
    private string _status;
    private string _statusBrushKey;
    private string _checkButtonText;
    private string _rollbackButtonText;
    private string _rollbackToolTip;
    private bool _canCheck;
    private bool _canRollback;
    /// <summary>
    /// Set only to a result that is Available, CanApply and has a non-empty ApplyToken, otherwise
    /// null. While it is set, the check button reads "Update to …" and the next press installs.
    /// </summary>
    private PeldedexUpdateCheckResult? _pendingUpdate;
    /// <summary>
    /// Read only by CheckQuietlyAsync, so quiet checks cannot overlap each other, but a user check
    /// can still run alongside one.
    /// </summary>
    private bool _quietCheckRunning;

    public PeldedexUpdatesViewModel(
        IDesktopShell shell,
        IPeldedexUpdateHandoff handoff,
        bool steamManaged)
    {
        this.shell = shell;
        this.handoff = handoff;
        // Both texts start with the muted brush. Only the Steam wording tells the user that the
        // controls are disabled.
        _status = steamManaged
            ? "This installation is managed by Steam. Peldedex's independent signed updater and rollback controls are disabled."
            : "Updates have not been checked in this session.";
        _statusBrushKey = "MutedBrush";
        _checkButtonText = "Check for Updates";
        _rollbackButtonText = "Rollback";
        _rollbackToolTip =
            "No retained Peldedex rollback version is available yet. When a retained version is available, this restores that exact Peldedex application version while preserving Config, Data, Logs, and Runtime.";
        // Starts true even on a Steam install, while _canRollback starts false. SteamManaged is
        // folded in only by SetActionsEnabled, and CheckOrInstallAsync throws for Steam whatever
        // CanCheck says.
        _canCheck = true;
        SteamManaged = steamManaged;
    }

    /// <summary>
    /// Raised by SetPendingUpdate after the PendingUpdate property notification.
    /// </summary>
    public event Action? PendingUpdateChanged;

    public bool SteamManaged { get; }
    public string Status { get => _status; private set => SetProperty(ref _status, value); }
    public string StatusBrushKey { get => _statusBrushKey; private set => SetProperty(ref _statusBrushKey, value); }
    public string CheckButtonText { get => _checkButtonText; private set => SetProperty(ref _checkButtonText, value); }
    public string RollbackButtonText { get => _rollbackButtonText; private set => SetProperty(ref _rollbackButtonText, value); }
    public string RollbackToolTip { get => _rollbackToolTip; private set => SetProperty(ref _rollbackToolTip, value); }
    public bool CanCheck { get => _canCheck; private set => SetProperty(ref _canCheck, value); }
    public bool CanRollback { get => _canRollback; private set => SetProperty(ref _canRollback, value); }
    /// <summary>
    /// Has no setter, so every change goes through SetPendingUpdate or ShowCheckResult, which raise
    /// the notification and the event.
    /// </summary>
    public PeldedexUpdateCheckResult? PendingUpdate => _pendingUpdate;
    public string? RollbackDirectory { get; private set; }
    public string? RollbackVersion { get; private set; }

    /// <summary>
    /// Rollback also needs a RollbackDirectory, so it stays off until RefreshRollbackAvailability
    /// has found one. For example, with services enabled, no Steam and no retained folder, CanCheck
    /// is true and CanRollback is false.
    /// </summary>
    public void SetActionsEnabled(bool serviceActionsEnabled)
    {
        CanCheck = serviceActionsEnabled && !SteamManaged;
        CanRollback = serviceActionsEnabled && !SteamManaged && !string.IsNullOrWhiteSpace(RollbackDirectory);
    }

    private void SetPendingUpdate(PeldedexUpdateCheckResult? update)
    {
        _pendingUpdate = update;
        OnPropertyChanged(nameof(PendingUpdate));
        PendingUpdateChanged?.Invoke();
    }

    public Task CheckOrInstallAsync()
        => shell.RunUiOperationAsync(async () =>
        {
            if (SteamManaged)
            {
                throw new InvalidOperationException(
                    "Steam manages updates for this Peldedex installation.");
            }

            // Records whether this press confirms an earlier result before the pending update is
            // cleared. The first press only checks. A second press re-checks and installs only if
            // the new result also qualifies, so the server never installs from a stale token.
            bool confirmingAvailableUpdate = _pendingUpdate is
            {
                Availability: PeldedexUpdateAvailability.Available,
                CanApply: true,
                ApplyToken.Length: > 0,
                AvailableVersion.Length: > 0
            };
            // Cleared first, so a failed check leaves no update button pointing at an old token.
            SetPendingUpdate(null);
            StatusBrushKey = "WarningBrush";
            Status = "Checking Peldedex's signed HTTPS update feed…";
            CheckButtonText = "Checking for Updates…";
            PeldedexUpdateCheckResult result;
            try
            {
                // Any exception propagates to RunUiOperationAsync after the catch below resets the
                // button label. Status keeps the "Checking…" text.
                result = await shell.Client.SendAsync<PeldedexUpdateCheckResult>(
                    PipeOperation.CheckForPeldedexUpdate);
            }
            catch
            {
                CheckButtonText = "Check for Updates";
                throw;
            }

            // Sets _pendingUpdate again from the fresh result. The confirmation test below reads
            // that new value, not the one captured above.
            ShowCheckResult(result);
            // The success kind is used only for Current. Available, and any other outcome, gets a
            // warning.
            shell.Feedback(
                result.Availability == PeldedexUpdateAvailability.Available && result.CanApply
                    ? $"Peldedex {result.AvailableVersion} is ready to download and install."
                    : result.Summary,
                result.Availability == PeldedexUpdateAvailability.Current
                    ? FeedbackKind.Success
                    : FeedbackKind.Warning,
                announceAssertive: false);
            // Refreshing after each check picks up a folder that an earlier install may have left
            // in Updates\Rollback.
            RefreshRollbackAvailability();
            // This test also needs a non-empty AvailableVersion, which ShowCheckResult does not
            // require. A result without a version can leave the "Update to" button showing with no
            // install taking place.
            if (confirmingAvailableUpdate && _pendingUpdate is
                {
                    Availability: PeldedexUpdateAvailability.Available,
                    CanApply: true,
                    ApplyToken.Length: > 0,
                    AvailableVersion.Length: > 0
                } confirmed)
            {
                // The pattern above proves both strings non-empty, so the null-forgiving operators
                // hold.
                await InstallAsync(confirmed.AvailableVersion!, confirmed.ApplyToken!);
            }
        });

    public void ShowCheckResult(PeldedexUpdateCheckResult result)
    {
        // No version check is made here. AvailableVersion may be null, and the button label then
        // ends after "Update to ".
        _pendingUpdate = result is
        {
            Availability: PeldedexUpdateAvailability.Available,
            CanApply: true,
            ApplyToken.Length: > 0
        } ? result : null;
        CheckButtonText = _pendingUpdate is null
            ? "Check for Updates"
            : $"Update to {result.AvailableVersion}";
        // Current gives GoodBrush and Available gives WarningBrush, even when it cannot be
        // applied. Any other availability gives BadBrush.
        StatusBrushKey = result.Availability == PeldedexUpdateAvailability.Current
            ? "GoodBrush"
            : result.Availability == PeldedexUpdateAvailability.Available
                ? "WarningBrush"
                : "BadBrush";
        // The check time is converted to local time and shown on a 12-hour clock with AM or PM,
        // for example "2024-01-05 3:07:09 PM".
        Status =
            $"{result.Summary} Checked {result.CheckedAtUtc.ToLocalTime():yyyy-MM-dd h:mm:ss tt}. " +
            $"Current {result.CurrentVersion}; available {result.AvailableVersion ?? "not reported"}. " +
            (result.CanApply
                ? "Choose Update to download, verify, and install the signed release."
                : "The release cannot be applied because its signed publisher identity or package contract was not verified.");
        // Passes the field's own value back in, only to raise the PropertyChanged notification and
        // PendingUpdateChanged.
        SetPendingUpdate(_pendingUpdate);
    }

    public async Task CheckQuietlyAsync()
    {
        // Returns without any UI change when the install is Steam-managed, the service is offline,
        // shutdown has begun or another quiet check is running.
        if (SteamManaged || !shell.ServiceOnline ||
            shell.ShutdownRequested || _quietCheckRunning)
        {
            return;
        }

        _quietCheckRunning = true;
        try
        {
            PeldedexUpdateCheckResult result = await shell.Client.SendAsync<PeldedexUpdateCheckResult>(
                PipeOperation.CheckForPeldedexUpdate);
            // On success the result is shown the same way as a user check, and an applicable
            // release enables the update button. Failures other than OutOfMemoryException are
            // swallowed, so the status and the pending update stay as they were.
            ShowCheckResult(result);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // No automatic check may take over the window or imply a result.
        }
        finally
        {
            // Reset in finally, so a failed or thrown check does not block later quiet checks.
            _quietCheckRunning = false;
        }
    }

    public Task RollbackAsync()
        => shell.RunUiOperationAsync(async () =>
        {
            // Availability can change while the title bar stays visible. Revalidate the
            // exact application version immediately before touching the updater.
            if (string.IsNullOrWhiteSpace(RollbackDirectory) ||
                string.IsNullOrWhiteSpace(RollbackVersion))
            {
                RefreshRollbackAvailability();
                throw new InvalidOperationException(
                    "No retained Peldedex version is available to roll back to.");
            }

            // These are the same server-state gates that InstallAsync uses. A server in a
            // transition, or one running but not meant to stay running, blocks rollback and is
            // named in the message.
            IReadOnlyList<ServerListItem> servers = await shell.Client
                .SendAsync<IReadOnlyList<ServerListItem>>(PipeOperation.ListServers);
            ServerListItem[] activeServers = servers
                .Where(server => server.State is
                    ServerState.Starting or
                    ServerState.Stopping or
                    ServerState.Restarting)
                .ToArray();
            if (activeServers.Length != 0)
            {
                throw new InvalidOperationException(
                    "Wait for the current server transition to finish before rolling Peldedex back: " +
                    string.Join(", ", activeServers.Select(server => server.DisplayName)) + ".");
            }

            // Running servers are handed to CompleteHandoffShutdownAsync after the updater starts.
            ServerListItem[] runningServers = servers
                .Where(server => server.State == ServerState.Running)
                .ToArray();
            ServerListItem[] stoppingSoon = runningServers
                .Where(server => server.DesiredState != DesiredServerState.Running)
                .ToArray();
            if (stoppingSoon.Length != 0)
            {
                throw new InvalidOperationException(
                    "Wait for servers that are scheduled to stop to finish before rolling Peldedex back: " +
                    string.Join(", ", stoppingSoon.Select(server => server.DisplayName)) + ".");
            }

            if (!shell.Confirm(
                    "Rollback Peldedex",
                    $"Restore Peldedex {RollbackVersion}?",
                    $"Peldedex will close its Web, Service, and Desktop companions, restore the retained application version, and reopen automatically. Config, Data, Logs, Runtime, and running game servers are preserved.",
                    "Rollback",
                    "Cancel",
                    DsmDialogKind.Warning))
            {
                shell.Feedback("Peldedex rollback cancelled; no files were changed.");
                return;
            }

            // Only the original updater's presence is checked here. The process that is started is
            // the copy made next, not this file.
            string updaterPath = Path.Combine(
                shell.Paths.RootDirectory, "App", "Updater", "Peldedex.Updater.exe");
            if (!File.Exists(updaterPath))
            {
                throw new FileNotFoundException(
                    "The Peldedex updater executable is unavailable.", updaterPath);
            }
            // A copy is made so the updater does not run from the App\Updater folder that rollback
            // may replace.
            string runnerPath = CopyUpdaterRunnerForRollback();
            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = runnerPath,
                WorkingDirectory = Path.GetDirectoryName(runnerPath) ?? shell.Paths.RootDirectory,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            startInfo.ArgumentList.Add("--rollback");
            // The whole retained folder path is passed, not the version. The version string is
            // used only for the prompt and the status text.
            startInfo.ArgumentList.Add(RollbackDirectory);
            // The updater is started before the companions shut down. If the start fails, this
            // throws and Peldedex keeps running.
            handoff.StartUpdater(
                startInfo,
                "Windows did not start the Peldedex rollback updater.");

            StatusBrushKey = "WarningBrush";
            Status = $"Peldedex {RollbackVersion} is retained. Closing Peldedex companions before rollback…";
            await handoff.CompleteHandoffShutdownAsync(runningServers);
        });

    private string CopyUpdaterRunnerForRollback()
    {
        // A linked updater folder is rejected before anything is created.
        var directory = new DirectoryInfo(Path.Combine(
            shell.Paths.RootDirectory, "App", "Updater"));
        if ((directory.Attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidDataException("The Peldedex updater folder must not be a link.");
        }

        // The N format gives 32 hex digits with no hyphens. Each rollback gets its own runner
        // folder, so overwrite: false cannot collide with an earlier run.
        string runnerDirectory = Path.Combine(
            shell.Paths.RootDirectory,
            "Updates",
            "Runner",
            $"manual-rollback-{Guid.NewGuid():N}");
        Directory.CreateDirectory(runnerDirectory);
        int files = 0;
        // Counting stops at 256. The 257th file, or any linked file, throws, and files already
        // copied stay in the runner folder.
        foreach (FileInfo file in directory.EnumerateFiles(
            "*", SearchOption.AllDirectories))
        {
            if ((file.Attributes & FileAttributes.ReparsePoint) != 0 ||
                ++files > 256)
            {
                throw new InvalidDataException(
                    "The Peldedex updater folder is not a plain updater payload.");
            }

            // Relative paths keep the updater's subfolder layout inside the runner folder.
            string target = Path.Combine(
                runnerDirectory,
                Path.GetRelativePath(directory.FullName, file.FullName));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            file.CopyTo(target, overwrite: false);
        }

        // The copy must contain the executable at its top level, or nothing is returned to start.
        string runner = Path.Combine(runnerDirectory, "Peldedex.Updater.exe");
        if (!File.Exists(runner))
        {
            throw new FileNotFoundException(
                "The copied Peldedex updater executable is missing.", runner);
        }

        return runner;
    }

    public void RefreshRollbackAvailability()
    {
        // Both values are cleared first, so an empty Rollback folder, a folder with no qualifying
        // entry, or an I/O error leaves rollback unavailable.
        RollbackDirectory = null;
        RollbackVersion = null;
        try
        {
            string rollbackRoot = Path.Combine(shell.Paths.RootDirectory, "Updates", "Rollback");
            if (Directory.Exists(rollbackRoot))
            {
                // Folders are tried newest first by last write time, and the first one with a
                // readable Desktop executable version wins.
                foreach (string candidate in Directory.EnumerateDirectories(rollbackRoot)
                    .OrderByDescending(Directory.GetLastWriteTimeUtc))
                {
                    string desktop = Path.Combine(
                        candidate, "App", "Desktop", "Peldedex.Desktop.exe");
                    if (!File.Exists(desktop))
                    {
                        continue;
                    }

                    var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(desktop);
                    if (info.FileMajorPart < 0 || info.FileMinorPart < 0 ||
                        info.FileBuildPart < 0)
                    {
                        continue;
                    }

                    RollbackDirectory = candidate;
                    RollbackVersion = new Version(
                        info.FileMajorPart, info.FileMinorPart, info.FileBuildPart).ToString(3);
                    break;
                }
            }
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            // Access or I/O failures during the scan count as no rollback rather than an error.
            RollbackDirectory = null;
            RollbackVersion = null;
        }

        bool available = !string.IsNullOrWhiteSpace(RollbackDirectory) &&
            !string.IsNullOrWhiteSpace(RollbackVersion);
        RollbackButtonText = available ? $"Rollback to {RollbackVersion}" : "Rollback";
        RollbackToolTip = available
            ? $"Restores retained Peldedex {RollbackVersion} while preserving Config, Data, Logs, and Runtime."
            : "No retained Peldedex rollback version is available yet.";
        // While an operation is busy, CanRollback is left alone and SetActionsEnabled decides it
        // later. The labels and tool tip are updated either way.
        if (!shell.IsBusy)
        {
            CanRollback = available && shell.ServiceOnline;
        }
    }

    /// <summary>
    /// Called only from CheckOrInstallAsync inside its RunUiOperationAsync wrapper, so exceptions
    /// here reach the same handling as a failed check.
    /// </summary>
    private async Task InstallAsync(string availableVersion, string applyToken)
    {
        IReadOnlyList<ServerListItem> servers = await shell.Client
            .SendAsync<IReadOnlyList<ServerListItem>>(PipeOperation.ListServers);
        ServerListItem[] activeServers = servers
            .Where(server => server.State is
                ServerState.Starting or
                ServerState.Stopping or
                ServerState.Restarting)
            .ToArray();
        if (activeServers.Length != 0)
        {
            throw new InvalidOperationException(
                "Wait for the current server transition to finish before updating Peldedex: " +
                string.Join(", ", activeServers.Select(server => server.DisplayName)) + ".");
        }

        ServerListItem[] runningServers = servers
            .Where(server => server.State == ServerState.Running)
            .ToArray();
        ServerListItem[] stoppingSoon = runningServers
            .Where(server => server.DesiredState != DesiredServerState.Running)
            .ToArray();
        if (stoppingSoon.Length != 0)
        {
            throw new InvalidOperationException(
                "Wait for servers that are scheduled to stop to finish before updating Peldedex: " +
                string.Join(", ", stoppingSoon.Select(server => server.DisplayName)) + ".");
        }

        // The confirmation lists the servers that are expected to stay online through the update.
        string runningDetail = runningServers.Length == 0
            ? "No game server is currently running."
            : "These running game servers will remain online:\n" +
              string.Join("\n", runningServers.Select(server => "• " + server.DisplayName));
        if (!shell.Confirm(
                "Update Peldedex",
                $"Install Peldedex {availableVersion}?",
                runningDetail + "\n\nPeldedex will verify the signed package, close its Web, Service, and Desktop companions, replace only application/support files, and reopen automatically. Config, Data, Logs, and Runtime are preserved.",
                "Download and update",
                "Cancel",
                DsmDialogKind.Warning))
        {
            shell.Feedback("Peldedex update cancelled; no files were changed.");
            return;
        }

        StatusBrushKey = "WarningBrush";
        Status = $"Downloading and verifying Peldedex {availableVersion}…";
        // Sends the apply token from the confirmed check, not a version, so the service decides
        // what to download and verify.
        PeldedexUpdatePreparationResult result = await shell.Client.SendAsync<
            PreparePeldedexUpdatePayload,
            PeldedexUpdatePreparationResult>(
            PipeOperation.PreparePeldedexUpdate,
            new PreparePeldedexUpdatePayload(applyToken));
        // Both returned paths are validated against the Peldedex root before any process is started
        // from them.
        PeldedexUpdateHandoffPaths.Validate(
            shell.Paths.RootDirectory, result.UpdaterExecutablePath, result.ApplyRequestPath);
        var startInfo = new System.Diagnostics.ProcessStartInfo
        {
            FileName = result.UpdaterExecutablePath,
            WorkingDirectory = Path.GetDirectoryName(result.UpdaterExecutablePath) ?? shell.Paths.RootDirectory,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        startInfo.ArgumentList.Add("--apply");
        startInfo.ArgumentList.Add(result.ApplyRequestPath);
        // The updater starts before any companion closes. If the start fails, this throws and
        // Peldedex keeps running.
        handoff.StartUpdater(
            startInfo,
            "Windows did not start the verified Peldedex updater.");
        // This shows the version reported by preparation, which can differ from availableVersion
        // shown in the prompt.
        Status = $"Peldedex {result.Version} is verified. Closing Peldedex companions before replacement…";
        await handoff.CompleteHandoffShutdownAsync(runningServers);
    }
}
