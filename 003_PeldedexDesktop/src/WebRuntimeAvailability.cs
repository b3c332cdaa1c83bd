/*
 * Web runtime availability; Available is the zero default, not Unknown.
 */
namespace Peldedex.Desktop;

internal enum WebRuntimeAvailability
{
	Available,
	Missing,
	Unknown
}
