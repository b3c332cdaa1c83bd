namespace Peldedex.Core.ManagedPorts;

/// <summary>
/// A router package's level of readiness.
/// </summary>
public enum RouterPackageLevel
{ 
	/// <summary>
	/// Members are numbered 0 to 4 in this order, so reordering renumbers them.
	/// </summary>
	Released,
	
	Online,

	Verified,

	Implementation,

	Copy
}
