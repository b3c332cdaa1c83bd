using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Peldedex.Core.Activity;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Mods;
using Peldedex.Core.Runtime;
using Peldedex.Discord;
using Peldedex.Service.Activity;
using Peldedex.Service.Hosting;
using Peldedex.Service.Mods;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Notifications;
internal sealed partial class DiscordCoordinator : PeriodicWorker, IDigestDiscordPoster
{
	internal async Task<ModsMessage> ComposeModsAsync(ServerModCoordinator mods, Guid profileId, string serverName, IReadOnlyList<Peldedex.Core.Mods.ModChange> changes, bool waitForPack, CancellationToken token)
	{
		var result = await mods.GetAsync(profileId, token).ConfigureAwait(false);
		ServerModClientPackResult pack = null;
		string packLine = null;
		if (result.Players?.CanSaveClientPack == true)
		{
			if (waitForPack)
			{
				// The user asked for the file and is waiting on it — one build, however long (D181).
				try
				{
					pack = await mods.BuildClientPackAsync(profileId, token).ConfigureAwait(false);
				}
				catch (Exception exception) when (exception is InvalidOperationException or HttpRequestException or IOException or InvalidDataException or TaskCanceledException or JsonException)
				{
					// Every listed failure is logged by type, but only an
					// InvalidOperationException's message reaches the post.
					_logger.LogInformation("The client pack for the Discord mods post could not be made ({FailureType}).", exception.GetType().Name);
					// Only the refusal the panel carries verbatim gets a line (D183).
					if (exception is InvalidOperationException)
						packLine = "Peldedex could not make the client pack: " + exception.Message;
				}
			}
			else
			{
				// A scheduled post never waits: the pack rides along when one is ready, one being built is
				// joined (D181), or a build is due and started — the next post carries it.
				pack = mods.CachedClientPackOrStartBuild(profileId, result.Generation);
				if (pack is null)
				{
					var refusal = mods.ClientPackRefusal(profileId, result.Generation);
					// The line the user sees agrees with the panel and the console, but only while nothing else
					// is wrong: a post whose links or file were dropped must say why, and it cannot let one
					// problem hide another (D183).
					packLine = refusal is not null ? "Peldedex could not make the client pack: " + refusal : ClientPackBeingPreparedLine;
				}
			}
			// The one enforced limit, required on every path that could attach the file — a user's server's own
			// folder is not bounded by the cap the build stops at (D161).
			if (pack is { Content.Length: > MaximumAttachmentBytes or 0 })
				pack = null;
		}
		return BuildModsMessage(serverName, result, changes, pack, packLine);
	}

	/// <summary>
	/// The post, built without touching the network or the disk — the one place it is decided which message carries what,
	/// so "send now", the daily digest, an editable card, a webhook and a bot cannot describe three different server states
	/// (D18, D171).
	/// </summary>
	internal static ModsMessage BuildModsMessage(string serverName, ServerModsResult result, IReadOnlyList<Peldedex.Core.Mods.ModChange> changes, ServerModClientPackResult pack, string packLine = null)
	{
		// Without a pack, and when players cannot save one, the required mods follow as their own link messages.
		var fileFits = pack is null && result?.IsSupported is true && result.Players is { CanSaveClientPack: false } availability && availability.Required is { Count: > 0 };
		var card = DescribeMods(serverName, result, changes, pack?.FileName, packLine, linksFollow: fileFits);
		// What a reply delivers entirely in chat carries the same payload — a little deferred modpack note is not what the request said (D177, D183).
		return new ModsMessage(card, pack, fileFits ? ModLinkMessages(result.Players) : Array.Empty<string>());
	}

	/// <summary>Each Required mod as its own short chat message, so Discord's unfurl can attach to a chip (D169): one short link message reliably carries the preview embed.
	/// The "subscribe to all" link leads them, like the panel's own (D151).</summary>
	internal static IReadOnlyList<string> ModLinkMessages(ServerPlayerModsItem players)
	{
		var lines = new List<string>();
		if (players.CollectionUrl is string collection && IsPublicLink(collection))
		{
			var raw = "Subscribe to all of them: <" + collection + ">";
			// Without a translator the English line is posted unchanged.
			lines.Add(DiscordPresentation.Translator?.Invoke()?.Translate(raw) ?? raw);
		}
		// Mods without a valid HTTPS link are left out of the messages. Workshop titles also carry
		// their version number.
		lines.AddRange(players.Required.Where(mod => IsPublicLink(mod.ProjectUrl)).Select(mod => $"`{LinkTitle(mod.Source == Peldedex.Core.Mods.ModSourceKind.SteamWorkshop ? mod.Title + " " + mod.VersionNumber : mod.Title)}` <{mod.ProjectUrl}>"));
		// The ceiling sits under the API length limit: every mod a join needs is linked, and none is dropped to fit (D172).
		return DiscordPresentation.SplitLines(lines, 1955);
	}

