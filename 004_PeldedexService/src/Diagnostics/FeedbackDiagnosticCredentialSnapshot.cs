namespace Peldedex.Service.Diagnostics;

/// <summary>
/// The Feedback link a diagnostic operation was started under: the identity epoch at that moment,
/// the enrollment and the client version. A later epoch makes it stale.
/// </summary>
internal sealed record FeedbackDiagnosticCredentialSnapshot(long Epoch, FeedbackEnrollment Enrollment, string Version);
