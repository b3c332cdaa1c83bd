using System.Text.Json.Serialization;

namespace Peldedex.Core.Ipc;

/// <summary>
/// Selects whether managed-port detail should be refreshed.
/// </summary>
/// <param name="ForceRefresh">True queries every managed socket regardless of the reconciliation cadence; false uses cache.</param>
public sealed record GetManagedPortsStatusPayload([property: JsonRequired] bool ForceRefresh);
