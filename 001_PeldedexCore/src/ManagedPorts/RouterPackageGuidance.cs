namespace Peldedex.Core.ManagedPorts;

/// <summary>
/// How a router wants to be driven, advisory rather than a command.
/// </summary>
public sealed record RouterPackageGuidance
{
	/// <summary>How a browser fits.</summary>
	public required RouterPackageGuidanceKind Kind { get; init; }
}

/// <summary>Names the way a <see cref="RouterPackageGuidance"/> advises driving a router.</summary>
#pragma warning disable CA1720
public enum RouterPackageGuidanceKind
{
	/// <summary>
	/// References is value zero, so a default RouterPackageGuidanceKind reads as References.
	/// </summary>
	References,

	Ajax
}
