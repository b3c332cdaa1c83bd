/*
 * Outcome of starting to handle a received message: run it, wait, resume the reply, or skip.
 */
namespace Peldedex.Core.Persistence;

public enum DiscordMessageBeginResult
{
    Execute,
    InProgress,
    ResumeReply,
    AlreadyResponded
}
