/*
 * Drives a router's UPnP Internet Gateway Device through an injected transport, so that managed
 * port rules can be detected, read, applied and self-tested. Every public operation begins with
 * discovery. Reads turn each device mapping into a managed rule. Writes expand each desired rule
 * into one rule per port, compute a remove/add plan against the live table, apply it with
 * compensation on failure, and then re-read the table to confirm the result. The write self-test
 * is separate: it adds, verifies and deletes one marked TCP mapping, and it compares sorted
 * snapshots of the table to check that no other mapping changed.
 */
using System.Net.Sockets;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service;

// Router driver for UPnP Internet Gateway Devices: reads, reconciles and self-tests port
// mappings through the UPnP transport. The only mapping it creates on its own behalf is the
// clearly named self-test mapping below (RunWriteSelfTestAsync).
internal sealed class UpnpIgdManagedPortsRouterDriver(IUpnpIgdTransport transport) : IManagedPortsRouterDriver, IManagedPortsRouterOperations, IManagedPortsRouterWriteSelfTest, IManagedPortsFallbackRouterDriver
{
    /// <summary>
    /// Static so that the Descriptor property returns the same instance on each call.
    /// </summary>
    internal static readonly ManagedPortsRouterDriverDescriptor DescriptorValue =
        new("upnp-igd", "UPnP Internet Gateway Device (port mapping)", "None (UPnP IGD is an unauthenticated LAN control protocol)", "UPnP");

    // Distinctive description that marks the self-test's own mapping.
    internal const string SelfTestDescription = "*PeldedexSelfTest";

    private readonly IUpnpIgdTransport m_transport = transport;

    public ManagedPortsRouterDriverDescriptor Descriptor => DescriptorValue;

    public async Task<ManagedPortsRouterDetection> DetectAsync(ManagedPortsConfiguration configuration, string? password, CancellationToken cancellationToken)
    {
        try
        {
            // A null device means the gateway answered but exposed no usable IGD, which is
            // reported differently from a transport error.
            var device = await m_transport.DiscoverAsync(configuration, cancellationToken).ConfigureAwait(false);
            return device is null
                ? new(Descriptor, false, "No UPnP Internet Gateway Device was found on the configured gateway.")
                : new(Descriptor, true, "A UPnP Internet Gateway Device with a WAN-connection service was found on the gateway.");
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than caught by the general handler below, so a
            // caller's cancel is not reported as an unanswered gateway.
            throw;
        }
        catch (Exception)
        {
            return new(Descriptor, false, "The configured gateway did not answer UPnP discovery.");
        }
    }

    public async Task<ManagedPortsRouterInventory> ReadInventoryAsync(ManagedPortsConfiguration configuration, string? password, CancellationToken cancellationToken)
    {
        var rules = await ReadRulesAsync(configuration, password, cancellationToken).ConfigureAwait(false);
        // The second list is always empty, which matches DeleteEmptyRowAsync refusing to act on
        // blank rows.
        return new(rules, []);
    }

    public async Task<IReadOnlyList<ManagedPortRule>> ReadRulesAsync(ManagedPortsConfiguration configuration, string? password, CancellationToken cancellationToken)
    {
        // Throws InvalidOperationException when no device is found, so callers never get an empty
        // list that only means discovery failed.
        var device = await RequireDeviceAsync(configuration, cancellationToken).ConfigureAwait(false);
        var mappings = await m_transport.ListMappingsAsync(device, cancellationToken).ConfigureAwait(false);
        return mappings.Select(mapping => mapping.ToManagedRule()).ToArray();
    }

    /// <summary>
    /// Deletion uses the same view as an ordinary read.
    /// </summary>
    public Task<IReadOnlyList<ManagedPortRule>> ReadRulesForDeletionAsync(ManagedPortsConfiguration configuration, string? password, CancellationToken cancellationToken)
        => ReadRulesAsync(configuration, password, cancellationToken);

    public async Task ApplyRulesAsync(ManagedPortsConfiguration configuration, string? password, IReadOnlyList<ManagedPortRule> rules, CancellationToken cancellationToken)
    {
        var device = await RequireDeviceAsync(configuration, cancellationToken).ConfigureAwait(false);
        var current = await m_transport.ListMappingsAsync(device, cancellationToken).ConfigureAwait(false);
        await ReconcileAsync(device, current, rules, cancellationToken).ConfigureAwait(false);
    }

