/*
 * Router contracts for managed port rules and DHCP reservations; each call takes the
 * configuration, the router password and a token. Operations read inventory and rules, apply a
 * rule list, read rules for deletion, apply rules against an expected snapshot, and delete an
 * empty row. Reservations expose a support flag and read, add and remove reservations, with reads
 * scoped to a host IPv4.
 */
using Peldedex.Core.ManagedPorts;
using System.Text.Json.Nodes;

namespace Peldedex.Service.ManagedPorts;

/// <summary>
/// The closed driver seam uses no generic path, command, method or query-string parameter.
/// </summary>
internal interface IManagedPortsRouterOperations
{
    Task<ManagedPortsRouterInventory> ReadInventoryAsync(
        ManagedPortsConfiguration configuration,
        string password,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<ManagedPortRule>> ReadRulesAsync(
        ManagedPortsConfiguration configuration,
        string password,
        CancellationToken cancellationToken);

    Task ApplyRulesAsync(
        ManagedPortsConfiguration configuration,
        string password,
        IReadOnlyList<ManagedPortRule> rules,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<ManagedPortRule>> ReadRulesForDeletionAsync(
        ManagedPortsConfiguration configuration,
        string password,
        CancellationToken cancellationToken);

    /// <summary>
    /// Receives the expected rule list next to the rules to write, named for preserving that
    /// snapshot.
    /// </summary>
    Task ApplyRulesPreservingSnapshotAsync(
        ManagedPortsConfiguration configuration,
        string password,
        IReadOnlyList<ManagedPortRule> expected,
        IReadOnlyList<ManagedPortRule> rules,
        CancellationToken cancellationToken);

    Task DeleteEmptyRowAsync(
        ManagedPortsConfiguration configuration,
        string password,
        ManagedPortEmptyRow row,
        CancellationToken cancellationToken);
}

internal interface IManagedPortsRouterReservations
{
    /// <summary>
    /// Support is a property, so a caller can test it before any reservation call.
    /// </summary>
    bool SupportsReservations { get; }

    Task<ManagedPortsDhcpInventory> ReadReservationsAsync(
        ManagedPortsConfiguration configuration,
        string password,
        string hostIpv4,
        CancellationToken cancellationToken);

    Task AddReservationAsync(
        ManagedPortsConfiguration configuration,
        string password,
        string hostName,
        string hardwareAddress,
        string ipv4,
        CancellationToken cancellationToken);

    Task RemoveReservationAsync(
        ManagedPortsConfiguration configuration,
        string password,
        ManagedPortsDhcpReservation reservation,
        CancellationToken cancellationToken);
}
