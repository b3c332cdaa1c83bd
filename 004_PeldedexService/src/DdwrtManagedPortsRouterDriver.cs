/*
 * Adapts an IDdwrtPortForwardingClient to the managed-ports driver and operations interfaces, with
 * most members forwarding straight to the client. Detection works by attempting a complete
 * inventory read: success reports the router as supported, and any failure other than cancellation
 * reports it as unsupported. The client interface supplies defaults. Its inventory read wraps the
 * plain rule read with no empty rows, and its three deletion-related operations throw
 * NotSupportedException. A client that implements only reading and applying rules can therefore be
 * detected and updated, but it cannot delete through this driver.
 */
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service;

internal sealed class DdwrtManagedPortsRouterDriver(
    IDdwrtPortForwardingClient client) : IManagedPortsRouterDriver, IManagedPortsRouterOperations
{
    /// <summary>
    /// One static descriptor is shared by every instance, and Descriptor returns that same object.
    /// </summary>
    internal static readonly ManagedPortsRouterDriverDescriptor DescriptorValue = new(
        "dd-wrt",
        "DD-WRT Port Range Forwarding",
        "HTTP Basic authentication on the configured router origin",
        "DD-WRT");

    public ManagedPortsRouterDriverDescriptor Descriptor => DescriptorValue;

    public async Task<ManagedPortsRouterDetection> DetectAsync(
        ManagedPortsConfiguration configuration,
        string password,
        CancellationToken cancellationToken)
    {
        try
        {
            // The inventory itself is discarded; only whether the read completes matters here.
            await client.ReadInventoryAsync(configuration, password, cancellationToken).ConfigureAwait(false);
            return new ManagedPortsRouterDetection(
                Descriptor,
                true,
                "The complete supported DD-WRT Port Range Forwarding form was read.");
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so that a cancelled probe is not reported as an unsupported
            // router.
            throw;
        }
        catch (Exception)
        {
            // Any other exception is swallowed and turned into a negative detection, and none of
            // its details reach the result.
            return new ManagedPortsRouterDetection(
                Descriptor,
                false,
                "The configured origin did not expose a complete supported DD-WRT forwarding form.");
        }
    }

    public async Task<ManagedPortsRouterInventory> ReadInventoryAsync(
        ManagedPortsConfiguration configuration,
        string password,
        CancellationToken cancellationToken)
    {
        // Copies the DD-WRT inventory's rules and empty rows into the driver-neutral inventory
        // type.
        var inventory = await client.ReadInventoryAsync(configuration, password, cancellationToken).ConfigureAwait(false);
        return new ManagedPortsRouterInventory(inventory.Rules, inventory.EmptyRows);
    }

    public Task<IReadOnlyList<ManagedPortRule>> ReadRulesAsync(
        ManagedPortsConfiguration configuration,
        string password,
        CancellationToken cancellationToken) =>
        client.ReadRulesAsync(configuration, password, cancellationToken);

    public Task ApplyRulesAsync(
        ManagedPortsConfiguration configuration,
        string password,
        IReadOnlyList<ManagedPortRule> rules,
        CancellationToken cancellationToken) =>
        client.ApplyRulesAsync(configuration, password, rules, cancellationToken);

    public Task<IReadOnlyList<ManagedPortRule>> ReadRulesForDeletionAsync(
        ManagedPortsConfiguration configuration,
        string password,
        CancellationToken cancellationToken) =>
        client.ReadRulesForDeletionAsync(configuration, password, cancellationToken);

    public Task ApplyRulesPreservingSnapshotAsync(
        ManagedPortsConfiguration configuration,
        string password,
        IReadOnlyList<ManagedPortRule> expected,
        IReadOnlyList<ManagedPortRule> rules,
        CancellationToken cancellationToken) =>
        client.ApplyRulesPreservingSnapshotAsync(configuration, password, expected, rules, cancellationToken);

    public Task DeleteEmptyRowAsync(
        ManagedPortsConfiguration configuration,
        string password,
        ManagedPortEmptyRow row,
        CancellationToken cancellationToken) =>
        client.DeleteEmptyRowAsync(configuration, password, row, cancellationToken);
}

internal interface IDdwrtPortForwardingClient
{
    Task<IReadOnlyList<ManagedPortRule>> ReadRulesAsync(
        ManagedPortsConfiguration configuration,
        string password,
        CancellationToken cancellationToken);

    Task ApplyRulesAsync(
        ManagedPortsConfiguration configuration,
        string password,
        IReadOnlyList<ManagedPortRule> rules,
        CancellationToken cancellationToken);

    /// <summary>
    /// Default for clients without empty-row support: returns the normal rule list with an empty
    /// array of empty rows.
    /// </summary>
    async Task<DdwrtRouterInventory> ReadInventoryAsync(
        ManagedPortsConfiguration configuration,
        string password,
        CancellationToken token)
        => new(
            await ReadRulesAsync(configuration, password, token).ConfigureAwait(false),
            Array.Empty<ManagedPortEmptyRow>());

    /// <summary>
    /// The driver forwards deletion calls unchanged, so these defaults surface to callers as
    /// NotSupportedException unless the client overrides them.
    /// </summary>
    Task DeleteEmptyRowAsync(
        ManagedPortsConfiguration configuration,
        string password,
        ManagedPortEmptyRow row,
        CancellationToken token)
        => throw new NotSupportedException("Complete empty-row deletion is unavailable.");

    Task<IReadOnlyList<ManagedPortRule>> ReadRulesForDeletionAsync(
        ManagedPortsConfiguration configuration,
        string password,
        CancellationToken cancellationToken)
        => throw new NotSupportedException("Complete-table deletion inspection is unavailable.");

    Task ApplyRulesPreservingSnapshotAsync(
        ManagedPortsConfiguration configuration,
        string password,
        IReadOnlyList<ManagedPortRule> expected,
        IReadOnlyList<ManagedPortRule> rules,
        CancellationToken cancellationToken)
        => throw new NotSupportedException("Snapshot-preserving router deletion is unavailable.");
}
