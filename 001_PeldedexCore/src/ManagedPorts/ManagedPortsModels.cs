/*
 * Defines the immutable records exchanged around managed game port forwarding: a status snapshot
 * of the router, its rules and the host, plus payloads for saving settings and applying rules.
 * They are shaped for System.Text.Json, which leaves out any property marked to be ignored when
 * null. Positional parameters must be supplied, while init properties carry defaults so callers
 * set only what they know.
 */
using System.Text.Json.Serialization;

namespace Peldedex.Core.ManagedPorts;

/// <summary>
/// Most list properties start as empty arrays rather than null, so readers can enumerate them
/// without checks; the nullable ones drop out of the JSON until set.
/// </summary>
public sealed record ManagedPortsStatus(
    ManagedPortsConfiguration Configuration,
    string? DetectedGatewayAddress,
    bool HasRouterPassword,
    bool IsReachable,
    string Detail,
    IReadOnlyList<ManagedPortRuleStatus> Rules)
{
    public const string PackageVerificationFailureMessage =
        "Managed Ports could not verify an installed game package. Repair or update the package before inspecting or changing router rules.";

    public DateTimeOffset? CheckedAtUtc { get; init; }

    public bool RouterSignInRejected { get; init; }

    public IReadOnlyList<ManagedPortConflict> PortConflicts { get; init; } = Array.Empty<ManagedPortConflict>();

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ManagedPortAdditionalRule> AdditionalRules { get; init; } = Array.Empty<ManagedPortAdditionalRule>();

    public IReadOnlyList<ManagedPortEmptyRow> EmptyRows { get; init; } = Array.Empty<ManagedPortEmptyRow>();

    /// <summary>
    /// Default identity used until a router is identified; its detail text tells the user what to
    /// save first.
    /// </summary>
    public ManagedPortsRouterIdentity RouterIdentity { get; init; } =
        new(
            null,
            "No router identified",
            false,
            false,
            "Save the router address and password; Peldedex then identifies the router firmware itself.");

    public IReadOnlyList<ManagedPortsRouterCandidate> RouterCandidates { get; init; } = [];

    public ManagedPortsUntestedRouterPackage? UntestedRouterPackage { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ManagedPortRouterRow>? RouterRows { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RouterRowsSource { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ManagedPortsVerification? Verification { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ManagedPortsHostReservationStatus? HostReservation { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ManagedPortsHostAdapter? HostAdapter { get; init; }

    public bool RouterNeedsManualSetup { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ManualSetupReason { get; init; }

    public bool RouterNeedsSignIn { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? EffectiveRouterAddress { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? RouterPageAnswered { get; init; }

    /// <summary>
    /// Builds the state before any router is saved: a default configuration, no stored password,
    /// unreachable, and fixed guidance in Detail, while still passing through the detected gateway
    /// and rule list.
    /// </summary>
    public static ManagedPortsStatus NotConfigured(
        string? detectedGatewayAddress,
        IReadOnlyList<ManagedPortRuleStatus> rules) =>
        new(
            new ManagedPortsConfiguration(),
            detectedGatewayAddress,
            false,
            false,
            "Enter the router address and credentials to inspect or manage game port forwarding.",
            rules);
}

/// <summary>
/// Optional members default to null or false, so a save may pass only the configuration.
/// </summary>
public sealed record ManagedPortsSavePayload(
    ManagedPortsConfiguration Configuration,
    string? RouterPassword = null,
    bool ClearRouterPassword = false,
    bool ForgetWrongRouterReport = false);

public sealed record ManagedPortsApplyPayload(bool TakeOwnershipOfLegacyRules)
{
    /// <summary>
    /// Set through an object initializer because it is not a positional parameter; it defaults to
    /// false.
    /// </summary>
    public bool AcceptDroppingPlayers { get; init; }
}
