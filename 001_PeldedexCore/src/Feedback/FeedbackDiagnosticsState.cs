/*
 * States of feedback diagnostics handling, with explicit numbers from 0 to 10.
 */
namespace Peldedex.Core.Feedback;

public enum FeedbackDiagnosticsState
{
    Idle = 0,
    ReportsReady = 1,
    Preparing = 2,
    PreviewReady = 3,
    Uploading = 4,
    Uncertain = 5,
    Attached = 6,
    Removed = 7,
    Expired = 8,
    Unavailable = 9,
    Cancelled = 10
}
