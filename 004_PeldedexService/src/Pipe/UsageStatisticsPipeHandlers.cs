/*
 * Gets and sets the choice to share anonymous usage statistics through the optional
 * usage-statistics coordinator on the shared context. Both operations are Desktop-only and share
 * one denial message. Setting the value also logs who changed it and its new state.
 */
using Peldedex.Core.Ipc;
using Peldedex.Service.UsageStatistics;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Pipe;

internal sealed class UsageStatisticsPipeHandlers
{
    private readonly PipeHandlerContext context;

    public UsageStatisticsPipeHandlers(PipeHandlerContext context) => this.context = context;

    /// <summary>
    /// When the context has no coordinator, both operations fail with InvalidOperationException
    /// instead of returning a result.
    /// </summary>
    private UsageStatisticsCoordinator Require() => context.UsageStatistics
        ?? throw new InvalidOperationException("UsageStatistics");

    private async Task<PipeResponse> GetAsync(PipeCall call)
    {
        var requestId = call.RequestId;
        UsageStatisticsResult result = await Require().GetAsync(call.CancellationToken).ConfigureAwait(false);
        return PipeResponse.Succeeded(requestId, result);
    }

    private async Task<PipeResponse> SetAsync(PipeCall call)
    {
        // The flag is read from the payload before the coordinator call. The log line is written
        // only after SetAsync succeeds, so a failed set logs nothing.
        var share = call.Payload<SetUsageStatisticsPayload>().Share;
        UsageStatisticsResult result = await Require().SetAsync(share, call.CancellationToken).ConfigureAwait(false);
        context.Logger.LogInformation(
            "{Origin} set sharing anonymous usage statistics to {State}",
            PipeHandlerContext.OriginFor(call.ClientKind), share ? "on" : "off");
        return PipeResponse.Succeeded(call.RequestId, result);
    }

    internal static IEnumerable<PipeOperationEntry> Operations { get; } =
    [
        new(PipeOperation.GetUsageStatistics, PipeClients.DesktopOnly,
            static (h, call) => h.UsageStatistics.GetAsync(call))
        {
            // The same denial text is used for the get operation and the set operation.
            DeniedMessage = "Feedback linking, usage settings and private diagnostics are available only from the verified Peldedex app."
        },

        new(PipeOperation.SetUsageStatistics, PipeClients.DesktopOnly,
            static (h, call) => h.UsageStatistics.SetAsync(call))
        {
            DeniedMessage = "Feedback linking, usage settings and private diagnostics are available only from the verified Peldedex app."
        }
    ];
}