	/// <summary>A plain message led by the PC's name, when the name still fits within Discord's 2,000 characters.</summary>
	internal static string NamedPlain(string pcName, string part)
	{
		var prefix = DiscordPresentation.NamePrefix(pcName);
		// The 1 is the newline between name and part. With a 20-character prefix, a
		// 1,979-character part still fits at exactly 2,000; at 1,980 the part goes alone and is
		// never cut.
		return prefix.Length != 0 && prefix.Length + 1 + part.Length <= 2000 ? prefix + "\n" + part : part;
	}

	/// <summary>A link is posted only as plain HTTPS — never markup, never a scheme that opens something else.</summary>
	static bool IsPublicLink(string value) =>
		value is { Length: > 0 and <= 400 } && Uri.TryCreate(value, UriKind.Absolute, out var uri)
		&& uri.Scheme == Uri.UriSchemeHttps && string.IsNullOrEmpty(uri.UserInfo)
		&& !value.Any(character => char.IsWhiteSpace(character) || char.IsControl(character) || character == '<' || character == '>');

	/// <summary>A tidy title that cannot break out of its link.</summary>
	static string LinkTitle(string title)
	{
		// Backticks become apostrophes so a title cannot close its code span early. A title made
		// only of control characters or spaces becomes "Mod".
		var cleaned = new string([.. title.Where(character => !char.IsControl(character))]).Replace('`', '\'').Trim();
		if (cleaned.Length == 0) cleaned = "Mod";
		// Long titles keep 99 characters plus the ellipsis, so they come out at exactly 100; a
		// 150-character title loses its last 51.
		return cleaned.Length <= 100 ? cleaned : cleaned[..99] + "…";
	}

	/// <summary>
	/// Picks the server a bot-triggered mods answer is about — exactly one with a panel prefix and mods alike (D168).
	/// Null with a reply covers both other cases: nothing can be picked, or more than one could (D648).
	/// </summary>
	internal static ServerProfile PickModsServer(IReadOnlyList<ServerProfile> serversInTileOrder, IReadOnlyList<Peldedex.Discord.DiscordGameCommandRegistration> registrations, out string reply)
	{
		reply = null;
		var moddedServers = serversInTileOrder
			.Select(server => (Server: server, Registration: registrations.FirstOrDefault(item => item.PackageId == server.Package.PackageId)))
			.Where(item => item.Registration?.SupportsMods == true)
			.ToArray();
		// With exactly one match, reply stays null.
		if (moddedServers.Length == 1) return moddedServers[0].Server;
		if (moddedServers.Length == 0)
		{
			reply = NoModdedServerReply;
			return null;
		}
		// Several could be meant, so each is listed with the command that asks for it (D648).
		var lines = new List<string> { SeveralModdedServersLine };
		foreach (var (server, registration) in moddedServers)
		{
			var sameGame = serversInTileOrder.Where(other => other.Package.PackageId == server.Package.PackageId).ToList();
			// A number is added only when several servers run the same game. It is the server's
			// 1-based position among them in tile order, e.g. "prefix 2 mods".
			var number = sameGame.Count > 1 ? " " + (sameGame.IndexOf(server) + 1).ToString(CultureInfo.InvariantCulture) : string.Empty;
			// The server's name is made safe before it is posted (D671).
			lines.Add(registration.Prefix + number + " mods – " + DiscordSafety.Present(server.DisplayName, "The request could not be completed."));
		}
		reply = string.Join("\n", lines);
		return null;
	}

