/*
 * Discord message handling outcomes and receipt statuses; the zero defaults are Execute and
 * Executing.
 */
namespace Peldedex.Core.Persistence;

public enum DiscordMessageBeginResult
{
    Execute,
    InProgress,
    ResumeReply,
    AlreadyResponded
}

public enum DiscordMessageReceiptStatus
{
    Executing,
    Responding,
    Responded
}
