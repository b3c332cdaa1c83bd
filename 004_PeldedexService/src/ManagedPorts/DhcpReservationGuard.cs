using System.Globalization;
using System.Text;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service.ManagedPorts;

/// <summary>
/// Ensures a change to the router's DHCP reservations touched only Peldedex's own entry:
/// every other reservation must be as it was before the change, in the same order.
/// </summary>
internal static class DhcpReservationGuard
{
    /// <summary>
    /// Throws DhcpReservationGuardException if any reservation other than Peldedex's differs in
    /// content or order. Peldedex's own entry is left out of both lists, so adding, moving or
    /// removing it passes.
    /// </summary>
    public static void Check(
        string router,
        IReadOnlyList<DhcpReservationRecord> before,
        IReadOnlyList<DhcpReservationRecord> after,
        string peldedexHardwareAddress,
        string peldedexIpv4,
        string? snapshotPath)
    {
        // Both the normalized hardware address and the IPv4 must match. The comparison is ordinal,
        // so peldedexHardwareAddress must already be normalized or no entry will count as
        // Peldedex's.
        bool IsPeldedex(DhcpReservationRecord record) =>
            string.Equals(ManagedPortsHardwareAddress.Normalize(record.HardwareAddress), peldedexHardwareAddress, StringComparison.Ordinal)
            && record.Ipv4 == peldedexIpv4;

        var expected = before.Where(record => !IsPeldedex(record)).ToList();
        var actual = after.Where(record => !IsPeldedex(record)).ToList();

        if (expected.SequenceEqual(actual))
        {
            return;
        }

        // A changed entry shows up twice: its old form in missing and its new form in the
        // unexpected count.
        var missing = expected.Where(record => !actual.Contains(record)).ToArray();
        var unexpected = actual.Count(record => !expected.Contains(record));

        var summary = $"{router} changed reservations other than Peldedex's while Peldedex saved, so Peldedex stopped and sent nothing more to the router.";

        var detail = new StringBuilder();

        if (missing.Length > 0)
        {
            detail.Append(CultureInfo.InvariantCulture, $"Missing or changed since before: {string.Join("; ", missing.Select(record => record.Describe()))}. ");
        }

        if (unexpected > 0)
        {
            detail.Append(CultureInfo.InvariantCulture, $"{unexpected} reservation(s) appeared that were not there before. ");
        }

        // Reached when every entry on each side is found on the other even though the sequences
        // differ, which the message reports as a reordering.
        if (missing.Length == 0 && unexpected == 0)
        {
            detail.Append("The router listed its reservations in a different order. ");
        }

        detail.Append(snapshotPath is null
            ? "Re-enter any that are missing on the router's DHCP reservations page."
            : $"The full list from before the change is saved in {snapshotPath}; re-enter any that are missing on the router's DHCP reservations page.");

        throw new DhcpReservationGuardException(summary, detail.ToString().TrimEnd());
    }
}
