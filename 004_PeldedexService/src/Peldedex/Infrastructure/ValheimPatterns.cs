/*
 * Source-generated regular expressions, all case-insensitive and culture-invariant, that each
 * recognize one kind of server log line and expose named groups such as identity, name and zdo.
 */
using System.Text.RegularExpressions;

namespace Peldedex.Infrastructure;

internal static partial class ValheimPatterns
{
    /// <summary>
    /// Identity is a 15–20 digit number or playfab/ plus 6–96 id characters, with only whitespace
    /// allowed after it.
    /// </summary>
    [GeneratedRegex(@"Got handshake from client\s+(?<identity>(?:\d{15,20}|playfab/[A-Za-z0-9_-]{6,96}))\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    internal static partial Regex HandshakeGotRegex();

    /// <summary>
    /// For example, "Bob : -12:34" yields name Bob and zdo -12:34.
    /// </summary>
    [GeneratedRegex(@"Got character ZDOID from\s+(?<name>.+?)\s*:\s*(?<zdo>-?\d+:-?\d+)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    internal static partial Regex ZdoidRegex();

    [GeneratedRegex(@"Closing (?:socket\s+|PlayFab socket with remote ID\s+)(?<identity>(?:\d{15,20}|playfab/[A-Za-z0-9_-]{6,96}))\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    internal static partial Regex HandshakeClosedRegex();

    /// <summary>
    /// Accepts only the playfab/ form, never a numeric identity.
    /// </summary>
    [GeneratedRegex(@"Keep socket for (?<identity>playfab/[A-Za-z0-9_-]{6,96}), try to reconnect before timeout", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    internal static partial Regex KeepSocketRegex();

    /// <summary>
    /// Anchored at both ends, so the line may hold nothing but this text and surrounding
    /// whitespace.
    /// </summary>
    [GeneratedRegex(@"^\s*ZRpc timeout detected\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    internal static partial Regex TimeoutRegex();

    [GeneratedRegex(@"^\s*RPC_Disconnect\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    internal static partial Regex RpcDisconnectRegex();
}
