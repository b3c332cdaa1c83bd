/*
 * Exercises the chat command parser against a registry built from two game packages. TryParse
 * reads a command strictly, while TryClassifyForReply also accepts text that deserves an answer,
 * such as help or a mistyped prefix. IsMutating says which kinds change state. The registry
 * derives prefixes and help text from each package's support flags, so the registration list is
 * the shared input for every test.
 */
using Peldedex.Discord;

namespace Peldedex.Tests.Discord;

public class DiscordCommandParserTests
{
    /// <summary>
    /// The manager prefix; game commands use their own prefixes from the registry.
    /// </summary>
    private const string Manager = "!peldedex";

    /// <summary>
    /// One package supports backup only, the other update and mods. The help and parse tests rely
    /// on these flags.
    /// </summary>
    private static readonly IReadOnlyList<DiscordGameCommandRegistration> Games = DiscordGameCommandRegistry.Create(
    [
        new DiscordGameCommandPackage("valheim", SupportsBackup: true, SupportsUpdate: false),
        new DiscordGameCommandPackage("core-keeper", SupportsBackup: false, SupportsUpdate: true, SupportsMods: true),
    ]);

    [Fact]
    public void ChannelMessageIsReadAndAnsweredWithHelp()
    {
        // A machine name is passed even though the text has no machine selector.
        Assert.True(DiscordCommandParser.TryClassifyForReply("!valheim help", Manager, Games, out var command, "Gaming PC"));
        Assert.Equal(DiscordCommandKind.Help, command.Kind);

        var reply = DiscordGameCommandRegistry.Help(command, Manager, Games);

        Assert.StartsWith("!valheim commands:", reply);
        Assert.Contains("!valheim backup", reply);
        // Update is left out because this package does not support it.
        Assert.DoesNotContain("!valheim update", reply);
        // The permission line lists the state-changing commands.
        Assert.Contains("Need the Allowed users list: start, stop, restart, backup", reply);
    }

    [Fact]
    public void GameActionTakesServerNumberAndNow()
    {
        // "core" is accepted as a prefix for the core-keeper package. The number selects the
        // server, and "now" may follow the action.
        Assert.True(DiscordCommandParser.TryParse("!core 3 restart now", Manager, Games, out var command));
        Assert.Equal(DiscordCommandKind.Restart, command.Kind);
        Assert.Equal(DiscordCommandNamespace.CoreKeeper, command.Namespace);
        Assert.Equal(3, command.ServerNumber);

        // Server 17 is refused, a number without an action is refused, and only "now" may follow
        // the action.
        Assert.False(DiscordCommandParser.TryParse("!core 17 restart", Manager, Games, out _));
        Assert.False(DiscordCommandParser.TryParse("!core 3", Manager, Games, out _));
        Assert.False(DiscordCommandParser.TryParse("!core restart later", Manager, Games, out _));
    }

    /// <summary>
    /// Columns are text, whether the override is enabled, and its duration. "off" disables, "never"
    /// enables with no duration, and a number sets hours.
    /// </summary>
    [Theory]
    [InlineData("!peldedex override 2", true, 2)]
    [InlineData("!peldedex schedule on 8", true, 8)]
    [InlineData("!peldedex override off", false, null)]
    [InlineData("!peldedex override never", true, null)]
    public void OverrideValuesAreRead(string text, bool enables, int? hours)
    {
        Assert.True(DiscordCommandParser.TryParse(text, Manager, Games, out var command));
        Assert.Equal(DiscordCommandKind.ScheduleOverride, command.Kind);
        Assert.Equal(enables, command.OverrideEnabled);
        Assert.Equal(hours, command.OverrideDurationHours);
    }

    [Theory]
    [InlineData("!peldedex override 3")]
    [InlineData("!peldedex override on on")]
    [InlineData("!peldedex status now")]
    public void BadManagerArgumentsAreRejected(string text)
        => Assert.False(DiscordCommandParser.TryParse(text, Manager, Games, out _));

    [Fact]
    public void OnlyChangingCommandsNeedPermission()
    {
        Assert.True(DiscordCommandParser.IsMutating(DiscordCommandKind.Start));
        Assert.True(DiscordCommandParser.IsMutating(DiscordCommandKind.ScheduleOverride));
        Assert.False(DiscordCommandParser.IsMutating(DiscordCommandKind.Status));
        Assert.False(DiscordCommandParser.IsMutating(DiscordCommandKind.Mods));
    }

    [Fact]
    public void MistypedPrefixGetsOneSuggestionAndOtherPcIsIgnored()
    {
        // A near-miss prefix is still classified for a reply and carries one suggested prefix.
        Assert.True(DiscordCommandParser.TryClassifyForReply("!valhiem status", Manager, Games, out var command));
        Assert.Equal("!valheim", command.SuggestedPrefix);
        Assert.Contains("Did you mean !valheim?", DiscordCommandParser.UnknownCommandReply(command, Manager));

        // A selector naming another machine makes the text ignored. The selector matches the
        // machine name lowercased with its space written as a hyphen.
        Assert.False(DiscordCommandParser.TryClassifyForReply("!Office !peldedex status", Manager, Games, out _, "Gaming PC"));
        Assert.True(DiscordCommandParser.TryClassifyForReply("!gaming-pc !peldedex status", Manager, Games, out var selected, "Gaming PC"));
        Assert.Equal(DiscordCommandKind.ManagerStatus, selected.Kind);
    }

    [Fact]
    public void RegistryDropsAliasesTwoPackagesClaim()
    {
        var registrations = DiscordGameCommandRegistry.Create(
        [
            new DiscordGameCommandPackage("star-one", true, true),
            new DiscordGameCommandPackage("star-two", true, true),
        ]);

        // The shared alias goes to neither package. Each keeps its id with the hyphen removed as a
        // prefix.
        Assert.DoesNotContain(registrations, item => item.Prefix == "!star");
        Assert.Contains(registrations, item => item.Prefix == "!starone" && item.PackageId == "star-one");
    }
}