    public async Task ApplyRulesPreservingSnapshotAsync(ManagedPortsConfiguration configuration, string? password, IReadOnlyList<ManagedPortRule> expected, IReadOnlyList<ManagedPortRule> rules, CancellationToken cancellationToken)
    {
        var device = await RequireDeviceAsync(configuration, cancellationToken).ConfigureAwait(false);
        var current = await m_transport.ListMappingsAsync(device, cancellationToken).ConfigureAwait(false);
        // The live table must still match the caller's earlier snapshot before anything is
        // written. The snapshot is expanded per port to match the single-port mappings the device
        // reports, so an expected 5000-5002 rule compares as three rules.
        ManagedPortsReconcilePlanner.RequireUnchanged(current.Select(m => m.ToManagedRule()), expected.SelectMany(ExpandPorts));
        await ReconcileAsync(device, current, rules, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// This driver always throws here.
    /// </summary>
    public Task DeleteEmptyRowAsync(
        ManagedPortsConfiguration configuration,
        string? password,
        ManagedPortEmptyRow row,
        CancellationToken cancellationToken)
        => throw new NotSupportedException("UPnP IGD has no blank forwarding rows; there is nothing to delete.");

    // Proves the router's UPnP WAN services actually hold the write path: a mapping onto a port
    // nothing else uses is created, read back as a mapping to the test target, then removed and
    // confirmed gone. It only deletes its own mapping on a port that was found free beforehand.
    // A failing delete is retried once, and an in-doubt state stays visible (the description
    // names it).
    public async Task<ManagedPortsRouterSelfTestResult> RunWriteSelfTestAsync(
        ManagedPortsConfiguration configuration,
        string? password,
        int unusedPublicPort,
        string targetIpv4,
        CancellationToken cancellationToken)
    {
        // Argument checks run before any network traffic, so a bad port or target never reaches
        // the router.
        if (unusedPublicPort is < 1 or > 65535)
        {
            return new(false, "The self-test port is out of range.");
        }

        // The target must survive an IPv4 round-trip (see IsValidIpv4).
        if (!IsValidIpv4(targetIpv4))
        {
            return new(false, "The self-test target is not a valid IPv4 address.");
        }

        UpnpIgdDevice? device;
        try
        {
            device = await m_transport.DiscoverAsync(configuration, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            // Discovery errors become a failed result instead of propagating; only cancellation
            // escapes.
            return new(false, "UPnP discovery failed: " + exception.Message);
        }

        if (device is null)
        {
            return new(false, "No UPnP Internet Gateway Device was found on the configured gateway.");
        }

        var created = false;
        try
        {
            var before = await m_transport.ListMappingsAsync(device, cancellationToken).ConfigureAwait(false);
            // Any existing TCP mapping on the port, in any letter case, blocks the test, so the
            // later delete can only remove the self-test's own mapping.
            if (before.Any(m => m.ExternalPort == unusedPublicPort && m.Protocol.Equals("TCP", StringComparison.OrdinalIgnoreCase)))
            {
                return new(false, $"A mapping already uses TCP external port {unusedPublicPort}. Choose a port that is free.");
            }

            // An ordinally sorted key list makes the later comparison independent of the order in
            // which the router lists its mappings.
            var beforeKeys = before.Select(MappingKey).OrderBy(k => k, StringComparer.Ordinal).ToArray();

            // External and internal ports are equal, the mapping is enabled, and
            // SelfTestDescription marks it.
            var mapping = new UpnpPortMapping(unusedPublicPort, "TCP", targetIpv4, unusedPublicPort, true, SelfTestDescription);
            await m_transport.AddMappingAsync(device, mapping, cancellationToken).ConfigureAwait(false);
            // Set only after AddMappingAsync returns, so the finally block cleans up only when the
            // add itself did not throw.
            created = true;

            var after = await m_transport.ListMappingsAsync(device, cancellationToken).ConfigureAwait(false);
            // Read-back matches on port, client and description; a mapping redirected to another
            // client does not count.
            var mine = after.Any(m => m.ExternalPort == unusedPublicPort && m.InternalClient == targetIpv4
                && m.Description == SelfTestDescription);
            if (!mine)
            {
                return new(false, "The test mapping was not read back after creation; this router's UPnP write path is not confirmed.");
            }

            await m_transport.DeleteMappingAsync(device, unusedPublicPort, "TCP", cancellationToken).ConfigureAwait(false);
            // Cleared right after the delete call, so the finally block does not delete a second
            // time when a later check fails.
            created = false;

            var finalList = await m_transport.ListMappingsAsync(device, cancellationToken).ConfigureAwait(false);
            var gone = !finalList.Any(m => m.ExternalPort == unusedPublicPort && m.Protocol.Equals("TCP", StringComparison.OrdinalIgnoreCase));
            if (!gone)
            {
                return new(false, "The test mapping was not removed by DeletePortMapping.");
            }

            var afterKeys = finalList.Select(MappingKey).OrderBy(k => k, StringComparer.Ordinal).ToArray();
            // With the self-test mapping gone, the table should equal the pre-test snapshot key
            // for key. Any difference means another mapping was altered while the test ran.
            if (!afterKeys.SequenceEqual(beforeKeys, StringComparer.Ordinal))
            {
                return new(false, "A pre-existing mapping changed during the self-test; writes are not safe on this router.");
            }

            return new(true, "UPnP AddPortMapping, read-back and DeletePortMapping succeeded and left every existing mapping unchanged.");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            return new(false, "The UPnP write self-test did not complete: " + exception.Message);
        }
        finally
        {
            // Best-effort cleanup only while the mapping is still believed to exist; the normal
            // path deletes before returning.
            if (created)
            {
                try
                {
                    // Uses CancellationToken.None so cleanup still runs after a cancel. Errors are
                    // swallowed so the result or exception already chosen is what the caller sees.
                    await m_transport.DeleteMappingAsync(device, unusedPublicPort, "TCP", CancellationToken.None).ConfigureAwait(false);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Turns a null discovery result into an exception, and its message states that nothing was
    /// changed.
    /// </summary>
    private async Task<UpnpIgdDevice> RequireDeviceAsync(ManagedPortsConfiguration configuration, CancellationToken cancellationToken)
        => await m_transport.DiscoverAsync(configuration, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("No UPnP Internet Gateway Device was found on the configured gateway. No router rule was changed.");

    // After applying, the mappings are read back so that the applied rules are confirmed.
    private async Task ReconcileAsync(UpnpIgdDevice device, IReadOnlyList<UpnpPortMapping> current, IReadOnlyList<ManagedPortRule> desired, CancellationToken cancellationToken)
    {
        // Desired rules are split into single-port rules, because each device mapping covers
        // exactly one external port.
        var expanded = desired.SelectMany(ExpandPorts).ToArray();
        // Each live mapping projects to one managed rule. An empty plan returns early, so nothing
        // is written and no read-back is done.
        var plan = ManagedPortsReconcilePlanner.Plan(current, m => new[] { m.ToManagedRule() }, expanded);
        if (plan.IsEmpty)
        {
            return;
        }

        // Both lists record only the calls that completed, so compensation undoes exactly what
        // this run did.
        var removed = new List<UpnpPortMapping>();
        var added = new List<UpnpPortMapping>();
        try
        {
            // Stale mappings are all deleted before any additions are made.
            foreach (var stale in plan.Remove)
            {
                await m_transport.DeleteMappingAsync(device, stale.ExternalPort, stale.Protocol, cancellationToken).ConfigureAwait(false);
                removed.Add(stale);
            }

            foreach (var rule in plan.Add)
            {
                // After expansion StartPort is the single port of the rule and is used for both
                // external and internal port. Any protocol other than UDP is written as TCP, and
                // the rule's Application becomes the description.
                var mapping = new UpnpPortMapping(
                    rule.StartPort,
                    rule.Protocol == Peldedex.Core.Configuration.NetworkProtocol.Udp ? "UDP" : "TCP",
                    rule.TargetIpv4,
                    rule.StartPort,
                    rule.Enabled,
                    rule.Application);
                await m_transport.AddMappingAsync(device, mapping, cancellationToken).ConfigureAwait(false);
                added.Add(mapping);
            }
        }
        catch (Exception failure)
        {
            // Compensate what this apply added, then put back the mappings it removed, so a
            // failed reconcile does not leave the table half-changed. CancellationToken.None:
            // restore work outlives the cancel.
            foreach (var mapping in added)
            {
                // Additions are undone first, then the removed mappings are re-added. Each step's
                // failure is swallowed, so one bad call does not stop the rest of the restore.
                try { await m_transport.DeleteMappingAsync(device, mapping.ExternalPort, mapping.Protocol, CancellationToken.None).ConfigureAwait(false); } catch { }
            }

            foreach (var mapping in removed)
            {
                try { await m_transport.AddMappingAsync(device, mapping, CancellationToken.None).ConfigureAwait(false); } catch { }
            }

            // A cancel surfaces unchanged after the restore. Any other failure is wrapped with a
            // message that tells the user to review the router table.
            if (failure is OperationCanceledException)
            {
                throw;
            }

            throw new InvalidOperationException("The UPnP change did not complete (" + failure.Message
                + "). Peldedex tried to restore the previous mappings; refresh and review the router table.", failure);
        }

        // The re-list is passed as a callback, so the planner reads the table itself when it
        // checks that every expanded rule is present.
        await ManagedPortsReconcilePlanner.RequireAppliedAsync(
            async () => (await m_transport.ListMappingsAsync(device, cancellationToken).ConfigureAwait(false)).Select(m => m.ToManagedRule()),
            expanded).ConfigureAwait(false);
    }

    private static IEnumerable<ManagedPortRule> ExpandPorts(ManagedPortRule rule)
    {
        // Yields one rule per port, inclusive: 8000-8002 gives three rules, and an EndPort below
        // StartPort gives none.
        for (var port = rule.StartPort; port <= rule.EndPort; port++)
        {
            yield return rule with { StartPort = port, EndPort = port };
        }
    }

    // Protocol compared case-insensitively (through ToUpperInvariant): routers are not required
    // to hand back the exact case we wrote, and a sorted-key diff that flags a changed protocol
    // as a pre-existing mutation would fail the self-test on a correctly-written mapping.
    private static string MappingKey(UpnpPortMapping mapping)
        => $"{mapping.Protocol.ToUpperInvariant()}|{mapping.ExternalPort}|{mapping.InternalClient}|{mapping.InternalPort}|{mapping.Enabled}|{mapping.Description}";

    private static bool IsValidIpv4(string value)
        => System.Net.IPAddress.TryParse(value, out var address)
            && address.AddressFamily == AddressFamily.InterNetwork
            && address.ToString() == value;
}
