/*
 * Licence code entry states; Empty is the zero default value.
 */
namespace Peldedex.Desktop;

internal enum LicenceCodeEntryState
{
	Empty,
	NotACode,
	Complete
}
