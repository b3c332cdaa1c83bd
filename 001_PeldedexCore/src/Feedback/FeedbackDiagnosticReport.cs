/*
 * Immutable summary of one diagnostic report, with attachment details reduced to a presence flag
 * and an expiry.
 */
namespace Peldedex.Core.Feedback;

public sealed record FeedbackDiagnosticReport
{
    public required long Id { get; init; }
    public required string Title { get; init; }
    public required string Status { get; init; }
    public required long CreatedAt { get; init; }
    public required bool AttachmentPresent { get; init; }
    /// <summary>
    /// Required yet nullable: the initializer must set it, though null is allowed.
    /// </summary>
    public required long? AttachmentExpiresAt { get; init; }
}
