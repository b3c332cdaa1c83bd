/*
 * A validated pairing. TryParse decodes the pasted string and then checks, in order, the prefix,
 * the decoding, the Portal URL, the key length and the hardware address, returning the first
 * problem found. It sets a result only when every check passes. The name is trimmed and cut to 40
 * characters, and Discord channels are filtered. A missing Discord part leaves an empty token and
 * an empty list, so HasDiscord is false.
 */
using System.Globalization;

namespace Peldedex.Waker;

// A pairing the user pasted, decoded by Peldedex.Core.Power.WakePairingString
// and checked here.
public sealed record WakePairing(Uri Url, string Key, byte[] HardwareAddress, string PcName, string DiscordToken, IReadOnlyList<string> DiscordChannels)
{
    public const int MaxNameLength = 40;
    public const int MinKeyLength = 20;

    /// <summary>
    /// A pairing built this way has no Discord token or channels, so HasDiscord is false.
    /// </summary>
    public WakePairing(Uri url, string key, byte[] hardwareAddress, string pcName)
        : this(url, key, hardwareAddress, pcName, string.Empty, []) { }

    public bool HasDiscord => DiscordToken.Length > 0 && DiscordChannels.Count > 0;

    public static PairingProblem TryParse(string? pairing, out WakePairing? result)
    {
        result = null;
        var text = (pairing ?? string.Empty).Trim();
        if (!text.StartsWith(Peldedex.Core.Power.WakePairingString.Prefix, StringComparison.Ordinal))
        {
            return PairingProblem.NotAPairingString;
        }
        var decoded = Peldedex.Core.Power.WakePairingString.TryDecode(text);
        if (decoded is null)
        {
            return PairingProblem.Damaged;
        }
        // Only https is accepted, or plain http when the host is loopback; http to any other host
        // is rejected.
        if (!Uri.TryCreate(decoded.Url, UriKind.Absolute, out var url)
            || url.Scheme != Uri.UriSchemeHttps && (url.Scheme != Uri.UriSchemeHttp || !url.IsLoopback))
        {
            return PairingProblem.NoPortalAddress;
        }
        // The key must be at least 20 characters long; shorter keys fail before the hardware
        // address is checked.
        if (decoded.Key is null || decoded.Key.Length < MinKeyLength)
        {
            return PairingProblem.NoKey;
        }
        var hardware = ParseHardwareAddress(decoded.HardwareAddress);
        if (hardware is null)
        {
            return PairingProblem.NoHardwareAddress;
        }
        var name = (decoded.Name ?? string.Empty).Trim();
        if (name.Length > MaxNameLength)
        {
            name = name[..MaxNameLength];
        }
        // Only plain numbers are taken as channels; anything else in the list
        // is dropped rather than guessed at, and a repeat is taken once.
        var channels = new List<string>();
        foreach (var channel in decoded.Discord?.Channels ?? [])
        {
            // NumberStyles.None allows digits only and the value must fit a ulong, so "123" is
            // kept while " 123", "-5" or "12a" are dropped.
            if (channel != null && ulong.TryParse(channel, NumberStyles.None, CultureInfo.InvariantCulture, out _)
                && !channels.Contains(channel))
            {
                channels.Add(channel);
            }
        }
        result = new WakePairing(url, decoded.Key, hardware, name,
            decoded.Discord?.Token ?? string.Empty, channels);
        return PairingProblem.None;
    }

    // Six one- or two-digit hex bytes, separated by dashes or colons.
    public static byte[]? ParseHardwareAddress(string? value)
    {
        // Either separator may appear anywhere, so a mixed form such as 0A:1B-2C:3D-4E:5F passes.
        // A doubled separator creates an extra, empty part and fails the count.
        var parts = (value ?? string.Empty).Split('-', ':');
        if (parts.Length != 6)
        {
            return null;
        }
        var bytes = new byte[6];
        for (var index = 0; index < 6; index++)
        {
            // Each part must be one or two hex digits with no prefix, so "a" gives 0x0A and "0AB"
            // or "G1" is rejected.
            if (parts[index].Length is < 1 or > 2
                || !byte.TryParse(parts[index], NumberStyles.AllowHexSpecifier,
                    CultureInfo.InvariantCulture, out bytes[index]))
            {
                return null;
            }
        }
        return bytes;
    }
}
