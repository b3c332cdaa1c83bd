/*
 * Checks the text formatting for outgoing chat webhook messages. It covers packing lines under a
 * size limit, fencing a manager message so its body cannot break out, and adding an alert banner
 * to server messages.
 */
using Peldedex.Discord;

namespace Peldedex.Tests.Discord;

public class DiscordPresentationTests
{
    [Fact]
    public void SplitLinesPacksWholeLinesUnderTheLimit()
    {
        // "abcd", a newline and "efghi" come to exactly 10 characters, so they share one message.
        // The empty line does not appear, and the 11-character line is dropped rather than split.
        var messages = DiscordPresentation.SplitLines(["abcd", "efghi", "", "j", new string('x', 11)], maximumCharacters: 10);

        Assert.Equal(["abcd\nefghi", "j"], messages);
    }

    [Fact]
    public void MessageBodyCannotCloseItsFenceAndIsCut()
    {
        var message = DiscordPresentation.Manager("```evil```" + new string('a', 2000), "v1.2.3");

        Assert.Equal(DiscordPresentation.WebhookUsername, message.Username);
        // Backtick fences in the body become apostrophes. The over-long body is cut with an
        // ellipsis before the closing fence, keeping the whole message within the limit.
        Assert.DoesNotContain("```evil", message.Content);
        Assert.Contains("'''evil'''", message.Content);
        Assert.Contains("…\n```", message.Content);
        // The footer shows the version without its leading v.
        Assert.EndsWith("*Version 1.2.3*", message.Content);
        Assert.True(message.Content.Length <= DiscordPresentation.MaximumMessageCharacters);
    }

    [Fact]
    public void AlertsCarryTheirBanner()
    {
        var message = DiscordPresentation.Server("valheim", "Valheim", "Stalled", "1.0", new(72, 201, 139), DiscordAlert.Warning, "Gaming PC");

        Assert.StartsWith("## ⚠️ Warning · Players affected\n🟩 **Valheim**", message.Content);
        // The machine name is appended to the webhook username.
        Assert.Equal("Peldedex · Gaming PC", message.Username);
    }
}
