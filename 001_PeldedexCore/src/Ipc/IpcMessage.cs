/*
 * Immutable records with value equality: one pairs a port test status with a connectivity state,
 * the other describes a server to add.
 */
using System.Collections.Generic;
using Peldedex.Core.RemotePortal;

namespace Peldedex.Core.Ipc;

public sealed record ServerExternalPortTestResult(
    ServerExternalPortTestStatus Test,
    ExternalConnectivityState ExternalConnectivity);

/// <summary>
/// DisplayName and Settings default to null, so a caller can pass only PackageId.
/// </summary>
public sealed record AddGameServerPayload(
    string PackageId,
    string? DisplayName = null,
    IReadOnlyDictionary<string, string>? Settings = null);
