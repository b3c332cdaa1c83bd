namespace Peldedex.Service.Backups;
// A supplied query keeps Icarus process discovery injectable.
internal interface IIcarusProcessQuery
{
	/// <summary>
	/// True when any Icarus server process is running.
	/// </summary>
	bool IsAnyServerRunning();
}
