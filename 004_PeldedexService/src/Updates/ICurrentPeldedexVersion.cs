/*
 * Exposes the current Peldedex version as a System.Version.
 */
namespace Peldedex.Service.Updates;

internal interface ICurrentPeldedexVersion
{
    Version Version { get; }
}
