/*
 * Progress of a stored message receipt, from executing through responding to responded.
 */
namespace Peldedex.Core.Persistence;

public enum DiscordMessageReceiptStatus
{
    Executing,
    Responding,
    Responded
}
