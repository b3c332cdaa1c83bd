/*
 * Kinds of update-all target: remote portal, game package, game server.
 */
namespace Peldedex.Desktop;

internal enum UpdateAllKind
{
	RemotePortal,
	GamePackage,
	GameServer
}
