/*
 * Manages a router's port forwards and DHCP reservations through two injected clients:
 * IOpnSenseDnatClient for destination NAT rules and sessions, and an optional IOpnSenseDhcpClient
 * for reservations. Each method that talks to the router opens its own session through
 * forwards.Connect and disposes it when it finishes. Rule changes go through ReconcileAsync, which
 * deletes and adds rules from a planner's diff, applies them once, rolls back on failure and then
 * re-reads to check the result. Reservation calls read the DHCP state and pass it through Project,
 * which picks whichever of Dnsmasq or Kea serves the host's subnet and builds reservations whose
 * Id encodes that service. A write self-test adds, reads back and deletes one throwaway TCP
 * forward.
 */
using System.Net;
using System.Globalization;
using System.Net.Sockets;
using Peldedex.Core.ManagedPorts;
using Peldedex.Core.Networking;

namespace Peldedex.Service.ManagedPorts;

internal sealed class OpnSenseManagedPortsRouterDriver : IManagedPortsRouterDriver, IManagedPortsRouterOperations, IManagedPortsRouterWriteSelfTest, IManagedPortsRouterReservations
{
    /// <summary>
    /// Description given to the self-test's temporary forward; it is also used to find that forward
    /// again on read-back, and it starts with the same prefix that IsMarked checks.
    /// </summary>
    internal const string SelfTestDescription = "*PeldedexSelfTest";
    internal const string UnsupportedServiceDetail = "Peldedex reserves addresses only through OPNsense's Dnsmasq or Kea DHCP, and neither hands out addresses on this PC's network. If OPNsense gives this PC its address with ISC DHCP, add a DHCP reservation for this adapter in the router's admin page.";
    internal static readonly ManagedPortsRouterDriverDescriptor DescriptorValue = new("opnsense", "OPNsense Destination NAT (port forward)", "OPNsense API key and secret (HTTPS Basic auth)", "OPNsense");
    /// <summary>
    /// Creates every session, DHCP sessions included, so reservation methods depend on this client
    /// too.
    /// </summary>
    private readonly IOpnSenseDnatClient forwards;
    /// <summary>
    /// Null when no DHCP client was injected; RequireDhcp then makes every reservation method throw
    /// before any connection is made.
    /// </summary>
    private readonly IOpnSenseDhcpClient? dhcp;

    public bool SupportsReservations => dhcp is not null;

    /// <summary>
    /// Reads the DHCP state and keeps only the inventory part of Project's result; the service and
    /// Kea subnet are dropped here.
    /// </summary>
    public async Task<ManagedPortsDhcpInventory> ReadReservationsAsync(ManagedPortsConfiguration configuration, string password, string hostIpv4, CancellationToken cancellationToken)
    {
        var api = RequireDhcp();
        using var session = forwards.Connect(configuration, password);
        var state = await api.ReadDhcpStateAsync(session, cancellationToken).ConfigureAwait(false);
        return Project(state, hostIpv4).Inventory;
    }

