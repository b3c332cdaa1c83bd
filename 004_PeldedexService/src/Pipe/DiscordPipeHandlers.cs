/*
 * Answers the Discord pipe requests by delegating to the coordinator returned by RequireDiscord. A
 * status read returns the coordinator's status as is. A save is recorded as a system activity,
 * with a summary and detail lines built from the resulting status. A connection test runs as a
 * tracked change with progress steps. The Operations table opens all three to every client kind.
 */
using Peldedex.Core.Activity;
using Peldedex.Core.Discord;
using Peldedex.Core.Ipc;
using Peldedex.Service.Activity;
using Peldedex.Service.Hosting;
using Peldedex.Service.Notifications;

namespace Peldedex.Service.Pipe;

/// <summary>
/// The pipe operations for Discord: reading its health, saving its one configured connection, and the one-shot proof that it is reachable.
/// </summary>
internal sealed class DiscordPipeHandlers(PipeHandlerContext context)
{
	private async Task<PipeResponse> GetDiscordStatusAsync(PipeCall call)
	{
		var requestId = call.RequestId;
		var status = await context.RequireDiscord().GetStatusAsync(call.CancellationToken);
		return PipeResponse.Succeeded(requestId, status);
	}

	private async Task<PipeResponse> SaveDiscordConfigurationAsync(PipeCall call)
	{
		// The call is deconstructed into request, client kind and token, and its fourth element is
		// discarded.
		var (request, clientKind, cancellationToken, _) = call;
		// The save is recorded as a Discord system activity with its title, description and
		// origin. The payload is read inside the delegate, so it is parsed only when the save
		// runs. A Connected status gives the saved-and-connected summary, and any other state
		// gives the not-ready one. In the detail, any state not named falls through to "not
		// reachable right now". The next-step line is passed as null for Disabled or Connected.
		return await context.RecordSystemActivityAsync(request, PeldedexActivityOperation.Discord, "Discord configuration", "Saving and validating Peldedex's Discord configuration.", PipeHandlerContext.OriginFor(clientKind), () => context.RequireDiscord().SaveAsync(request.GetRequiredPayload<SaveDiscordConfigurationPayload>(), cancellationToken), status => status.ConnectionState == DiscordConnectionState.Connected ? "The Discord configuration was saved and connected successfully." : "The Discord configuration was saved; the connection is not currently ready.", cancellationToken, detail: status => ActivityDetailText.Lines(
			$"Connection: {(status.ConnectionState == DiscordConnectionState.Connected ? "connected" : status.ConnectionState == DiscordConnectionState.Disabled ? "turned off" : status.ConnectionState == DiscordConnectionState.NotConfigured ? "not set up yet" : status.ConnectionState == DiscordConnectionState.Idle ? "saved, waiting to connect" : "not reachable right now")}",
			$"Bot token: {(status.HasBotToken ? "saved, protected for this PC" : "not saved")}",
			$"Set up: {ActivityDetailText.Count(status.ConfiguredChannelCount, "channel", "channels")}, {ActivityDetailText.Count(status.ConfiguredWebhookCount, "webhook", "webhooks")}, {ActivityDetailText.Count(status.ConfiguredMutatingUserCount, "member", "members")} allowed to control servers",
			status.ConnectionState is DiscordConnectionState.Disabled or DiscordConnectionState.Connected ? null : "What to do next: check the bot token and channel in Discord settings, then use Test to try the connection."
		));
	}

	private async Task<PipeResponse> TestDiscordConnectionAsync(PipeCall call)
	{
		var requestId = call.RequestId;
		// A test that ends anything other than Connected is recorded as Warning, not Failed.
		// exposeDetail is set so the result's detail is passed through.
		var result = await context.WithProgressAsync(call.Request, call.ClientKind, DiscordCoordinator.TestChange, steps => context.RequireDiscord().TestAsync(call.CancellationToken, steps), status => status.ConnectionState == DiscordConnectionState.Connected ? "The Discord end-to-end test completed successfully." : "The Discord end-to-end test completed without a connected result.", status => status.ConnectionState == DiscordConnectionState.Connected ? PeldedexActivityStatus.Succeeded : PeldedexActivityStatus.Warning, exposeDetail: true);
		return PipeResponse.Succeeded(requestId, result);
	}

	internal static IEnumerable<PipeOperationEntry> Operations { get; } = [
		new(PipeOperation.GetDiscordStatus, PipeClients.All, (h, call) => h.Discord.GetDiscordStatusAsync(call)),
		new(PipeOperation.SaveDiscordConfiguration, PipeClients.All, (h, call) => h.Discord.SaveDiscordConfigurationAsync(call)),
		new(PipeOperation.TestDiscordConnection, PipeClients.All, (h, call) => h.Discord.TestDiscordConnectionAsync(call))
	];
}
