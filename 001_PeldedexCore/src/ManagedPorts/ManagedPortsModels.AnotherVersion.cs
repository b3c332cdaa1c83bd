/*
 * Defines the serializable records for managed router port forwarding: a status snapshot of
 * configuration, reachability and rules, payloads for saving settings and applying rules, and a
 * stored document holding the router password as ciphertext. The status record starts most
 * optional collections as empty lists, and NotConfigured gives the starting state before
 * credentials exist.
 */
using System.Text.Json.Serialization;

namespace Peldedex.Core.ManagedPorts;

public sealed record ManagedPortsStatus(
    ManagedPortsConfiguration Configuration,
    string? DetectedGatewayAddress,
    bool HasRouterPassword,
    bool IsReachable,
    string Detail,
    IReadOnlyList<ManagedPortRuleStatus> Rules)
{
    public const string PackageVerificationFailureMessage = "Managed Ports could not verify an installed game package. Repair or update the package before inspecting or changing router rules.";

    public DateTimeOffset? CheckedAtUtc { get; init; }
    public IReadOnlyList<ManagedPortConflict> PortConflicts { get; init; } = [];
    /// <summary>
    /// With WhenWritingNull, JSON output omits this list only when an initializer explicitly sets
    /// it to null; the default empty list is still written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ManagedPortAdditionalRule> AdditionalRules { get; init; } = [];
    public IReadOnlyList<ManagedPortEmptyRow> EmptyRows { get; init; } = [];
    /// <summary>
    /// Placeholder identity shown until the router firmware has been identified.
    /// </summary>
    public ManagedPortsRouterIdentity RouterIdentity { get; init; } = new(
        null,
        "No router identified",
        false,
        false,
        "Save the router address and password; Peldedex then identifies the router firmware itself.");
    public IReadOnlyList<ManagedPortsRouterCandidate> RouterCandidates { get; init; } = [];
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ManagedPortRouterRow>? RouterRows { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RouterRowsSource { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ManagedPortsVerification? Verification { get; init; }

    /// <summary>
    /// Builds a status with an empty configuration, no stored password and not reachable, keeping
    /// the caller's detected gateway and rule list.
    /// </summary>
    public static ManagedPortsStatus NotConfigured(string? detectedGatewayAddress, IReadOnlyList<ManagedPortRuleStatus> rules)
    {
        return new ManagedPortsStatus(
            new ManagedPortsConfiguration(),
            detectedGatewayAddress,
            false,
            false,
            "Enter the router address and credentials to inspect or manage game port forwarding.",
            rules);
    }
}

public sealed record ManagedPortsSavePayload(
    ManagedPortsConfiguration Configuration,
    string? RouterPassword = null,
    bool ClearRouterPassword = false);

public sealed record ManagedPortsApplyPayload(bool TakeOwnershipOfLegacyRules);

public sealed record ManagedPortsEncryptedSecretDocument
{
    public int SchemaVersion { get; init; } = 1;
    public string RouterPasswordCiphertext { get; init; } = string.Empty;
}
