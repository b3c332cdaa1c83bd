/*
 * Enums for the state of a feedback link and of diagnostics reports; Unlinked and Idle are 0 and
 * so the defaults.
 */
namespace Peldedex.Core.Feedback;

public enum FeedbackLinkState
{
    Unlinked,
    Pairing,
    Linked,
    Unavailable,
    ProtectedUnavailable,
}

public enum FeedbackDiagnosticsState
{
    Idle,
    ReportsReady,
    Preparing,
    PreviewReady,
    Uploading,
    Uncertain,
    Attached,
    Removed,
    Expired,
    Unavailable,
    Cancelled,
}
