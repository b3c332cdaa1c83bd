/*
 * Manages pfSense NAT port forwards and, when a DHCP client is supplied, static DHCP mappings, all
 * through webConfigurator sessions. Each public operation logs in through the port-forward client
 * and disposes its own session when it finishes. Reads flatten each forward into managed rules.
 * Writes diff the live table against the desired rules, delete and add rows, apply once and read
 * the result back, and they restore the earlier rows if a step fails. The write self-test and the
 * reservation methods reuse that same session for their own add, read-back and delete sequences.
 */
using System.Net.Http;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service.ManagedPorts;

/// <summary>
/// pfSense Port Forward (ADR-0030). Detection is a form login against the webConfigurator,
/// followed by a read of the NAT port-forward page.
/// pfSense has no blank rows, so nothing can be deleted as an empty row.
/// </summary>
internal sealed class PfSenseManagedPortsRouterDriver : IManagedPortsRouterDriver, IManagedPortsRouterOperations, IManagedPortsRouterWriteSelfTest, IManagedPortsRouterReservations
{
    /// <summary>
    /// Shared by the Descriptor property and every detection result, so both report the same driver
    /// identity.
    /// </summary>
    internal static readonly ManagedPortsRouterDriverDescriptor DescriptorValue = new(
        "pfsense", "pfSense Port Forward (NAT)", "pfSense webConfigurator form login (with the per-session CSRF token)", "pfSense");

    /// <summary>
    /// Every operation logs in through this client, and the session it returns is also handed to
    /// the DHCP client.
    /// </summary>
    private readonly IPfSensePortForwardClient client;
    /// <summary>
    /// Optional. When it is null, SupportsReservations is false and each reservation method throws
    /// from RequireDhcp before logging in.
    /// </summary>
    private readonly IPfSenseDhcpClient? dhcp;

    public PfSenseManagedPortsRouterDriver(IPfSensePortForwardClient client, IPfSenseDhcpClient? dhcp = null)
    {
        this.client = client;
        this.dhcp = dhcp;
    }

    public ManagedPortsRouterDriverDescriptor Descriptor => DescriptorValue;

    /// <summary>
    /// Detection succeeds only when both the login and the port-forward listing complete. A
    /// rejected sign-in is flagged separately, so a caller can tell a wrong password from a
    /// different product.
    /// </summary>
    public async Task<ManagedPortsRouterDetection> DetectAsync(
        ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken)
    {
        try
        {
            using var session = await client.LoginAsync(configuration, password, cancellationToken).ConfigureAwait(false);
            await client.ListAsync(session, cancellationToken).ConfigureAwait(false);
            return new ManagedPortsRouterDetection(DescriptorValue, true, "The pfSense NAT port-forward page was read after login.");
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates instead of being reported as a failed detection.
            throw;
        }
        catch (RouterSignInRejectedException)
        {
            return new ManagedPortsRouterDetection(DescriptorValue, false, "pfSense rejected the user name or password.")
            {
                SignInRejected = true,
            };
        }
        catch (Exception)
        {
            // Some other product, or the origin answered no login form at all.
            return new ManagedPortsRouterDetection(DescriptorValue, false, "The configured origin is not a pfSense webConfigurator, or the login was rejected.");
        }
    }

    public async Task<ManagedPortsRouterInventory> ReadInventoryAsync(
        ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken)
    {
        // Opens and closes its own login session through ReadRulesAsync.
        var rules = await ReadRulesAsync(configuration, password, cancellationToken).ConfigureAwait(false);
        return new ManagedPortsRouterInventory(rules, []); // pfSense has no blank rows
    }

    public async Task<IReadOnlyList<ManagedPortRule>> ReadRulesAsync(
        ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken)
    {
        using var session = await client.LoginAsync(configuration, password, cancellationToken).ConfigureAwait(false);
        var forwards = await client.ListAsync(session, cancellationToken).ConfigureAwait(false);
        // ToManagedRules yields a sequence per forward, so the rules are flattened into one array
        // in table order.
        return forwards.SelectMany(forward => forward.ToManagedRules()).ToArray();
    }

    /// <summary>
    /// The listing for deletion is the ordinary rule listing, because there are no blank rows to
    /// add to it.
    /// </summary>
    public Task<IReadOnlyList<ManagedPortRule>> ReadRulesForDeletionAsync(
        ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken)
        => ReadRulesAsync(configuration, password, cancellationToken);

