using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Serialization;
using Peldedex.Core.Configuration;

namespace Peldedex.Core.ManagedPorts;

public sealed record ManagedPortConflict(NetworkProtocol Protocol, int StartPort, int EndPort, string Detail);
public sealed record ManagedPortAdditionalRule(ManagedPortRule Rule, bool IsPotentialOldManagedRule, bool CanDelete, string Detail);
public sealed record ManagedPortRouterRow(int Ordinal, ManagedPortRule Rule, bool IsPeldedexMarked);
public sealed record ManagedPortsVerification(int RequiredCount, int PresentCount, bool AllPresent, string Summary);
/// <summary>
/// Deserialization fails when any of the three properties is missing from the JSON, since each is
/// marked JsonRequired.
/// </summary>
public sealed record ManagedPortEmptyRow([property: JsonRequired] int RowIndex, [property: JsonRequired] int SlotCount, [property: JsonRequired] string TableSha256);
public static class ManagedPortRuleValidator
{
    /// <summary>
    /// Also sets the required length of TableSha256 in ValidateEmptyRowDeletion.
    /// </summary>
    public const int MaximumApplicationLength = 64;
    public static void ValidateEmptyRowDeletion(string expectedRouterAddress, ManagedPortEmptyRow row)
    {
        if (row is null || row.RowIndex < 0 || row.RowIndex >= row.SlotCount || row.SlotCount is < 1 or > 513 ||
            row.TableSha256 is null || row.TableSha256.Length != MaximumApplicationLength ||
            row.TableSha256.Any(c => !(c is >= '0' and <= '9' or >= 'a' and <= 'f')) ||
            !IPAddress.TryParse(expectedRouterAddress, out var address) || address.AddressFamily != AddressFamily.InterNetwork || address.ToString() != expectedRouterAddress)
            throw new InvalidDataException("Select exactly one inspected empty row on the configured IPv4 router.");
    }
    public static void Validate(ManagedPortRule rule)
    {
        // Application must be 1 to 64 printable ASCII characters, ports must form a range within
        // 1..65535 (a single port has EndPort equal to StartPort), and TargetIpv4 must be
        // canonical dotted IPv4.
        if (rule is null || rule.Application is null ||
            rule.Application.Length is < 1 or > MaximumApplicationLength ||
            rule.Application.Any(c => c is < ' ' or > '~') ||
            rule.StartPort is < 1 or > 65535 ||
            rule.EndPort < rule.StartPort || rule.EndPort > 65535 ||
            rule.Protocol is not (NetworkProtocol.Tcp or NetworkProtocol.Udp) ||
            !IPAddress.TryParse(rule.TargetIpv4, out var address) ||
            address.AddressFamily != AddressFamily.InterNetwork ||
            address.ToString() != rule.TargetIpv4)
            throw new InvalidDataException("The router rule is not a complete supported forwarding row.");
    }
    public static void ValidateDeletion(string expectedRouterAddress, ManagedPortRule rule)
    {
        // Running the general checks first ensures Application is non-null before StartsWith.
        Validate(rule);
        // Only rules whose Application begins with '*' can be deleted, and the router address gets
        // the same exact IPv4 check.
        if (!rule.Application.StartsWith('*') ||
            !IPAddress.TryParse(expectedRouterAddress, out var address) ||
            address.AddressFamily != AddressFamily.InterNetwork ||
            address.ToString() != expectedRouterAddress)
            throw new InvalidDataException("Deletion requires the exact inspected router and a selected marked rule.");
    }
}
