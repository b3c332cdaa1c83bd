/*
 * Declares two immutable records: a profile setup with settings, named ports and firewall choices,
 * and a check result with active port ids, firewall rule ids and an argument count.
 */
using System.Collections.Immutable;

namespace Peldedex.Core.Packages;

public sealed record GameAdapterProfileSetupV2
{
    public const string AllowPublicFirewallProfileFieldId = "allow-public-firewall";

    public Guid? ProfileId { get; init; }

    /// <summary>
    /// Starts as an empty immutable dictionary, so it is not null when an initializer leaves it
    /// unset.
    /// </summary>
    public IReadOnlyDictionary<string, string> Settings { get; init; } =
        ImmutableDictionary<string, string>.Empty;

    public IReadOnlyDictionary<string, int> Ports { get; init; } =
        ImmutableDictionary<string, int>.Empty;

    /// <summary>
    /// Nullable, so leaving it unset stays distinct from setting it to false.
    /// </summary>
    public bool? ManageWindowsFirewall { get; init; }

    public bool AllowPublicFirewallProfile { get; init; }
}

public sealed record GameAdapterAuthoringSetupCheck(
    IReadOnlyList<string> ActivePortIds,
    IReadOnlyList<string> ActiveFirewallRuleIds,
    int ArgumentCount);
