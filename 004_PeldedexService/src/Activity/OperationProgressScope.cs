/*
 * Forwards reports and outcomes to its registry entry, or does nothing with a null registry.
 * Dispose after Succeed or Fail keeps that outcome.
 */
namespace Peldedex.Service.Activity;

internal sealed class OperationProgressScope(OperationProgressRegistry? registry, Guid operationId) : IOperationSteps, IDisposable
{
	public void Report(int step, string text) => registry?.Report(operationId, step, text);

	public void Succeed() => registry?.Finish(operationId, succeeded: true);
	public void Fail(string reason) => registry?.Finish(operationId, succeeded: false, reason);
	public void Dispose() => registry?.Finish(operationId);
}
