/*
 * Tests how server tile values are prepared for display. A join identifier is always shown but is
 * copyable only when it was observed for the same kind and is valid in form. World names are
 * trimmed and shown only up to a length limit. Player names are filtered before they are counted
 * and get their time online appended.
 */
using Peldedex.Core.Packages;
using Peldedex.Core.Presentation;

namespace Peldedex.Tests.Core;

public sealed class ServerTilePresentationTests
{
    /// <summary>
    /// Join codes here must be all digits, and invite codes are letters and digits with no hyphen.
    /// A game id is accepted as given, but only when observed for its own kind. Every rejected
    /// value shows NotAvailable and cannot be copied.
    /// </summary>
    [Theory]
    [InlineData(GameAdapterConnectionIdentifierKind.JoinCode, " 123456 ", true, "123456")]
    [InlineData(GameAdapterConnectionIdentifierKind.JoinCode, "12345a", true, null)]
    [InlineData(GameAdapterConnectionIdentifierKind.InviteCode, "Ab12Cd", true, "Ab12Cd")]
    [InlineData(GameAdapterConnectionIdentifierKind.InviteCode, "Ab-12Cd", true, null)]
    [InlineData(GameAdapterConnectionIdentifierKind.GameId, "some game id", true, "some game id")]
    [InlineData(GameAdapterConnectionIdentifierKind.GameId, "some game id", false, null)]
    public void AJoinIdentifierIsCopyableOnlyWhenObservedForItsKindAndValid(
        GameAdapterConnectionIdentifierKind kind, string observed, bool sameKind, string? shown)
    {
        var presentation = ServerTilePresentation.JoinIdentifier(kind, observed, sameKind);

        Assert.True(presentation.Show);
        Assert.Equal(shown is not null, presentation.CanCopy);
        Assert.Equal(shown ?? ServerTilePresentation.NotAvailable, presentation.Value);
    }

    [Fact]
    public void WorldNamesAreShownWholeOrNotAtAll()
    {
        Assert.Equal("Plains", ServerTilePresentation.WorldValue(" Plains "));
        // A 129-character name is over the limit, so it is replaced by Unavailable rather than cut
        // short.
        Assert.Equal(ServerTilePresentation.Unavailable, ServerTilePresentation.WorldValue(new string('w', 129)));
    }

    [Fact]
    public void PlayerNamesDropRejectsBeforeCountingAndShowTimeOn()
    {
        var now = DateTimeOffset.UtcNow;
        var since = new Dictionary<string, DateTimeOffset> { ["Ann"] = now.AddMinutes(-90) };

        // "ann" duplicates "Ann" when case is ignored, and the blank name and the one with a
        // control character are rejected, leaving one name.
        var names = ServerTilePresentation.PlayerNames(new[] { "Ann", "ann", " ", "Bo\u0001" }, since, now);

        Assert.Single(names);
        // Ann has been on since 90 minutes before now, which is shown as 1h 30m.
        Assert.EndsWith("· 1h 30m", names[0]);
    }
}
