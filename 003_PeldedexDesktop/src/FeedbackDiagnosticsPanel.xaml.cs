/*
 * Drives a WPF panel where a linked user picks a bug report, has the service build a local log
 * preview, pages through it, ticks consent and uploads it, with each step sent as a pipe operation
 * through PeldedexServiceClient. A generation counter and one shared CancellationTokenSource tie
 * each asynchronous reply to the state it started in: link changes, cancellation and each new
 * operation bump the generation so late replies are dropped. For example, an operation started at
 * generation 4 is ignored if Cancel raises it to 5 before the reply arrives. Every path ends in
 * Render, which derives all enablement and visibility from _result, _linked, _busy and the review
 * flags, while a five-second timer polls status whenever the panel is loaded and idle.
 */
using System.Windows;
using System.Windows.Controls;
using Peldedex.Core.Feedback;
using Peldedex.Core.Ipc;
using System.Windows.Threading;

namespace Peldedex.Desktop;

public partial class FeedbackDiagnosticsPanel
{
    private readonly PeldedexServiceClient _client = DesktopServiceClients.Create();
    /// <summary>
    /// Token of the operation in flight; link changes, unload and Cancel cancel it, and the owning
    /// call nulls it only if it still holds its own source.
    /// </summary>
    private CancellationTokenSource? _operation;
    private string? _linkIdentity;
    private FeedbackDiagnosticsResult _result = new();
    /// <summary>
    /// _previewRead becomes true only after a page of the current preview is read, and upload stays
    /// disabled until then; _rendering suppresses selection events that Render itself raises.
    /// </summary>
    private bool _linked, _busy, _progressRunning, _refreshing, _rendering, _previewRead;
    private int? _nextOffset;
    /// <summary>
    /// Compared before and after each await so replies from a superseded operation or link are
    /// discarded.
    /// </summary>
    private long _generation;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(5) };

    public FeedbackDiagnosticsPanel()
    {
        InitializeComponent();
        // The _refreshing flag inside RefreshLocalAsync stops ticks from overlapping a refresh
        // still awaiting the service.
        _timer.Tick += async (_, _) => await RefreshLocalAsync();
    }
    internal void UpdateLinkStatus(FeedbackStatusResult status)
    {
        // Identity is the key fingerprint only for a confirmed link, so a new key or a lost
        // confirmation both count as a change and reset the whole result, not just the review.
        var identity = status.HasConfirmedLink ? status.KeyFingerprint : null;
        if (_linkIdentity != identity)
        {
            _linkIdentity = identity;
            _generation++;
            _operation?.Cancel();
            ClearReview();
            _result = new();
        }
        var linked = FeedbackPresentationRules.IsLinked(status);
        // Going from linked to unlinked keeps the last result but drops the review and ignores
        // in-flight replies.
        if (_linked && !linked)
        {
            _generation++;
            _operation?.Cancel();
            ClearReview();
        }
        _linked = linked;
        Visibility = linked ? Visibility.Visible : Visibility.Collapsed;
        Render();
    }
    /// <summary>
    /// Starts polling and refreshes at once instead of waiting for the first tick.
    /// </summary>
    private async void Panel_Loaded(object sender, RoutedEventArgs e) { _timer.Start(); await RefreshLocalAsync(); }
    private async void Panel_Unloaded(object sender, RoutedEventArgs e)
    {
        _timer.Stop();
        // A service-side cancel is sent only when a local operation is running.
        if (!_busy) return;
        _generation++;
        _operation?.Cancel();
        try { _result = await _client.SendAsync<FeedbackDiagnosticsResult>(PipeOperation.CancelFeedbackDiagnostics); }
        catch (Exception) { }
    }
    private async Task RefreshLocalAsync()
    {
        // Polling yields to any user operation, overlapping refresh, unloaded panel or missing
        // link.
        if (_busy || _refreshing || !IsLoaded || !_linked) return;
        _refreshing = true;
        var generation = _generation;
        try
        {
            var status = await _client.SendAsync<FeedbackDiagnosticsResult>(PipeOperation.GetFeedbackDiagnostics);
            // A generation change during the await, such as a link change, discards this status.
            if (generation == _generation) Apply(status);
        }
        catch (Exception)
        {
            DiagnosticStatusText.Text = "Private diagnostics is unavailable until the matching Peldedex Service is ready. Game controls and your account link are independent.";
        }
        finally { _refreshing = false; }
    }
    /// <summary>
    /// Resetting _previewRead and consent forces the user to read the preview again before any
    /// upload.
    /// </summary>
    private void ClearReview() { _previewRead = false; _nextOffset = null; UploadConsentCheckBox.IsChecked = false; PreviewText.Text = ""; }
    private void Apply(FeedbackDiagnosticsResult result)
    {
        // A different preview id, including one appearing or disappearing, invalidates the earlier
        // reading and consent.
        if (_result.Preview?.PreviewId != result.Preview?.PreviewId) ClearReview();
        _result = result;
        Render();
    }
    private void Render()
    {
        // Setting ItemsSource and SelectedItem below raises SelectionChanged; this flag lets that
        // handler ignore it.
        _rendering = true;
        try
    {
        DiagnosticStatusText.Text = _linked ? _result.Detail : "Link your Peldedex.example account to submit reviewed logs privately. Usage sharing may stay OFF.";
        // The previous selection id is captured before ItemsSource is replaced, then passed to
        // SelectReport together with the result's report id.
        var selectedReportId = (ReportPicker.SelectedItem as FeedbackDiagnosticReport)?.Id;
        ReportPicker.ItemsSource = _result.Reports;
        ReportPicker.SelectedItem = FeedbackDiagnosticPresentationRules.SelectReport(_result.Reports, selectedReportId, _result.ReportId);
        var selected = ReportPicker.SelectedItem as FeedbackDiagnosticReport;
        var uncertain = _result.State == FeedbackDiagnosticsState.Uncertain;
        var active = _result.State == FeedbackDiagnosticsState.Uploading;
        ReportsButton.IsEnabled = _linked && !_busy && !uncertain && !active;
        ReportPicker.IsEnabled = _linked && !_busy && !uncertain && !active && _result.Reports.Count > 0;
        PreparePreviewButton.IsEnabled = _linked && !_busy && !uncertain && !active && selected is not null && !selected.AttachmentPresent;
        // Cancel stays available whenever work or a preview exists, even while other buttons are
        // disabled by _busy.
        CancelDiagnosticButton.IsEnabled = _busy || active || _result.State == FeedbackDiagnosticsState.Preparing || _result.Preview is not null;
        // The indeterminate bar is hidden while a progress panel is shown, so both indicators
        // never appear together.
        DiagnosticProgress.Visibility = !_progressRunning && (_busy || active || _result.State == FeedbackDiagnosticsState.Preparing) ? Visibility.Visible : Visibility.Collapsed;
        if (active)
        {
            // When an upload is seen with no steps recorded, a preparing step is added first so
            // uploading shows as the second step.
            if (UploadSteps.Steps.Rows.Count == 0) UploadSteps.Report("Preparing the logs");
            UploadSteps.Report("Uploading the reviewed logs");
        }
        else if (!_progressRunning && _result.State == FeedbackDiagnosticsState.Preparing) UploadSteps.Report("Preparing the logs");
        else if (_result.State == FeedbackDiagnosticsState.Attached) UploadSteps.Complete();
        else UploadSteps.Clear();
        CheckSubmissionButton.Visibility = _result.SubmissionId is not null ? Visibility.Visible : Visibility.Collapsed;
        CheckSubmissionButton.IsEnabled = _linked && !_busy && !active;
        AcknowledgeUncertaintyButton.Visibility = uncertain ? Visibility.Visible : Visibility.Collapsed;
        AcknowledgeUncertaintyButton.IsEnabled = _linked && !_busy;
        ReportLimitText.Visibility = _result.Reports.Count > 0 || _result.State == FeedbackDiagnosticsState.Unavailable ? Visibility.Visible : Visibility.Collapsed;
        // The truncation notice is only a prefix; the guidance for the selected report always
        // follows.
        ReportLimitText.Text = (_result.ReportsTruncated ? "Showing your newest 20 bug reports. Use the website for older reports. " : "") + FeedbackDiagnosticPresentationRules.ReportGuidance(selected);
        DiagnosticPreviewPanel.Visibility = _result.Preview is null ? Visibility.Collapsed : Visibility.Visible;
        var preview = _result.Preview;
        // With N0 formatting a preview of 12345 bytes shows as 12,345 bytes, with a separator that
        // depends on the current culture, followed by one line per entry and the service detail.
        if (preview is not null) PreviewSummaryText.Text = $"Prepared {preview.Bytes:N0} bytes · Expires {preview.ExpiresAt.ToLocalTime():t}\n{string.Join("\n", preview.Entries.Select(e => $"{e.Name}: {e.Bytes:N0} bytes"))}\n{preview.Detail}";
        PreviewStartButton.IsEnabled = !_busy && _result.Preview is not null;
        PreviewNextButton.IsEnabled = !_busy && _nextOffset is not null;
        // Consent can be ticked only after reading and only while the service reports
        // PreviewReady.
        UploadConsentCheckBox.IsEnabled = !_busy && _previewRead && _result.State == FeedbackDiagnosticsState.PreviewReady;
        UploadDiagnosticButton.IsEnabled = !_busy && _previewRead && FeedbackDiagnosticPresentationRules.CanUpload(_result, _linked, UploadConsentCheckBox.IsChecked == true, selected?.Id);
        }
        finally { _rendering = false; }
    }
    /// <summary>
    /// Runs one user operation at a time: sets _busy, claims a new generation and token, and in
    /// finally always clears _busy and re-renders.
    /// </summary>
    private async Task RunAsync(Func<CancellationToken, Task<FeedbackDiagnosticsResult>> action)
    {
        if (_busy || !_linked) return;
        _busy = true;
        var generation = ++_generation;
        using var operation = new CancellationTokenSource();
        _operation = operation;
        Render();
        try
        {
            try
            {
                var result = await action(operation.Token);
                // A superseded result is dropped rather than overwriting newer state.
                if (generation == _generation) Apply(result);
            }
            catch (Exception)
            {
                // If the operation failed after being superseded it leaves state alone; otherwise
                // it asks the service for the current status.
                if (generation != _generation) return;
                try
                {
                    var status = await _client.SendAsync<FeedbackDiagnosticsResult>(PipeOperation.GetFeedbackDiagnostics);
                    if (generation == _generation) Apply(status);
                }
                catch (Exception)
                {
                    // Only Detail changes here; the finally Render shows it in the status text.
                    if (generation == _generation) _result = _result with { Detail = "The operation could not be confirmed. Do not repeat an upload: check its status or your bug report on the website first." };
                }
                return;
            }
        }
        finally { if (_operation == operation) _operation = null; _busy = false; Render(); }
    }
    private async void Reports_Click(object sender, RoutedEventArgs e) =>
        await RunAsync(token => _client.SendAsync<FeedbackDiagnosticsResult>(PipeOperation.ListFeedbackDiagnosticReports, token));
    private async void Prepare_Click(object sender, RoutedEventArgs e)
    {
        // Rechecks the selection at click time, and reports that already have an attachment cannot
        // get a preview.
        if (!_linked || ReportPicker.SelectedItem is not FeedbackDiagnosticReport report || report.AttachmentPresent) return;
        ClearReview();
        await RunProgressAsync(
            PipeOperation.CreateFeedbackDiagnosticPreview,
            new CreateFeedbackDiagnosticPreviewPayload(report.Id),
            PrepareProgressHost,
            "Preparing log preview",
            FeedbackDiagnosticsState.PreviewReady);
        // By now RunAsync's finally has cleared _busy, so the first page read passes its guard.
        if (_result.State == FeedbackDiagnosticsState.PreviewReady) await ReadPageAsync(0);
    }
    private async Task ReadPageAsync(int offset)
    {
        // Uses its own busy, generation and token bookkeeping rather than RunAsync, so a failed
        // read does not trigger the status fallback.
        if (_busy || !_linked || _result.Preview is not { } preview) return;
        _busy = true;
        var generation = ++_generation;
        using var operation = new CancellationTokenSource();
        _operation = operation;
        Render();
        try
        {
            var page = await _client.SendAsync<ReadFeedbackDiagnosticPreviewPayload, FeedbackDiagnosticPreviewPage>(PipeOperation.ReadFeedbackDiagnosticPreview, new(preview.PreviewId, offset), operation.Token);
            // The page is kept only if the same preview is still current; this is the only place
            // _previewRead becomes true.
            if (generation == _generation && _result.Preview?.PreviewId == preview.PreviewId) { PreviewText.Text = page.Text; _nextOffset = page.NextOffset; _previewRead = true; }
        }
        catch (Exception)
        {
            // A failed read clears consent and reading so a stale preview cannot be approved.
            if (generation == _generation) { ClearReview(); _result = _result with { Detail = "This preview is unavailable or expired. Prepare a new preview before approving an upload." }; }
        }
        finally { if (_operation == operation) _operation = null; _busy = false; Render(); }
    }
    private async void PreviewStart_Click(object sender, RoutedEventArgs e) => await ReadPageAsync(0);
    /// <summary>
    /// Next is possible only while the last page returned a further offset.
    /// </summary>
    private async void PreviewNext_Click(object sender, RoutedEventArgs e) { if (_nextOffset is { } offset) await ReadPageAsync(offset); }
    /// <summary>
    /// Re-rendering lets the upload button follow the checkbox.
    /// </summary>
    private void Consent_Click(object sender, RoutedEventArgs e) => Render();
    private void Report_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes made by Render are ignored; without this, each render would clear
        // consent and render again.
        if (_rendering) return;
        UploadConsentCheckBox.IsChecked = false;
        Render();
    }
    private async void Upload_Click(object sender, RoutedEventArgs e)
    {
        var report = ReportPicker.SelectedItem as FeedbackDiagnosticReport;
        // All upload conditions are checked again at click time, and the result must carry a
        // report id and a preview whose hash and size are sent with the upload.
        if (!_previewRead || !FeedbackDiagnosticPresentationRules.CanUpload(_result, _linked, UploadConsentCheckBox.IsChecked == true, report?.Id) || _result.Preview is not { } preview || _result.ReportId is not { } reportId) return;
        // Consent is cleared before sending so any further upload needs a fresh tick.
        UploadConsentCheckBox.IsChecked = false;
        await RunProgressAsync(
            PipeOperation.UploadFeedbackDiagnostic,
            new UploadFeedbackDiagnosticPayload(preview.PreviewId, reportId, preview.Sha256, preview.Bytes, true),
            UploadProgressHost,
            "Uploading reviewed logs",
            FeedbackDiagnosticsState.Attached);
    }
    /// <summary>
    /// Wraps a long service call in RunAsync and shows an OperationProgressPanel in the given host,
    /// with the success text chosen by comparing the final state to succeededState.
    /// </summary>
    private Task RunProgressAsync<TPayload>(
        PipeOperation operation,
        TPayload payload,
        ContentControl host,
        string title,
        FeedbackDiagnosticsState succeededState) =>
        RunAsync(async token =>
        {
            // RunAsync has already bumped the generation before invoking this lambda, so this
            // captures the same value.
            var generation = _generation;
            _progressRunning = true;
            Render();
            Notify(title + "…", true);
            var progress = new OperationProgressPanel();
            progress.Show(OperationProgressPresentationRules.Starting());
            host.Content = progress;
            try
            {
                var result = await OperationProgressWatcher.RunAsync(
                    id => _client.SendAsync<TPayload, FeedbackDiagnosticsResult>(operation, payload, id, token),
                    _client.ReadOperationProgressAsync,
                    update => { if (generation == _generation) progress.Show(OperationProgressPresentationRules.Next(progress.View, update)); });
                // The success message depends on whether this was preview creation; a non-success
                // state shows the service detail instead.
                if (generation == _generation)
                    Notify(
                        result.State == succeededState
                            ? operation == PipeOperation.CreateFeedbackDiagnosticPreview
                                ? "The local diagnostic preview is ready for review."
                                : "The website confirmed the diagnostic upload."
                            : result.Detail,
                        result.State == succeededState);
                return result;
            }
            catch (Exception ex)
            {
                if (generation == _generation)
                    Notify(
                        ex is InvalidOperationException ? ex.Message : "The diagnostic operation could not be confirmed. Check its status before trying again.",
                        false);
                // Rethrowing hands the failure to RunAsync, which then fetches the current status.
                throw;
            }
            finally
            {
                // Removes the progress panel before RunAsync's finally renders, so the
                // indeterminate bar can reappear if work continues.
                progress.Hide();
                host.Content = null;
                _progressRunning = false;
            }
        });
    private void Notify(string message, bool succeeded)
    {
        // Uses the hosting window if it is a MainWindow, otherwise the application's main window;
        // with neither, no message is shown.
        var main = Window.GetWindow(this) as MainWindow ?? Application.Current?.MainWindow as MainWindow;
        if (main is null) return;
        main.ReportCardResult(message, succeeded);
    }
    private async void CheckStatus_Click(object sender, RoutedEventArgs e)
    {
        if (_result.SubmissionId is not { } submission) return;
        await RunAsync(token => _client.SendAsync<CheckFeedbackDiagnosticSubmissionPayload, FeedbackDiagnosticsResult>(PipeOperation.CheckFeedbackDiagnosticSubmission, new(submission), token));
    }
    private async void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // The generation is bumped before the service call so any in-flight reply is ignored, even
        // if the cancel request fails.
        _generation++; _operation?.Cancel(); ClearReview();
        try
        {
            var result = await _client.SendAsync<FeedbackDiagnosticsResult>(PipeOperation.CancelFeedbackDiagnostics);
            // The service detail is reported with succeeded false even when cancellation is
            // confirmed.
            Apply(result); Notify(_result.Detail, false);
        }
        catch (Exception)
        {
            DiagnosticStatusText.Text = "Cancellation could not be confirmed. Check upload status before trying another upload. Game controls are unaffected.";
            Notify(DiagnosticStatusText.Text, false);
        }
    }
    private async void AcknowledgeUncertainty_Click(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        // Proceeds only in Uncertain state, with an owner window, and after the user confirms the
        // warning dialog.
        if (_result.State != FeedbackDiagnosticsState.Uncertain || owner is null || !DsmDialogWindow.Confirm(owner, "Confirm website check", "Have you checked your bug report?", "An unknown upload may already be attached. Have you checked your bug report on the website? Continuing only dismisses this local uncertain result; it does not prove the upload failed or remove any attachment. A new upload will require a fresh preview and approval.", "Yes, I checked", DsmDialogKind.Warning, "No", true)) return;
        // The review is cleared before acknowledging, so a new upload starts from a fresh preview.
        ClearReview();
        await RunAsync(token => _client.SendAsync<AcknowledgeFeedbackDiagnosticUncertaintyPayload, FeedbackDiagnosticsResult>(PipeOperation.AcknowledgeFeedbackDiagnosticUncertainty, new(true), token));
    }
}
