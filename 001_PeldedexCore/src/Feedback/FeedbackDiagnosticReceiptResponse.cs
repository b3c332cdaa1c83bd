/*
 * Immutable records for the reply to a diagnostic submission: the receipt identifies the
 * submission and report, reports a state string and server time, and nests exactly one attachment
 * record. Because every property is required, an object initializer that omits any of them will
 * not compile.
 */
namespace Peldedex.Core.Feedback;

public sealed record FeedbackDiagnosticAttachment
{
    public required long Id { get; init; }
    public required string Sha256 { get; init; }
    public required long Bytes { get; init; }
    public required string Extension { get; init; }
    public required long ExpiresAt { get; init; }
}

public sealed record FeedbackDiagnosticReceiptResponse
{
    public required int ProtocolVersion { get; init; }
    public required string SubmissionId { get; init; }
    public required long ReportId { get; init; }
    public required string State { get; init; }
    /// <summary>
    /// Declared non-nullable and singular, so each receipt describes one attachment rather than a
    /// collection.
    /// </summary>
    public required FeedbackDiagnosticAttachment Attachment { get; init; }
    public required long ServerTime { get; init; }
}
