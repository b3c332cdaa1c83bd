/*
 * Link states for feedback pairing, numbered from 0 to 4.
 */
namespace Peldedex.Core.Feedback;

public enum FeedbackLinkState
{
    Unlinked = 0,
    Pairing = 1,
    Linked = 2,
    Unavailable = 3,
    ProtectedUnavailable = 4
}
