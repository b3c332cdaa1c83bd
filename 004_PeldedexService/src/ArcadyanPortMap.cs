/*
 * Models port-mapping rows read from the router, the rule specs written back to it, and the field
 * changes a write produces. Each row classifies itself by its description, MAC, remote host and
 * port pairs, and ToManagedRules turns it into managed rules.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service;

internal sealed record ArcadyanPortMapRow(
    int Slot,
    bool Enabled,
    ArcadyanPortMapProtocol Protocol,
    string RawPrivateIp,
    string TargetIpv4,
    string PrivateMac,
    int PrivateStartPort,
    int PrivateEndPort,
    int PublicStartPort,
    int PublicEndPort,
    string Description,
    string RemoteHost)
{
    internal bool IsIspManaged => Description.StartsWith("HDM", StringComparison.Ordinal);

    /// <summary>
    /// A row passes only with no MAC, no remote host, and a description that is empty or starts
    /// with '*' and is at most 12 characters, so "*Game" passes while "Game" fails.
    /// </summary>
    internal bool IsUserEditorShape =>
        PrivateMac.Length == 0
        && RemoteHost.Length == 0
        && (Description.Length == 0 || (Description.StartsWith('*') && Description.Length <= 12));

    internal bool IsPortTranslated =>
        PrivateStartPort != PublicStartPort
        || PrivateEndPort != PublicEndPort;

    internal bool IsRequirementComparable =>
        !IsIspManaged && IsUserEditorShape && !IsPortTranslated;

    internal IReadOnlyList<ManagedPortRule> ToManagedRules()
    {
        // Descriptions of 1 to 12 characters are kept; otherwise the zero-based slot is shown
        // one-based, so slot 0 becomes "NH20A#1".
        string application = Description.Length is > 0 and <= 12
            ? Description
            : $"NH20A#{Slot + 1}";
        // Only public ports are carried over, so only untranslated rows give rules whose ports
        // also match the private side.
        ManagedPortRule Rule(NetworkProtocol protocol) => new(
            application,
            PublicStartPort,
            PublicEndPort,
            protocol,
            TargetIpv4,
            Enabled);
        // Any protocol other than Tcp or Udp yields two rules with identical ports, target and
        // enabled flag.
        return Protocol switch
        {
            ArcadyanPortMapProtocol.Tcp =>
            [
                Rule(NetworkProtocol.Tcp)
            ],
            ArcadyanPortMapProtocol.Udp =>
            [
                Rule(NetworkProtocol.Udp)
            ],
            _ =>
            [
                Rule(NetworkProtocol.Tcp),
                Rule(NetworkProtocol.Udp)
            ]
        };
    }
}

internal sealed record ArcadyanPortMapRuleSpec(
    ArcadyanPortMapProtocol Protocol,
    string TargetIpv4,
    int PrivateStartPort,
    int PrivateEndPort,
    int PublicStartPort,
    int PublicEndPort,
    bool Enabled,
    string Description = "");

internal sealed record ArcadyanPortMapField(string Name, string Id, string Value);

internal sealed record ArcadyanPortMapChange(
    string Command,
    string CommandParameter,
    IReadOnlyList<ArcadyanPortMapField> ChangedFields,
    string EvidenceDigest);
