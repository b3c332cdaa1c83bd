/*
 * Declares immutable positional records that carry payloads and results, each getting value
 * equality and a generated constructor from the record syntax.
 */
using System;
using System.Collections.Generic;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;

namespace Peldedex.Core.Ipc;

public sealed record TemporaryEndpointProbeDeclaration(
    string ProbeProtocol,
    NetworkProtocol Protocol,
    int Port,
    RouterPathProbeAvailability Availability,
    bool RequiresServerStopped,
    bool RequiresExclusiveBind,
    bool RequiresExactProgramFirewallRule,
    string Detail);

/// <summary>
/// The last two lists default to null, so callers may leave them out, and readers must check for
/// null before iterating.
/// </summary>
public sealed record ServerFirewallStatusResult(
    Guid ProfileId,
    bool IsNecessary,
    bool AllRulesPresent,
    bool AnyRulePresent,
    IReadOnlyList<FirewallEndpointDeclaration> Endpoints,
    string Summary,
    bool ServerRunning,
    IReadOnlyList<TemporaryEndpointProbeDeclaration>? RouterPathProbes = null,
    IReadOnlyList<FirewallProgramDeclaration>? Programs = null);

public sealed record InstallGamePackagePayload(Guid ProfileId);

public sealed record GamePackageInstallationResult(GamePackageInstallationStatus Status);

/// <summary>
/// DateTimeOffset keeps the offset alongside the instant.
/// </summary>
public sealed record PingResult(
    string ServiceVersion,
    DateTimeOffset ServiceTimeUtc);
