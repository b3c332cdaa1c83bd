/*
 * Drives a DD-WRT router for two jobs: port range forwarding, which is handed straight to the
 * port-forwarding client, and static DHCP leases, which are read from and posted to the Services
 * page through the static-lease client and parsed by DdwrtStaticLeaseForm. Adding or removing a
 * reservation follows one order: read the table, refuse early, save a snapshot, post Apply,
 * re-read, run GuardAsync, compare the table, post ApplyTake, wait SettleDelay, then re-read and
 * guard again. When GuardAsync finds other reservations changed, it calls PutBackAsync to write
 * them back before it throws.
 */
using System.Globalization;
using Peldedex.Core.ManagedPorts;
using Peldedex.Service.Activity;

namespace Peldedex.Service.ManagedPorts;

/// <summary>
/// Manages port range forwarding and static DHCP leases on a DD-WRT router through its web pages.
/// </summary>
internal sealed class DdwrtManagedPortsRouterDriver : IManagedPortsRouterDriver, IManagedPortsRouterOperations, IManagedPortsRouterReservations
{
    // DHCPD starts and stops around an Apply; give the restart a moment to finish
    // and answer again before reading the result.
    private static readonly TimeSpan SettleDelay = TimeSpan.FromSeconds(2);

    // The snapshot store is handed in rather than constructed here.
    private Peldedex.Service.ManagedPorts.IDdwrtPortForwardingClient client;
    /// <summary>
    /// May be null; SupportsReservations then reports false and every reservation method fails in
    /// RequireLeases before any request is made.
    /// </summary>
    private IDdwrtStaticLeaseClient leases;
    /// <summary>
    /// May be null; SaveSnapshot then returns null and no copy of the table is kept before a
    /// change.
    /// </summary>
    private DhcpReservationSnapshotStore snapshots;

    public DdwrtManagedPortsRouterDriver(
        Peldedex.Service.ManagedPorts.IDdwrtPortForwardingClient client,
        IDdwrtStaticLeaseClient? leases = null,
        DhcpReservationSnapshotStore? snapshots = null)
    {
        this.client = client;
        this.leases = leases;
        this.snapshots = snapshots;
    }

    /// <summary>
    /// Shared by every instance; DetectAsync stamps it on each detection result it returns.
    /// </summary>
    internal static readonly ManagedPortsRouterDriverDescriptor DescriptorValue =
        new("dd-wrt", "DD-WRT Port Range Forwarding", "HTTP Basic authentication on the configured router origin", "DD-WRT");

    public ManagedPortsRouterDriverDescriptor Descriptor => DescriptorValue;

