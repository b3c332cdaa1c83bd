namespace Peldedex.Core.ManagedPorts;

/// <summary>
/// What a router session demands once a change has been committed.
/// </summary>
public sealed record RouterPackageAfterSave
{
	/// <summary>Seconds the router takes to come back after being restarted.</summary>
	public required int RestartSeconds { get; init; }

	/// <summary>Whether the change drops open connections.</summary>
	public bool DropsConnections { get; init; }
}