    public async Task AddReservationAsync(ManagedPortsConfiguration configuration, string password, string hostName, string hardwareAddress, string ipv4, CancellationToken cancellationToken)
    {
        var api = RequireDhcp();
        // Input is checked before connecting, so bad input never opens a session.
        if (!ManagedPortsHardwareAddress.IsCanonical(hardwareAddress) ||
            !ManagedPortsHardwareAddress.IsHostIpv4(ipv4))
        {
            throw new InvalidDataException("The reservation needs this PC's hardware address and IPv4 address.");
        }

        using var session = forwards.Connect(configuration, password);
        var state = await api.ReadDhcpStateAsync(session, cancellationToken).ConfigureAwait(false);
        // Project runs against the reservation's own address, so the service chosen is the one
        // serving that address's subnet; if both services serve it, Project throws here.
        var (_, service, subnetUuid) = Project(state, ipv4);
        var name = OpenWrtDhcpTable.ReservationName(hostName);
        var description = MikroTikManagedPortsRouterDriver.ReservationComment(hostName);
        Activity.ReservationProgress.Report(Activity.ReservationPhase.FillIn);
        // Kea is chosen only when Project also returned a subnet id; any other case, including no
        // service at all, throws before anything is written.
        switch (service)
        {
            case OpnSenseDhcpService.Dnsmasq:
                await api.AddDnsmasqHostAsync(session, name, ipv4, hardwareAddress, description, cancellationToken).ConfigureAwait(false);
                break;
            case OpnSenseDhcpService.Kea when subnetUuid is not null:
                await api.AddKeaReservationAsync(session, subnetUuid, ipv4, hardwareAddress, name, description, cancellationToken).ConfigureAwait(false);
                break;
            default:
                throw new InvalidOperationException("OPNsense runs no Dnsmasq or Kea DHCP for this PC's network.");
        }

        Activity.ReservationProgress.Report(Activity.ReservationPhase.Save);
        // service cannot be null here, because the switch's default branch throws whenever it is.
        await api.ReconfigureAsync(session, service!.Value, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The reservation passed in is compared with a fresh read of the router, so removal only goes
    /// ahead when the router still holds exactly what the caller saw.
    /// </summary>
    public async Task RemoveReservationAsync(ManagedPortsConfiguration configuration, string password, ManagedPortsDhcpReservation reservation, CancellationToken cancellationToken)
    {
        var api = RequireDhcp();
        using var session = forwards.Connect(configuration, password);
        var state = await api.ReadDhcpStateAsync(session, cancellationToken).ConfigureAwait(false);
        var current = Project(state, reservation.Ipv4).Inventory;
        // Ids look like "kea:abc" or "dnsmasq:abc"; splitting on the first colon gives the service
        // prefix and the router's uuid.
        var parts = reservation.Id.Split(':', 2);
        // Removal is refused unless the entry is marked, its Id has a prefix, that Id occurs
        // exactly once in the current inventory and an equal reservation is still present. A
        // Dnsmasq host with two hardware addresses yields two entries with one Id, so it can't be
        // removed here.
        if (!reservation.IsPeldedexMarked ||
            parts.Length != 2 ||
            current.Reservations.Count(item => item.Id == reservation.Id) != 1 ||
            !current.Reservations.Contains(reservation))
        {
            throw new InvalidOperationException("The reservation changed on the router. Refresh and review it again; nothing was removed.");
        }

        // Any prefix other than "kea" is treated as Dnsmasq.
        var service = parts[0] == "kea" ? OpnSenseDhcpService.Kea : OpnSenseDhcpService.Dnsmasq;
        if (service == OpnSenseDhcpService.Kea)
        {
            await api.DeleteKeaReservationAsync(session, parts[1], cancellationToken).ConfigureAwait(false);
        }
        else
        {
            await api.DeleteDnsmasqHostAsync(session, parts[1], cancellationToken).ConfigureAwait(false);
        }

        Activity.ReservationProgress.Report(Activity.ReservationPhase.Save);
        await api.ReconfigureAsync(session, service, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the inventory, the service that serves hostIpv4's network, and the Kea subnet uuid
    /// when Kea is that service; the last two are null when neither service applies.
    /// </summary>
    internal static (ManagedPortsDhcpInventory Inventory, OpnSenseDhcpService? Service, string? KeaSubnet) Project(OpnSenseDhcpState state, string hostIpv4)
    {
        var hostInterface = state.Interfaces.FirstOrDefault(item => item.Ipv4Cidrs.Any(cidr => Covers(cidr, hostIpv4)));
        var hostCidr = hostInterface?.Ipv4Cidrs.First(cidr => Covers(cidr, hostIpv4));
        // Dnsmasq serves the host when it is enabled, listens on that interface (an empty listen
        // list means all interfaces), has not disabled DHCP there, and has a range on that
        // interface or on no named interface whose start address lies in the host's CIDR.
        var dnsmasq = hostInterface is not null &&
                      state.DnsmasqEnabled &&
                      (state.DnsmasqListenInterfaces.Count == 0 || state.DnsmasqListenInterfaces.Contains(hostInterface.Name)) &&
                      !state.DnsmasqNoDhcpInterfaces.Contains(hostInterface.Name) &&
                      state.DnsmasqRanges.Any(range => (range.Interface.Length == 0 || range.Interface == hostInterface.Name) &&
                                                       Covers(hostCidr!, range.StartAddress));
        // Kea counts only when it is enabled on the host's interface and has a subnet that
        // contains the host address; that subnet's uuid later filters reservations.
        var kea = hostInterface is not null &&
                  state.KeaEnabled &&
                  state.KeaInterfaces.Contains(hostInterface.Name)
            ? state.KeaSubnets.FirstOrDefault(subnet => Covers(subnet.Subnet, hostIpv4))
            : null;

        // When both services would hand out addresses on this network, which one owns a
        // reservation is unclear, so this throws instead of guessing.
        if (dnsmasq && kea is not null)
        {
            throw new InvalidOperationException("OPNsense runs both Dnsmasq and Kea DHCP on this PC's network.");
        }

        if (dnsmasq)
        {
            // Builds one reservation for each hardware address and address pair of a host,
            // skipping pairs that are not host IPv4 addresses or whose hardware address won't
            // normalize. The label is the description, or the host name when the description is
            // empty.
            var reservations = state.DnsmasqHosts
                .SelectMany(host => host.HardwareAddresses.SelectMany(mac => host.Addresses.Select(ip => (Host: host, Mac: mac, Ip: ip))))
                .Where(item => ManagedPortsHardwareAddress.IsHostIpv4(item.Ip) &&
                               ManagedPortsHardwareAddress.Normalize(item.Mac) is not null)
                .Select(item => new ManagedPortsDhcpReservation($"dnsmasq:{item.Host.Uuid}", item.Host.Description.Length == 0 ? item.Host.Host : item.Host.Description, ManagedPortsHardwareAddress.Normalize(item.Mac)!, item.Ip, IsMarked(item.Host.Description)))
                .ToArray();
            return (new ManagedPortsDhcpInventory(true, reservations, state.DnsmasqLeases), OpnSenseDhcpService.Dnsmasq, null);
        }

        if (kea is not null)
        {
            // Only reservations in the chosen Kea subnet are kept, with the same address checks
            // and label rule as for Dnsmasq.
            var reservations = state.KeaReservations
                .Where(item => item.Subnet == kea.Uuid &&
                               ManagedPortsHardwareAddress.IsHostIpv4(item.Ipv4) &&
                               ManagedPortsHardwareAddress.Normalize(item.HardwareAddress) is not null)
                .Select(item => new ManagedPortsDhcpReservation($"kea:{item.Uuid}", item.Description.Length == 0 ? item.Hostname : item.Description, ManagedPortsHardwareAddress.Normalize(item.HardwareAddress)!, item.Ipv4, IsMarked(item.Description)))
                .ToArray();
            return (new ManagedPortsDhcpInventory(true, reservations, state.KeaLeases), OpnSenseDhcpService.Kea, kea.Uuid);
        }

        // With no matching service the inventory is marked unsupported and carries the detail text
        // for the user.
        return (new ManagedPortsDhcpInventory(false, [], [])
        {
            UnsupportedServiceDetail = UnsupportedServiceDetail,
        }, null, null);
    }

    /// <summary>
    /// The ordinal prefix check is case-sensitive, so a description in other casing is not treated
    /// as marked.
    /// </summary>
    internal static bool IsMarked(string description) => description.StartsWith("*Peldedex", StringComparison.Ordinal);

    /// <summary>
    /// True only when both sides are IPv4, the prefix is 1 to 32 and the address lies in the
    /// network. NumberStyles.None rejects signs and spaces, so "/ 24" or "/+24" fail.
    /// </summary>
    internal static bool Covers(string cidr, string ipv4)
    {
        var parts = cidr.Split('/', 2);
        return parts.Length == 2 &&
               IPAddress.TryParse(parts[0], out var network) &&
               network.AddressFamily == AddressFamily.InterNetwork &&
               IPAddress.TryParse(ipv4, out var candidate) &&
               candidate.AddressFamily == AddressFamily.InterNetwork &&
               int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var prefix) &&
               prefix is >= 1 and <= 32 &&
               LocalLanIpv4Resolver.SameSubnet(network, candidate, OpenWrtDhcpTable.PrefixMask(prefix));
    }

    /// <summary>
    /// Fails fast when the driver was built without a DHCP client, before any session opens.
    /// </summary>
    private IOpnSenseDhcpClient RequireDhcp() => dhcp ?? throw new InvalidOperationException("This Peldedex build cannot manage OPNsense DHCP reservations.");

    /// <summary>
    /// The DHCP client is optional; leaving it out turns off SupportsReservations.
    /// </summary>
    public OpnSenseManagedPortsRouterDriver(IOpnSenseDnatClient client, IOpnSenseDhcpClient? dhcp = null)
    {
        forwards = client;
        this.dhcp = dhcp;
    }

    public ManagedPortsRouterDriverDescriptor Descriptor => DescriptorValue;

    /// <summary>
    /// Lists forwards as a probe: success means the API answered. Cancellation is rethrown, a
    /// rejected sign-in is flagged separately, and any other error reports a failed detection.
    /// </summary>
    public async Task<ManagedPortsRouterDetection> DetectAsync(ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken)
    {
        try
        {
            using var session = forwards.Connect(configuration, password);
            await forwards.ListAsync(session, cancellationToken).ConfigureAwait(false);
            return new ManagedPortsRouterDetection(Descriptor, true, "The OPNsense Destination NAT API answered with the configured API key.");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (RouterSignInRejectedException)
        {
            return new ManagedPortsRouterDetection(Descriptor, false, "The router rejected the OPNsense API key or secret.")
            {
                SignInRejected = true,
            };
        }
        catch (Exception)
        {
            return new ManagedPortsRouterDetection(Descriptor, false, "The configured origin is not an OPNsense Destination NAT API, or the API key was rejected.");
        }
    }

    public async Task<ManagedPortsRouterInventory> ReadInventoryAsync(ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken)
    {
        var current = await ReadRulesAsync(configuration, password, cancellationToken).ConfigureAwait(false);
        // Passes an empty list as the second argument; DeleteEmptyRowAsync likewise throws, since
        // this router has no blank forwarding rows.
        return new ManagedPortsRouterInventory(current, []);
    }

    public async Task<IReadOnlyList<ManagedPortRule>> ReadRulesAsync(ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken)
    {
        using var session = forwards.Connect(configuration, password);
        var current = await forwards.ListAsync(session, cancellationToken).ConfigureAwait(false);
        return current.SelectMany(forward => forward.ToManagedRules()).ToArray();
    }

    /// <summary>
    /// Uses the same read as ReadRulesAsync, with no separate view for deletion.
    /// </summary>
    public Task<IReadOnlyList<ManagedPortRule>> ReadRulesForDeletionAsync(ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken) => ReadRulesAsync(configuration, password, cancellationToken);

    public async Task ApplyRulesAsync(ManagedPortsConfiguration configuration, string password, IReadOnlyList<ManagedPortRule> rules, CancellationToken cancellationToken)
    {
        using var session = forwards.Connect(configuration, password);
        var current = await forwards.ListAsync(session, cancellationToken).ConfigureAwait(false);
        await ReconcileAsync(session, current, rules, cancellationToken).ConfigureAwait(false);
    }

    public async Task ApplyRulesPreservingSnapshotAsync(ManagedPortsConfiguration configuration, string password, IReadOnlyList<ManagedPortRule> expected, IReadOnlyList<ManagedPortRule> rules, CancellationToken cancellationToken)
    {
        using var session = forwards.Connect(configuration, password);
        var current = await forwards.ListAsync(session, cancellationToken).ConfigureAwait(false);
        // The current rules and the caller's expected snapshot are checked before any write, so a
        // table that changed since the caller read it can stop the update before reconciling.
        ManagedPortsReconcilePlanner.RequireUnchanged(current.SelectMany(f => f.ToManagedRules()), expected);
        await ReconcileAsync(session, current, rules, cancellationToken).ConfigureAwait(false);
    }

    public Task DeleteEmptyRowAsync(ManagedPortsConfiguration configuration, string password, ManagedPortEmptyRow row, CancellationToken cancellationToken)
        => throw new NotSupportedException("OPNsense has no blank forwarding rows; there is nothing to delete.");

    /// <summary>
    /// Returns a failed result instead of throwing for bad input and most errors; only cancellation
    /// propagates.
    /// </summary>
    public async Task<ManagedPortsRouterSelfTestResult> RunWriteSelfTestAsync(ManagedPortsConfiguration configuration, string password, int unusedPublicPort, string targetIpv4, CancellationToken cancellationToken)
    {
        if (unusedPublicPort is < 1 or > 65_535)
        {
            return new ManagedPortsRouterSelfTestResult(false, "The self-test port is out of range.");
        }

        if (!IsValidIpv4(targetIpv4))
        {
            return new ManagedPortsRouterSelfTestResult(false, "The self-test target is not a valid IPv4 address.");
        }

        OpnSenseSession? session = null;
        string? createdUuid = null;
        try
        {
            session = forwards.Connect(configuration, password);
            var before = await forwards.ListAsync(session, cancellationToken).ConfigureAwait(false);
            // The port is taken if it falls inside any forward's destination range, for example
            // 8000 inside 7990-8010.
            if (before.Any(f => f.DestinationStartPort <= unusedPublicPort && unusedPublicPort <= f.DestinationEndPort))
            {
                return new ManagedPortsRouterSelfTestResult(false, $"A port forward already uses public port {unusedPublicPort}. Choose a port that is free.");
            }

            // Keys leave out uuids and are sorted, so the later comparison ignores row order and
            // only sees changed content.
            var beforeKeys = before.Select(ForwardKey).OrderBy(k => k, StringComparer.Ordinal).ToArray();
            // The forward is TCP, with public and local port both set to the chosen port.
            createdUuid = await forwards.AddAsync(session, new OpnSenseDnatRule(string.Empty, "tcp", unusedPublicPort, unusedPublicPort, targetIpv4, unusedPublicPort, SelfTestDescription, true), cancellationToken).ConfigureAwait(false);
            await forwards.ApplyAsync(session, cancellationToken).ConfigureAwait(false);

            var readBack = await forwards.ListAsync(session, cancellationToken).ConfigureAwait(false);
            // The test forward is found by port, target and description, then its uuid must match
            // the one returned by AddAsync.
            var probe = readBack.FirstOrDefault(f => f.DestinationStartPort == unusedPublicPort && f.TargetIp == targetIpv4 && f.Description == SelfTestDescription);
            if (probe is null)
            {
                return new ManagedPortsRouterSelfTestResult(false, "The test rule was not read back after creation; this OPNsense API shape is not confirmed.");
            }

            if (probe.Uuid != createdUuid)
            {
                return new ManagedPortsRouterSelfTestResult(false, "The rule read back does not carry the id OPNsense returned for it.");
            }

            await forwards.DeleteAsync(session, createdUuid, cancellationToken).ConfigureAwait(false);
            await forwards.ApplyAsync(session, cancellationToken).ConfigureAwait(false);
            // Cleared only after a successful delete and apply; every earlier return or error
            // leaves it set, so finally deletes the test forward.
            createdUuid = null;

            var after = await forwards.ListAsync(session, cancellationToken).ConfigureAwait(false);
            // After deletion no forward may still cover the test port.
            if (after.Any(f => f.DestinationStartPort <= unusedPublicPort && unusedPublicPort <= f.DestinationEndPort))
            {
                return new ManagedPortsRouterSelfTestResult(false, "The test rule was not removed by the delete.");
            }

            var afterKeys = after.Select(ForwardKey).OrderBy(k => k, StringComparer.Ordinal).ToArray();
            // Any forward that differs from the first snapshot after the round trip fails the
            // test.
            if (!afterKeys.SequenceEqual(beforeKeys, StringComparer.Ordinal))
            {
                return new ManagedPortsRouterSelfTestResult(false, "A pre-existing port forward changed during the self-test; writes are not safe on this router.");
            }

            return new ManagedPortsRouterSelfTestResult(true, "OPNsense add, read-back and delete succeeded and left every existing port forward unchanged.");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            return new ManagedPortsRouterSelfTestResult(false, $"The OPNsense write self-test did not complete: {exception.Message}");
        }
        finally
        {
            if (session is not null)
            {
                // Cleanup uses CancellationToken.None and swallows errors, so it still runs after
                // cancellation and a failed delete does not stop the apply.
                if (createdUuid is not null)
                {
                    try
                    {
                        await forwards.DeleteAsync(session, createdUuid, CancellationToken.None).ConfigureAwait(false);
                    }
                    catch
                    {
                    }

                    try
                    {
                        await forwards.ApplyAsync(session, CancellationToken.None).ConfigureAwait(false);
                    }
                    catch
                    {
                    }
                }

                session.Dispose();
            }
        }
    }

    /// <summary>
    /// Only the planner's differences are written: removals first, then additions, then a single
    /// apply.
    /// </summary>
    private async Task ReconcileAsync(OpnSenseSession session, IReadOnlyList<OpnSenseDnatRule> current, IReadOnlyList<ManagedPortRule> desired, CancellationToken cancellationToken)
    {
        var plan = ManagedPortsReconcilePlanner.Plan(current, forward => forward.ToManagedRules(), desired);
        if (plan.IsEmpty)
        {
            return;
        }

        // These lists record only steps that succeeded, so RestoreAsync undoes just what was
        // actually changed.
        var removed = new List<OpnSenseDnatRule>();
        var added = new List<string>();
        try
        {
            foreach (var forward in plan.Remove)
            {
                await forwards.DeleteAsync(session, forward.Uuid, cancellationToken).ConfigureAwait(false);
                removed.Add(forward);
            }

            foreach (var rule in plan.Add)
            {
                // UDP maps to "udp" and every other protocol to "tcp"; the local port equals the
                // start port, and the application name becomes the description.
                added.Add(await forwards.AddAsync(session, new OpnSenseDnatRule(string.Empty, rule.Protocol == Peldedex.Core.Configuration.NetworkProtocol.Udp ? "udp" : "tcp", rule.StartPort, rule.EndPort, rule.TargetIpv4, rule.StartPort, rule.Application, rule.Enabled), cancellationToken).ConfigureAwait(false));
            }

            await forwards.ApplyAsync(session, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Rollback runs before the exception is rethrown, cancellation included; other errors
            // are wrapped with the original kept as the inner exception.
            await RestoreAsync(session, removed, added).ConfigureAwait(false);
            if (exception is OperationCanceledException)
            {
                throw;
            }

            throw new InvalidOperationException($"The OPNsense change did not complete ({exception.Message}). Peldedex tried to restore the previous rules; refresh and review the router table.", exception);
        }

        // After a successful apply the rules are read again and compared with the desired set.
        await ManagedPortsReconcilePlanner.RequireAppliedAsync(async () => (await forwards.ListAsync(session, cancellationToken).ConfigureAwait(false)).SelectMany(f => f.ToManagedRules()), desired).ConfigureAwait(false);
    }

    /// <summary>
    /// Best effort: each step swallows its own error so the rest still run, and no token is passed
    /// so cancellation can't cut the restore short.
    /// </summary>
    private async Task RestoreAsync(OpnSenseSession session, IReadOnlyList<OpnSenseDnatRule> removed, IReadOnlyList<string> added)
    {
        foreach (var uuid in added)
        {
            try
            {
                await forwards.DeleteAsync(session, uuid, CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
            }
        }

        foreach (var forward in removed)
        {
            try
            {
                // Removed forwards are added back with an empty uuid, so the router gives them new
                // ids.
                await forwards.AddAsync(session, forward with { Uuid = string.Empty }, CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
            }
        }

        try
        {
            // One apply at the end makes the restored table take effect.
            await forwards.ApplyAsync(session, CancellationToken.None).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    private static string ForwardKey(OpnSenseDnatRule forward)
        => $"{forward.Protocol}|{forward.DestinationStartPort}-{forward.DestinationEndPort}|{forward.TargetIp}|{forward.LocalPort}|{forward.Enabled}|{forward.Description}";

    private static bool IsValidIpv4(string value) => IPAddress.TryParse(value, out var address) && address.AddressFamily == AddressFamily.InterNetwork && address.ToString() == value;
}