    public async Task ApplyRulesAsync(
        ManagedPortsConfiguration configuration, string password, IReadOnlyList<ManagedPortRule> rules, CancellationToken cancellationToken)
    {
        // The plan is computed against the table read in this same session, not against an earlier
        // read.
        using var session = await client.LoginAsync(configuration, password, cancellationToken).ConfigureAwait(false);
        var current = await client.ListAsync(session, cancellationToken).ConfigureAwait(false);
        await ReconcileAsync(session, current, rules, cancellationToken).ConfigureAwait(false);
    }

    public async Task ApplyRulesPreservingSnapshotAsync(
        ManagedPortsConfiguration configuration, string password, IReadOnlyList<ManagedPortRule> expected,
        IReadOnlyList<ManagedPortRule> rules, CancellationToken cancellationToken)
    {
        using var session = await client.LoginAsync(configuration, password, cancellationToken).ConfigureAwait(false);
        var current = await client.ListAsync(session, cancellationToken).ConfigureAwait(false);
        // The live rules are checked against the caller's expected snapshot before ReconcileAsync
        // makes any write.
        ManagedPortsReconcilePlanner.RequireUnchanged(current.SelectMany(forward => forward.ToManagedRules()), expected);
        await ReconcileAsync(session, current, rules, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>pfSense has no blank periodic rows, so none can ever be deleted (ADR-0030).</summary>
    public Task DeleteEmptyRowAsync(
        ManagedPortsConfiguration configuration, string password, ManagedPortEmptyRow row, CancellationToken cancellationToken)
        => throw new NotSupportedException("pfSense has no blank forwarding rows; there is nothing to delete.");

    /// <summary>
    /// The read-back after creation and the stray cleanup in the finally block both match on this
    /// exact description.
    /// </summary>
    internal const string SelfTestDescription = "*PeldedexSelfTest";

    /// <summary>
    /// pfSense write self-test: add one rule on an unused public port, read it back, delete it,
    /// and finally prove every pre-existing rule's key is identical to before.
    /// </summary>
    public async Task<ManagedPortsRouterSelfTestResult> RunWriteSelfTestAsync(
        ManagedPortsConfiguration configuration, string password, int unusedPublicPort, string targetIpv4,
        CancellationToken cancellationToken)
    {
        // Checked before any login. For example, 0 or 70000 returns a failure without touching the
        // router.
        if (unusedPublicPort is < 1 or > 65535)
        {
            return new ManagedPortsRouterSelfTestResult(false, "The self-test port is out of range.");
        }

        if (!IsValidIpv4(targetIpv4))
        {
            return new ManagedPortsRouterSelfTestResult(false, "The self-test target is not a valid IPv4 address.");
        }

        // Declared outside the try block rather than with using, so the finally block can still
        // list and delete through it before disposing it.
        PfSenseSession? session = null;
        // Tells the finally block whether a test row may still be on the router.
        var created = false;
        try
        {
            session = await client.LoginAsync(configuration, password, cancellationToken).ConfigureAwait(false);
            var before = await client.ListAsync(session, cancellationToken).ConfigureAwait(false);
            // Checks ranges, not just start ports: a forward covering 8000-8100 blocks a test on
            // 8050.
            if (before.Any(forward =>
                    forward.ExternalStartPort <= unusedPublicPort && unusedPublicPort <= forward.ExternalEndPort))
            {
                return new ManagedPortsRouterSelfTestResult(false,
                    $"A port forward already uses public port {unusedPublicPort}. Choose a port that is free.");
            }

            // Sorted so the comparison does not depend on the read-back order.
            var beforeKeys = before.Select(ForwardKey).OrderBy(key => key, StringComparer.Ordinal).ToArray();

            // Set before the add, so a failure during the add, the apply or the read-back still
            // triggers cleanup.
            created = true;
            // New rows are sent with id 0 as a single enabled TCP port, with the internal port
            // equal to the external one.
            await client.AddAsync(session, new PfSensePortForward(0, "tcp", unusedPublicPort, unusedPublicPort,
                targetIpv4, unusedPublicPort, unusedPublicPort, SelfTestDescription, true), cancellationToken).ConfigureAwait(false);
            await client.ApplyAsync(session, cancellationToken).ConfigureAwait(false);

            var listed = await client.ListAsync(session, cancellationToken).ConfigureAwait(false);
            // The id to delete comes from this read-back, because AddAsync returns none.
            var test = listed.FirstOrDefault(forward =>
                forward.ExternalStartPort == unusedPublicPort && forward.TargetIp == targetIpv4 && forward.Description == SelfTestDescription);
            if (test is null)
            {
                return new ManagedPortsRouterSelfTestResult(false,
                    "The test rule was not read back after creation; this pfSense form shape is not confirmed.");
            }

            await client.DeleteAsync(session, test.Id, cancellationToken).ConfigureAwait(false);
            await client.ApplyAsync(session, cancellationToken).ConfigureAwait(false);
            // Cleared only after both the delete and its apply have returned, so a failure in
            // either leaves cleanup armed.
            created = false;

            // Re-checked by range, so any leftover row covering the port fails the test.
            var after = await client.ListAsync(session, cancellationToken).ConfigureAwait(false);
            if (after.Any(forward =>
                    forward.ExternalStartPort <= unusedPublicPort && unusedPublicPort <= forward.ExternalEndPort))
            {
                return new ManagedPortsRouterSelfTestResult(false, "The test rule was not removed by the delete.");
            }

            // ForwardKey leaves out the id, so renumbering after the delete is not treated as a
            // change. A changed enabled flag, description, target or port on any other forward
            // still makes the sequences differ.
            var afterKeys = after.Select(ForwardKey).OrderBy(key => key, StringComparer.Ordinal).ToArray();
            if (!afterKeys.SequenceEqual(beforeKeys, StringComparer.Ordinal))
            {
                return new ManagedPortsRouterSelfTestResult(false,
                    "A pre-existing port forward changed during the self-test; writes are not safe on this router.");
            }

            return new ManagedPortsRouterSelfTestResult(true,
                "pfSense add, read-back and delete succeeded and left every existing port forward unchanged.");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            // Only the exception message is surfaced; the self-test reports failure instead of
            // throwing.
            return new ManagedPortsRouterSelfTestResult(false, "The pfSense write self-test did not complete: " + exception.Message);
        }
        finally
        {
            // The session is null when the login itself failed, so there is nothing to clean up or
            // dispose.
            if (session is not null)
            {
                if (created)
                {
                    try
                    {
                        // Uses CancellationToken.None so cleanup still runs after the caller's
                        // token was cancelled. It searches by description alone because a failure
                        // may come before the test row's id was known, and it deletes only the
                        // first match.
                        var stray = (await client.ListAsync(session, CancellationToken.None).ConfigureAwait(false))
                            .FirstOrDefault(forward => forward.Description == SelfTestDescription);
                        if (stray is not null)
                        {
                            await client.DeleteAsync(session, stray.Id, CancellationToken.None).ConfigureAwait(false);
                            await client.ApplyAsync(session, CancellationToken.None).ConfigureAwait(false);
                        }
                    }
                    catch
                    {
                        // Best-effort cleanup; the self-test result already reports the failure.
                    }
                }

                // Disposed only after cleanup, because cleanup needs the session's cookies.
                session.Dispose();
            }
        }
    }

    public bool SupportsReservations => dhcp is not null;

    // ADR-0035: only the interface whose subnet covers the host can serve the reservation.
    public async Task<ManagedPortsDhcpInventory> ReadReservationsAsync(
        ManagedPortsConfiguration configuration, string password, string hostIpv4, CancellationToken cancellationToken)
    {
        // Called before the login, so a driver built without a DHCP client fails without
        // contacting the router.
        var api = RequireDhcp();
        using var session = await client.LoginAsync(configuration, password, cancellationToken).ConfigureAwait(false);
        // The serving interface is discarded; only the projected inventory is returned.
        var (inventory, _) = await ReadDhcpAsync(api, session, hostIpv4, cancellationToken).ConfigureAwait(false);
        return inventory;
    }

    public async Task AddReservationAsync(
        ManagedPortsConfiguration configuration, string password, string hostName, string hardwareAddress,
        string ipv4, CancellationToken cancellationToken)
    {
        var api = RequireDhcp();
        // Validated before the login, so malformed input never opens a session.
        if (!ManagedPortsHardwareAddress.IsCanonical(hardwareAddress) || !ManagedPortsHardwareAddress.IsHostIpv4(ipv4))
        {
            throw new InvalidDataException("The reservation needs this PC's hardware address and IPv4 address.");
        }
        using var session = await client.LoginAsync(configuration, password, cancellationToken).ConfigureAwait(false);
        // Null when no interface subnet covers the address, or when DHCP is disabled on the
        // covering interface (see Project).
        var (_, servingInterface) = await ReadDhcpAsync(api, session, ipv4, cancellationToken).ConfigureAwait(false);
        if (servingInterface is null)
        {
            throw new InvalidOperationException("pfSense runs no DHCP server for this PC's network.");
        }

        // The mapping name and comment come from helpers shared with other router drivers, so
        // reservations are labelled the same way.
        await api.AddStaticMappingAsync(
            session, servingInterface, hardwareAddress, ipv4, OpenWrtDhcpTable.ReservationName(hostName),
            MikroTikManagedPortsRouterDriver.ReservationComment(hostName), cancellationToken).ConfigureAwait(false);
        // Progress is reported after the mapping is saved and before the DHCP change is applied.
        Peldedex.Service.Activity.ReservationProgress.Report(Peldedex.Service.Activity.ReservationPhase.Save);
        await api.ApplyDhcpAsync(session, servingInterface, cancellationToken).ConfigureAwait(false);
    }

    // ADR-0035: the reservation must still match exactly one marked mapping on its interface before removal.
    public async Task RemoveReservationAsync(
        ManagedPortsConfiguration configuration, string password, ManagedPortsDhcpReservation reservation,
        CancellationToken cancellationToken)
    {
        var api = RequireDhcp();
        using var session = await client.LoginAsync(configuration, password, cancellationToken).ConfigureAwait(false);
        var interfaces = await api.ReadDhcpInterfacesAsync(session, cancellationToken).ConfigureAwait(false);
        var interfaceName = reservation.Id.Split('|', 2)[0];
        // Each mapping on that interface is projected again through ToReservation and compared
        // with the given reservation using ==. Mappings that ToReservation rejects yield null and
        // never match.
        var matches = interfaces.Where(item => item.Name == interfaceName)
            .SelectMany(item => item.Mappings.Select(mapping => (Mapping: mapping, Mark: ToReservation(item.Name, mapping))))
            .Where(item => item.Mark == reservation)
            .ToArray();
        if (!reservation.IsPeldedexMarked || matches.Length != 1)
        {
            throw new InvalidOperationException("The reservation changed on the router. Refresh and review it again; nothing was removed.");
        }

        // Deletes by the mapping's position index as read in this session, then applies on the
        // same interface.
        await api.DeleteStaticMappingAsync(session, interfaceName, matches[0].Mapping.Index, cancellationToken).ConfigureAwait(false);
        Peldedex.Service.Activity.ReservationProgress.Report(Peldedex.Service.Activity.ReservationPhase.Save);
        await api.ApplyDhcpAsync(session, interfaceName, cancellationToken).ConfigureAwait(false);
    }

    internal static (ManagedPortsDhcpInventory Inventory, string? ServingInterface) Project(
        IReadOnlyList<PfSenseDhcpInterface> interfaces, IReadOnlyList<ManagedPortsDhcpLease> leases, string hostIpv4)
    {
        // If several subnets cover the host, the first interface in read order wins. Interfaces
        // without a subnet are skipped.
        var host = interfaces.FirstOrDefault(item => item.Subnet is not null && Covers(item.Subnet, hostIpv4));
        if (host is null)
        {
            // With no covering interface, the inventory is disabled and empty, and the leases that
            // were read are dropped as well.
            return (new ManagedPortsDhcpInventory(false, Array.Empty<ManagedPortsDhcpReservation>(), Array.Empty<ManagedPortsDhcpLease>()), null);
        }
        // OfType removes the nulls ToReservation returns for mappings with an unusable hardware
        // address or IPv4.
        var reservations = host.Mappings.Select(mapping => ToReservation(host.Name, mapping)).OfType<ManagedPortsDhcpReservation>().ToArray();
        // The host's DHCP enabled flag alone cannot reveal that a leftover pool shares its interface
        // (ADR-0035: pfSense refuses reservations there) — the identities of those pools travel along.
        return (new ManagedPortsDhcpInventory(host.Enabled, reservations, leases) { PoolsRefusingReservations = host.Pools }, host.Enabled ? host.Name : null);
    }

    /// <summary>
    /// The id joins interface, normalized hardware address, IPv4, hostname and description. The
    /// display name falls back to the hostname when the description is empty. The reservation is
    /// marked when the description starts with the "*Peldedex" prefix.
    /// </summary>
    private static ManagedPortsDhcpReservation? ToReservation(string interfaceName, PfSenseStaticMapping mapping)
    {
        var mac = ManagedPortsHardwareAddress.Normalize(mapping.HardwareAddress);
        if (mac is null || !ManagedPortsHardwareAddress.IsHostIpv4(mapping.Ipv4))
        {
            return null;
        }
        return new ManagedPortsDhcpReservation(
            $"{interfaceName}|{mac}|{mapping.Ipv4}|{mapping.Hostname}|{mapping.Description}",
            mapping.Description.Length == 0 ? mapping.Hostname : mapping.Description,
            mac, mapping.Ipv4, mapping.Description.StartsWith("*Peldedex", StringComparison.Ordinal));
    }

    /// <summary>
    /// Returns false on any parse failure instead of throwing. A prefix outside 1..32 is refused,
    /// and NumberStyles.None rejects forms such as "+24" or " 24".
    /// </summary>
    private static bool Covers(string cidr, string hostIpv4)
    {
        var parts = cidr.Split('/', 2);
        if (parts.Length != 2 || !System.Net.IPAddress.TryParse(parts[0], out var network)
            || network.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork
            || !System.Net.IPAddress.TryParse(hostIpv4, out var host) || host.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork
            || !int.TryParse(parts[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var bits) || bits is < 1 or > 32)
        {
            return false;
        }
        return Peldedex.Core.Networking.LocalLanIpv4Resolver.SameSubnet(network, host, OpenWrtDhcpTable.PrefixMask(bits));
    }

    private static async Task<(ManagedPortsDhcpInventory Inventory, string? ServingInterface)> ReadDhcpAsync(
        IPfSenseDhcpClient api, PfSenseSession session, string hostIpv4, CancellationToken cancellationToken)
    {
        // Interfaces and active leases are read in the same session, then projected together.
        var interfaces = await api.ReadDhcpInterfacesAsync(session, cancellationToken).ConfigureAwait(false);
        var leases = await api.ReadActiveLeasesAsync(session, cancellationToken).ConfigureAwait(false);
        return Project(interfaces, leases, hostIpv4);
    }

    private IPfSenseDhcpClient RequireDhcp() => dhcp ?? throw new InvalidOperationException("This Peldedex build cannot manage pfSense DHCP reservations.");

    /// <summary>
    /// One row's canonical identity: the key the self-test sorts and compares, and the restore
    /// matches added rows against.
    /// </summary>
    private static string ForwardKey(PfSensePortForward forward)
        => $"{forward.Protocol}|{forward.ExternalStartPort}-{forward.ExternalEndPort}|{forward.TargetIp}|{forward.InternalStartPort}|{forward.Enabled}|{forward.Description}";

    /// <summary>
    /// Shared by both apply paths, after the login and the live read. An empty plan returns with no
    /// writes and no apply.
    /// </summary>
    private async Task ReconcileAsync(
        PfSenseSession session, IReadOnlyList<PfSensePortForward> current, IReadOnlyList<ManagedPortRule> desired, CancellationToken cancellationToken)
    {
        var plan = ManagedPortsReconcilePlanner.Plan(current, forward => forward.ToManagedRules(), desired);
        if (plan.IsEmpty)
        {
            return;
        }

        // Track only the steps that succeeded, so RestoreAsync undoes exactly what reached the
        // router.
        var removed = new List<PfSensePortForward>();
        var added = new List<PfSensePortForward>();
        try
        {
            // Ids move as rows are deleted; remove from the highest id down so a removal never
            // renumbers a forward still waiting to be removed (ADR-0030).
            foreach (var forward in plan.Remove.OrderByDescending(forward => forward.Id))
            {
                await client.DeleteAsync(session, forward.Id, cancellationToken).ConfigureAwait(false);
                // Recorded after the delete returns; a delete that threw is not re-added later.
                removed.Add(forward);
            }

            foreach (var rule in plan.Add)
            {
                // Converted rows carry id 0, so added rows are found again by ForwardKey, not by
                // id.
                var forward = ToForward(rule);
                await client.AddAsync(session, forward, cancellationToken).ConfigureAwait(false);
                added.Add(forward);
            }

            // A single apply covers every delete and add; if it fails, the catch still restores
            // the tracked rows.
            await client.ApplyAsync(session, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // A part-applied edit would leave the router in a state the screen cannot name; put
            // the previous rules back before reporting, whatever stopped the change.
            await RestoreAsync(session, removed, added).ConfigureAwait(false);
            // Cancellation is rethrown after the restore, which runs with CancellationToken.None.
            if (exception is OperationCanceledException)
            {
                throw;
            }

            // Other failures are wrapped, keeping the original exception as the inner exception.
            throw new InvalidOperationException(
                "The pfSense change did not complete (" + exception.Message + "). Peldedex tried to restore the previous rules; refresh and review the router table.", exception);
        }

        // Read the table back and require the desired rules to be in effect.
        await ManagedPortsReconcilePlanner.RequireAppliedAsync(async () =>
        {
            // The read-back reuses the same session after the apply, so it sees the table as it
            // now stands.
            var after = await client.ListAsync(session, cancellationToken).ConfigureAwait(false);
            return after.SelectMany(forward => forward.ToManagedRules());
        }, desired).ConfigureAwait(false);
    }

    /// <summary>
    /// Best-effort restoration: re-create what the failed change deleted and drop what it added.
    /// Each step can itself fail; whatever remains is reported by the read-back the screen makes.
    /// </summary>
    private async Task RestoreAsync(PfSenseSession session, IReadOnlyList<PfSensePortForward> removed, IReadOnlyList<PfSensePortForward> added)
    {
        // Added rows are dropped before removed rows are re-created, then everything is applied
        // once.
        try
        {
            if (added.Count > 0)
            {
                // Duplicate keys are kept, so two identical added rows remove two matching rows
                // and no more.
                var pending = added.Select(ForwardKey).ToList();
                // The live table is listed because the router assigned the added rows' ids.
                var listed = await client.ListAsync(session, CancellationToken.None).ConfigureAwait(false);
                foreach (var forward in listed.OrderByDescending(forward => forward.Id))
                {
                    var index = pending.IndexOf(ForwardKey(forward));
                    if (index < 0)
                    {
                        continue;
                    }
                    // Each added key removes one matching row; going from the highest id down keeps
                    // the ids of rows still to be visited unchanged.
                    pending.RemoveAt(index);
                    await client.DeleteAsync(session, forward.Id, CancellationToken.None).ConfigureAwait(false);
                }
            }

            // Rows are re-added from the objects captured before deletion, in the order they were
            // removed.
            foreach (var forward in removed)
            {
                await client.AddAsync(session, forward, CancellationToken.None).ConfigureAwait(false);
            }

            // Applied even when nothing was added, so the re-created rows take effect.
            await client.ApplyAsync(session, CancellationToken.None).ConfigureAwait(false);
        }
        catch
        {
            // Swallowed on purpose: a restore that also fails leaves the collection the screen
            // reports, which names exactly what is in effect.
        }
    }

    /// <summary>
    /// Maps the external and internal ranges identically. Udp becomes "udp" and any other protocol
    /// becomes "tcp", so Udp 27015-27016 gives "udp" with 27015-27016 on both sides. The
    /// application name becomes the description.
    /// </summary>
    private static PfSensePortForward ToForward(ManagedPortRule rule)
        => new(
            0,
            rule.Protocol == Peldedex.Core.Configuration.NetworkProtocol.Udp ? "udp" : "tcp",
            rule.StartPort, rule.EndPort, rule.TargetIpv4, rule.StartPort, rule.EndPort,
            rule.Application, rule.Enabled);

    /// <summary>
    /// Requires an IPv4 address whose canonical text equals the input exactly, so shortened or
    /// padded forms are refused.
    /// </summary>
    private static bool IsValidIpv4(string value) =>
        System.Net.IPAddress.TryParse(value, out var address) && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && address.ToString() == value;
}
