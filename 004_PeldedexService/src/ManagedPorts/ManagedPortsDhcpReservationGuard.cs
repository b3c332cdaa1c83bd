/*
 * Saves a readable copy of a router's reservations before a change and defines the exception used
 * to refuse a change. DhcpReservationRecord formats one reservation as a line.
 * DhcpReservationSnapshotStore writes one text file for each change and then deletes all but the
 * newest Kept files.
 */
using System.Globalization;
using System.Text;
using Peldedex.Core.IO;
using Peldedex.Core.Paths;

namespace Peldedex.Service.ManagedPorts;

internal sealed record DhcpReservationRecord(string Name, string HardwareAddress, string Ipv4, string LeaseTime, bool NoDhcp = false)
{
    /// <summary>
    /// Each empty field shows a placeholder, and the lease and no-DHCP parts appear only when
    /// present.
    /// </summary>
    public string Describe() =>
        $"{(Name.Length == 0 ? "(no name)" : Name)} · {(HardwareAddress.Length == 0 ? "(no hardware address)" : HardwareAddress)} · {(Ipv4.Length == 0 ? "(no address)" : Ipv4)}{(LeaseTime.Length == 0 ? string.Empty : " · lease " + LeaseTime)}{(NoDhcp ? " · no DHCP" : string.Empty)}";
}

/// <summary>
/// A dated copy of a router's reservations, taken just before Peldedex changes
/// them.
/// </summary>
internal sealed class DhcpReservationSnapshotStore(PeldedexPaths paths, TimeProvider? clock = null)
{
    internal const int Kept = 10;
    /// <summary>
    /// Every file-name timestamp comes from this clock, which defaults to the system clock.
    /// </summary>
    private readonly TimeProvider time = clock ?? TimeProvider.System;

    internal string Directory => Path.Combine(paths.DataDirectory, "State", "ManagedPorts", "DhcpReservationSnapshots");

    public string Save(string router, string change, IReadOnlyList<DhcpReservationRecord> reservations)
    {
        System.IO.Directory.CreateDirectory(Directory);
        var taken = time.GetUtcNow();
        // The name starts with a UTC time down to milliseconds, so sorting names sorts by time,
        // and the pruning below depends on that. change goes into the name unaltered.
        var path = Path.Combine(Directory, $"{taken:yyyyMMdd'T'HHmmssfff'Z'}-{change}.txt");
        var text = new StringBuilder()
            .AppendLine(CultureInfo.InvariantCulture, $"Reservations on {router} just before Peldedex's {change}, {taken:u}.")
            .AppendLine("If the router lost or changed any of these, re-enter them on its DHCP reservations page.")
            .AppendLine();
        // An empty list writes "(none)" so the file still says what was on the router.
        if (reservations.Count == 0)
        {
            text.AppendLine("(none)");
        }
        for (var i = 0; i < reservations.Count; i++)
        {
            text.AppendLine(CultureInfo.InvariantCulture, $"{i + 1}. {reservations[i].Describe()}");
        }

        // Writes UTF-8 without a byte-order mark.
        AtomicFile.WriteAllText(path, text.ToString(), new UTF8Encoding(false));
        // Keep the most recent Kept.
        foreach (var old in new DirectoryInfo(Directory).GetFiles("*.txt").OrderByDescending(file => file.Name).Skip(Kept))
        {
            // Names are sorted newest first, and every file after the tenth is deleted, so the
            // file just written stays.
            old.Delete();
        }
        return path;
    }
}

/// <summary>
/// A refused reservation change, with a summary fit to show the user.
/// </summary>
internal sealed class DhcpReservationGuardException : InvalidOperationException
{
    /// <summary>The message is the summary followed by the details.</summary>
    public DhcpReservationGuardException(string publicSummary, string details)
        : base(string.IsNullOrWhiteSpace(details) ? publicSummary : publicSummary + " " + details) =>
        PublicSummary = publicSummary;

    /// <summary>
    /// Holds only the summary, while Message also carries the details when they are not blank.
    /// </summary>
    public string PublicSummary { get; }
}
