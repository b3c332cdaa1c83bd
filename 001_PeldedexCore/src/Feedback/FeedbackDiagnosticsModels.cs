/*
 * Immutable records for feedback diagnostics: a result type carrying state, reports, a preview and
 * a submission identifier, plus payloads for creating and reading a preview, uploading with
 * expected SHA-256, byte count and consent, checking a submission and acknowledging uncertainty.
 */
namespace Peldedex.Core.Feedback;

public sealed record FeedbackDiagnosticsResult
{
    public FeedbackDiagnosticsState State { get; init; }
    public string Detail { get; init; } =
        "Diagnostics are sent only after you review a local preview and explicitly approve its upload.";
    /// <summary>
    /// Defaults to an empty list, so results built without reports still expose a non-null
    /// collection.
    /// </summary>
    public IReadOnlyList<FeedbackDiagnosticReport> Reports { get; init; } = [];
    public bool ReportsTruncated { get; init; }
    public long? ReportId { get; init; }
    public FeedbackDiagnosticPreviewResult? Preview { get; init; }
    public string? SubmissionId { get; init; }
}

public sealed record CreateFeedbackDiagnosticPreviewPayload(long ReportId);

public sealed record ReadFeedbackDiagnosticPreviewPayload(Guid PreviewId, int Offset);

public sealed record UploadFeedbackDiagnosticPayload(
    Guid PreviewId,
    long ReportId,
    string ExpectedSha256,
    long ExpectedBytes,
    bool Consent);

public sealed record CheckFeedbackDiagnosticSubmissionPayload(string SubmissionId);

public sealed record AcknowledgeFeedbackDiagnosticUncertaintyPayload(bool ConfirmWebsiteChecked);

public sealed record FeedbackDiagnosticPreviewEntry(string Name, long Bytes);
