using System;

namespace Peldedex.Core.ManagedPorts;

/// <summary>
/// One model checked out, kept in the package: which model and firmware were checked, how far,
/// when, and by what source.
/// <para>
/// Evidence, not a guarantee.
/// </para>
/// </summary>
public sealed record RouterPackageEvidence(
	string        Model,
	string        Firmware,
	RouterPackageLevel Level,
	DateOnly      Date,
	string        Source );
