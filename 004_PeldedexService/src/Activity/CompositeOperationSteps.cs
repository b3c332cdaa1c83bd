/*
 * Passes each step report to every sink, in array order.
 */
namespace Peldedex.Service.Activity;

internal sealed class CompositeOperationSteps(params IOperationSteps[] sinks) : IOperationSteps
{
	public void Report(int step, string text)
	{
		foreach (var sink in sinks)
			sink.Report(step, text);
	}
}
