namespace Peldedex.Core.ManagedPorts;

/// <summary>
/// How a router wants to be driven, advisory rather than a command.
/// </summary>
public sealed record RouterPackageGuidance
{
	/// <summary>How a browser fits.</summary>
	public required RouterPackageGuidanceKind Kind { get; init; }
}
