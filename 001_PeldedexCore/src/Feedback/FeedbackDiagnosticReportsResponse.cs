/*
 * Immutable result of a report listing: the reports come with a Truncated flag, protocol version
 * and server time.
 */
using System.Collections.Generic;

namespace Peldedex.Core.Feedback;

public sealed record FeedbackDiagnosticReportsResponse
{
    public required int ProtocolVersion { get; init; }
    public required IReadOnlyList<FeedbackDiagnosticReport> Reports { get; init; }
    public required bool Truncated { get; init; }
    public required long ServerTime { get; init; }
}
