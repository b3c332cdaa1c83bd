/*
 * Tests the Discord command path end to end. ServiceUnderTest is built with a DiscordCoordinator
 * whose TestHandler rewrites every Discord URL to a loopback HTTP server held by DiscordStandIn.
 * Messages queued in that server are listed back to the bot, and each reply the bot posts is
 * recorded with its target message, content and Authorization header. The recorded replies are
 * served back when the bot lists messages around one. The test saves the configuration first
 * without secrets and then with a bot token, webhook and allowed user, and runs the connection
 * test twice to check that each command is answered once.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Peldedex.Core.Discord;
using Peldedex.Core.Ipc;
using Peldedex.Core.Persistence;
using Peldedex.Service;
using Peldedex.Service.Activity;
using Peldedex.Service.Backups;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Games;
using Peldedex.Service.HostPower;
using Peldedex.Service.Mods;
using Peldedex.Service.Notifications;
using Peldedex.Service.Packages;
using Peldedex.Service.SteamCmd;
using Peldedex.Service.Supervisor;

namespace Peldedex.Tests.Service.Jobs;

/// <summary>
/// The Discord bot through the Service as its start composes it; Discord's REST API is a stand-in on
/// 127.0.0.1 reached through the coordinator's TestHandler. The bot token, webhook and allowed users
/// are saved into the protected secret store, and the end-to-end test polls with them.
/// </summary>
public sealed class DiscordBotJobTests : IDisposable
{
    /// <summary>
    /// Only this channel's message routes are served, and the webhook record names it as its
    /// channel.
    /// </summary>
    private const string ChannelId = "300000000000000001";
    /// <summary>
    /// Only AllowedUser may run commands that change something; both queued messages come from
    /// OtherUser.
    /// </summary>
    private const string AllowedUser = "100000000000000001";
    private const string OtherUser = "200000000000000002";
    /// <summary>
    /// One loopback server per test instance, disposed with the test class.
    /// </summary>
    private readonly DiscordStandIn _discord = new(ChannelId);

    public void Dispose() => _discord.Dispose();

    [Fact]
    public async Task A_command_read_from_the_channel_is_answered_once_and_a_change_from_a_user_not_allowed_is_refused()
    {
        // Registers a DiscordCoordinator built by Coordinator below, so its HTTP calls go to the
        // loopback server.
        using var service = new ServiceUnderTest(services => services.AddSingleton(provider => Coordinator(provider, _discord.Redirect)));
        var saved = await service.CallAsync<DiscordStatusResult>(PipeOperation.SaveDiscordConfiguration,
            new SaveDiscordConfigurationPayload(new DiscordConfiguration { BotCommandsEnabled = true }));
        // Saving with commands enabled but no token leaves the bot idle.
        Assert.Equal(DiscordConnectionState.Idle, saved.ConnectionState);
        // With no bot token saved the end-to-end test stops before the poll and reports the state as it is.
        Assert.Equal(DiscordConnectionState.Idle,
            (await service.CallAsync<DiscordStatusResult>(PipeOperation.TestDiscordConnection)).ConnectionState);

        // Both commands come from a user who is not allowed: help is still answered, while
        // override is refused as not authorized.
        _discord.Messages.Add(Message("400000000000000001", OtherUser, "!peldedex help"));
        _discord.Messages.Add(Message("400000000000000002", OtherUser, "!peldedex override 2"));
        // A forty-character token, which every reply must carry in a Bot authorization header.
        var botToken = new string('t', 40);
        // The second save reuses the configuration from the first and adds the secrets.
        await service.CallAsync<DiscordStatusResult>(PipeOperation.SaveDiscordConfiguration, new SaveDiscordConfigurationPayload(saved.Configuration, botToken,
            WebhookUrls: new Dictionary<Guid, string> { [Guid.Empty] = "https://discord.com/api/webhooks/500000000000000001/hook-token" },
            AllowedMutatingUserIds: [AllowedUser]));
        // The second connection test sees the same two messages again; the assertion below shows
        // neither is answered a second time.
        await service.CallAsync<DiscordStatusResult>(PipeOperation.TestDiscordConnection);
        await service.CallAsync<DiscordStatusResult>(PipeOperation.TestDiscordConnection);

        // Replies come in message order, one for each message.
        Assert.Equal(["400000000000000001", "400000000000000002"], _discord.Replies.Select(reply => reply.ReplyTo));
        Assert.Contains("!peldedex", _discord.Replies[0].Content);
        Assert.Contains("This command is not authorized.", _discord.Replies[1].Content);
        Assert.All(_discord.Replies, reply => Assert.Equal("Bot " + botToken, reply.Authorization));
        // After a successful poll the status reports Connected.
        Assert.Equal(DiscordConnectionState.Connected,
            (await service.CallAsync<DiscordStatusResult>(PipeOperation.GetDiscordStatus)).ConnectionState);
    }

    /// <summary>
    /// Builds one message in Discord's JSON shape: an id, content, a round-trip UTC timestamp and
    /// an author object holding only the id.
    /// </summary>
    private static string Message(string id, string author, string content) => JsonSerializer.Serialize(new
    {
        id, content, timestamp = DateTimeOffset.UtcNow.ToString("o"), author = new { id = author },
    });

    /// <summary>The composition's coordinator, with its HTTP calls sent to the stand-in.</summary>
    private static DiscordCoordinator Coordinator(IServiceProvider provider, HttpMessageHandler handler) => new(
        provider.GetRequiredService<DiscordConfigurationStore>(),
        provider.GetRequiredService<DiscordSecretStore>(),
        provider.GetRequiredService<DiscordMessageReceiptStore>(),
        provider.GetRequiredService<ServerProfileStore>(),
        provider.GetRequiredService<GameServerSupervisor>(),
        provider.GetRequiredService<CoreKeeperBackupCoordinator>(),
        provider.GetRequiredService<SteamCmdInstallationCoordinator>(),
        provider.GetRequiredService<GamePackageMaintenanceCoordinator>(),
        provider.GetRequiredService<HostPowerCoordinator>(),
        provider.GetRequiredService<HostSleepScheduler>(),
        provider.GetRequiredService<ServerManagementCoordinator>(),
        provider.GetRequiredService<PeldedexActivityRecorder>(),
        provider.GetRequiredService<TimeProvider>(),
        provider.GetRequiredService<ILogger<DiscordCoordinator>>(),
        provider.GetService<GameAdapterRuntimeProfileResolver>(),
        provider.GetService<DiscordLiveStatusPublisher>(),
        provider.GetService<ServerModCoordinator>())
    {
        TestHandler = handler,
    };

    /// <summary>
    /// The few Discord REST calls the bot makes, served on 127.0.0.1: the shared webhook's record,
    /// the command channel's latest messages, the replies around a message, and posting a reply.
    /// </summary>
    private sealed class DiscordStandIn : IDisposable
    {
        /// <summary>
        /// Serves AnswerAsync on a loopback address; its BaseAddress is what ToStandIn rewrites
        /// requests to.
        /// </summary>
        private readonly LoopbackHttpStandIn _http;
        private readonly string _channelId;
        /// <summary>
        /// JSON bodies of the replies posted so far, returned when a message listing has an around
        /// query.
        /// </summary>
        private readonly List<string> _posted = [];

        public DiscordStandIn(string channelId)
        {
            _channelId = channelId;
            _http = new LoopbackHttpStandIn(AnswerAsync);
            // After the URI is rewritten, the inner SocketsHttpHandler makes the real loopback
            // call.
            Redirect = new ToStandIn(_http.BaseAddress) { InnerHandler = new SocketsHttpHandler() };
        }

        public HttpMessageHandler Redirect { get; }

        /// <summary>The channel's messages, oldest first, as Discord's JSON objects.</summary>
        public List<string> Messages { get; } = [];

        /// <summary>
        /// Each reply as the message it answered, its text and the Authorization header sent with
        /// it, in posting order.
        /// </summary>
        public List<(string ReplyTo, string Content, string? Authorization)> Replies { get; } = [];

        public void Dispose()
        {
            _http.Dispose();
            // Redirect is created by this class, so it is disposed here along with the server.
            Redirect.Dispose();
        }

        private async Task AnswerAsync(HttpListenerContext context)
        {
            var request = context.Request;
            // Requests are routed by path and method only.
            var path = request.Url!.AbsolutePath;
            string body;
            if (path.StartsWith("/api/webhooks/", StringComparison.Ordinal))
            {
                // Every webhook path gets the same record, naming this channel and a guild.
                body = $$"""{"id":"500000000000000001","channel_id":"{{_channelId}}","guild_id":"600000000000000001"}""";
            }
            else if (path == $"/api/v10/channels/{_channelId}/messages" && request.HttpMethod == "GET")
            {
                // Discord lists newest first; "around" asks for the replies already posted.
                body = "[" + string.Join(",", request.QueryString["around"] is null
                    ? Enumerable.Reverse(Messages)
                    : Enumerable.Reverse(_posted)) + "]";
            }
            else if (path == $"/api/v10/channels/{_channelId}/messages" && request.HttpMethod == "POST")
            {
                // Reads the posted body to take the referenced message id, the content and the
                // nonce.
                using var reply = await JsonDocument.ParseAsync(request.InputStream);
                var root = reply.RootElement;
                var replyTo = root.GetProperty("message_reference").GetProperty("message_id").GetString()!;
                Replies.Add((replyTo, root.GetProperty("content").GetString()!, request.Headers["Authorization"]));
                // The reply is echoed back with the nonce it was sent with and the message
                // reference; its id ends with the running reply count, so each id is distinct.
                body = JsonSerializer.Serialize(new
                {
                    id = "70000000000000000" + Replies.Count,
                    nonce = root.GetProperty("nonce").GetString(),
                    message_reference = new { message_id = replyTo },
                });
                // Storing the echoed body lets a later around listing return it.
                _posted.Add(body);
            }
            else
            {
                // Any other route, such as another channel's messages, is answered with 404 and an
                // empty body.
                context.Response.StatusCode = 404;
                context.Response.Close();
                return;
            }

            // Matched routes all answer with UTF-8 JSON and the default 200 status.
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }

        /// <summary>Sends each call meant for discord.com to the stand-in, keeping its path and query.</summary>
        private sealed class ToStandIn(Uri standIn) : DelegatingHandler
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // Only the scheme, host and port change; the path and query are kept from the
                // original request.
                request.RequestUri = new Uri(standIn, request.RequestUri!.PathAndQuery);
                return base.SendAsync(request, cancellationToken);
            }
        }
    }
}
