/*
 * Declares immutable records for request data and an error shape, serialized with
 * System.Text.Json.
 */
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Serialization;
using Peldedex.Core.Ipc;
using Peldedex.Core;

namespace Peldedex.Core.Ipc;

public sealed record MoveManagedPortsTargetPayload(Guid ProfileId, string TargetIpv4);

/// <summary>
/// JsonRequired makes deserialization throw when DriverId is absent from the JSON.
/// </summary>
public sealed record PreferManagedPortsRouterDriverPayload([property: JsonRequired] string DriverId);

public sealed record ElevationApprovalStatus(bool TaskRegistered, bool TaskUsable, string TaskPath, string Detail, bool BrokerApprovedNow);

/// <summary>
/// Both constructor properties must appear in the JSON, while ExpectedEmptyRow may be left out and
/// then stays null.
/// </summary>
public sealed record DeleteOldManagedPortRulePayload(
    [property: JsonRequired] string ExpectedRouterAddress,
    [property: JsonRequired] Peldedex.Core.ManagedPorts.ManagedPortRule ExpectedRule)
{
    public Peldedex.Core.ManagedPorts.ManagedPortEmptyRow? ExpectedEmptyRow { get; init; }
}

public sealed record RecordSatelliteActivityPayload(SatelliteActivityKind Kind, Guid? ProfileId = null, long? ByteCount = null);

public sealed record PipeError
{
    public PipeErrorCode Code { get; init; }

    /// <summary>
    /// Message must be set when the record is created, while Code keeps the enum's default value if
    /// left unset.
    /// </summary>
    public required string Message { get; init; }
}
