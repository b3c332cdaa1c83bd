namespace Peldedex.Core.ManagedPorts;

/// <summary>
/// A router package that matches this router but has not been tested on a real one yet; the user
/// may choose to try it.
/// </summary>
public sealed record ManagedPortsUntestedRouterPackage(string PackageId, string ShortName, string Detail);
