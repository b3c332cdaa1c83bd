/*
 * Runs the flow for attaching a log-only diagnostic snapshot to one of the user's bug reports. It
 * lists the reports, builds a local preview, serves its pages, uploads the approved bytes, and
 * then polls or acknowledges the outcome. A semaphore lets only one async operation run at a time,
 * while a separate monitor guards the shared state, so GetStatus and Cancel can run alongside
 * them. Each operation captures a generation number, and Cancel or identity invalidation
 * increments it so results from stale work are discarded. Once an upload starts, its submission
 * stays pinned and further uploads are refused.
 */
using Peldedex.Core.Feedback;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Security.Cryptography;

namespace Peldedex.Service;

internal sealed class FeedbackDiagnosticsCoordinator
{
    private readonly FeedbackCoordinator _feedback;
    private readonly FeedbackDiagnosticPreviewStore _previews;
    private readonly IFeedbackDiagnosticApiClient _api;
    private readonly TimeProvider _clock;
    private readonly Microsoft.Extensions.Logging.ILogger<FeedbackDiagnosticsCoordinator>? _logger;
    /// <summary>
    /// Admits one async operation at a time; each public async method waits on it before touching
    /// the API or the preview store and releases it in its finally block.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Guards every mutable field below; it is taken briefly and never held across an await. C#
    /// monitors are reentrant, so nested calls such as GetStatus or InvalidateIdentity from inside
    /// a locked block work.
    /// </summary>
    private readonly object _stateGate = new();
    private ReportsContext? _reports;
    /// <summary>
    /// Set when a receipt says the attachment was removed or expired, forcing a reports refresh
    /// before another preview can be prepared.
    /// </summary>
    private bool _reportsNeedRefresh;
    private PreviewContext? _preview;
    /// <summary>
    /// The pinned upload. While it is set, UploadAsync refuses to send again and failures map to
    /// RecoveryRequired instead of Failed.
    /// </summary>
    private SubmissionContext? _submission;
    /// <summary>
    /// Cancellation source of the running operation, so Cancel and InvalidateIdentity can abort it
    /// from outside the semaphore.
    /// </summary>
    private CancellationTokenSource? _active;
    /// <summary>
    /// Incremented by Cancel and InvalidateIdentity; an operation whose captured value differs is
    /// stale and may not change state.
    /// </summary>
    private long _generation;
    private FeedbackDiagnosticsResult _status = new();

    public FeedbackDiagnosticsCoordinator(FeedbackCoordinator feedback, FeedbackDiagnosticPreviewStore previews, IFeedbackDiagnosticApiClient api, TimeProvider clock, Microsoft.Extensions.Logging.ILogger<FeedbackDiagnosticsCoordinator>? logger = null)
    {
        _feedback = feedback;
        _previews = previews;
        _api = api;
        _clock = clock;
        _logger = logger;
        // An identity change raised by the feedback coordinator wipes all cached reports, previews
        // and submissions here.
        _feedback.DiagnosticIdentityInvalidated += InvalidateIdentity;
    }

    public FeedbackDiagnosticsResult GetStatus()
    {
        lock (_stateGate)
        {
            // Checks the most specific context that exists: the preview first, then the
            // submission, then the cached reports.
            var credentials = _preview?.Credentials ?? _submission?.Credentials ?? _reports?.Credentials;
            if (credentials is not null && !_feedback.IsDiagnosticCredentialCurrent(credentials))
                InvalidateIdentity();
            else if (_preview is not null && _preview.Result.ExpiresAt <= _clock.GetUtcNow())
            {
                _preview = null;
                _previews.Invalidate();
                _status = _status with { State = FeedbackDiagnosticsState.Failed, Preview = null, Detail = "The local diagnostic preview expired. Prepare and review a new preview before uploading." };
            }
            return _status;
        }
    }

