/*
 * Immutable request fields for a diagnostic upload: challenge and signature values, client and
 * submission identity, a description of the file, and a consent flag. The hash, size and extension
 * fields have the same names and types as those in FeedbackDiagnosticAttachment.
 */
namespace Peldedex.Core.Feedback;

public sealed record FeedbackDiagnosticRequestMetadata
{
    public required string ChallengeId { get; init; }
    public required string Signature { get; init; }
    public required string ClientVersion { get; init; }
    public required string SubmissionId { get; init; }
    public required long ReportId { get; init; }
    public required string Sha256 { get; init; }
    public required long Bytes { get; init; }
    public required string Extension { get; init; }
    public required bool Consent { get; init; }
}
