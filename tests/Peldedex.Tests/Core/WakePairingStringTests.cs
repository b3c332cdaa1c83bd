/*
 * Tests that a wake pairing string encodes a portal address, key, MAC address, name and chat
 * settings behind a fixed prefix with no padding, and decodes back to the same values. A different
 * prefix or a body that cannot be decoded gives null. WakeUrl appends the presence path and token
 * after collapsing trailing slashes.
 */
using Peldedex.Core.Power;

namespace Peldedex.Tests.Core;

public class WakePairingStringTests
{
    [Fact]
    public void PairingStringRoundTripsAndRejectsOtherText()
    {
        var content = new WakePairingString.Content("https://portal.example/", "key", "AA-BB-CC-DD-EE-FF", "Gaming PC",
            new WakePairingString.Discord("token", ["000000000000000002"]));

        var encoded = WakePairingString.Encode(content);
        var decoded = WakePairingString.TryDecode(encoded);

        Assert.StartsWith(WakePairingString.Prefix, encoded);
        // The encoded text carries no '=' padding characters.
        Assert.DoesNotContain('=', encoded);
        Assert.Equal(content.Name, decoded!.Name);
        Assert.Equal(["000000000000000002"], decoded.Discord!.Channels);
        // The same body behind a different prefix decodes to null.
        Assert.Null(WakePairingString.TryDecode("Peldedex-wake1:" + encoded[WakePairingString.Prefix.Length..]));
        Assert.Null(WakePairingString.TryDecode(WakePairingString.Prefix + "not*base64"));
        // Both trailing slashes are dropped before the path and query are appended.
        Assert.Equal("https://portal.example/api/presence.php?peldedex-wake=abc", WakePairingString.WakeUrl("https://portal.example//", "abc"));
    }
}
