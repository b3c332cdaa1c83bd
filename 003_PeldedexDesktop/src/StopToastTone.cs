/*
 * Stop toast tones; Good is the zero default value of this enum.
 */
namespace Peldedex.Desktop;

internal enum StopToastTone
{
	Good,
	Warning,
	Bad
}
