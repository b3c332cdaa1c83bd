/*
 * Checks wake commands. A bare "!wake" gives a null selection, and "!<name> !wake" gives the name,
 * which must match a slug such as "gaming-pc". Any other command is not a wake.
 */
using Peldedex.Core.Discord;

namespace Peldedex.Tests.Core;

public class DiscordPcSelectorTests
{
    [Fact]
    public void WakeReadsTheUniversalAndTheSelectedForms()
    {
        Assert.True(DiscordPcSelector.TryReadWake("!wake", out var any));
        Assert.Null(any);
        Assert.True(DiscordPcSelector.TryReadWake("!Gaming PC !wake", out var selected));
        Assert.Equal("Gaming PC", selected);
        Assert.True(DiscordPcSelector.Matches(selected!, "gaming-pc"));
        Assert.False(DiscordPcSelector.TryReadWake("!status", out _));
    }
}
