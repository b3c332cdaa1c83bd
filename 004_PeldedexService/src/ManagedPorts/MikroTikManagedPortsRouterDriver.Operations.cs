/*
 * Manages port forwards and DHCP reservations on a MikroTik router through the RouterOS REST API.
 * Every operation opens its own NAT client session and reads the live state before acting. Rule
 * changes go through ManagedPortsReconcilePlanner: ReconcileAsync deletes and adds only the
 * difference, undoes its own partial work if a step fails, then reads the table again to check the
 * result. Reservation calls need the optional DHCP client and act only on the DHCP server whose
 * interface address covers this PC's IPv4 address.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.ManagedPorts;
using Peldedex.Core.Networking;

namespace Peldedex.Service.ManagedPorts;

/// <summary>
/// The rules, as NAT entries raised against the router's WAN interface list; RouterOS applies each
/// add and delete at once. Reservations are static leases of the DHCP server on this PC's network.
/// </summary>
internal sealed partial class MikroTikManagedPortsRouterDriver : IManagedPortsRouterDriver, IManagedPortsRouterOperations, IManagedPortsRouterReservations
{
    internal static readonly ManagedPortsRouterDriverDescriptor DescriptorValue = new("mikrotik-routeros", "MikroTik RouterOS firewall NAT rules", "RouterOS user name and password (REST API)", "MikroTik");
    private readonly IMikroTikNatClient forwards;
    /// <summary>
    /// Optional. When it is null, SupportsReservations is false and every reservation call throws
    /// before connecting.
    /// </summary>
    private readonly IMikroTikDhcpClient? dhcp;

    public MikroTikManagedPortsRouterDriver(IMikroTikNatClient client, IMikroTikDhcpClient? dhcp = null)
    {
        forwards = client;
        this.dhcp = dhcp;
    }

    public ManagedPortsRouterDriverDescriptor Descriptor => DescriptorValue;

    public bool SupportsReservations => dhcp is not null;

    public async Task<ManagedPortsRouterDetection> DetectAsync(ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken)
    {
        try
        {
            using var session = await forwards.ConnectAsync(configuration, password, cancellationToken).ConfigureAwait(false);
            // Listing the NAT rules proves that the REST API answers and that the sign-in works,
            // before the WAN list is checked.
            await forwards.ListAsync(session, cancellationToken).ConfigureAwait(false);
            // Every forward is raised against the WAN list, so a router without one cannot take them.
            return await forwards.HasWanInterfaceListAsync(session, cancellationToken).ConfigureAwait(false)
                ? new ManagedPortsRouterDetection(Descriptor, true, "The RouterOS REST API answered and the router has a WAN interface list.")
                : new ManagedPortsRouterDetection(Descriptor, false, $"The RouterOS REST API answered, but the router has no interface list named {MikroTikNatClient.WanInterfaceList}.");
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed on rather than reported as a failed detection. A rejected
            // sign-in is flagged with SignInRejected, and any other error becomes a plain negative
            // result.
            throw;
        }
        catch (RouterSignInRejectedException)
        {
            return new ManagedPortsRouterDetection(Descriptor, false, "The router rejected the RouterOS user name or password.")
            {
                SignInRejected = true,
            };
        }
        catch (Exception)
        {
            return new ManagedPortsRouterDetection(Descriptor, false, "The configured address is not a RouterOS REST API, or the sign-in was rejected.");
        }
    }

    public async Task<ManagedPortsRouterInventory> ReadInventoryAsync(ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken)
    {
        // RouterOS has no blank rows, so the second list is always empty.
        return new ManagedPortsRouterInventory(await ReadRulesAsync(configuration, password, cancellationToken).ConfigureAwait(false), []);
    }

    public async Task<IReadOnlyList<ManagedPortRule>> ReadRulesAsync(ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken)
    {
        using var session = await forwards.ConnectAsync(configuration, password, cancellationToken).ConfigureAwait(false);
        var current = await forwards.ListAsync(session, cancellationToken).ConfigureAwait(false);
        // Each NAT rule maps to exactly one managed rule, kept in the order ListAsync returned
        // them.
        return current.Select(rule => rule.ToManagedRule()).ToArray();
    }

    public Task<IReadOnlyList<ManagedPortRule>> ReadRulesForDeletionAsync(ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken) => ReadRulesAsync(configuration, password, cancellationToken);

    public async Task ApplyRulesAsync(ManagedPortsConfiguration configuration, string password, IReadOnlyList<ManagedPortRule> rules, CancellationToken cancellationToken)
    {
        using var session = await forwards.ConnectAsync(configuration, password, cancellationToken).ConfigureAwait(false);
        var current = await forwards.ListAsync(session, cancellationToken).ConfigureAwait(false);
        // The current list is read within the same session and handed to ReconcileAsync, which
        // plans against it.
        await ReconcileAsync(session, current, rules, cancellationToken).ConfigureAwait(false);
    }

    public async Task ApplyRulesPreservingSnapshotAsync(ManagedPortsConfiguration configuration, string password, IReadOnlyList<ManagedPortRule> expected, IReadOnlyList<ManagedPortRule> rules, CancellationToken cancellationToken)
    {
        using var session = await forwards.ConnectAsync(configuration, password, cancellationToken).ConfigureAwait(false);
        var current = await forwards.ListAsync(session, cancellationToken).ConfigureAwait(false);
        // The live rules are compared with expected before any change is made; ReconcileAsync runs
        // only if RequireUnchanged returns.
        ManagedPortsReconcilePlanner.RequireUnchanged(current.Select(rule => rule.ToManagedRule()), expected);
        await ReconcileAsync(session, current, rules, cancellationToken).ConfigureAwait(false);
    }

    public Task DeleteEmptyRowAsync(ManagedPortsConfiguration configuration, string password, ManagedPortEmptyRow row, CancellationToken cancellationToken)
        => throw new NotSupportedException("RouterOS has no blank forwarding rows; there is nothing to delete.");

    public async Task<ManagedPortsDhcpInventory> ReadReservationsAsync(ManagedPortsConfiguration configuration, string password, string hostIpv4, CancellationToken cancellationToken)
    {
        // Checked before connecting, so a driver without a DHCP client fails without contacting
        // the router.
        var api = RequireDhcp();
        using var session = await forwards.ConnectAsync(configuration, password, cancellationToken).ConfigureAwait(false);
        return (await ReadDhcpAsync(api, session, hostIpv4, cancellationToken).ConfigureAwait(false)).Inventory;
    }

    public async Task AddReservationAsync(ManagedPortsConfiguration configuration, string password, string hostName, string hardwareAddress, string ipv4, CancellationToken cancellationToken)
    {
        var api = RequireDhcp();
        // Both values are checked before connecting, so a malformed hardware or IPv4 address never
        // reaches the router.
        if (!ManagedPortsHardwareAddress.IsCanonical(hardwareAddress) ||
            !ManagedPortsHardwareAddress.IsHostIpv4(ipv4))
        {
            throw new InvalidDataException("The reservation needs this PC's hardware address and IPv4 address.");
        }

        using var session = await forwards.ConnectAsync(configuration, password, cancellationToken).ConfigureAwait(false);
        // The DHCP read is used only to find the server for the reserved address; the inventory it
        // also returns is discarded.
        var (_, server) = await ReadDhcpAsync(api, session, ipv4, cancellationToken).ConfigureAwait(false);
        if (server is null)
        {
            throw new InvalidOperationException("RouterOS runs no DHCP server for this PC's network.");
        }

        // Progress reports FillIn before the lease is sent, and Save once the add call has
        // returned.
        Activity.ReservationProgress.Report(Activity.ReservationPhase.FillIn);
        await api.AddLeaseAsync(session, ipv4, hardwareAddress, server, ReservationComment(hostName), cancellationToken).ConfigureAwait(false);
        Activity.ReservationProgress.Report(Activity.ReservationPhase.Save);
    }

    public async Task RemoveReservationAsync(ManagedPortsConfiguration configuration, string password, ManagedPortsDhcpReservation reservation, CancellationToken cancellationToken)
    {
        var api = RequireDhcp();
        using var session = await forwards.ConnectAsync(configuration, password, cancellationToken).ConfigureAwait(false);
        var current = (await ReadDhcpAsync(api, session, reservation.Ipv4, cancellationToken).ConfigureAwait(false)).Inventory;
        // Only a marked lease that still stands exactly as the caller read it is removed.
        if (!reservation.IsPeldedexMarked ||
            current.Reservations.Count(item => item.Id == reservation.Id) != 1 ||
            !current.Reservations.Contains(reservation))
        {
            throw new InvalidOperationException("The reservation changed on the router. Refresh and review it again; nothing was removed.");
        }

        // The delete goes by id alone, so the mark, uniqueness and equality checks above are what
        // tie it to the reservation the caller reviewed.
        await api.DeleteLeaseAsync(session, reservation.Id, cancellationToken).ConfigureAwait(false);
        Activity.ReservationProgress.Report(Activity.ReservationPhase.Save);
    }

    /// <summary>
    /// The DHCP server on the interface whose address covers hostIpv4: its static leases are the
    /// reservations, its bound leases the active ones. No such server gives an inventory that does
    /// not serve this network.
    /// </summary>
    private static async Task<(ManagedPortsDhcpInventory Inventory, string? Server)> ReadDhcpAsync(IMikroTikDhcpClient api, MikroTikSession session, string hostIpv4, CancellationToken cancellationToken)
    {
        var addresses = await api.ListAddressesAsync(session, cancellationToken).ConfigureAwait(false);
        var hostInterface = addresses.FirstOrDefault(item => item.Interface is not null && OpnSenseManagedPortsRouterDriver.Covers(item.Address, hostIpv4))?.Interface;
        var servers = await api.ListDhcpServersAsync(session, cancellationToken).ConfigureAwait(false);
        var server = hostInterface is null ? null : servers.FirstOrDefault(item => item.Interface == hostInterface)?.Name;
        if (server is null)
        {
            return (new ManagedPortsDhcpInventory(false, [], []), null);
        }

        // Leases that name no server are kept, along with those of the chosen server. Leases
        // without a valid host IPv4 address, or whose hardware address does not normalize, are
        // dropped.
        var leases = (await api.ListLeasesAsync(session, cancellationToken).ConfigureAwait(false))
            .Where(lease => lease.Server is null || lease.Server == server)
            .Where(lease => ManagedPortsHardwareAddress.IsHostIpv4(lease.Address) &&
                            ManagedPortsHardwareAddress.Normalize(lease.MacAddress) is not null)
            .ToArray();
        // Static leases become the reservations, named by their comment or, when there is none, by
        // their MAC address. The mark is read from the comment, treated as empty when absent.
        var reservations = leases.Where(lease => !lease.Dynamic)
            .Select(lease => new ManagedPortsDhcpReservation(lease.Id, lease.Comment is { Length: > 0 } comment ? comment : lease.MacAddress,
                ManagedPortsHardwareAddress.Normalize(lease.MacAddress)!, lease.Address, OpnSenseManagedPortsRouterDriver.IsMarked(lease.Comment ?? "")))
            .ToArray();
        // Active means bound and not disabled, whether the lease is static or dynamic.
        var active = leases.Where(lease => !lease.Disabled && lease.Status == "bound")
            .Select(lease => new ManagedPortsDhcpLease(ManagedPortsHardwareAddress.Normalize(lease.MacAddress)!, lease.Address))
            .ToArray();
        return (new ManagedPortsDhcpInventory(true, reservations, active), server);
    }

    private async Task ReconcileAsync(MikroTikSession session, IReadOnlyList<MikroTikNatRule> current, IReadOnlyList<ManagedPortRule> desired, CancellationToken cancellationToken)
    {
        // Each current NAT rule maps to one managed rule for planning, and an empty plan makes no
        // router calls at all.
        var plan = ManagedPortsReconcilePlanner.Plan(current, rule => [rule.ToManagedRule()], desired);
        if (plan.IsEmpty)
        {
            return;
        }

        // These lists record only the steps that succeeded, so RestoreAsync undoes exactly this
        // attempt's partial work.
        var removed = new List<MikroTikNatRule>();
        var added = new List<string>();
        try
        {
            // Removals run before additions, and each step is one immediate router call.
            foreach (var rule in plan.Remove)
            {
                await forwards.DeleteAsync(session, rule.Id, cancellationToken).ConfigureAwait(false);
                removed.Add(rule);
            }

            foreach (var rule in plan.Add)
            {
                // The local port equals the public start port, and the Application value becomes
                // the rule comment.
                added.Add(await forwards.AddAsync(session, new MikroTikNatRule(string.Empty, rule.Protocol == NetworkProtocol.Udp ? "udp" : "tcp", rule.StartPort, rule.EndPort, rule.TargetIpv4, rule.StartPort, rule.Application, rule.Enabled), cancellationToken).ConfigureAwait(false));
            }
        }
        catch (Exception exception)
        {
            // Restore runs for every failure, cancellation included. Cancellation is then rethrown
            // as is; any other error is wrapped, with the original as its inner exception.
            await RestoreAsync(session, removed, added).ConfigureAwait(false);
            if (exception is OperationCanceledException)
            {
                throw;
            }

            throw new InvalidOperationException($"The RouterOS change did not complete ({exception.Message}). Peldedex tried to restore the previous rules; refresh and review the router table.", exception);
        }

        // After the changes, the table is read again in the same session and passed with desired
        // to RequireAppliedAsync.
        await ManagedPortsReconcilePlanner.RequireAppliedAsync(async () => (await forwards.ListAsync(session, cancellationToken).ConfigureAwait(false)).Select(rule => rule.ToManagedRule()), desired).ConfigureAwait(false);
    }

    /// <summary>Deletes what this attempt added, then adds back what it deleted, each failure ignored.</summary>
    private async Task RestoreAsync(MikroTikSession session, IReadOnlyList<MikroTikNatRule> removed, IReadOnlyList<string> added)
    {
        // CancellationToken.None lets the undo run even after the caller has cancelled; the rules
        // this attempt added are deleted first.
        foreach (var id in added)
        {
            try
            {
                await forwards.DeleteAsync(session, id, CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
            }
        }

        // Removed rules are added back with an empty Id, like any new rule, so the router gives
        // each one a new id.
        foreach (var rule in removed)
        {
            try
            {
                await forwards.AddAsync(session, rule with { Id = string.Empty }, CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// The DHCP client is present only when one was passed to the constructor; otherwise every
    /// reservation call ends here.
    /// </summary>
    private IMikroTikDhcpClient RequireDhcp() => dhcp ?? throw new InvalidOperationException("This Peldedex build cannot manage RouterOS DHCP reservations.");
}
