/*
 * Native external port test outcomes, including InProgress as the default.
 */
namespace Peldedex.Desktop;

internal enum NativeExternalPortTestOutcome
{
	InProgress,
	Succeeded,
	Unavailable,
	Failed
}
