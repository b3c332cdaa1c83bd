/*
 * Receives numbered step reports, each with text, for one operation.
 */
namespace Peldedex.Service.Activity;

internal interface IOperationSteps
{
	void Report(int step, string text);
}
