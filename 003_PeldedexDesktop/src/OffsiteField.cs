/*
 * Identifies one offsite field, with None as the zero default.
 */
namespace Peldedex.Desktop;

internal enum OffsiteField
{
	None,
	Name,
	Endpoint,
	Region,
	Retention,
	KeyId,
	Secret
}
