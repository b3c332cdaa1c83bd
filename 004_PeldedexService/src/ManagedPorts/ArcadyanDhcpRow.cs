using System.Net.Http.Json;
using Peldedex.Core.Configuration;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.ManagedPorts;

/// <summary>
/// One lease-table row, in the router's own words.
/// </summary>
internal sealed record ArcadyanDhcpRow(string Mac, string Ip, string Name, string Active)
{
    /// <summary>
    /// Mac fills both the first and third fields; only names starting with "peldedex-"
    /// (case-sensitive) set the flag.
    /// </summary>
    internal ManagedPortsDhcpReservation Reservation => new(
        Mac,
        Name,
        Mac,
        Ip,
        Name.StartsWith("peldedex-", StringComparison.Ordinal));
}
