/*
 * Answers the edition and licence requests. The edition service and the licence activator are both
 * optional on the context. When the edition service is absent, every status answer is Full.
 * Activation needs both services. Without them, it answers with an unsuccessful result whose
 * message depends on whether this is the demo build. A decline of a transfer offer takes
 * precedence over a licence code.
 */
using Peldedex.Core.Edition;
using Peldedex.Core.Ipc;
using Peldedex.Service.Hosting;
using Peldedex.Service.Licensing;

namespace Peldedex.Service.Pipe;

/// <summary>
/// The pipe operations for the edition: reporting the edition the build runs as, acknowledging the upgrade, and activating a licence code.
/// </summary>
internal sealed class EditionPipeHandlers(PipeHandlerContext context)
{
	internal async Task<PipeResponse> GetEditionStatusAsync(PipeCall call)
	{
		var requestId = call.RequestId;
		// With no edition service, the status is reported as Full without any call.
		var status = context.Edition is { } edition ? await edition.GetStatusAsync(call.CancellationToken).ConfigureAwait(false) : PeldedexEditionStatus.Full;
		return PipeResponse.Succeeded(requestId, status);
	}

	internal async Task<PipeResponse> ActivateLicenceCodeAsync(PipeCall call)
	{
		var activator = context.LicenceActivator;
		var edition = context.Edition;
		if (activator is null || edition is null)
		{
			// The response still succeeds but carries a false result. Its status is Full when the
			// edition service is missing, or the current status when only the activator is
			// missing.
			return PipeResponse.Succeeded(call.RequestId, new LicenceActivationResult(false, PeldedexBuild.IsDemo ? "This is the demo build, which has no licence codes. Get the full version to use your code." : "This Peldedex needs no licence code.", edition is null ? PeldedexEditionStatus.Full : await edition.GetStatusAsync(call.CancellationToken).ConfigureAwait(false)));
		}
		// The payload is optional. Without one, ActivateAsync receives a null code.
		var payload = call.Request.Payload is { } ? call.Payload<ActivateLicenceCodePayload>() : null;
		// A transfer offer id to decline is handled first, and any code in the same payload is
		// ignored.
		if (payload?.DeclineTransferOffer is { } offerId)
		{
			return PipeResponse.Succeeded(call.RequestId, await activator.DeclineTransferAsync(offerId, call.CancellationToken).ConfigureAwait(false));
		}
		return PipeResponse.Succeeded(call.RequestId, await activator.ActivateAsync(payload?.Code, call.CancellationToken).ConfigureAwait(false));
	}

	internal async Task<PipeResponse> AcknowledgeEditionUpgradeAsync(PipeCall call)
	{
		if (context.Edition is not { } edition)
		{
			// With no edition service there is nothing to acknowledge, so Full is returned.
			return PipeResponse.Succeeded(call.RequestId, PeldedexEditionStatus.Full);
		}
		await edition.AcknowledgeUpgradeAsync(call.CancellationToken).ConfigureAwait(false);
		// The status is read again after acknowledging, so the response carries the state that
		// follows the acknowledgement.
		return PipeResponse.Succeeded(call.RequestId, await edition.GetStatusAsync(call.CancellationToken).ConfigureAwait(false));
	}

	/// <summary>
	/// Reading the edition status is open to every client kind. The two state-changing entries
	/// below are limited to DesktopAndWeb.
	/// </summary>
	internal static IEnumerable<PipeOperationEntry> Operations { get; } = [
		new(PipeOperation.GetEditionStatus, PipeClients.All, (h, call) => h.Edition.GetEditionStatusAsync(call)),

		// Entering or accepting another licence changes state & only the person at the machine or in its web console may do that.
		new(PipeOperation.AcknowledgeEditionUpgrade, PipeClients.DesktopAndWeb, (h, call) => h.Edition.AcknowledgeEditionUpgradeAsync(call)) { DeniedMessage = "The full-version summary can be dismissed only in Peldedex Desktop and Local Web." },
		new(PipeOperation.ActivateLicenceCode, PipeClients.DesktopAndWeb, (h, call) => h.Edition.ActivateLicenceCodeAsync(call)) { DeniedMessage = "A licence code can be entered only in Peldedex Desktop and Local Web." }
	];
}
