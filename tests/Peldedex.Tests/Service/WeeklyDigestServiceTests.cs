/*
 * Drives the weekly digest coordinator with fixed inputs. The source has one game with one player,
 * the poster records the parts it receives and always reports ready, and the email channel's SMTP
 * transport always throws. SendNow must compose the week and try every channel turned on in the
 * saved settings, reporting each outcome separately: posting succeeds, email fails with a detail
 * line, and the status records a manual send. With both channels off, SendNow throws and nothing
 * is posted.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Peldedex.Core.Notifications;
using Peldedex.Core.Paths;
using Peldedex.Service.Notifications;
using Peldedex.Service.Supervisor;

namespace Peldedex.Tests.Service;

public sealed class WeeklyDigestServiceTests : IDisposable
{
    private readonly string _home = Path.Combine(Path.GetTempPath(), "peldedex-digest-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_home)) Directory.Delete(_home, true);
    }

    /// <summary>
    /// Builds the coordinator over real history, email and settings components in the given paths,
    /// replacing only the sources, poster and SMTP transport. Zone is set after construction so
    /// each test chooses the digest's time zone.
    /// </summary>
    private static WeeklyDigestCoordinator Digests(PeldedexPaths paths, RecordingPoster poster, TimeZoneInfo zone) => new(
        paths,
        new ServerHistoryRecorder(paths, TimeProvider.System, NullLogger<ServerHistoryRecorder>.Instance),
        new FixedSources(),
        new EmailNotificationChannel(new EmailSecretStore(paths), new RefusingSmtp(), TimeProvider.System, NullLogger<EmailNotificationChannel>.Instance),
        poster,
        TimeProvider.System,
        NullLogger<WeeklyDigestCoordinator>.Instance) { Zone = zone };

    [Fact]
    public async Task SendNowComposesTheWeekAndDeliversItToEachTurnedOnChannel()
    {
        var paths = PeldedexPaths.Discover(AppContext.BaseDirectory, _home);
        paths.EnsureDirectories();
        var poster = new RecordingPoster();
        var digests = Digests(paths, poster, TimeZoneInfo.Utc);
        // Both channels are turned on, so email is attempted and then fails inside the transport.
        await digests.SaveSettingsAsync(new WeeklyDigestSettings { Enabled = true, SendToDiscord = true, SendByEmail = true }, CancellationToken.None);

        var result = await digests.SendNowAsync(CancellationToken.None);

        // Channels are independent: the poster succeeds while email fails, and the result reports
        // each.
        Assert.True(result.DiscordSent);
        Assert.False(result.EmailSent);
        // The email failure appears in Detail under an "Email:" label instead of being thrown from
        // SendNowAsync.
        Assert.Contains("Email:", result.Detail);
        var posted = string.Join("\n", poster.Parts);
        Assert.Contains("Valheim", posted);
        Assert.Contains("Ann", posted);
        // The text returned to the caller contains the same game name that was posted.
        Assert.Contains("Valheim", result.Text);
        var status = await digests.GetStatusAsync(CancellationToken.None);
        // A send started through SendNow is recorded as manual, and LastResult begins with "Sent
        // manually.".
        Assert.True(status.LastSentManually);
        Assert.StartsWith("Sent manually.", status.LastResult);
    }

    [Fact]
    public async Task SendNowRefusesWhenNoChannelIsOn()
    {
        var paths = PeldedexPaths.Discover(AppContext.BaseDirectory, _home);
        paths.EnsureDirectories();
        var poster = new RecordingPoster();
        var digests = Digests(paths, poster, TimeZoneInfo.Local);
        // Only the two channel switches are given, and both are off.
        await digests.SaveSettingsAsync(new WeeklyDigestSettings { SendToDiscord = false, SendByEmail = false }, CancellationToken.None);

        // The refusal throws InvalidOperationException, and the poster afterwards holds no parts.
        await Assert.ThrowsAsync<InvalidOperationException>(() => digests.SendNowAsync(CancellationToken.None));
        Assert.Empty(poster.Parts);
    }

    private sealed class FixedSources : IWeeklyDigestSources
    {
        public Task<WeeklyDigestInput> ReadAsync(DateTimeOffset startUtc, DateTimeOffset endUtc, TimeZoneInfo zone, CancellationToken cancellationToken)
            => Task.FromResult(new WeeklyDigestInput
            {
                StartUtc = startUtc,
                EndUtc = endUtc,
                Zone = zone,
                Games = [new DigestGame { Name = "Valheim", PlayerNames = ["Ann"], Joins = 1, RunningSeconds = 3600 }],
            });
    }

    private sealed class RecordingPoster : IDigestDiscordPoster
    {
        public List<string> Parts { get; } = [];
        /// <summary>
        /// Always reports ready, so whether posting happens depends only on the saved settings.
        /// </summary>
        public Task<bool> IsOutboundReadyAsync(CancellationToken cancellationToken) => Task.FromResult(true);
        public Task PostDigestAsync(IReadOnlyList<string> parts, CancellationToken cancellationToken)
        {
            Parts.AddRange(parts);
            return Task.CompletedTask;
        }
    }

    private sealed class RefusingSmtp : ISmtpTransport
    {
        public Task SendAsync(SmtpDelivery delivery, EmailMessage message, CancellationToken cancellationToken)
            => throw new InvalidOperationException("No mail server is set up in this test.");
    }
}