    public async Task<FeedbackDiagnosticsResult> ReportsAsync(CancellationToken token)
    {
        await _gate.WaitAsync(token).ConfigureAwait(false);
        // BeginOperation runs after the semaphore is acquired and releases it itself if it throws,
        // because the try/finally below is not yet entered.
        var operation = BeginOperation(token);
        try
        {
            var credentials = await _feedback.GetDiagnosticCredentialsAsync(operation.Token).ConfigureAwait(false);
            var response = await _api.ReportsAsync(credentials.Enrollment, credentials.Version, operation.Token).ConfigureAwait(false);
            FeedbackDiagnosticProtocol.ValidateReports(response);
            lock (_stateGate)
            {
                // A Cancel, identity change or expired credential during the await makes this
                // response stale; the current status is returned and nothing is cached.
                if (!IsCurrent(operation, credentials))
                    return GetStatus();
                // Copies the reports into an array so the cached list is independent of the
                // response object.
                _reports = new ReportsContext(credentials, Array.AsReadOnly(response.Reports.ToArray()));
                _reportsNeedRefresh = false;
                // With a submission pinned, its state and detail are kept so a reports refresh
                // does not hide an uploading or recovery state.
                _status = _status with { State = _submission is null ? FeedbackDiagnosticsState.Ready : _status.State, Reports = _reports.Reports, ReportsTruncated = response.Truncated, Detail = _submission is null ? "Select your own bug report, prepare a local log-only preview, and review it before approving upload. Existing attachments must be removed on the website first." : _status.Detail };
                return _status;
            }
        }
        catch (Exception exception)
        {
            return FailOperation(operation, "Diagnostic reports are unavailable. Check your website account and feature availability; your installation link was not declared revoked.", exception);
        }
        finally
        {
            // The active source is cleared before the semaphore is released and disposed last. A
            // concurrent Cancel may still see a disposed source, which is why Cancel catches
            // ObjectDisposedException.
            EndOperation(operation);
            _gate.Release();
            operation.Dispose();
        }
    }

    public async Task<FeedbackDiagnosticsResult> CreatePreviewAsync(long reportId, CancellationToken token)
    {
        if (!FeedbackDiagnosticProtocol.IsId(reportId)) throw new InvalidDataException("Select a valid bug report.");
        await _gate.WaitAsync(token).ConfigureAwait(false);
        var operation = BeginOperation(token);
        // Records which phase failed: Feedback while obtaining credentials, Preview after that. It
        // is passed to DiagnosticPreparationFailure.Describe for the log and message.
        var source = DiagnosticSource.Feedback;
        try
        {
            var credentials = await _feedback.GetDiagnosticCredentialsAsync(operation.Token).ConfigureAwait(false);
            source = DiagnosticSource.Preview;
            string binding;
            lock (_stateGate)
            {
                if (!IsCurrent(operation, credentials)) return GetStatus();
                if (_status.State == FeedbackDiagnosticsState.RecoveryRequired)
                    return _status = _status with { Detail = "Check the prior submission status or explicitly acknowledge checking the website before preparing another preview. The prior outcome remains unknown." };
                // Proceeds only if the cached reports are fresh, belong to current credentials,
                // and contain exactly this id with AttachmentPresent false. A missing report
                // yields null, which also fails the check. Duplicate ids make SingleOrDefault
                // throw, and that surfaces through the catch as a failure.
                if (_reportsNeedRefresh || _reports is null || !_feedback.IsDiagnosticCredentialCurrent(_reports.Credentials) || _reports.Reports.SingleOrDefault(report => report.Id == reportId)?.AttachmentPresent != false)
                    return _status = _status with { Detail = "Refresh your bug reports and select one without an existing attachment. An accepted attachment is never silently replaced." };
                binding = Binding(credentials, reportId);
                // Any prior preview and submission are discarded before building a new one; this
                // is the only path besides acknowledgement and identity invalidation that clears a
                // pinned submission.
                _preview = null;
                _submission = null;
                _previews.Invalidate();
                _status = _status with { State = FeedbackDiagnosticsState.Previewing, Preview = null, SubmissionId = null, ReportId = reportId, Detail = "Preparing a bounded log-only preview locally. Nothing is being uploaded." };
            }
            // Built outside the lock because it awaits; the binding ties the stored preview to
            // these credentials and this report.
            var preview = await _previews.CreateAsync(binding, operation.Token).ConfigureAwait(false);
            lock (_stateGate)
            {
                // The freshly built preview is invalidated if the operation went stale meanwhile,
                // so no orphaned preview remains readable.
                if (!IsCurrent(operation, credentials)) { _previews.Invalidate(); return GetStatus(); }
                _preview = new PreviewContext(credentials, reportId, binding, preview);
                _status = _status with { State = FeedbackDiagnosticsState.PreviewReady, Preview = preview, Detail = "Review every included text page. Redaction is not proof all personal details were removed. Upload requires your explicit approval of this exact preview." };
                return _status;
            }
        }
        catch (Exception exception)
        {
            var failure = DiagnosticPreparationFailure.Describe(exception, source);
            _logger?.LogWarning("Local diagnostic preview unavailable: source {Source}; category {Category}; exception type {ExceptionType}", failure.Source, failure.Category, failure.ExceptionType);
            return FailOperation(operation, "A local diagnostic preview could not be prepared. No files were uploaded. " + failure.Detail + " Logs remain withheld when secret redaction is incomplete. Your saved account link and settings were preserved.", exception);
        }
        finally
        {
            EndOperation(operation);
            _gate.Release();
            operation.Dispose();
        }
    }

