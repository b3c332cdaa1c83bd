/*
 * Kinds of service remnant; None is the zero default value.
 */
namespace Peldedex.Desktop;

internal enum ServiceRemnant
{
	None,
	KnownHelpers,
	Unknown
}
