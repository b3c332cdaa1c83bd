/*
 * Distinguishes the two companion kinds: Service, the default, and Web.
 */
namespace Peldedex.Desktop;

internal enum PeldedexCompanionKind
{
	Service,
	Web
}
