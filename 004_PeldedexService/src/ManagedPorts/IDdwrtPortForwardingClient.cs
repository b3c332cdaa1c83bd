/*
 * Declares the DD-WRT port-forwarding client that the router driver forwards to. An implementation
 * must supply reading and applying rules. The other members have default bodies: the inventory
 * read falls back to ReadRulesAsync with no empty rows, and the three deletion-related members
 * throw NotSupportedException unless an implementation overrides them.
 */
using System.Net.Http.Headers;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service.ManagedPorts;

internal interface IDdwrtPortForwardingClient
{
    Task<IReadOnlyList<ManagedPortRule>> ReadRulesAsync(ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken);
    Task ApplyRulesAsync(ManagedPortsConfiguration configuration, string password, IReadOnlyList<ManagedPortRule> rules, CancellationToken cancellationToken);

    /// <summary>
    /// Fallback for implementations that do not override it: it reports the rules and an empty list
    /// of empty rows, so callers never see rows to delete.
    /// </summary>
    public async Task<DdwrtRouterInventory> ReadInventoryAsync(
        ManagedPortsConfiguration configuration,
        string password,
        CancellationToken token)
    {
        // Default for implementations that cannot see the page's empty rows.
        return new(await ReadRulesAsync(configuration, password, token).ConfigureAwait(false),
            Array.Empty<ManagedPortEmptyRow>());
    }

    public Task DeleteEmptyRowAsync(ManagedPortsConfiguration configuration, string password,
        ManagedPortEmptyRow row, CancellationToken token)
    {
        // Throws without touching the router; only an implementation that overrides this member
        // supports empty-row deletion.
        throw new NotSupportedException("Complete empty-row deletion is unavailable.");
    }

    public Task<IReadOnlyList<ManagedPortRule>> ReadRulesForDeletionAsync(
        ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken)
    {
        throw new NotSupportedException("Complete-table deletion inspection is unavailable.");
    }

    public Task ApplyRulesPreservingSnapshotAsync(
        ManagedPortsConfiguration configuration, string password,
        IReadOnlyList<ManagedPortRule> expected, IReadOnlyList<ManagedPortRule> rules,
        CancellationToken cancellationToken)
    {
        throw new NotSupportedException("Snapshot-preserving router deletion is unavailable.");
    }
}
