using System.Collections.Generic;

namespace Peldedex.Core.ManagedPorts;

/// <summary>
/// The way to choose a user between several a router stores.
/// </summary>
public sealed record RouterPackageChoose
{
	/// <summary>
	/// What to ask the router.
	/// </summary>
	public required RouterPackageRequest Request { get; init; }

	/// <summary>Users presented differently on such a router.</summary>
	public required IReadOnlyList<RouterPackageChoice> Choices { get; init; }
}
