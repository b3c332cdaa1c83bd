/*
 * Declares router-facing contracts for managed port forwarding: a driver that describes itself and
 * detects a router, operations that read inventory and rules and apply or delete them, a write
 * self-test, and an evidence source. Each method takes the configuration and a password string.
 */
using System.Net.Sockets;
using Peldedex.Core.Configuration;
using Peldedex.Core.ManagedPorts;
using Peldedex.Core.Runtime;

namespace Peldedex.Service;

internal interface IManagedPortsRouterDriver
{
    ManagedPortsRouterDriverDescriptor Descriptor { get; }
    Task<ManagedPortsRouterDetection> DetectAsync(ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken);
}

internal interface IManagedPortsRouterOperations
{
    Task<ManagedPortsRouterInventory> ReadInventoryAsync(ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken);
    Task<IReadOnlyList<ManagedPortRule>> ReadRulesAsync(ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken);
    Task ApplyRulesAsync(ManagedPortsConfiguration configuration, string password, IReadOnlyList<ManagedPortRule> rules, CancellationToken cancellationToken);
    Task<IReadOnlyList<ManagedPortRule>> ReadRulesForDeletionAsync(ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken);
    /// <summary>
    /// Takes an expected rule list alongside the rules to apply.
    /// </summary>
    Task ApplyRulesPreservingSnapshotAsync(ManagedPortsConfiguration configuration, string password, IReadOnlyList<ManagedPortRule> expected, IReadOnlyList<ManagedPortRule> rules, CancellationToken cancellationToken);
    /// <summary>
    /// Takes a ManagedPortEmptyRow rather than a rule.
    /// </summary>
    Task DeleteEmptyRowAsync(ManagedPortsConfiguration configuration, string password, ManagedPortEmptyRow row, CancellationToken cancellationToken);
}

internal interface IManagedPortsRouterWriteSelfTest
{
    /// <summary>
    /// In addition to the configuration and password, takes a public port number and an IPv4 target
    /// string.
    /// </summary>
    Task<ManagedPortsRouterSelfTestResult> RunWriteSelfTestAsync(
        ManagedPortsConfiguration configuration,
        string password,
        int unusedPublicPort,
        string targetIpv4,
        CancellationToken cancellationToken);
}

internal interface IArcadyanNh20aEvidenceSource
{
    Task<ArcadyanNh20aEvidence> ReadAsync(ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken);
}