	/// <summary>
	/// The mods card: what changed or what runs, and what players need to join, kept under Discord's message length.
	/// </summary>
	internal static string DescribeMods(string serverName, ServerModsResult result, IReadOnlyList<Peldedex.Core.Mods.ModChange> changes, string attachedPackName = null, string packLine = null, bool linksFollow = false)
	{
		if (!result.IsSupported)
			return serverName + ": this game package does not support mods.";
		// Changes are still listed even if no mod is enabled any more.
		if (changes is not { Count: > 0 } && !result.Mods.Any(mod => mod.Enabled))
			return serverName + ": this server has no mods.";

		var lines = new List<string>();
		if (changes is { Count: > 0 })
		{
			lines.Add(serverName + ": mods changed.");
			// Only ten changes are shown. With 13, ten bullets are followed by "and 3 more".
			lines.AddRange(changes.Take(10).Select(change => "• " + Peldedex.Core.Mods.ModSetRules.Describe(change)));
			if (changes.Count > 10) lines.Add($"• and {changes.Count - 10} more");
		}
		else lines.Add($"{serverName}: {result.Mods.Count(mod => mod.Enabled)} mod(s) on {result.LoaderDisplayName}.");

		// With player data the card returns here, so the player-needs and server-only lines below
		// are written only when Players is null.
		if (result.Players is { } players)
		{
			// The list below is the share sentence's own invitation, minus its message body (D196).
			// When the mods follow as their own link messages (D169), this message drops the list and the collection link they carry.
			var players2 = players with { Share = new ServerPlayerShareItem(false, null, null) };
			if (linksFollow)
				players2 = players2 with { Required = Array.Empty<ServerModItem>(), CollectionUrl = null };
			// The first line of the share text is dropped; only its tail joins the card.
			var shareTail = PlayerModsPresentation.ShareText(serverName, players2, maximumLines: 15).Split('\n').Skip(1);
			var shareStart = lines.Count;
			lines.AddRange(shareTail);
			if (attachedPackName is not null)
				lines.Insert(shareStart + 1, "The client pack is attached (" + attachedPackName + ").");
			else if (packLine is not null)
				// Otherwise the line that says why no pack is attached (D183).
				lines.Insert(shareStart + 1, packLine);
			// A partial list defeats bulk add, so whole lines are removed — a mod name is never sliced to fit a message (D171).
			while (lines.Count > shareStart + 1 && string.Join("\n", lines).Length > ModsCardCharacters)
				lines.RemoveAt(lines.Count - 1);
			var share = string.Join("\n", lines);
			// 1,797 characters plus the ellipsis gives 1,798, under the 1,800 ceiling.
			return share.Length > 1800 ? share[..1797] + "…" : share;
		}

		if (result.PlayersNeed.Count == 0)
			lines.Add("Players need no extra mods to join.");
		else
		{
			lines.Add($"To join, install {result.LoaderDisplayName} for game version {result.GameVersion} and these mods:");
			lines.AddRange(result.PlayersNeed.Take(15).Select(mod => $"• {mod.Title} {mod.VersionNumber}: {mod.ProjectUrl}"));
			if (result.PlayersNeed.Count > 15) lines.Add($"• and {result.PlayersNeed.Count - 15} more; see Peldedex");
		}

		// Enabled mods whose client side is anything other than Required count as server-only, so
		// optional ones are listed here too.
		var serverOnly = result.Mods
			.Where(mod => mod.Enabled && mod.ClientSide != Peldedex.Core.Mods.ModSideRequirement.Required)
			.Select(mod => mod.Title)
			.ToArray();
		if (serverOnly.Length != 0)
			lines.Add("Server only, you don't need these: " + string.Join(", ", serverOnly.Take(15)) + (serverOnly.Length > 15 ? ", …" : string.Empty));

		var text = string.Join("\n", lines);
		return text.Length > 1800 ? text[..1797] + "…" : text;
	}

	/// <summary>
	/// The per-mod links a bot reply owes, posted plainly after the answer they belong to (D169). A failure is logged and
	/// never makes the answer the user asked for look undelivered.
	/// </summary>
	async Task SendBotFollowUpsAsync(string channelId, string botToken, IReadOnlyList<string> parts, CancellationToken token)
	{
		try
		{
			foreach (var part in parts)
			{
				var attempt = 0;
				while (true)
				{
					// An empty parse list keeps Discord from pinging anyone named in a mod title.
					using var response = await SendAsync(HttpMethod.Post, "https://discord.com/api/v10/channels/" + channelId + "/messages", botToken, new { content = NamedPlain(PcName, part), flags = 4, allowed_mentions = new { parse = Array.Empty<string>() } }, token).ConfigureAwait(false);
					if (response.IsSuccessStatusCode) break;
					// Only a 429 is retried, and only once; any other status or a second 429
					// abandons this part and every part after it.
					if (response.StatusCode != HttpStatusCode.TooManyRequests || attempt > 0)
					{
						_logger.LogWarning("Discord did not accept the mod links after a command reply ({StatusCode}).", (int)response.StatusCode);
						return;
					}
					await DelayForRateLimitAsync(response, token).ConfigureAwait(false);
					attempt++;
				}
			}
		}
		catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
		catch (Exception exception) when (exception is HttpRequestException or IOException or OperationCanceledException)
		{
			_logger.LogWarning("The mod links after a command reply were not delivered ({FailureType}).", exception.GetType().Name);
		}
	}

