/*
 * Reports whether any server process of this kind is running.
 */
namespace Peldedex.Service.Backups;

internal interface IValheimProcessQuery
{
	bool IsAnyServerRunning();
}
