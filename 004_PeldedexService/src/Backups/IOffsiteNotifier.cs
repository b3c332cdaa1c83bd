/*
 * Sends a text message asynchronously and honors cancellation.
 */
namespace Peldedex.Service.Backups;

internal interface IOffsiteNotifier
{
	Task NotifyAsync(string message, CancellationToken cancellationToken);
}
