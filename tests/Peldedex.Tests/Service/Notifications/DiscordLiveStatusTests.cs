/*
 * Drives DiscordLiveStatusPublisher through a recording transport and a clock the tests move by
 * adding to Now. Each test has its own temporary home, where the publisher keeps the id of the
 * card it posted. The first publish to a destination posts, and later ones edit that stored
 * message, even from a new publisher instance. IsDue uses a state fingerprint and the destination
 * key to decide whether to publish now. A changed state is due at once, an unchanged one only
 * after a minute, and a rate-limited edit waits out the delay it was given.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Peldedex.Core.Paths;
using Peldedex.Core.Runtime;
using Peldedex.Service.Notifications;

namespace Peldedex.Tests.Service.Notifications;

/// <summary>
/// Discord live status: one card per destination, posted once and edited in place, through the
/// publisher's transport seam.
/// </summary>
public sealed class DiscordLiveStatusTests : IDisposable
{
    /// <summary>
    /// Ids the transport returns from posts, which then appear in the recorded PATCH calls.
    /// </summary>
    private const string FirstId = "123456789012345678";
    private const string SecondId = "223456789012345678";
    private readonly string _home = Path.Combine(Path.GetTempPath(), "peldedex-live-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// IsDue tracks state under this destination's Key.
    /// </summary>
    private readonly DiscordLiveStatusDestination _destination = DiscordLiveStatusDestination.ForWebhook("https://discord.com/api/webhooks/1/token");
    private readonly SteppedClock _clock = new(new DateTimeOffset(2026, 3, 1, 12, 0, 0, TimeSpan.Zero));
    private readonly PeldedexPaths _paths;

    public DiscordLiveStatusTests()
    {
        _paths = PeldedexPaths.Discover(AppContext.BaseDirectory, _home);
        _paths.EnsureDirectories();
    }

    public void Dispose()
    {
        // Checking Exists first keeps cleanup from throwing if the folder is already gone.
        if (Directory.Exists(_home)) Directory.Delete(_home, true);
    }

    [Fact]
    public async Task The_card_is_posted_once_then_edited_in_place_after_a_restart()
    {
        var transport = new Transport { PostResult = DiscordMessageResult.Sent(FirstId) };

        // The first publisher posts and stores the returned id under _paths. The second shares
        // _paths, so it finds that id.
        await Publisher(transport).PublishAsync(_destination, Snapshot(ServerState.Running), CancellationToken.None);
        // A new publisher stands for a restarted service: the stored message id is edited.
        await Publisher(transport).PublishAsync(_destination, Snapshot(ServerState.Stopped), CancellationToken.None);

        // The result is one post followed by one edit of the first id. The edited card shows the
        // new state at the start of a field.
        Assert.Equal(["POST", "PATCH " + FirstId], transport.Calls);
        Assert.Contains(transport.Messages[1].Fields, field => field.Value.StartsWith("Stopped", StringComparison.Ordinal));
    }

    [Fact]
    public async Task An_unchanged_state_waits_a_minute_and_identical_content_is_not_rewritten()
    {
        var transport = new Transport { PostResult = DiscordMessageResult.Sent(FirstId) };
        var publisher = Publisher(transport);
        await publisher.PublishAsync(_destination, Snapshot(ServerState.Running, players: 1), CancellationToken.None);

        _clock.Now += TimeSpan.FromSeconds(30);
        // After 30 seconds the same state is not yet due, even though the player count differs (1
        // published, 0 here), while a different state is due at once.
        Assert.False(publisher.IsDue(Snapshot(ServerState.Running).StateFingerprint, _destination.Key));
        Assert.True(publisher.IsDue(Snapshot(ServerState.Stopped).StateFingerprint, _destination.Key));

        _clock.Now += TimeSpan.FromSeconds(30);
        // At the full minute, publishing content identical to the posted card sends nothing. The
        // two-player snapshot differs and becomes the one edit.
        await publisher.PublishAsync(_destination, Snapshot(ServerState.Running, players: 1), CancellationToken.None);
        await publisher.PublishAsync(_destination, Snapshot(ServerState.Running, players: 2), CancellationToken.None);

        Assert.Equal(["POST", "PATCH " + FirstId], transport.Calls);
    }

    [Fact]
    public async Task A_vanished_card_is_posted_afresh_but_a_rate_limited_edit_backs_off()
    {
        var transport = new Transport { PostResult = DiscordMessageResult.Sent(FirstId) };
        var publisher = Publisher(transport);
        await publisher.PublishAsync(_destination, Snapshot(ServerState.Running), CancellationToken.None);

        // The edit reports the message gone, so the publisher posts a new card and from then on
        // edits SecondId.
        transport.EditResult = DiscordMessageResult.MessageUnavailable;
        transport.PostResult = DiscordMessageResult.Sent(SecondId);
        await publisher.PublishAsync(_destination, Snapshot(ServerState.Stopped), CancellationToken.None);

        // The edit to SecondId is sent but rate limited for 30 seconds. Until that time passes,
        // even a new state is not due.
        transport.EditResult = DiscordMessageResult.RateLimited(TimeSpan.FromSeconds(30));
        await publisher.PublishAsync(_destination, Snapshot(ServerState.Starting), CancellationToken.None);
        var next = Snapshot(ServerState.Running).StateFingerprint;
        Assert.False(publisher.IsDue(next, _destination.Key));
        _clock.Now += TimeSpan.FromSeconds(30);
        Assert.True(publisher.IsDue(next, _destination.Key));

        Assert.Equal(["POST", "PATCH " + FirstId, "POST", "PATCH " + SecondId], transport.Calls);
        // Detail carries a user-facing note about the back-off.
        Assert.Contains("slow down", publisher.Detail);
    }

    private DiscordLiveStatusPublisher Publisher(Transport transport) =>
        new(_paths, transport, _clock, NullLogger<DiscordLiveStatusPublisher>.Instance) { PcName = "HOST" };

    /// <summary>
    /// A single server whose other values are fixed, so only the state and player count vary
    /// between tests.
    /// </summary>
    private static DiscordLiveStatusSnapshot Snapshot(ServerState state, int players = 0) =>
        new([new DiscordLiveStatusServer("Valheim", state, players, 10, TimeSpan.FromMinutes(5), "Join code", "123456")], "Always on: no scheduled sleep.");

    /// <summary>
    /// Records each call as POST, or as PATCH with the id, along with the message sent. Unless a
    /// test changes them, posts fail transiently and edits succeed.
    /// </summary>
    private sealed class Transport : IDiscordLiveStatusTransport
    {
        public List<string> Calls { get; } = [];
        public List<DiscordLiveStatusMessage> Messages { get; } = [];
        public DiscordMessageResult PostResult { get; set; } = DiscordMessageResult.TransientFailure;
        public DiscordMessageResult EditResult { get; set; } = DiscordMessageResult.Success;

        public Task<DiscordMessageResult> PostAsync(DiscordLiveStatusDestination destination, DiscordLiveStatusMessage message, CancellationToken cancellationToken)
        {
            Calls.Add("POST");
            Messages.Add(message);
            return Task.FromResult(PostResult);
        }

        public Task<DiscordMessageResult> EditAsync(DiscordLiveStatusDestination destination, string messageId, DiscordLiveStatusMessage message, CancellationToken cancellationToken)
        {
            Calls.Add("PATCH " + messageId);
            Messages.Add(message);
            return Task.FromResult(EditResult);
        }
    }
}
