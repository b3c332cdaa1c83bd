/*
 * Drives a private log-attachment workflow for bug reports against a local service reached through
 * `PeldedexServiceClient`. The user lists their reports, prepares a preview for one that has no
 * attachment, pages through the preview text, gives consent and uploads, then checks or discards
 * the result. Every service reply goes through `Apply` into `_result`, and `Render` then derives
 * all control states from `_result` plus local flags. `_busy` allows one user operation at a time.
 * `_generation` is increased whenever earlier work becomes stale, and any reply whose captured
 * generation no longer matches is dropped. While the panel is loaded, a five-second timer polls
 * status.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Peldedex.Core.Feedback;
using Peldedex.Core.Ipc;

namespace Peldedex.Desktop;

public partial class FeedbackDiagnosticsPanel : UserControl
{
    private readonly PeldedexServiceClient _client = new();
    /// <summary>
    /// Each tick calls `RefreshLocalAsync`, which does nothing while busy, already refreshing, not
    /// loaded or unlinked.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Holds the last service snapshot; `Apply` replaces it whole, and it is reset to an empty
    /// result when the linked key changes.
    /// </summary>
    private FeedbackDiagnosticsResult _result = new();
    /// <summary>
    /// Token source of the in-flight `RunAsync` or `ReadPageAsync` call, cancelled on link loss, on
    /// unload while busy and by `Cancel_Click`.
    /// </summary>
    private CancellationTokenSource? _operation;
    private string? _linkIdentity;
    /// <summary>
    /// `_rendering` suppresses `Report_SelectionChanged` while `Render` sets the picker.
    /// `_previewRead` gates consent and upload until at least one preview page has been shown.
    /// </summary>
    private bool _linked, _busy, _refreshing, _rendering, _previewRead;
    /// <summary>
    /// Offset of the next preview page as returned by the service; null means no further page,
    /// which disables `PreviewNextButton`.
    /// </summary>
    private int? _nextOffset;
    /// <summary>
    /// Async replies compare their captured copy of this counter with the current value, so
    /// anything that increments it makes pending replies be ignored.
    /// </summary>
    private long _generation;
    public FeedbackDiagnosticsPanel()
    {
        InitializeComponent();
        _timer.Tick += async (_, _) => await RefreshLocalAsync();
    }
    internal void UpdateLinkStatus(FeedbackStatusResult status)
    {
        // Only a confirmed link yields a fingerprint, so a move from unconfirmed to confirmed also
        // counts as a change of identity.
        var identity = status.HasConfirmedLink ? status.KeyFingerprint : null;
        // A different key discards the cached result as well as the review, so one account's
        // reports are never shown under another.
        if (_linkIdentity != identity)
        {
            _linkIdentity = identity;
            _generation++;
            _operation?.Cancel();
            ClearReview();
            _result = new();
        }
        var linked = FeedbackPresentationRules.IsLinked(status);
        // Losing the link keeps `_result` but aborts in-flight work and clears the review, so
        // consent must be given again after relinking.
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
    /// Refreshes at once instead of waiting for the first tick.
    /// </summary>
    private async void Panel_Loaded(object sender, RoutedEventArgs e) { _timer.Start(); await RefreshLocalAsync(); }
    private async void Panel_Unloaded(object? sender, RoutedEventArgs e)
    {
        _timer.Stop();
        // The service is asked to discard only when an operation was in flight; an idle panel
        // leaves service state untouched.
        if (!_busy)
            return;
        _generation++;
        _operation?.Cancel();
        // Uses `CancellationToken.None` so the discard is not aborted by the cancellation above;
        // failures are swallowed because the control is going away.
        try { _result = await _client.SendAsync<FeedbackDiagnosticsResult>(PipeOperation.FeedbackDiagnosticsDiscard, CancellationToken.None); }
        catch (Exception) { }
    }
    private async Task RefreshLocalAsync()
    {
        if (_busy || _refreshing || !IsLoaded || !_linked)
            return;
        _refreshing = true;
        // The result is applied only if no cancel, link change or new operation incremented
        // `_generation` during the await.
        var generation = _generation;
        try
        {
            var result = await _client.SendAsync<FeedbackDiagnosticsResult>(PipeOperation.FeedbackDiagnosticsStatus, CancellationToken.None);
            if (generation == _generation)
                Apply(result);
        }
        catch (Exception)
        {
            DiagnosticStatusText.Text = "Private diagnostics is unavailable until the matching Peldedex Service is ready. Game controls and your account link are independent.";
        }
        finally { _refreshing = false; }
    }
    private void ClearReview()
    {
        // Clearing the review forces a fresh page read and fresh consent before upload becomes
        // possible.
        _previewRead = false;
        _nextOffset = null;
        UploadConsentCheckBox.IsChecked = false;
        PreviewText.Text = "";
    }
    private void Apply(FeedbackDiagnosticsResult result)
    {
        // A different preview id, including a change to or from null, means the shown text belongs
        // to another preview.
        if (_result.Preview?.PreviewId != result.Preview?.PreviewId)
            ClearReview();
        _result = result;
        Render();
    }
    private void Render()
    {
        // Setting `ItemsSource` and `SelectedItem` below raises `SelectionChanged`; this flag
        // keeps that handler from resetting consent.
        _rendering = true;
        try
        {
            DiagnosticStatusText.Text = _linked ? _result.Detail : "Link your Peldedex.ca account to submit reviewed logs privately. Usage sharing may stay OFF.";
            // Captured before `ItemsSource` is reassigned, since reassignment can drop the
            // selection.
            var priorId = (ReportPicker.SelectedItem as FeedbackDiagnosticReport)?.Id;
            ReportPicker.ItemsSource = _result.Reports;
            ReportPicker.SelectedItem = FeedbackDiagnosticPresentationRules.SelectReport(_result.Reports, priorId, _result.ReportId);
            var selected = ReportPicker.SelectedItem as FeedbackDiagnosticReport;
            var success = _result.State == FeedbackDiagnosticsState.Succeeded;
            var unknown = _result.State == FeedbackDiagnosticsState.Unknown;
            // `Succeeded` and `Unknown` lock report selection and preparation; `Unknown` must
            // first be acknowledged through `AcknowledgeUncertaintyButton`.
            ReportsButton.IsEnabled = _linked && !_busy && !success && !unknown;
            ReportPicker.IsEnabled = _linked && !_busy && !success && !unknown && _result.Reports.Count > 0;
            PreparePreviewButton.IsEnabled = _linked && !_busy && !success && !unknown && selected is { AttachmentPresent: false };
            // Cancel stays available while anything is busy, uploading or succeeded, or while a
            // preview exists.
            CancelDiagnosticButton.IsEnabled = _busy || success || _result.State == FeedbackDiagnosticsState.Uploading || _result.Preview is not null;
            DiagnosticProgress.Visibility = _busy || success || _result.State == FeedbackDiagnosticsState.Uploading ? Visibility.Visible : Visibility.Collapsed;
            CheckSubmissionButton.Visibility = _result.SubmissionId is null ? Visibility.Collapsed : Visibility.Visible;
            CheckSubmissionButton.IsEnabled = _linked && !_busy && !success;
            AcknowledgeUncertaintyButton.Visibility = unknown ? Visibility.Visible : Visibility.Collapsed;
            AcknowledgeUncertaintyButton.IsEnabled = _linked && !_busy;
            ReportLimitText.Visibility = _result.Reports.Count > 0 || _result.State == FeedbackDiagnosticsState.Failed ? Visibility.Visible : Visibility.Collapsed;
            ReportLimitText.Text = (_result.ReportsTruncated ? $"Showing your newest 20 bug reports. Use the website for older reports. " : "") + FeedbackDiagnosticPresentationRules.ReportGuidance(selected);
            DiagnosticPreviewPanel.Visibility = _result.Preview is null ? Visibility.Collapsed : Visibility.Visible;
            if (_result.Preview is { } preview)
                PreviewSummaryText.Text = $"Prepared {preview.Bytes:N0} bytes · Expires {preview.ExpiresAt.ToLocalTime():t}\n{string.Join("\n", preview.Entries.Select(e => $"{e.Name}: {e.Bytes:N0} bytes"))}\n{preview.Detail}";
            PreviewStartButton.IsEnabled = !_busy && _result.Preview is not null;
            PreviewNextButton.IsEnabled = !_busy && _nextOffset is not null;
            // Consent can be given only after at least one page was read and while the service
            // state is `Prepared`.
            UploadConsentCheckBox.IsEnabled = !_busy && _previewRead && _result.State == FeedbackDiagnosticsState.Prepared;
            // `CanUpload` also requires the checkbox to be ticked and the selected report to match
            // the prepared one.
            UploadDiagnosticButton.IsEnabled = !_busy && _previewRead && FeedbackDiagnosticPresentationRules.CanUpload(_result, _linked, UploadConsentCheckBox.IsChecked == true, selected?.Id);
        }
        finally { _rendering = false; }
    }
    private async Task RunAsync(Func<CancellationToken, Task<FeedbackDiagnosticsResult>> action)
    {
        if (_busy || !_linked)
            return;
        _busy = true;
        // Pre-incremented so that a pending poll result or an older reply is discarded when it
        // arrives.
        var generation = ++_generation;
        using var operation = new CancellationTokenSource();
        _operation = operation;
        Render();
        try
        {
            try
            {
                var next = await action(operation.Token);
                if (generation == _generation)
                    Apply(next);
                return;
            }
            catch (Exception) { }
            // A changed generation means the user cancelled or the link changed, so the failure is
            // expected and no recovery query is made.
            if (generation != _generation)
                return;
            // The request may have been processed and only its result may be lost. One status
            // query is enough to expose the service state without blindly duplicating an upload.
            try
            {
                var next = await _client.SendAsync<FeedbackDiagnosticsResult>(PipeOperation.FeedbackDiagnosticsStatus, CancellationToken.None);
                if (generation == _generation)
                    Apply(next);
            }
            catch (Exception)
            {
                // Keeps the previous result and replaces only its `Detail`; the `Render` in
                // `finally` shows the message.
                if (generation == _generation)
                    _result = _result with { Detail = "The operation could not be confirmed. Do not repeat an upload: check its status or your bug report on the website first." };
            }
        }
        finally
        {
            // A later operation may already have installed its own source; only this call's source
            // is cleared.
            if (ReferenceEquals(_operation, operation))
                _operation = null;
            _busy = false;
            Render();
        }
    }
    private async void Reports_Click(object sender, RoutedEventArgs e) => await RunAsync(t => _client.SendAsync<FeedbackDiagnosticsResult>(PipeOperation.FeedbackDiagnosticsReports, t));
    private async void Prepare_Click(object sender, RoutedEventArgs e)
    {
        // Preparation is allowed only for a selected report that has no attachment.
        if (!_linked || ReportPicker.SelectedItem is not FeedbackDiagnosticReport { AttachmentPresent: false } selected)
            return;
        // Cleared first so text and consent from an earlier preview cannot carry over to the new
        // one.
        ClearReview();
        await RunAsync(t => _client.SendAsync<CreateFeedbackDiagnosticPreviewPayload, FeedbackDiagnosticsResult>(PipeOperation.FeedbackDiagnosticsPrepare, new(selected.Id), t));
        // When preparation leaves the state `Prepared`, the first page is loaded immediately so
        // the user can review it.
        if (_result.State == FeedbackDiagnosticsState.Prepared)
            await ReadPageAsync(0);
    }
    private async Task ReadPageAsync(int offset)
    {
        // Uses the same single-operation and link guards as `RunAsync`, plus a required current
        // preview.
        if (_busy || !_linked || _result.Preview is not { } preview)
            return;
        _busy = true;
        var generation = ++_generation;
        using var operation = new CancellationTokenSource();
        _operation = operation;
        Render();
        try
        {
            var page = await _client.SendAsync<ReadFeedbackDiagnosticPreviewPayload, FeedbackDiagnosticPreviewPage>(
                PipeOperation.FeedbackDiagnosticsPreviewRead, new(preview.PreviewId, offset), operation.Token);
            // The page is shown only if nothing invalidated the read and the preview was not
            // replaced meanwhile.
            if (generation == _generation && _result.Preview?.PreviewId == preview.PreviewId)
            {
                PreviewText.Text = page.Text;
                _nextOffset = page.NextOffset;
                _previewRead = true;
            }
        }
        catch (Exception)
        {
            // A failed current read wipes the review, which also leaves `_previewRead` false so
            // upload stays disabled.
            if (generation == _generation)
            {
                ClearReview();
                _result = _result with { Detail = "This preview is unavailable or expired. Prepare a new preview before approving an upload." };
            }
        }
        finally
        {
            if (ReferenceEquals(_operation, operation))
                _operation = null;
            _busy = false;
            Render();
        }
    }
    private async void PreviewStart_Click(object sender, RoutedEventArgs e) => await ReadPageAsync(0);
    private async void PreviewNext_Click(object sender, RoutedEventArgs e) { if (_nextOffset is { } offset) await ReadPageAsync(offset); }
    /// <summary>
    /// Re-renders so the upload button follows the checkbox.
    /// </summary>
    private void Consent_Click(object sender, RoutedEventArgs e) => Render();
    private void Report_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_rendering)
            return;
        // Switching report withdraws consent, since consent applies to one report.
        UploadConsentCheckBox.IsChecked = false;
        Render();
    }
    private async void Upload_Click(object sender, RoutedEventArgs e)
    {
        // Conditions are checked again because the state may have changed after the button was
        // enabled.
        if (ReportPicker.SelectedItem is not FeedbackDiagnosticReport selected || !_previewRead
            || !FeedbackDiagnosticPresentationRules.CanUpload(_result, _linked, UploadConsentCheckBox.IsChecked == true, selected.Id)
            || _result.Preview is not { } preview || _result.ReportId is not { } reportId)
            return;
        // Consent is used once: it is cleared before sending, so any retry needs a fresh approval.
        UploadConsentCheckBox.IsChecked = false;
        await RunAsync(t => _client.SendAsync<UploadFeedbackDiagnosticPayload, FeedbackDiagnosticsResult>(
            PipeOperation.FeedbackDiagnosticsUpload,
            new(preview.PreviewId, reportId, preview.Sha256, preview.Bytes, true), t));
    }
    private async void CheckStatus_Click(object sender, RoutedEventArgs e)
    {
        if (_result.SubmissionId is not { } submission)
            return;
        await RunAsync(t => _client.SendAsync<CheckFeedbackDiagnosticSubmissionPayload, FeedbackDiagnosticsResult>(
            PipeOperation.FeedbackDiagnosticsCheck, new(submission), t));
    }
    private async void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Invalidates any in-flight reply first, then asks the service to discard whether or not
        // an operation is running.
        _generation++;
        _operation?.Cancel();
        ClearReview();
        // Called directly rather than through `RunAsync`, so it also runs while `_busy` is set.
        try { Apply(await _client.SendAsync<FeedbackDiagnosticsResult>(PipeOperation.FeedbackDiagnosticsDiscard, CancellationToken.None)); }
        catch (Exception)
        {
            DiagnosticStatusText.Text = "Cancellation could not be confirmed. Check upload status before trying another upload. Game controls are unaffected.";
        }
    }

    private async void AcknowledgeUncertainty_Click(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow(this);
        // Continues only in the `Unknown` state and after explicit confirmation; the dialog
        // defaults to "No".
        if (_result.State != FeedbackDiagnosticsState.Unknown || window is null || !DsmDialogWindow.Confirm(window,
            "Confirm website check", "Have you checked your bug report?",
            "An unknown upload may already be attached. Have you checked your bug report on the website? Continuing only dismisses this local uncertain result; it does not prove the upload failed or remove any attachment. A new upload will require a fresh preview and approval.",
            "Yes, I checked", DsmDialogKind.Warning, "No", cancelIsDefault: true))
            return;
        ClearReview();
        await RunAsync(t => _client.SendAsync<AcknowledgeFeedbackDiagnosticUncertaintyPayload, FeedbackDiagnosticsResult>(
            PipeOperation.FeedbackDiagnosticsAcknowledgeUncertainty, new(true), t));
    }
}

internal static class FeedbackDiagnosticPresentationRules
{
    /// <summary>
    /// Prefers the previously selected report, then the operation's report, then the first one. For
    /// example, with ids 7 and 9: prior 9 gives 9; prior 4 with operation 7 gives 7; no match gives
    /// 7.
    /// </summary>
    internal static FeedbackDiagnosticReport? SelectReport(IReadOnlyList<FeedbackDiagnosticReport> reports, long? priorId, long? operationId)
        => reports.FirstOrDefault(r => r.Id == priorId) ?? reports.FirstOrDefault(r => r.Id == operationId) ?? reports.FirstOrDefault();

    internal static string ReportGuidance(FeedbackDiagnosticReport? selected)
    {
        if (selected is null)
            return "No bug reports found. Create a bug report on the website first.";
        return selected.AttachmentPresent
            ? "The selected report already has a private attachment. It cannot be replaced here; delete its attachment on the website first or select another report."
            : "Selected report is ready for a local log preview. Nothing is uploaded until you review and approve it.";
    }

    /// <summary>
    /// `ReportId` must be positive and equal to the selection, and a non-null `SubmissionId` blocks
    /// another upload.
    /// </summary>
    internal static bool CanUpload(FeedbackDiagnosticsResult result, bool linked, bool consent, long? selectedReportId) =>
        linked && consent && result.State == FeedbackDiagnosticsState.Prepared && result.Preview is not null &&
        result.SubmissionId is null && result.ReportId is > 0 && result.ReportId == selectedReportId;
}