    public async Task<FeedbackDiagnosticPreviewPage> ReadPreviewPageAsync(Guid previewId, int offset, CancellationToken token)
    {
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            lock (_stateGate)
            {
                // Pages are served only for the current preview id under still-current
                // credentials; the stored binding is passed so the store reads the matching
                // snapshot.
                if (_preview is null || _preview.Result.PreviewId != previewId || !_feedback.IsDiagnosticCredentialCurrent(_preview.Credentials))
                    throw new InvalidOperationException("The diagnostic preview is no longer available for this link.");
                return _previews.ReadPage(previewId, _preview.Binding, offset);
            }
        }
        finally { _gate.Release(); }
    }

    public async Task<FeedbackDiagnosticsResult> UploadAsync(Guid previewId, long reportId, string expectedSha256, long expectedBytes, bool consent, CancellationToken token)
    {
        if (!consent) throw new InvalidDataException("Explicit approval is required to upload the reviewed diagnostic preview.");
        // Caps the approved size at 2 * 1024 * 1024 = 2,097,152 bytes; for example 2,097,153 is
        // rejected before the semaphore is even awaited.
        if (previewId == Guid.Empty || !FeedbackDiagnosticProtocol.IsId(reportId) || !FeedbackDiagnosticProtocol.IsDigest(expectedSha256) || expectedBytes <= 0 || expectedBytes > 2 * 1024 * 1024) throw new InvalidDataException("The approved diagnostic preview descriptor is invalid.");
        await _gate.WaitAsync(token).ConfigureAwait(false);
        var operation = BeginOperation(token);
        byte[]? bytes = null;
        SubmissionContext? submission = null;
        try
        {
            lock (_stateGate)
            {
                if (_submission is not null) return _status = _status with { Detail = "This preview has already been submitted. No second upload will be sent. Use Check status, and check the website if its outcome is uncertain." };
                var preview = _preview;
                // Every field of the caller's descriptor must match the stored preview, so only
                // the exact preview the user approved can be uploaded.
                if (preview is null || preview.Result.PreviewId != previewId || preview.ReportId != reportId || preview.Result.Sha256 != expectedSha256 || preview.Result.Bytes != expectedBytes || !_feedback.IsDiagnosticCredentialCurrent(preview.Credentials) || _submission is not null) throw new InvalidOperationException("Prepare and approve a current preview. A submitted preview cannot be sent again.");
                bytes = _previews.CopyUploadBytes(previewId, preview.Binding);
                // Recomputes a lowercase hex SHA-256 over the copied bytes and compares it and the
                // length with the approved values, proving the bytes sent are the bytes reviewed.
                if (bytes.Length != expectedBytes || Convert.ToHexStringLower(SHA256.HashData(bytes)) != expectedSha256) throw new InvalidDataException("The immutable diagnostic snapshot did not match its approved descriptor.");
                operation.Token.ThrowIfCancellationRequested();
                // The submission gets a fresh hyphenated GUID and is pinned before the network
                // call, so an uncertain outcome can still be checked by id and a second send is
                // blocked.
                submission = new SubmissionContext(preview.Credentials, Guid.NewGuid().ToString("D"), reportId, expectedSha256, expectedBytes);
                _submission = submission;
                _preview = null;
                _previews.Invalidate();
                _status = _status with { State = FeedbackDiagnosticsState.Uploading, Preview = null, ReportId = reportId, SubmissionId = submission.Id, Detail = "Uploading the exact approved log-only snapshot. No game operation is affected." };
            }
            var response = await _api.UploadAsync(submission.Credentials.Enrollment, submission.Credentials.Version, submission.Id, submission.ReportId, bytes, submission.Sha256, operation.Token).ConfigureAwait(false);
            FeedbackDiagnosticProtocol.ValidateUploadReceipt(response, submission.Id, submission.ReportId, submission.Sha256, submission.Bytes);
            return ApplyReceipt(operation, submission, response);
        }
        catch (Exception exception)
        {
            // The message depends on whether the submission was pinned: before it nothing left the
            // machine, after it the outcome is unknown and FailOperation moves to
            // RecoveryRequired.
            return FailOperation(operation, submission is null ? "The approved preview is unavailable or changed. Nothing was uploaded; prepare and review a new preview." : "Upload outcome is uncertain. Use Check status only; do not upload these bytes again. If status is unavailable, check the bug report on Peldedex.ca.", exception);
        }
        finally
        {
            // The copied upload buffer is wiped on every path, whether the upload succeeded,
            // failed or was cancelled.
            if (bytes is not null) CryptographicOperations.ZeroMemory(bytes);
            EndOperation(operation);
            _gate.Release();
            operation.Dispose();
        }
    }

    public async Task<FeedbackDiagnosticsResult> CheckStatusAsync(string submissionId, CancellationToken token)
    {
        if (!FeedbackProtocol.IsUuid(submissionId)) throw new InvalidDataException("Select a valid diagnostic submission.");
        await _gate.WaitAsync(token).ConfigureAwait(false);
        var operation = BeginOperation(token);
        try
        {
            SubmissionContext submission;
            lock (_stateGate)
            {
                // Status can only be checked for the pinned submission of the current link; a
                // stale or foreign id is rejected before any request.
                submission = _submission ?? throw new InvalidOperationException("No pinned diagnostic submission is available.");
                if (submission.Id != submissionId || !_feedback.IsDiagnosticCredentialCurrent(submission.Credentials)) throw new InvalidOperationException("The diagnostic submission does not belong to the current link.");
            }
            var response = await _api.StatusAsync(submission.Credentials.Enrollment, submission.Credentials.Version, submission.Id, operation.Token).ConfigureAwait(false);
            FeedbackDiagnosticProtocol.ValidateReceipt(response, submission.Id);
            // Beyond basic receipt validation, the report id must match and an attached result
            // must carry the approved digest, size and a zip extension.
            if (response.ReportId != submission.ReportId || (response.State == "attached" && (response.Attachment.Sha256 != submission.Sha256 || response.Attachment.Bytes != submission.Bytes || response.Attachment.Extension != "zip"))) throw new InvalidDataException("The receipt does not match the approved diagnostic snapshot.");
            return ApplyReceipt(operation, submission, response);
        }
        catch (Exception exception)
        {
            return FailOperation(operation, "Submission status is uncertain or unavailable. A missing receipt does not prove the upload failed. Check the report on Peldedex.ca before deliberately preparing another submission.", exception);
        }
        finally
        {
            EndOperation(operation);
            _gate.Release();
            operation.Dispose();
        }
    }
    /// <summary>
    /// Clears a RecoveryRequired submission after the user confirms checking the website,
    /// unblocking CreatePreviewAsync.
    /// </summary>
    public async Task<FeedbackDiagnosticsResult> AcknowledgeUncertainAsync(bool confirmedWebsiteChecked, CancellationToken token)
    {
        if (!confirmedWebsiteChecked) throw new InvalidDataException("Confirm that you checked the report on Peldedex.ca first.");
        lock (_stateGate)
        {
            // Checked once before waiting on the semaphore to fail fast, and again after acquiring
            // it because the state may have changed while waiting.
            if (_status.State != FeedbackDiagnosticsState.RecoveryRequired || _submission is null || _active is not null) throw new InvalidOperationException("No inactive uncertain submission is available to acknowledge.");
        }
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            lock (_stateGate)
            {
                if (_status.State != FeedbackDiagnosticsState.RecoveryRequired || _submission is null || _active is not null) throw new InvalidOperationException("No inactive uncertain submission is available to acknowledge.");
                _submission = null;
                _preview = null;
                _reports = null;
                _previews.Invalidate();
                // Resets to a fresh default status; the reports are dropped too, so a refresh is
                // needed before the next preview.
                return _status = new FeedbackDiagnosticsResult { Detail = "Prior outcome remains unknown. After checking the website, refresh your reports and prepare a new preview if needed." };
            }
        }
        finally { _gate.Release(); }
    }

    public FeedbackDiagnosticsResult Cancel()
    {
        lock (_stateGate)
        {
            // With neither an active operation nor a preview there is nothing to cancel, so the
            // generation is left unchanged.
            if (_active is null && _preview is null) return _status;
            _generation++;
            try { _active?.Cancel(); } catch (ObjectDisposedException) { }
            _preview = null;
            _previews.Invalidate();
            // Cancelling with a pinned submission cannot undo an upload that may have reached the
            // server, so the state becomes RecoveryRequired instead of Cancelled.
            return _status = _status with { State = _submission is null ? FeedbackDiagnosticsState.Cancelled : FeedbackDiagnosticsState.RecoveryRequired, Preview = null, Detail = _submission is null ? "The local diagnostic operation was cancelled. Nothing was automatically uploaded." : "Upload outcome is uncertain after cancellation. Check status only; no automatic retry will occur." };
        }
    }

    private FeedbackDiagnosticsResult ApplyReceipt(Operation operation, SubmissionContext submission, FeedbackDiagnosticReceiptResponse response)
    {
        lock (_stateGate)
        {
            // Discards the receipt if the operation went stale or another submission replaced this
            // one.
            if (!IsCurrent(operation, submission.Credentials) || !ReferenceEquals(_submission, submission)) return GetStatus();
            // Maps "attached" to Attached and "removed" to Removed; any other state string, for
            // example "pending", is treated as Expired.
            var state = response.State switch { "attached" => FeedbackDiagnosticsState.Attached, "removed" => FeedbackDiagnosticsState.Removed, _ => FeedbackDiagnosticsState.Expired };
            if (state == FeedbackDiagnosticsState.Attached && _reports is not null)
            {
                // Marks the submitted report as already having an attachment, so
                // CreatePreviewAsync refuses it until the reports are refreshed.
                var reports = Array.AsReadOnly(_reports.Reports.Select(report => report.Id != submission.ReportId ? report : report with { AttachmentPresent = true, AttachmentExpiresAt = response.Attachment.ExpiresAt }).ToArray());
                _reports = _reports with { Reports = reports };
                _status = _status with { Reports = reports };
            }
            // Removal or expiry makes the cached attachment flags unreliable, so a reports refresh
            // is required before another preview.
            if (state is FeedbackDiagnosticsState.Removed or FeedbackDiagnosticsState.Expired) _reportsNeedRefresh = true;
            return _status = _status with { State = state, Detail = state == FeedbackDiagnosticsState.Attached ? "The website confirmed this exact approved snapshot is privately attached to your bug report." : "The website reports the prior attachment was removed or expired. Refresh your reports and check the website before preparing another upload. No new upload was sent." };
        }
    }

    private Operation BeginOperation(CancellationToken token)
    {
        try
        {
            lock (_stateGate)
            {
                // Links the caller's token so either the caller or Cancel/InvalidateIdentity can
                // abort the operation; the current generation is captured with it.
                var source = CancellationTokenSource.CreateLinkedTokenSource(token);
                _active = source;
                return new Operation(source, _generation);
            }
        }
        catch
        {
            _gate.Release();
            throw;
        }
    }

    private void EndOperation(Operation operation)
    {
        // Clears the active source only if it still belongs to this operation.
        lock (_stateGate) if (ReferenceEquals(_active, operation.Cancellation)) _active = null;
    }

    /// <summary>
    /// An operation is current only if no Cancel or identity change happened since it began, it is
    /// not cancelled, and the credentials are still current.
    /// </summary>
    private bool IsCurrent(Operation operation, FeedbackDiagnosticCredentialSnapshot credentials) => operation.Generation == _generation && !operation.Token.IsCancellationRequested && _feedback.IsDiagnosticCredentialCurrent(credentials);

    private FeedbackDiagnosticsResult FailOperation(Operation operation, string detail, Exception? failure = null)
    {
        lock (_stateGate)
        {
            // A stale operation's failure leaves the status unchanged, so it cannot overwrite what
            // Cancel or InvalidateIdentity set.
            if (operation.Generation != _generation) return _status;
            // A 401 drops the cached preview and reports but keeps a pinned submission, so its
            // outcome can still be checked.
            if (failure is FeedbackApiException { Status: HttpStatusCode.Unauthorized })
            {
                _preview = null;
                _reports = null;
                _previews.Invalidate();
                _status = _status with { Preview = null };
            }
            return _status = _status with { State = _submission is null ? FeedbackDiagnosticsState.Failed : FeedbackDiagnosticsState.RecoveryRequired, Detail = detail };
        }
    }

    private void InvalidateIdentity()
    {
        lock (_stateGate)
        {
            // Bumping the generation and cancelling the active source makes any in-flight
            // operation stale, so none of its results are applied after the wipe.
            _generation++;
            try { _active?.Cancel(); } catch (ObjectDisposedException) { }
            _reports = null;
            _preview = null;
            _submission = null;
            _previews.Invalidate();
            _status = new FeedbackDiagnosticsResult { State = FeedbackDiagnosticsState.Failed, Detail = "The installation link changed or authorization became unavailable. Previous diagnostic previews and submissions cannot be reused with another link." };
        }
    }

    /// <summary>
    /// Joins the identity fields, credential epoch and report id with '|' using invariant
    /// formatting. For example, account a, installation i, fingerprint f, epoch 3 and report 42
    /// give "a|i|f|3|42".
    /// </summary>
    private static string Binding(FeedbackDiagnosticCredentialSnapshot credentials, long reportId) => FormattableString.Invariant($"{credentials.Enrollment.AccountId}|{credentials.Enrollment.InstallationId}|{credentials.Enrollment.KeyFingerprint}|{credentials.Epoch}|{reportId}");

    private sealed record ReportsContext(FeedbackDiagnosticCredentialSnapshot Credentials, IReadOnlyList<FeedbackDiagnosticReport> Reports);
    private sealed record PreviewContext(FeedbackDiagnosticCredentialSnapshot Credentials, long ReportId, string Binding, FeedbackDiagnosticPreviewResult Result);
    private sealed record SubmissionContext(FeedbackDiagnosticCredentialSnapshot Credentials, string Id, long ReportId, string Sha256, long Bytes);
    /// <summary>
    /// Pairs an operation's linked cancellation source with the generation captured at its start;
    /// disposing it disposes the source.
    /// </summary>
    private sealed record Operation(CancellationTokenSource Cancellation, long Generation) : IDisposable
    {
        internal CancellationToken Token => Cancellation.Token;
        public void Dispose() => Cancellation.Dispose();
    }
}
