/*
 * Package strip tones; Neutral is the zero default value of this enum.
 */
namespace Peldedex.Desktop;

internal enum PackageStripTone
{
	Neutral,
	Good,
	Warning,
	Bad
}
