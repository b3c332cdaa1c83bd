/*
 * A hosted service that asks the activity store for startup recovery when the host starts. It logs
 * any data-loss warning that comes back. Cancellation of the startup token is rethrown. Any other
 * failure is logged and swallowed, so startup goes on. Stopping does nothing.
 */
using Peldedex.Core.Persistence;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Activity;

internal sealed class PeldedexActivityRecoveryService(
	PeldedexActivityStore activityStore,
	ILogger<PeldedexActivityRecoveryService> logger) : IHostedService
{
	public async Task StartAsync(CancellationToken cancellationToken)
	{
		try
		{
			var recovery = await activityStore.RecoverForServiceStartupAsync(cancellationToken).ConfigureAwait(false);
			if (recovery.DataLossWarning is not null)
				logger.LogWarning("Peldedex activity recovery warning: {Message}", recovery.DataLossWarning);
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			throw;
		}
		catch (Exception exception)
		{
			logger.LogError(exception, "Peldedex activity recovery failed.");
		}
	}

	public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
