/*
 * Server tile action error categories; Other covers everything outside lifecycle and settings.
 */
namespace Peldedex.Desktop;

internal enum ServerTileActionErrorKind
{
	Lifecycle,
	Settings,
	Other
}
