/*
 * Tests WeeklyDigestComposer over the seven days ending at End, in UTC. It builds a host section,
 * one section per game and a backups section. ToDiscordMessages then splits the text into messages
 * under a length cap, the first of which starts with the heading.
 */
using Peldedex.Core.Notifications;

namespace Peldedex.Tests.Core;

public class WeeklyDigestTests
{
    private static readonly DateTimeOffset End = new(2025, 5, 18, 9, 0, 0, TimeSpan.Zero);

    [Fact]
    public void DigestComposesHostGamesAndBackupsAndSplitsForDiscord()
    {
        var digest = WeeklyDigestComposer.Compose(new WeeklyDigestInput
        {
            StartUtc = End.AddDays(-7),
            EndUtc = End,
            Zone = TimeZoneInfo.Utc,
            Host = new DigestHost { ScheduleOn = true, NightsScheduled = 2, NightsSlept = [new DateOnly(2025, 5, 12)], Skipped = [new(new DateOnly(2025, 5, 13), DigestSkipReason.Override)] },
            Games =
            [
                new DigestGame { Name = "Valheim", PlayerNames = ["Ann", "Bo"], PlayersToday = 2, Joins = 5, RunningSeconds = 7500, PlayedSeconds = 3600, Crashes = [new(End.AddDays(-2), true)], BackupsThisWeek = 3, LastBackupUtc = End.AddDays(-1) },
                new DigestGame { Name = "Icarus", LastBackupUtc = End.AddDays(-9) },
            ],
            Offsite = [],
        });

        // Game sections are ordered by name and sit between the host and backups sections.
        Assert.Equal(["🖥\uFE0F Host", "🎮 Icarus", "🎮 Valheim", "💾 Backups"], digest.Sections.Select(section => section.Title));
        var valheim = digest.Sections[2].Lines;
        Assert.Contains("Players: 2 players (Ann, Bo) · 5 joins", valheim);
        // 7500 running seconds gives 2 h 5 min, and 3600 played seconds gives 1 h.
        Assert.Contains("Running: 2 h 5 min · played: 1 h", valheim);
        Assert.Contains(valheim, line => line.StartsWith("Crashes: 1 (") && line.Contains("restarted automatically"));
        // The night skipped for an override is reported with its weekday, date and reason.
        Assert.Contains("Did not sleep Tue 13 May: schedule override was on.", digest.Sections[0].Lines);
        // This game has no backups this week and its last one was nine days before End, so the
        // line shows that age.
        Assert.Contains(digest.Sections[1].Lines, line => line.StartsWith("Backups: none this week · last") && line.Contains("9 days ago"));
        Assert.Contains("Offsite copies: off.", digest.Sections[3].Lines);

        // A 300-character cap forces more than one message, and each message stays within the cap.
        var messages = digest.ToDiscordMessages(maximumLength: 300);
        Assert.True(messages.Count > 1);
        Assert.All(messages, message => Assert.True(message.Length <= 300));
        Assert.StartsWith(digest.Heading, messages[0]);
    }
}