    /// <summary>
    /// Probes the router by reading the whole forwarding inventory and turns each kind of failure
    /// into a different detection result; cancellation is rethrown so the caller sees a cancel
    /// rather than "not detected".
    /// </summary>
    public async Task<ManagedPortsRouterDetection> DetectAsync(
        ManagedPortsConfiguration configuration,
        string password,
        CancellationToken cancellationToken)
    {
        try
        {
            // The inventory itself is discarded; only the fact that the read succeeded matters
            // here.
            await client.ReadInventoryAsync(configuration, password, cancellationToken).ConfigureAwait(false);
            return new ManagedPortsRouterDetection(Descriptor, true, "The complete supported DD-WRT Port Range Forwarding form was read.");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (RouterSignInRejectedException)
        {
            return new ManagedPortsRouterDetection(Descriptor, false, "DD-WRT rejected the user name or password.")
            {
                SignInRejected = true,
            };
        }
        catch (DdwrtUnsupportedPageException failure)
        {
            // The Basic credentials did open a router-hosted DD-WRT page; only its
            // Port Range Forwarding form is not one this build can read, so say that
            // rather than the generic "did not expose" answer.
            return new ManagedPortsRouterDetection(
                Descriptor,
                false,
                $"DD-WRT build {failure.Build} accepted the user name and password, but Peldedex cannot read this build's Port Range Forwarding page yet.")
            {
                Recognised = true,
            };
        }
        catch (Exception)
        {
            // Any other failure gives a plain negative result, with neither SignInRejected nor
            // Recognised set.
            return new ManagedPortsRouterDetection(Descriptor, false, "The configured origin did not expose a complete supported DD-WRT forwarding form.");
        }
    }

    public async Task<ManagedPortsRouterInventory> ReadInventoryAsync(
        ManagedPortsConfiguration configuration,
        string password,
        CancellationToken cancellationToken)
    {
        // Copies the client's rules and empty rows into the core inventory type.
        var inventory = await client.ReadInventoryAsync(configuration, password, cancellationToken).ConfigureAwait(false);
        return new ManagedPortsRouterInventory(inventory.Rules, inventory.EmptyRows);
    }

    /// <summary>
    /// These forwarding members pass straight through to the client; with a client that keeps the
    /// interface's default bodies, the deletion-related ones throw NotSupportedException.
    /// </summary>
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

    public bool SupportsReservations => leases is not null;

    // The Services page's Static Leases table, plus the setup and LAN status pages
    // that show whether the router serves the host's network.
    public async Task<ManagedPortsDhcpInventory> ReadReservationsAsync(
        ManagedPortsConfiguration configuration,
        string password,
        string hostIpv4,
        CancellationToken cancellationToken)
    {
        // Fails here, before any page is fetched, when no static-lease client was supplied.
        var api = RequireLeases();
        var services = await api.GetPageAsync(configuration, password, "Services.asp", cancellationToken).ConfigureAwait(false);
        var table = DdwrtStaticLeaseForm.Parse(services);
        // The setup page and the LAN status page both feed ServesHostNetwork; the LAN status page
        // also supplies the active leases.
        var serverSetup = await api.GetPageAsync(configuration, password, "index.asp", cancellationToken).ConfigureAwait(false);
        var lanStatus = await api.GetPageAsync(configuration, password, "Status_Lan.live.asp", cancellationToken).ConfigureAwait(false);

        return new ManagedPortsDhcpInventory(
            DdwrtStaticLeaseForm.ServesHostNetwork(serverSetup, lanStatus, hostIpv4),
            DdwrtStaticLeaseForm.Reservations(table),
            DdwrtStaticLeaseForm.ActiveLeases(lanStatus));
    }

    public async Task AddReservationAsync(
        ManagedPortsConfiguration configuration,
        string password,
        string hostName,
        string hardwareAddress,
        string ipv4,
        CancellationToken cancellationToken)
    {
        var api = RequireLeases();
        var before = await ReadTableAsync(api, configuration, password, cancellationToken).ConfigureAwait(false);
        // Goes on only when exactly one row is blank; with no blank row, or with two or more, it
        // throws before anything is saved or sent.
        var blank = before.Rows.Where(row => row.IsBlank).ToArray();
        if (blank.Length != 1)
        {
            throw new InvalidOperationException(
                "DD-WRT's static-lease form has no empty row to record this PC in. Free one on the router's Services page — DD-WRT in effect keeps space for all 24, the size of the old ISC DHCP table — and then try again.");
        }

        // The same rows in the same order, with only the single blank row filled in with this PC's
        // name, hardware address and IPv4 and NoDhcp cleared.
        var desired = before.Rows.Select(row => row == blank[0] ? row with
        {
            HostName = hostName,
            HardwareAddress = hardwareAddress,
            Ipv4 = ipv4,
            NoDhcp = false,
        } : row).ToArray();
        // Refused before the snapshot is saved or anything is sent.
        if (DdwrtStaticLeaseForm.RowASaveWouldLoseFrom(desired) is { } lost)
        {
            // Reuses the shared refusal text, reworded to fit an addition.
            throw new InvalidOperationException(DdwrtStaticLeaseForm.WouldLoseReason(lost)
                .Replace("not be changed", "not be increased", StringComparison.Ordinal));
        }

        // Saved only after every refusal check, so a failed save stops the change with nothing
        // posted.
        var snapshot = SaveSnapshot(configuration, "addition", before);

        // Checked before posting; an unexpected form action throws InvalidDataException and
        // nothing is sent.
        var action = PostAction(before);
        var apply = before.RemovesLastOnly
            ? DdwrtStaticLeaseForm.Fields(before, "Apply", "lease_submit", "", desired)
            : DdwrtStaticLeaseForm.Fields(before, "Apply", "lease_submit", "lease_add_value", desired);
        // The first post saves the desired table; ApplyTake further down pushes it to the running
        // DHCP server.
        await api.PostServicesAsync(configuration, password, action, apply, cancellationToken).ConfigureAwait(false);

        var after = await ReadTableAsync(api, configuration, password, cancellationToken).ConfigureAwait(false);
        // The rows passed as desired are every original row except the one that was blank, so a
        // put-back restores the other reservations and leaves this PC's new row empty.
        await GuardAsync(api, configuration, password, before, after, hardwareAddress, ipv4, snapshot,
            before.Rows.Where(row => row != blank[0]).ToArray()).ConfigureAwait(false);

        var changed = desired.Select(row => (row.HostName, row.HardwareAddress, row.Ipv4, row.Time, row.NoDhcp));
        // Row-by-row comparison of name, hardware address, IPv4, time and NoDhcp, ignoring Index;
        // a missing, extra or reordered row fails it, and it throws without a put-back.
        if (!after.Rows.Select(row => (row.HostName, row.HardwareAddress, row.Ipv4, row.Time, row.NoDhcp)).SequenceEqual(changed))
        {
            throw new InvalidOperationException(
                "DD-WRT's static leases didn't match the expected table after the addition. Refresh and check the router.");
        }

        // Apply the saved table to the running DHCP server.
        ReservationProgress.Report(ReservationPhase.Save);
        // Re-posts the table exactly as it was read back, not the locally built one.
        await api.PostServicesAsync(
            configuration,
            password,
            PostAction(after),
            DdwrtStaticLeaseForm.Fields(after, "ApplyTake", "", "", after.Rows),
            cancellationToken).ConfigureAwait(false);

        // DHCPD restarts after ApplyTake, so the table is read again after the delay and checked a
        // second time.
        await Task.Delay(SettleDelay, cancellationToken).ConfigureAwait(false);
        after = await ReadTableAsync(api, configuration, password, cancellationToken).ConfigureAwait(false);
        await GuardAsync(api, configuration, password, before, after, hardwareAddress, ipv4, snapshot,
            before.Rows.Where(row => row != blank[0]).ToArray()).ConfigureAwait(false);
    }

    public async Task RemoveReservationAsync(
        ManagedPortsConfiguration configuration,
        string password,
        ManagedPortsDhcpReservation reservation,
        CancellationToken cancellationToken)
    {
        var api = RequireLeases();
        var before = await ReadTableAsync(api, configuration, password, cancellationToken).ConfigureAwait(false);

        // Only the router's hardware address is normalised; the reservation's is compared as
        // given, and name and IPv4 must match exactly.
        var targets = before.Rows.Where(row =>
            ManagedPortsHardwareAddress.Normalize(row.HardwareAddress) == reservation.HardwareAddress
            && row.Ipv4 == reservation.Ipv4
            && row.HostName == reservation.Name).ToArray();
        // Refuses unless the reservation is Peldedex's and exactly one row matches name, address
        // and IPv4. No match or a duplicate sends nothing.
        if (!reservation.IsPeldedexMarked || targets.Length != 1)
        {
            throw new InvalidOperationException(
                "The reservation changed on the router. Refresh and review it again; nothing was removed.");
        }
        var target = targets[0];

        // Refused before the snapshot is saved or anything is sent.
        var headroom = DdwrtStaticLeaseForm.RowASaveWouldLoseFrom(
            before.Rows.Where(row => row != target).ToArray());
        if (headroom is { } lost)
        {
            throw new InvalidOperationException(DdwrtStaticLeaseForm.WouldLoseReason(lost)
                .Replace("nothing was changed", "nothing was removed", StringComparison.Ordinal));
        }

        // Saved before the last-row check below, so that refusal can leave a snapshot behind even
        // though nothing is sent.
        var snapshot = SaveSnapshot(configuration, "removal", before);

        var action = PostAction(before);
        List<KeyValuePair<string, string>> fields;
        if (before.RemovesLastOnly)
        {
            // Treats Index as the row's position: with 5 rows only Index 4 may be removed, and a
            // target at Index 2 throws.
            if (target.Index != before.Rows.Count - 1)
            {
                throw new InvalidOperationException(
                    "This DD-WRT build can only remove its last reservation, and this PC's is not last. Remove it on the router's Services page; nothing was removed.");
            }

            fields = DdwrtStaticLeaseForm.Fields(before, "Apply", "gozila_cgi", "remove_lease", before.Rows);
        }
        else
        {
            fields = DdwrtStaticLeaseForm.Fields(before, "Apply", "gozila_cgi", "del_lease", before.Rows);
            // Names the row to delete by its Index, written with the invariant culture; for
            // example Index 3 is sent as "3".
            fields.Add(new KeyValuePair<string, string>("lease_del_value", target.Index.ToString(CultureInfo.InvariantCulture)));
        }

        await api.PostServicesAsync(configuration, password, action, fields, cancellationToken).ConfigureAwait(false);

        var after = await ReadTableAsync(api, configuration, password, cancellationToken).ConfigureAwait(false);
        // The rows passed as desired are the original table without the target, which is what
        // PutBackAsync would restore.
        await GuardAsync(api, configuration, password, before, after, reservation.HardwareAddress, reservation.Ipv4, snapshot,
            before.Rows.Where(row => row != target).ToArray()).ConfigureAwait(false);

        // The expected result is the original table with the target dropped and the remaining rows
        // kept in their order.
        var changed = before.Rows.Where(row => row != target).Select(row => (row.HostName, row.HardwareAddress, row.Ipv4, row.Time, row.NoDhcp));
        if (!after.Rows.Select(row => (row.HostName, row.HardwareAddress, row.Ipv4, row.Time, row.NoDhcp)).SequenceEqual(changed))
        {
            throw new InvalidOperationException(
                "DD-WRT's static leases didn't match the expected table after the removal. Refresh and check the router.");
        }

        // Apply the saved table to the running DHCP server.
        ReservationProgress.Report(ReservationPhase.Save);
        await api.PostServicesAsync(
            configuration,
            password,
            PostAction(after),
            DdwrtStaticLeaseForm.Fields(after, "ApplyTake", "", "", after.Rows),
            cancellationToken).ConfigureAwait(false);

        await Task.Delay(SettleDelay, cancellationToken).ConfigureAwait(false);
        after = await ReadTableAsync(api, configuration, password, cancellationToken).ConfigureAwait(false);
        await GuardAsync(api, configuration, password, before, after, reservation.HardwareAddress, reservation.Ipv4, snapshot,
            before.Rows.Where(row => row != target).ToArray()).ConfigureAwait(false);
    }

    // The table's non-blank rows as reservation records.
    private static IReadOnlyList<DhcpReservationRecord> Records(DdwrtLeaseTable table)
        => table.Rows
            .Where(row => !row.IsBlank)
            .Select(row => new DhcpReservationRecord(row.HostName, row.HardwareAddress, row.Ipv4, row.Time, row.NoDhcp))
            .ToArray();

    /// <summary>
    /// Returns null when there is no store. Otherwise it saves the non-blank rows under a label
    /// built from the router address. Only IOException and UnauthorizedAccessException become the
    /// "nothing was changed" refusal; other failures propagate.
    /// </summary>
    private string? SaveSnapshot(ManagedPortsConfiguration configuration, string change, DdwrtLeaseTable before)
    {
        if (snapshots is null)
        {
            return null;
        }

        try
        {
            return snapshots.Save($"DD-WRT at {configuration.RouterAddress}", change, Records(before));
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            throw new InvalidOperationException("Peldedex couldn't save a copy of the router's reservations before changing them, so nothing was changed.");
        }
    }

    // Writes the desired rows back over the current table; true only when the router
    // then holds exactly those reservations.
    private async Task<bool> PutBackAsync(
        IDdwrtStaticLeaseClient api,
        ManagedPortsConfiguration configuration,
        string password,
        IReadOnlyList<DdwrtLeaseRow> desired)
    {
        try
        {
            // Uses CancellationToken.None throughout, so a caller's cancellation cannot abandon a
            // put-back halfway.
            var current = await ReadTableAsync(api, configuration, password, CancellationToken.None).ConfigureAwait(false);
            if (current.Rows.Count < desired.Count)
            {
                // A table with fewer rows than desired cannot hold them, so it reports failure
                // without posting.
                return false;
            }

            // Every row past `desired` is restored empty, including a spare row the
            // failed save may have filled.
            var rows = current.Rows.Select((row, index) => index < desired.Count
                ? (desired[index] with { Index = row.Index })
                : row with { HostName = "", HardwareAddress = "", Ipv4 = "", NoDhcp = false }).ToArray();
            // Each desired row takes the slot Index of the current row it lands on. For example,
            // with 24 current rows and 20 desired, rows 0–19 get the desired reservations and rows
            // 20–23 are blanked.
            await api.PostServicesAsync(
                configuration,
                password,
                PostAction(current),
                DdwrtStaticLeaseForm.Fields(current, "ApplyTake", "", "", rows),
                CancellationToken.None).ConfigureAwait(false);
            await Task.Delay(SettleDelay, CancellationToken.None).ConfigureAwait(false);

            var after = await ReadTableAsync(api, configuration, password, CancellationToken.None).ConfigureAwait(false);
            // Wraps the desired rows in a table only so that Records filters out blank rows on
            // both sides alike; the comparison is ordered.
            return Records(after).SequenceEqual(
                Records(new DdwrtLeaseTable(string.Empty, string.Empty, desired, false)));
        }
        catch (Exception failure) when (failure is HttpRequestException or InvalidDataException
            or InvalidOperationException or IOException or TaskCanceledException)
        {
            // Only the listed exception types turn into false; any other failure propagates out of
            // the put-back.
            return false;
        }
    }

    // Checks that only this PC's reservation changed; otherwise puts the other
    // reservations back and stops.
    private async Task GuardAsync(
        IDdwrtStaticLeaseClient api,
        ManagedPortsConfiguration configuration,
        string password,
        DdwrtLeaseTable before,
        DdwrtLeaseTable after,
        string peldedexHardwareAddress,
        string peldedexIpv4,
        string? snapshot,
        IReadOnlyList<DdwrtLeaseRow>? desired = null)
    {
        try
        {
            // Compares only the non-blank records before and after, given this PC's hardware
            // address and IPv4 and the snapshot reference.
            DhcpReservationGuard.Check("DD-WRT", Records(before), Records(after), peldedexHardwareAddress, peldedexIpv4, snapshot);
        }
        catch (DhcpReservationGuardException failure)
        {
            // Takes the guard message's text after its PublicSummary prefix and carries it as the
            // details of the new exception.
            var details = failure.Message[failure.PublicSummary.Length..].Trim();
            // Either way a guard exception is thrown; only its wording depends on whether the
            // put-back was confirmed. Every caller in this class passes desired, so before.Rows is
            // only the fallback.
            throw await PutBackAsync(api, configuration, password, desired ?? before.Rows).ConfigureAwait(false)
                ? new DhcpReservationGuardException("DD-WRT changed reservations other than Peldedex's while Peldedex saved, so Peldedex put every reservation back as it was and stopped. Add this PC's reservation on the router's Services page.", details)
                : new DhcpReservationGuardException("DD-WRT changed reservations other than Peldedex's while Peldedex saved, and putting them back did not work. Peldedex stopped.", details);
        }
    }

    private static async Task<DdwrtLeaseTable> ReadTableAsync(
        IDdwrtStaticLeaseClient api,
        ManagedPortsConfiguration configuration,
        string password,
        CancellationToken cancellationToken) =>
        DdwrtStaticLeaseForm.Parse(await api.GetPageAsync(configuration, password, "Services.asp", cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// Accepts only the two known form actions; inside PutBackAsync the InvalidDataException is
    /// caught and turns into false.
    /// </summary>
    private static string PostAction(DdwrtLeaseTable table) => table.Action is "applyuser.cgi" or "apply.cgi"
        ? table.Action
        : throw new InvalidDataException("This DD-WRT's Services form posts to an unexpected address.");

    private IDdwrtStaticLeaseClient RequireLeases() => leases
        ?? throw new InvalidOperationException("This Peldedex build cannot manage DD-WRT static leases.");
}
