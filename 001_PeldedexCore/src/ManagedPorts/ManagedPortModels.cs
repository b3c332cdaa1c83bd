/*
 * Defines the records for router detection, port-forwarding rules and per-profile port
 * requirements, and normalizes a stored Managed Ports configuration to schema 3.
 * NormalizeAndValidate maps the schema's driver-id fields onto LastMatchedRouterDriverId, then
 * trims and checks the router address and user name. Every accepted result is rewritten to
 * automatic router selection with no manual driver id.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Peldedex.Core.Configuration;

namespace Peldedex.Core.ManagedPorts;

/// <summary>
/// One concrete router candidate, identified by its driver id.
/// </summary>
public sealed record ManagedPortsRouterCandidate(
    string DriverId,
    string DisplayName,
    ManagedPortsRouterCandidateState State,
    string? Firmware = null,
    bool IsFallback = false);

/// <summary>
/// Router detection progress: whether detection is in flight, when it was
/// last updated and the candidates known so far.
/// </summary>
public sealed record ManagedPortsRouterDetectionProgress(
    bool InProgress,
    DateTimeOffset UpdatedAtUtc,
    IReadOnlyList<ManagedPortsRouterCandidate> Candidates);

/// <summary>
/// Every property is JsonRequired, so deserializing JSON that omits any of them fails instead of
/// yielding defaults.
/// </summary>
public sealed record ManagedPortRule(
    [property: JsonRequired] string Application,
    [property: JsonRequired] int StartPort,
    [property: JsonRequired] int EndPort,
    [property: JsonRequired] NetworkProtocol Protocol,
    [property: JsonRequired] string TargetIpv4,
    [property: JsonRequired] bool Enabled);

public sealed record ManagedPortRequirement(
    Guid ProfileId,
    string ServerName,
    string Application,
    int StartPort,
    int EndPort,
    NetworkProtocol Protocol);

/// <summary>
/// Pairs a requirement with its evaluated state and the matching existing rule, which can be null.
/// </summary>
public sealed record ManagedPortRuleStatus(
    ManagedPortRequirement Requirement,
    ManagedPortRuleState State,
    ManagedPortRule? ExistingRule,
    string Detail);

public static class ManagedPortsConfigurationValidator
{
    /// <summary>
    /// Returns a copy of the input and never mutates it; invalid data surfaces as
    /// InvalidDataException or ArgumentException rather than a partial result.
    /// </summary>
    public static ManagedPortsConfiguration NormalizeAndValidate(
        ManagedPortsConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        // Any schema other than 1, 2 or 3 is rejected before any field is read.
        if (configuration.SchemaVersion is not (1 or 2 or 3))
        {
            throw new InvalidDataException(
                "The Managed Ports configuration schema is not supported by this Peldedex version.");
        }

        // Schema 1 predates driver ids; the driver the tool is hardwired to is
        // implicitly dd-wrt. Schema 2 carries auto-match routers in
        // LastMatchedRouterDriverId and manual choices in ManualRouterDriverId;
        // both normalize into the one LastMatchedRouterDriverId slot of schema 3.
        string? driverId = configuration.SchemaVersion switch
        {
            1 => "dd-wrt",
            2 when configuration.RouterSelectionMode == ManagedPortsRouterSelectionMode.Manual =>
                NormalizeDriverId(configuration.ManualRouterDriverId),
            2 => NormalizeDriverId(configuration.LastMatchedRouterDriverId),
            _ => NormalizeDriverId(configuration.LastMatchedRouterDriverId)
        };

        string address = configuration.RouterAddress.Trim();
        // An empty address is accepted as unconfigured, and the user name is then only trimmed,
        // not length- or character-checked.
        if (address.Length == 0)
        {
            return configuration with
            {
                SchemaVersion = 3,
                RouterAddress = string.Empty,
                RouterUserName = configuration.RouterUserName.Trim(),
                LastMatchedRouterDriverId = driverId,
                RouterSelectionMode = ManagedPortsRouterSelectionMode.Auto,
                ManualRouterDriverId = null
            };
        }

        if (!System.Net.IPAddress.TryParse(address, out System.Net.IPAddress? parsedAddress) ||
            parsedAddress.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
        {
            throw new ArgumentException(
                "The router address must be a valid IPv4 address.",
                nameof(configuration));
        }

        string userName = configuration.RouterUserName.Trim();
        // A user name must be 1 to 128 characters after trimming and contain no control
        // characters.
        if (userName.Length is < 1 or > 128 || userName.Any(char.IsControl))
        {
            throw new ArgumentException(
                "The router user name is invalid.",
                nameof(configuration));
        }

        return configuration with
        {
            SchemaVersion = 3,
            RouterAddress = parsedAddress.ToString(),
            RouterUserName = userName,
            LastMatchedRouterDriverId = driverId,
            RouterSelectionMode = ManagedPortsRouterSelectionMode.Auto,
            ManualRouterDriverId = null
        };
    }

    /// <summary>
    /// Driver ids are short ascii settings tokens; anything else is rejected.
    /// </summary>
    private static string NormalizeDriverId(string? value)
    {
        string driverId = value?.Trim() ?? string.Empty;
        // Null or blank input yields an empty string, not null, so schema 2 and 3 configurations
        // never end with a null driver id.
        if (driverId.Length is 0)
        {
            return driverId;
        }

        // Allows only ASCII letters, digits, '-' and '_', up to 64 characters: "dd-wrt" passes,
        // while "dd wrt" fails on its space.
        if (driverId.Length > 64 ||
            driverId.Any(character =>
                !char.IsAsciiLetterOrDigit(character) && character is not '-' and not '_'))
        {
            throw new ArgumentException(
                "The Managed Ports router type is invalid.",
                nameof(value));
        }

        return driverId;
    }
}
