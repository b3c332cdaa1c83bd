/*
 * Immutable records that carry the inputs and outputs of inter-process calls about game package
 * artwork and managed ports, each request record holding the arguments of one call.
 */
namespace Peldedex.Core.Ipc;

using System.Text.Json.Serialization;
using Peldedex.Core.ManagedPorts;

/// <summary>
/// The artwork travels as PNG bytes encoded in Base64 text.
/// </summary>
public sealed record GamePackageArtworkItem(string PackageId, string ArtworkPngBase64);

public sealed record GamePackageArtworkResult(
	IReadOnlyList<GamePackageArtworkItem> Items);

/// <summary>
/// JsonRequired makes deserialization fail when ForceRefresh is absent instead of defaulting it to
/// false, while ReadTableOnly may be omitted and then stays false.
/// </summary>
public sealed record GetManagedPortsStatusPayload(
	[property: JsonRequired]
	bool ForceRefresh)
{
	public bool ReadTableOnly { get; init; }
}

public sealed record SaveManagedPortsConfigurationPayload(
	ManagedPortsSavePayload Value);

public sealed record ApplyManagedPortsPayload(
	ManagedPortsApplyPayload Value);

public sealed record TakeOverManagedPortsProfilePayload(Guid ProfileId)
{
	public bool AcceptDroppingPlayers { get; init; }
}

public sealed record AllowUntestedManagedPortsRouterPackagePayload(
	[property: JsonRequired]
	string PackageId);

public sealed record ReportManagedPortsRouterPayload(
	[property: JsonRequired]
	bool WrongRouter);

/// <summary>
/// Status is returned with every report result, alongside whether it was sent.
/// </summary>
public sealed record ReportManagedPortsRouterResult(
	bool Sent,
	string? Reference,
	string? Failure,
	ManagedPortsStatus Status);