	internal static readonly ProgressedChange TestChange = new(
		"Testing Discord",
		["Read Discord settings", "Test webhook if enabled", "Find channel if enabled", "Test bot if enabled"],
		null,
		PeldedexActivityOperation.Discord,
		"Discord end-to-end test",
		"The Discord end-to-end test completed successfully.");
	internal static readonly TimeSpan IcarusPlayerHandoffGracePeriod = TimeSpan.FromSeconds(60);
	/// <summary>
	/// One client is shared by every call, and each request is limited to 15 seconds.
	/// </summary>
	static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
	/// <summary>
	/// Three parts of the assembly version, e.g. "1.4.2"; "unknown" when there is none.
	/// </summary>
	static readonly string ProductVersion = typeof(DiscordCoordinator).Assembly.GetName().Version?.ToString(3) ?? "unknown";
	static readonly TimeSpan DefaultCycleDelay = TimeSpan.FromSeconds(15);
	internal static readonly TimeSpan WakeReplyWindow = TimeSpan.FromSeconds(20);
	static readonly TimeSpan ModsPostTimeout = TimeSpan.FromSeconds(60);

	sealed record DiscordCommandTarget(string ChannelId, string GuildId);

	internal sealed record DiscordConnectionIdentifier(string Label, string Value);

	async Task SendWebhookModsAsync(string webhook, Guid profileId, ModsMessage message, CancellationToken token)
	{
		var presentation = await CreateServerPresentationAsync(profileId, message.Card, token).ConfigureAwait(false);
		if (message.Pack is not { } pack)
			await SendWebhookPresentationAsync(webhook, presentation, token).ConfigureAwait(false);
		else
		{
			await SendWebhookOnceMoreIfLimitedAsync(() => SendWithFileAsync(AddWebhookWait(webhook), null, new { username = presentation.Username, content = presentation.Content, allowed_mentions = new { parse = Array.Empty<string>() } }, pack.FileName, pack.Content, "application/x-modrinth-modpack+zip", token), token).ConfigureAwait(false);
		}
		// Follow-ups go out one at a time after the card; the first one that throws stops the
		// rest.
		foreach (var part in message.FollowUps)
			await SendWebhookOnceMoreIfLimitedAsync(() => SendAnonymousAsync(HttpMethod.Post, AddWebhookWait(webhook), new { username = presentation.Username, content = part, flags = 4, allowed_mentions = new { parse = Array.Empty<string>() } }, token), token).ConfigureAwait(false);
	}

	/// <summary>
	/// Once more when the ANSWER said Discord was over its limit (D569): the limit is Discord's own, named on the answer rather than hoped for.
	/// Always exactly one more attempt, so an answer that keeps refusing reports the refusal instead of spinning.
	/// </summary>
	static async Task SendWebhookOnceMoreIfLimitedAsync(Func<Task<HttpResponseMessage>> send, CancellationToken token)
	{
		var attempt = 0;
		while (true)
		{
			// Each response is disposed before the wait and the next attempt.
			using var response = await send().ConfigureAwait(false);
			if (response.IsSuccessStatusCode)
				return;
			if (response.StatusCode != HttpStatusCode.TooManyRequests || attempt > 0)
				throw new HttpRequestException("Discord did not accept the mods post.", null, response.StatusCode);
			await DelayForRateLimitAsync(response, token).ConfigureAwait(false);
			attempt++;
		}
	}

	/// <summary>
	/// Pairs the state observed on the server with what was last announced to the channel, so both
	/// travel together.
	/// </summary>
	sealed record ObservedDiscordServer(
		ServerState State,
		IReadOnlySet<string> OnlinePlayerNames,
		bool PlayerEvidenceReliable,
		DateTimeOffset? LastHeartbeatAtUtc,
		IReadOnlySet<string> AnnouncedOnlinePlayerNames,
		IReadOnlyDictionary<string, DateTimeOffset> PendingDisconnects,
		string LastAnnouncedConnectionIdentifier);
}
