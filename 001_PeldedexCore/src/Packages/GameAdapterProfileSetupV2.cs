using System.Collections.Immutable;
using System.Text.Json.Serialization;
using Peldedex.Core.Configuration;

namespace Peldedex.Core.Packages;

/// <summary>
/// User input for one <c>setup-v2</c> authoring check.
/// Callers provide only the world inputs that may legitimately vary.
/// </summary>
public sealed record GameAdapterProfileSetupV2
{
    /// <summary>
    /// Stable identity name of the adapter-declared public firewall-profile
    /// confirmation field.
    /// </summary>
    public const string AllowPublicFirewallProfileFieldId =
        "allow-public-firewall";

    /// <summary>
    /// Exact existing profile identity when the caller already owns one.
    /// </summary>
    public Guid? ProfileId { get; init; }

    /// <summary>
    /// Server name chosen for the profile, or <c>null</c> when the profile uses
    /// the package's own display name.
    /// </summary>
    public string? ServerName { get; init; }

    /// <summary>
    /// Basis of the generated managed-router name.
    /// </summary>
    public string? RouterNameBasis { get; init; }

    /// <summary>
    /// Returns the profile's display name when it differs from the package's
    /// display name; otherwise <c>null</c>.
    /// </summary>
    public static string? ServerNameOf(ServerProfile profile)
    {
        // A null profile throws here, before Package is read.
        ArgumentNullException.ThrowIfNull(profile);
        // The comparison is ordinal, so a name differing only in case or culture counts as custom.
        // For example, "Server" against a package name of "server" returns "Server" rather than
        // null.
        if (!string.Equals(profile.DisplayName, profile.Package.DisplayName, StringComparison.Ordinal))
        {
            // The name is returned as stored, without trimming or normalizing.
            return profile.DisplayName;
        }

        // Null stands for matching names, so ServerName stays unset and the profile keeps
        // following the package's display name.
        return null;
    }

    /// <summary>
    /// World-specific adapter arguments supplied by the person who owns that world.
    /// </summary>
    public IReadOnlyDictionary<string, string> Settings { get; init; } =
        ImmutableDictionary<string, string>.Empty;

    /// <summary>
    /// World-specific adapter port values.
    /// </summary>
    public IReadOnlyDictionary<string, int> Ports { get; init; } =
        ImmutableDictionary<string, int>.Empty;

    /// <summary>
    /// Persisted world decision on whether Windows Firewall is managed.
    /// </summary>
    public bool? ManageWindowsFirewall { get; init; }

    /// <summary>
    /// Caller consent for adapter-declared public firewall profiles.
    /// </summary>
    public bool AllowPublicFirewallProfile { get; init; }

    /// <summary>
    /// True only while an exact historical saved contract still governs the
    /// forms. Not serialized.
    /// </summary>
    [JsonIgnore]
    public bool AcceptValuesSavedBeforeCurrentRules { get; init; }
}
