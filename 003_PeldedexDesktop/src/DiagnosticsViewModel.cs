/*
 * Backs a diagnostics screen that talks to a service through _shell.Client. It reads and changes
 * the Full Debug Logs setting, sends a user-described log to the developers, and downloads a
 * diagnostic ZIP. Progress from the long operations is folded into OperationProgressView
 * properties, which are reset to Hidden when the call ends. The private _sendingLog flag gates
 * both sending and editing the description, and CanDownload is cleared for the length of a
 * download. In the setting and send paths, failures matched by IsServiceRequestFailure are
 * reported through _shell.Feedback instead of being rethrown.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Peldedex.Core.Ipc;

namespace Peldedex.Desktop;

internal sealed class DiagnosticsViewModel : ViewModelBase
{
    private readonly IDesktopShell _shell;
    internal const string OffStatus = "Full Debug Logs are Off: normal retained diagnostics remain available.";
    internal const string OnStatus = "Full Debug Logs are On: diagnostics retain complete readable logs, including game resets, Discord, Remote Portal and Peldedex activity.";
    private bool _fullDebugLogsEnabled;
    /// <summary>
    /// Text form ("true" or "false") of the last value the service confirmed; it stays null until
    /// one is confirmed.
    /// </summary>
    private string? _fullDebugLogsSaved;
    private string _fullDebugLogsStatus = OffStatus;
    private bool _canDownload = true;
    private OperationProgressView _progress = OperationProgressView.Hidden;
    private string _logDescription = string.Empty;
    private string _logReference = string.Empty;
    private bool _sendingLog;
    private OperationProgressView _sendLogProgress = OperationProgressView.Hidden;

    public DiagnosticsViewModel(IDesktopShell shell)
    {
        _shell = shell;
    }

    public bool FullDebugLogsEnabled { get => _fullDebugLogsEnabled; set => SetProperty(ref _fullDebugLogsEnabled, value); }
    public string? FullDebugLogsSaved { get => _fullDebugLogsSaved; private set => SetProperty(ref _fullDebugLogsSaved, value); }
    public string FullDebugLogsStatus { get => _fullDebugLogsStatus; private set => SetProperty(ref _fullDebugLogsStatus, value); }
    public bool CanDownload { get => _canDownload; private set => SetProperty(ref _canDownload, value); }
    public OperationProgressView Progress { get => _progress; private set => SetProperty(ref _progress, value); }
    public OperationProgressView SendLogProgress { get => _sendLogProgress; private set => SetProperty(ref _sendLogProgress, value); }
    public string LogDescription
    {
        get => _logDescription;
        set
        {
            // Null is stored as empty text so CanSendLog and the send path never see null, and
            // CanSendLog is raised only when the text actually changed.
            if (SetProperty(ref _logDescription, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(CanSendLog));
            }
        }
    }

    /// <summary>
    /// Bindings learn of changes to this derived value only through the explicit OnPropertyChanged
    /// calls in the LogDescription setter and in SetSendingLog.
    /// </summary>
    public bool CanSendLog => !_sendingLog && !string.IsNullOrWhiteSpace(_logDescription);
    public bool CanEditLogDescription => !_sendingLog;
    public string LogReference { get => _logReference; private set => SetProperty(ref _logReference, value); }

    public async Task SendLogAsync()
    {
        // Blocks double submission and blank descriptions; a description of "   " is rejected
        // here.
        if (!CanSendLog)
        {
            return;
        }

        // Set before the first await, so a second call made while this one is in flight sees
        // CanSendLog as false and returns.
        SetSendingLog(true);
        _shell.Feedback("Sending the log…", FeedbackKind.Info, false);
        SendLogProgress = OperationProgressPresentationRules.Starting();
        try
        {
            // The lambda sends this local copy, which is the text as it stood when sending began.
            string description = LogDescription;
            // RunAsync hands an id to the send call, and the progress reader and callback let each
            // report build the next SendLogProgress from the previous one.
            SendLogToDevelopersResult result = await OperationProgressWatcher.RunAsync(
                id => _shell.Client.SendAsync<SendLogToDevelopersPayload, SendLogToDevelopersResult>(
                    PipeOperation.SendLogToDevelopers, new SendLogToDevelopersPayload(description), id),
                _shell.Client.ReadOperationProgressAsync,
                progress => SendLogProgress = OperationProgressPresentationRules.Next(SendLogProgress, progress));
            if (result.Sent)
            {
                // Clearing the description also raises CanSendLog, so sending stays disabled until
                // new text is typed.
                LogDescription = string.Empty;
                LogReference = result.Reference ?? string.Empty;
                _shell.Feedback(Peldedex.Core.Diagnostics.DeveloperLogReport.SentMessage(result.Reference), FeedbackKind.Success, false);
            }
            else
            {
                _shell.Feedback(Peldedex.Core.Diagnostics.DeveloperLogReport.NotSentMessage(result), FeedbackKind.Error, false);
            }
        }
        catch (Exception exception) when (IsServiceRequestFailure(exception))
        {
            _shell.Feedback(Peldedex.Core.Diagnostics.DeveloperLogReport.NotSentMessage(exception.Message), FeedbackKind.Error, false);
        }
        finally
        {
            // Runs on success, on a caught failure and on any exception the filter lets through,
            // so progress is hidden and sending is re-enabled in every case.
            SendLogProgress = OperationProgressView.Hidden;
            SetSendingLog(false);
        }
    }

    private void SetSendingLog(bool sending)
    {
        _sendingLog = sending;
        OnPropertyChanged(nameof(CanSendLog));
        OnPropertyChanged(nameof(CanEditLogDescription));
    }

    public async Task RefreshAsync()
    {
        try
        {
            // On a service failure the empty catch leaves the current toggle and status unchanged.
            FullDebugLogsSettingResult result = await _shell.Client.SendAsync<FullDebugLogsSettingResult>(PipeOperation.GetFullDebugLogs);
            FullDebugLogsEnabled = result.Enabled;
            ShowConfirmed(result.Enabled);
        }
        catch (Exception exception) when (IsServiceRequestFailure(exception))
        {
        }
    }

    public async Task ApplyFullDebugLogsAsync()
    {
        try
        {
            bool enabled = FullDebugLogsEnabled;
            // Only turning the setting off asks for confirmation, because it deletes retained
            // logs; declining puts the bound value back to true and sends nothing.
            if (!enabled && !_shell.Confirm(
                    "Turn off Full Debug Logs",
                    "Delete retained debug logs?",
                    "Turning Full Debug Logs off deletes Peldedex's retained Service, Discord, Remote Portal and archived game-run logs. This cannot be undone. Active games continue running.",
                    "Delete logs and turn off",
                    "Keep Full Debug Logs on"))
            {
                FullDebugLogsEnabled = true;
                return;
            }

            await _shell.Client.SendAsync<SetFullDebugLogsPayload, FullDebugLogsSettingResult>(
                PipeOperation.SetFullDebugLogs,
                new SetFullDebugLogsPayload(enabled));
            ShowConfirmed(enabled);
            _shell.Feedback(enabled
                ? "Full Debug Logs are On: all Peldedex, Discord, Remote Portal and archived game-run logs are retained for diagnostics."
                : "Full Debug Logs are Off and retained debug logs were deleted.", FeedbackKind.Success, false);
        }
        catch (Exception exception) when (IsServiceRequestFailure(exception))
        {
            // Inverts the current value, so a failed switch to On reverts to Off and vice versa.
            // The status text follows, while FullDebugLogsSaved keeps the last confirmed value.
            FullDebugLogsEnabled = !FullDebugLogsEnabled;
            FullDebugLogsStatus = FullDebugLogsEnabled ? OnStatus : OffStatus;
            _shell.Feedback("Full Debug Logs setting could not be saved.", FeedbackKind.Error, false);
        }
    }

    /// <summary>
    /// Called only after the service has returned or accepted the value.
    /// </summary>
    private void ShowConfirmed(bool enabled)
    {
        FullDebugLogsStatus = enabled ? OnStatus : OffStatus;
        FullDebugLogsSaved = enabled ? "true" : "false";
    }

    /// <summary>
    /// chooseDestination gets the suggested file name and returns a path, or null to cancel; it is
    /// called only after the bundle has been built.
    /// </summary>
    public Task DownloadAsync(Func<string, string?> chooseDestination) => _shell.RunUiOperationAsync(async () =>
    {
        _shell.Feedback("Preparing a secret-scrubbed Peldedex diagnostic ZIP…", FeedbackKind.Info, false);
        CanDownload = false;
        Progress = OperationProgressPresentationRules.Starting();
        // Gates the Progress<T> callback, whose reports are posted asynchronously and can arrive
        // after the copy ends; clearing the flag in finally keeps a late report from overwriting
        // Hidden.
        bool copying = false;
        try
        {
            CreateDiagnosticBundleResult result = await OperationProgressWatcher.RunAsync(
                id => _shell.Client.SendAsync<object, CreateDiagnosticBundleResult>(PipeOperation.CreateDiagnosticBundle, null, id),
                _shell.Client.ReadOperationProgressAsync,
                progress => Progress = OperationProgressPresentationRules.Next(Progress, progress));
            // Hidden before the destination is chosen, so bundle progress does not stay on screen
            // during that choice.
            Progress = OperationProgressView.Hidden;
            FileDownloadDescriptor download = result.Download;
            string? destination = chooseDestination(download.FileName);
            if (destination is null)
            {
                _shell.Feedback("Diagnostic download cancelled; no destination file was created.", FeedbackKind.Info, false);
                return;
            }

            // The service returns a root-relative path, which is resolved locally; the expected
            // size and SHA-256 are passed along to the copy.
            string source = _shell.Paths.ResolveRootRelative(download.PortableRelativePath);
            copying = true;
            await BackupRestoreWindow.CopyVerifiedDownloadAsync(
                source,
                destination,
                download.SizeBytes,
                download.Sha256,
                new Progress<BackupRestoreWindow.VerifiedDownloadProgress>(progress =>
                {
                    if (copying)
                    {
                        Progress = BackupRestoreWindow.DownloadCopyProgress(progress.Stage, DownloadOperationProgress.DiagnosticSteps);
                    }
                }));
            _shell.Feedback($"Diagnostic ZIP downloaded as {System.IO.Path.GetFileName(destination)}.", FeedbackKind.Success, false);
        }
        finally
        {
            copying = false;
            Progress = OperationProgressView.Hidden;
            CanDownload = true;
        }
    });
}
