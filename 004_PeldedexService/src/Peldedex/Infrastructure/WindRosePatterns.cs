/*
 * Source-generated, case-insensitive regular expressions pull account names, 32-hex-digit account
 * ids, states and session ids out of server log lines.
 */
using System.Text.RegularExpressions;

namespace Peldedex.Infrastructure;

public static partial class WindRosePatterns
{
    /// <summary>
    /// Two alternatives share the name and account groups: a numbered entry with a quoted id, or a
    /// ServerAccount line with a bare id.
    /// </summary>
    [GeneratedRegex(@"(?:\d+\.\s+Name\s+'(?<name>[^']+)'\.\s+AccountId\s+'(?<account>[A-Fa-f0-9]{32})'\.|ServerAccount\.\s+AccountName\s+'(?<name>[^']+)'\.\s+AccountId\s+(?<account>[A-Fa-f0-9]{32})\.)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ServerAccountNameRegex();

    /// <summary>
    /// A state must start with a letter and is at most 64 characters long.
    /// </summary>
    [GeneratedRegex(@"\bState\s+'(?<state>[A-Za-z][A-Za-z0-9]{0,63})'", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ServerAccountStateRegex();

    [GeneratedRegex(@"Join succeeded:\s*(?<name>.+?)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex JoinSucceededRegex();

    /// <summary>
    /// The lazy match takes the first AccountId after the keyword, and quotes around it are
    /// optional.
    /// </summary>
    [GeneratedRegex(@"(?:DisconnectAccount|Process\s*RemovePlayer|Remove player|Account disconnected).*?AccountId\s+['""]?(?<account>[A-Fa-f0-9]{32})['""]?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SessionDropRegex();

    [GeneratedRegex(@"BLPlayerSessionId\s+(?<session>[A-Fa-f0-9]{32}).*(?:disconnect|removed|closed)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex PlayerCloseRegex();
}
