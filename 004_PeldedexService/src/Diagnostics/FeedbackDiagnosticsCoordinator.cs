/*
 * Runs the feedback diagnostic flow: it lists the user's bug reports, builds a local redacted
 * preview tied to one report and credential snapshot, serves that preview page by page, uploads
 * exactly the approved bytes, and then reads back the website's receipt. Public operations run one
 * at a time through an async semaphore. A separate lock guards the shared status, the report,
 * preview and submission contexts, the active cancellation source and the generation counter. Each
 * operation captures the generation when it starts; Cancel and identity invalidation increment it,
 * so results that arrive later from older work are discarded. Once a submission is pinned,
 * failures and cancellations report Uncertain instead of Unavailable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Peldedex.Core.Activity;
using Peldedex.Core.Feedback;
using Peldedex.Service.Activity;
using Microsoft.Extensions.Logging;
namespace Peldedex.Service.Diagnostics;

internal sealed class FeedbackDiagnosticsCoordinator
{
    /// <summary>
    /// Step labels for preview preparation. Only the first label is reported here, before any
    /// validation; the steps object is then passed on to the preview store.
    /// </summary>
    internal static readonly ProgressedChange PreviewChange = new(
        "Preparing log preview",
        new[] { "Check account link", "Collect redaction secrets",
            "Read Service log", "Redact log text", "Build preview ZIP" },
        null,
        PeldedexActivityOperation.Diagnostics,
        "Feedback diagnostic preview",
        "The local diagnostic preview is ready for review.");
    /// <summary>
    /// UploadAsync reports these labels as steps 1, 2 and 3 by array index, so their order must
    /// match the reporting calls.
    /// </summary>
    internal static readonly ProgressedChange UploadChange = new(
        "Uploading reviewed logs",
        new[] { "Check approved preview", "Upload approved logs",
            "Check upload receipt" }, null,
        PeldedexActivityOperation.Diagnostics,
        "Feedback diagnostic upload",
        "The website confirmed the diagnostic upload.");

    /// <summary>
    /// Only a PreviewReady result gets the stock completion text. Any other state returned
    /// normally, such as Cancelled or Unavailable, gets the generic not-prepared text.
    /// </summary>
    internal static string PreviewCompletedMessage(
        Peldedex.Core.Feedback.FeedbackDiagnosticsResult result)
    {
        return result.State
            == Peldedex.Core.Feedback.FeedbackDiagnosticsState.PreviewReady
            ? PreviewChange.CompletedMessage
            : "The local diagnostic preview was not prepared. Review the " +
              "diagnostic status before trying again.";
    }
    /// <summary>
    /// Only Attached counts as confirmed. Removed or Expired receipts, and Uncertain or Unavailable
    /// failures, get the not-confirmed text.
    /// </summary>
    internal static string UploadCompletedMessage(
        Peldedex.Core.Feedback.FeedbackDiagnosticsResult result)
    {
        return result.State
            == Peldedex.Core.Feedback.FeedbackDiagnosticsState.Attached
            ? UploadChange.CompletedMessage
            : "The diagnostic upload was not confirmed. Check upload status " +
              "before trying again.";
    }
    private readonly FeedbackCoordinator _feedback;
    private readonly FeedbackDiagnosticPreviewStore _previews;
    private readonly IFeedbackDiagnosticApiClient _api;
    private readonly TimeProvider _clock;
    private readonly ILogger<FeedbackDiagnosticsCoordinator>? _logger;
    /// <summary>
    /// Serializes the async operations and stays held across their awaits. _stateGate is taken only
    /// for short synchronous sections, because a lock body cannot contain an await.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _stateGate = new();
    /// <summary>
    /// The last result handed to callers. It is replaced with `with` copies, so changing one field
    /// keeps the others.
    /// </summary>
    private FeedbackDiagnosticsResult _status = new();
    private ReportsContext? _reports;
    /// <summary>
    /// Set when a receipt says an attachment was removed or expired. CreatePreviewAsync refuses to
    /// continue until ReportsAsync reloads the list.
    /// </summary>
    private bool _reportsNeedRefresh;
    private PreviewContext? _preview;
    private SubmissionContext? _submission;
    /// <summary>
    /// Linked source of the running operation, kept so Cancel and InvalidateIdentity can cancel it
    /// from outside the semaphore.
    /// </summary>
    private CancellationTokenSource? _active;
    /// <summary>
    /// Incremented by Cancel and InvalidateIdentity. An operation whose captured value differs is
    /// stale and must not overwrite status.
    /// </summary>
    private long _generation;

    public FeedbackDiagnosticsCoordinator(
        FeedbackCoordinator feedback,
        FeedbackDiagnosticPreviewStore previews,
        IFeedbackDiagnosticApiClient api, TimeProvider clock,
        ILogger<FeedbackDiagnosticsCoordinator>? logger = null)
    {
        _feedback = feedback; _previews = previews; _api = api; _clock = clock;
        _logger = logger;
        // When the feedback link changes, the running operation is cancelled and all diagnostic
        // state is wiped under the lock.
        _feedback.DiagnosticIdentityInvalidated += InvalidateIdentity;
    }

    /// <summary>
    /// Enforces credential currency and preview expiry at read time. Other methods also call it
    /// while already holding _stateGate, which is allowed because Monitor locks are reentrant.
    /// </summary>
    public FeedbackDiagnosticsResult GetStatus()
    {
        lock (_stateGate)
        {
            // Takes the first context present, checking the preview, then the submission, then the
            // reports, so one stale credential is enough to reset everything.
            var credentials = _preview?.Credentials ?? _submission?.Credentials
                ?? _reports?.Credentials;
            if (credentials is not null
                && !_feedback.IsDiagnosticCredentialCurrent(credentials))
            {
                InvalidateIdentity();
                return _status;
            }
            // The test is ExpiresAt <= now, so a preview whose expiry equals the current instant
            // already counts as expired.
            if (_preview is not null
                && _preview.Result.ExpiresAt <= _clock.GetUtcNow())
            {
                _preview = null;
                _previews.Invalidate();
                _status = _status with
                {
                    State = FeedbackDiagnosticsState.Unavailable,
                    Preview = null,
                    Detail = "The local diagnostic preview expired. Prepare and "
                        + "review a new preview before uploading."
                };
            }
            return _status;
        }
    }

    public async Task<FeedbackDiagnosticsResult> ReportsAsync(CancellationToken token)
    {
        // The semaphore is taken before BeginOperation. If BeginOperation throws, it releases the
        // semaphore itself, because this method's finally has not been entered yet.
        await _gate.WaitAsync(token).ConfigureAwait(false);
        using var operation = BeginOperation(token);
        try
        {
            var credentials = await _feedback.GetDiagnosticCredentialsAsync(
                operation.Token).ConfigureAwait(false);
            var response = await _api.ReportsAsync(credentials.Enrollment,
                credentials.Version, operation.Token).ConfigureAwait(false);
            // A malformed response throws here and goes through FailOperation, so _reports is
            // never set from an invalid response.
            FeedbackDiagnosticProtocol.ValidateReports(response);
            lock (_stateGate)
            {
                // Re-checked after the awaits. A Cancel or link change in the meantime makes this
                // result stale, and the current status is returned unchanged.
                if (!IsCurrent(operation, credentials))
                {
                    return GetStatus();
                }
                // The reports are copied into a read-only array so that later changes to the
                // response list cannot alter the stored reports.
                _reports = new ReportsContext(credentials,
                    Array.AsReadOnly(response.Reports.ToArray()));
                _reportsNeedRefresh = false;
                // A pinned submission keeps its own state and detail, so refreshing the reports
                // cannot hide an Uploading or Uncertain outcome.
                _status = _status with
                {
                    State = _submission is null ? FeedbackDiagnosticsState.ReportsReady
                        : _status.State,
                    Reports = _reports.Reports,
                    ReportsTruncated = response.Truncated,
                    Detail = _submission is null
                        ? "Select your own bug report, prepare a local log-only " +
                          "preview, and review it before approving upload. " +
                          "Existing attachments must be removed on the website first."
                        : _status.Detail
                };
                return _status;
            }
        }
        catch (Exception failure)
        {
            return FailOperation(operation, "Diagnostic reports are unavailable. " +
                "Check your website account and feature availability; your " +
                "installation link was not declared revoked.", failure);
        }
        finally { EndOperation(operation); _gate.Release(); }
    }

    public async Task<FeedbackDiagnosticsResult> CreatePreviewAsync(
        long reportId, CancellationToken token,
        Peldedex.Service.Activity.IOperationSteps? steps = null)
    {
        steps?.Report(1, PreviewChange.Steps[0] + "…");
        if (!FeedbackDiagnosticProtocol.IsId(reportId))
        {
            throw new InvalidDataException("Select a valid bug report.");
        }
        await _gate.WaitAsync(token).ConfigureAwait(false);
        using var operation = BeginOperation(token);
        // Records which phase failed for the log: Feedback while credentials are being fetched,
        // and Preview for everything after that.
        var source = DiagnosticSource.Feedback;
        try
        {
            var credentials = await _feedback.GetDiagnosticCredentialsAsync(
                operation.Token).ConfigureAwait(false);
            source = DiagnosticSource.Preview;
            string binding;
            lock (_stateGate)
            {
                if (!IsCurrent(operation, credentials))
                {
                    return GetStatus();
                }
                // An unresolved upload blocks new previews until AcknowledgeUncertainAsync or an
                // identity change clears it.
                if (_status.State == FeedbackDiagnosticsState.Uncertain)
                {
                    return _status = _status with
                    {
                        Detail = "Check the prior submission status or explicitly " +
                            "acknowledge checking the website before preparing " +
                            "another preview. The prior outcome remains unknown."
                    };
                }
                // The report must be loaded and must not have an attachment. The pattern also
                // rejects a missing id, because SingleOrDefault then yields null. If the list
                // holds the same id twice, SingleOrDefault throws and the catch reports the
                // failure.
                if (_reportsNeedRefresh || _reports is null
                    || !_feedback.IsDiagnosticCredentialCurrent(_reports.Credentials)
                    || _reports.Reports.SingleOrDefault(report => report.Id == reportId)
                        is not { AttachmentPresent: false })
                {
                    return _status = _status with
                    {
                        Detail = "Refresh your bug reports and select one without an " +
                            "existing attachment. An accepted attachment is never " +
                            "silently replaced."
                    };
                }
                // The binding ties the preview to this account, installation, key, epoch and
                // report. Pages and upload bytes can be read back only with the same string.
                binding = Binding(credentials, reportId);
                // Any earlier preview and submission are dropped before the new preview is built,
                // so only one candidate snapshot exists at a time.
                _preview = null; _submission = null; _previews.Invalidate();
                _status = _status with
                {
                    State = FeedbackDiagnosticsState.Preparing,
                    Preview = null, SubmissionId = null, ReportId = reportId,
                    Detail = "Preparing a bounded log-only preview locally. Nothing " +
                        "is being uploaded."
                };
            }
            // The preview is built outside the lock because it is awaited. The status already says
            // Preparing, so readers see progress.
            var result = await _previews.CreateAsync(binding, operation.Token, steps)
                .ConfigureAwait(false);
            lock (_stateGate)
            {
                // If the operation went stale while the preview was being built, the freshly
                // stored preview is discarded so that it cannot be read or uploaded.
                if (!IsCurrent(operation, credentials))
                {
                    _previews.Invalidate();
                    return GetStatus();
                }
                _preview = new PreviewContext(credentials, reportId, binding, result);
                return _status = _status with
                {
                    State = FeedbackDiagnosticsState.PreviewReady,
                    Preview = result,
                    Detail = "Review every included text page. Redaction is not " +
                        "proof all personal details were removed. Upload requires " +
                        "your explicit approval of this exact preview."
                };
            }
        }
        catch (Exception failure)
        {
            var incident = DiagnosticPreparationFailure.Describe(failure, source);
            // Only the source, category and exception type are logged. The exception message
            // itself is not written here.
            _logger?.LogWarning("Local diagnostic preview unavailable: source {Source}; " +
                "category {Category}; exception type {ExceptionType}",
                incident.Source, incident.Category, incident.ExceptionType);
            return FailOperation(operation, "A local diagnostic preview could not " +
                "be prepared. No files were uploaded. " + incident.Detail +
                " Logs remain withheld when secret redaction is incomplete. Your " +
                "saved account link and settings were preserved.", failure);
        }
        finally { EndOperation(operation); _gate.Release(); }
    }

    /// <summary>
    /// Holds the semaphore so no operation can replace the preview mid-read. This is not an
    /// Operation, so Cancel cannot interrupt it.
    /// </summary>
    public async Task<FeedbackDiagnosticPreviewPage> ReadPreviewPageAsync(
        Guid previewId, int offset, CancellationToken token)
    {
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            lock (_stateGate)
            {
                var preview = _preview;
                // The id and the credentials must both still match. Otherwise a page from a
                // preview under a replaced link could be served.
                if (preview is null || preview.Result.PreviewId != previewId
                    || !_feedback.IsDiagnosticCredentialCurrent(preview.Credentials))
                {
                    throw new InvalidOperationException(
                        "The diagnostic preview is no longer available for this link.");
                }
                return _previews.ReadPage(previewId, preview.Binding, offset);
            }
        }
        finally { _gate.Release(); }
    }

    public async Task<FeedbackDiagnosticsResult> UploadAsync(Guid previewId,
        long reportId, string? expectedSha256, long expectedBytes, bool consent,
        CancellationToken token,
        Peldedex.Service.Activity.IOperationSteps? steps = null)
    {
        steps?.Report(1, UploadChange.Steps[0] + "…");
        // Consent and the descriptor are checked before the semaphore is waited on, so a bad
        // request never queues behind other work.
        if (!consent)
        {
            throw new InvalidDataException("Explicit approval is required to " +
                "upload the reviewed diagnostic preview.");
        }
        // The size must be between 1 and 2,097,152 bytes (2 × 1024 × 1024). For example, 0 or
        // 3,000,000 is rejected here.
        if (previewId == Guid.Empty || !FeedbackDiagnosticProtocol.IsId(reportId)
            || !FeedbackDiagnosticProtocol.IsDigest(expectedSha256)
            || expectedBytes <= 0 || expectedBytes > 2 * 1024 * 1024)
        {
            throw new InvalidDataException("The approved diagnostic preview " +
                "descriptor is invalid.");
        }
        await _gate.WaitAsync(token).ConfigureAwait(false);
        using var operation = BeginOperation(token);
        // Declared outside the try so the finally can zero the copied bytes whichever path exits.
        byte[]? bytes = null;
        SubmissionContext? submission = null;
        try
        {
            lock (_stateGate)
            {
                // A pinned submission blocks every further upload, even of a new preview, until it
                // is cleared.
                if (_submission is not null)
                {
                    return _status = _status with
                    {
                        Detail = "This preview has already been submitted. No second " +
                            "upload will be sent. Use Check status, and check the " +
                            "website if its outcome is uncertain."
                    };
                }
                var preview = _preview;
                // Every part of the approved descriptor (id, report, digest and size) must equal
                // the stored preview. This ensures the user approved this exact snapshot.
                if (preview is null || preview.Result.PreviewId != previewId
                    || preview.ReportId != reportId
                    || preview.Result.Sha256 != expectedSha256
                    || preview.Result.Bytes != expectedBytes
                    || !_feedback.IsDiagnosticCredentialCurrent(preview.Credentials)
                    || _submission is not null)
                {
                    throw new InvalidOperationException("Prepare and approve a current " +
                        "preview. A submitted preview cannot be sent again.");
                }
                // The copy is re-hashed. If the store returns 1,000 bytes where 1,024 were
                // approved, or any byte differs, the upload stops before a submission exists.
                bytes = _previews.CopyUploadBytes(previewId, preview.Binding);
                if (bytes.Length != expectedBytes
                    || Convert.ToHexStringLower(SHA256.HashData(bytes)) != expectedSha256)
                {
                    throw new InvalidDataException("The immutable diagnostic snapshot " +
                        "did not match its approved descriptor.");
                }
                // A cancel before this point leaves no submission, so the failure is reported as
                // Unavailable or Cancelled. After the next lines, any failure becomes Uncertain.
                operation.Token.ThrowIfCancellationRequested();
                // A new UUID identifies this submission. CheckStatusAsync later requires the same
                // id and validates it with IsUuid.
                submission = new SubmissionContext(preview.Credentials,
                    Guid.NewGuid().ToString("D"), reportId, expectedSha256,
                    expectedBytes);
                // The submission is pinned before the network call, so a crash or cancel during
                // the upload leaves an Uncertain record instead of permitting a resend.
                _submission = submission; _preview = null; _previews.Invalidate();
                _status = _status with
                {
                    State = FeedbackDiagnosticsState.Uploading, Preview = null,
                    ReportId = reportId, SubmissionId = submission.Id,
                    Detail = "Uploading the exact approved log-only snapshot. No " +
                        "game operation is affected."
                };
            }
            steps?.Report(2, UploadChange.Steps[1] + "…");
            // Sends the fields pinned in the submission, not the preview, which has already been
            // invalidated.
            var response = await _api.UploadAsync(submission.Credentials.Enrollment,
                submission.Credentials.Version, submission.Id, submission.ReportId,
                bytes, submission.Sha256, operation.Token).ConfigureAwait(false);
            steps?.Report(3, UploadChange.Steps[2] + "…");
            FeedbackDiagnosticProtocol.ValidateUploadReceipt(response, submission.Id,
                submission.ReportId, submission.Sha256, submission.Bytes);
            return ApplyReceipt(operation, submission, response);
        }
        catch (Exception failure)
        {
            // A null submission means the failure happened before pinning, so nothing was sent.
            // Otherwise FailOperation reports Uncertain.
            return FailOperation(operation, submission is null
                ? "The approved preview is unavailable or changed. Nothing was " +
                  "uploaded; prepare and review a new preview."
                : "Upload outcome is uncertain. Use Check status only; do not " +
                  "upload these bytes again. If status is unavailable, check the " +
                  "bug report on Peldedex.ca.", failure);
        }
        finally
        {
            if (bytes is not null)
            {
                // The copied snapshot is wiped from memory on every exit path, including
                // validation failures.
                CryptographicOperations.ZeroMemory(bytes);
            }
            EndOperation(operation); _gate.Release();
        }
    }

    public async Task<FeedbackDiagnosticsResult> CheckStatusAsync(
        string submissionId, CancellationToken token)
    {
        // The id is checked before the semaphore is waited on, so a malformed id fails fast.
        if (!FeedbackProtocol.IsUuid(submissionId))
        {
            throw new InvalidDataException("Select a valid diagnostic submission.");
        }
        await _gate.WaitAsync(token).ConfigureAwait(false);
        using var operation = BeginOperation(token);
        try
        {
            SubmissionContext submission;
            lock (_stateGate)
            {
                submission = _submission ?? throw new InvalidOperationException(
                    "No pinned diagnostic submission is available.");
                if (submission.Id != submissionId
                    || !_feedback.IsDiagnosticCredentialCurrent(submission.Credentials))
                {
                    throw new InvalidOperationException(
                        "The diagnostic submission does not belong to the current link.");
                }
            }
            var response = await _api.StatusAsync(submission.Credentials.Enrollment,
                submission.Credentials.Version, submission.Id, operation.Token)
                .ConfigureAwait(false);
            FeedbackDiagnosticProtocol.ValidateReceipt(response, submission.Id);
            // && binds tighter than ||. The report id must always match, while the attachment's
            // digest, size and "zip" extension are compared only when the state is "attached".
            if (response.ReportId != submission.ReportId
                || response.State == "attached"
                    && (response.Attachment.Sha256 != submission.Sha256
                        || response.Attachment.Bytes != submission.Bytes
                        || response.Attachment.Extension != "zip"))
            {
                throw new InvalidDataException(
                    "The receipt does not match the approved diagnostic snapshot.");
            }
            return ApplyReceipt(operation, submission, response);
        }
        catch (Exception failure)
        {
            return FailOperation(operation, "Submission status is uncertain or " +
                "unavailable. A missing receipt does not prove the upload failed. " +
                "Check the report on Peldedex.ca before deliberately preparing " +
                "another submission.", failure);
        }
        finally { EndOperation(operation); _gate.Release(); }
    }

    /// <summary>
    /// Clears an Uncertain submission only after the user confirms they checked the website.
    /// </summary>
    public async Task<FeedbackDiagnosticsResult> AcknowledgeUncertainAsync(
        bool confirmedWebsiteChecked, CancellationToken token)
    {
        if (!confirmedWebsiteChecked)
        {
            throw new InvalidDataException("Confirm that you checked the report on " +
                "Peldedex.ca first.");
        }
        lock (_stateGate)
        {
            // Checked before waiting so a wrong call fails immediately. The same check repeats
            // after the wait, because an operation may have changed the state in between.
            if (_status.State != FeedbackDiagnosticsState.Uncertain
                || _submission is null || _active is not null)
            {
                throw new InvalidOperationException("No inactive uncertain " +
                    "submission is available to acknowledge.");
            }
        }
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            lock (_stateGate)
            {
                if (_status.State != FeedbackDiagnosticsState.Uncertain
                    || _submission is null || _active is not null)
                {
                    throw new InvalidOperationException("No inactive uncertain " +
                        "submission is available to acknowledge.");
                }
                // Reports are dropped too, so the next preview requires a fresh report list that
                // reflects what the website now shows.
                _submission = null; _preview = null; _reports = null;
                _previews.Invalidate();
                return _status = new FeedbackDiagnosticsResult
                {
                    Detail = "Prior outcome remains unknown. After checking the " +
                        "website, refresh your reports and prepare a new preview " +
                        "if needed."
                };
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Runs without the semaphore so it can interrupt an operation that holds it. Does nothing when
    /// no operation is running and no preview exists.
    /// </summary>
    public FeedbackDiagnosticsResult Cancel()
    {
        lock (_stateGate)
        {
            if (_active is null && _preview is null)
            {
                return _status;
            }
            // Incrementing the generation makes the running operation stale. Its later IsCurrent
            // and FailOperation calls then leave this cancellation status in place.
            _generation++;
            // The source may already be disposed by an operation that is finishing, so that
            // exception is ignored.
            try { _active?.Cancel(); }
            catch (ObjectDisposedException) { }
            _preview = null; _previews.Invalidate();
            return _status = _status with
            {
                State = _submission is null
                    ? FeedbackDiagnosticsState.Cancelled
                    : FeedbackDiagnosticsState.Uncertain,
                Preview = null,
                Detail = _submission is null
                    ? "The local diagnostic operation was cancelled. Nothing was " +
                      "automatically uploaded."
                    : "Upload outcome is uncertain after cancellation. Check status " +
                      "only; no automatic retry will occur."
            };
        }
    }

    /// <summary>
    /// Shared by UploadAsync and CheckStatusAsync. The reference comparison ensures that a receipt
    /// for a submission that has since been replaced, even one with equal fields, is not applied.
    /// </summary>
    private FeedbackDiagnosticsResult ApplyReceipt(Operation operation,
        SubmissionContext submission, FeedbackDiagnosticReceiptResponse response)
    {
        lock (_stateGate)
        {
            if (!IsCurrent(operation, submission.Credentials)
                || !ReferenceEquals(_submission, submission))
            {
                return GetStatus();
            }
            // Any state other than "attached" or "removed" is treated as Expired.
            var state = response.State switch
            {
                "attached" => FeedbackDiagnosticsState.Attached,
                "removed" => FeedbackDiagnosticsState.Removed,
                _ => FeedbackDiagnosticsState.Expired
            };
            // Marks the report as attached locally, so CreatePreviewAsync refuses to target it
            // again without a refetch.
            if (state == FeedbackDiagnosticsState.Attached && _reports is not null)
            {
                var reports = Array.AsReadOnly(_reports.Reports.Select(report =>
                    report.Id != submission.ReportId ? report
                    : report with { AttachmentPresent = true,
                        AttachmentExpiresAt = response.Attachment.ExpiresAt }).ToArray());
                _reports = _reports with { Reports = reports };
                _status = _status with { Reports = reports };
            }
            if (state is FeedbackDiagnosticsState.Removed or FeedbackDiagnosticsState.Expired)
            {
                _reportsNeedRefresh = true;
            }
            return _status = _status with
            {
                State = state,
                Detail = state == FeedbackDiagnosticsState.Attached
                    ? "The website confirmed this exact approved snapshot is " +
                      "privately attached to your bug report."
                    : "The website reports the prior attachment was removed or " +
                      "expired. Refresh your reports and check the website before " +
                      "preparing another upload. No new upload was sent."
            };
        }
    }

    /// <summary>
    /// Precondition: the caller already holds _gate. The linked source lets both the caller's token
    /// and Cancel stop the work.
    /// </summary>
    private Operation BeginOperation(CancellationToken token)
    {
        try
        {
            lock (_stateGate)
            {
                _active = CancellationTokenSource.CreateLinkedTokenSource(token);
                return new Operation(_active, _generation);
            }
        }
        catch
        {
            // The caller's finally has not started yet, so the semaphore is released here, or a
            // failed start would hold it forever.
            _gate.Release();
            throw;
        }
    }

    private void EndOperation(Operation operation)
    {
        lock (_stateGate)
        {
            // _active is cleared only if it is still this operation's source, so a newer
            // operation's source is never cleared.
            if (ReferenceEquals(_active, operation.Cancellation))
            {
                _active = null;
            }
        }
    }

    /// <summary>
    /// An operation is current when its generation is unchanged, its token has not been cancelled,
    /// and the credentials are still the current ones.
    /// </summary>
    private bool IsCurrent(Operation operation, FeedbackDiagnosticCredentialSnapshot credentials)
    {
        return operation.Generation == _generation && !operation.Token.IsCancellationRequested
            && _feedback.IsDiagnosticCredentialCurrent(credentials);
    }

    /// <summary>
    /// Turns any exception into a status. A stale generation returns the status as is, because
    /// Cancel or InvalidateIdentity already wrote it.
    /// </summary>
    private FeedbackDiagnosticsResult FailOperation(Operation operation,
        string detail, Exception? failure = null)
    {
        lock (_stateGate)
        {
            if (operation.Generation != _generation)
            {
                return _status;
            }
            // An Unauthorized reply discards the preview and the reports, because both were
            // obtained under credentials the website no longer accepts.
            if (failure is FeedbackApiException apiFailure
                && apiFailure.Status == HttpStatusCode.Unauthorized)
            {
                _preview = null; _reports = null; _previews.Invalidate();
                _status = _status with { Preview = null };
            }
            return _status = _status with
            {
                State = _submission is null
                    ? FeedbackDiagnosticsState.Unavailable
                    : FeedbackDiagnosticsState.Uncertain,
                Detail = detail
            };
        }
    }

    /// <summary>
    /// Triggered by the feedback coordinator's event and by GetStatus when it finds a stale
    /// credential. Everything is reset, including a pinned submission, because it cannot be checked
    /// under another link.
    /// </summary>
    private void InvalidateIdentity()
    {
        lock (_stateGate)
        {
            _generation++;
            try { _active?.Cancel(); } catch (ObjectDisposedException) { }
            _reports = null; _preview = null; _submission = null;
            _previews.Invalidate();
            _status = new FeedbackDiagnosticsResult
            {
                State = FeedbackDiagnosticsState.Unavailable,
                Detail = "The installation link changed or authorization became " +
                    "unavailable. Previous diagnostic previews and submissions " +
                    "cannot be reused with another link."
            };
        }
    }

    /// <summary>
    /// Joins account, installation, key fingerprint, epoch and report id with '|' in invariant
    /// culture, so numbers format the same in every locale. For example, epoch 3 and report 42 end
    /// the string with "|3|42".
    /// </summary>
    private static string Binding(FeedbackDiagnosticCredentialSnapshot credentials,
        long reportId)
    {
        return FormattableString.Invariant($"{credentials.Enrollment.AccountId}|{credentials.Enrollment.InstallationId}|{credentials.Enrollment.KeyFingerprint}|{credentials.Epoch}|{reportId}");
    }
    private sealed record ReportsContext(FeedbackDiagnosticCredentialSnapshot Credentials,
        IReadOnlyList<FeedbackDiagnosticReport> Reports);
    private sealed record PreviewContext(FeedbackDiagnosticCredentialSnapshot Credentials,
        long ReportId, string Binding, FeedbackDiagnosticPreviewResult Result);
    private sealed record SubmissionContext(FeedbackDiagnosticCredentialSnapshot Credentials,
        string Id, long ReportId, string Sha256, long Bytes);
    /// <summary>
    /// Pairs the linked source with the generation captured at start. Callers dispose it through
    /// `using`, which runs after their finally has called EndOperation.
    /// </summary>
    private sealed record Operation(CancellationTokenSource Cancellation,
        long Generation) : IDisposable
    {
        internal CancellationToken Token => Cancellation.Token;
        public void Dispose() => Cancellation.Dispose();
    }
}
