using System;
using System.Collections.Generic;
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Peldedex.Core.Ipc;

/// <summary>
/// SavePresentation is the only optional positional member. The other flags are init properties, so
/// older payloads that lack them deserialize to false or null.
/// </summary>
public sealed record ServerManagementSummaryResult(
    Guid ProfileId,
    string DisplayName,
    string? PackageId,
    string? PackageDisplayName,
    IReadOnlyDictionary<string, int> NetworkPorts,
    ServerManagementStatusSummary Status,
    ServerTelemetrySummary Telemetry,
    IReadOnlyList<EditableServerSetting> Settings,
    GamePackageManagementSummary Package,
    Packages.GamePackageCapabilities Capabilities,
    SaveProviderPresentation? SavePresentation = null)
{
    /// <summary>
    /// This defaults to an empty array rather than null, so a payload that omits it still yields an
    /// empty list.
    /// </summary>
    public IReadOnlyList<Packages.GameLibraryRequirement> Prerequisites { get; init; } = Array.Empty<Packages.GameLibraryRequirement>();

    /// <summary>Size-negotiated artwork. Old clients keep using modernized-Web's typed fallback.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ArtworkPngBase64 { get; init; }

    /// <summary>Whether permanent deletion is allowed. Reviewed packages retain their high-trust modded behavior; unreviewed
    /// community packages are removed only after Peldedex verifies that none of their files are modified.</summary>
    public bool SupportsPermanentRemoval { get; init; }

    /// <summary>Concrete, user-facing reason when the selected package cannot support permanent deletion.</summary>
    public string? PermanentRemovalUnavailableReason { get; init; }
    /// <summary>Mod/native-plugin management, including the Local Web Tools ▸ Mods page and its API, may be used.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool SupportsMods { get; init; }

    /// <summary>Whether this package's save/world provider supports exact Peldedex-backed rollback.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool SupportsWorldRollback { get; init; }
}

public sealed record GamePackageArtworkPayload(IReadOnlyList<string> PackageIds)
{
    /// <summary>The Library has an open-ended catalog. Keep the request bounded rather than forcing several IPC round-trips.</summary>
    public const int MaximumPackageIds = 256;
}

/// <summary>
/// These are the revision constants and refusal texts shared by Desktop, Local Web and the Service,
/// so all sides read the same values.
/// </summary>
public static class PipeCompatibility
{
    /// <summary>The single production IPC contract revision. IPC-55 hardens response recovery, consumes Local Web controls,
    /// exposes typed save-provider presentation and preserves unreviewed permanent-delete integrity verification.
    /// Bump deliberately in lock-step with
    /// Publisher.AssertStagedAssembliesMatchIpcRevision.</summary>
    public const int CurrentContractRevision = 55;

    /// <summary>The oldest client revision accepted by Service, which owns profiles, runtime, saves and package commands.</summary>
    public const int MinimumSupportedClientRevision = 55;

    /// <summary>The highest client revision this Service can safely understand. IPC has no additive negotiation path yet:
    /// changing either bound, or changing the CurrentContractRevision when no range is present, remains fail-closed mismatch.</summary>
    public const int MaximumSupportedClientRevision = 55;

    /// <summary>Exact, stable service-level refusal for an operation that arrives after cooperative shutdown has begun.
    /// Direct/read-only pipe queries and CancelOperation remain available for the bounded drain. Callers must fail only the
    /// request they received and must not leave application UI waiting behind the terminal admission gate.</summary>
    public const string TerminalAdmissionClosedMessage = "Peldedex.Service is shutting down and cannot begin another operation.";

    /// <summary>
    /// Both bounds are inclusive. With all three constants at 55, only revision 55 passes, so 54
    /// and 56 both return false and the client is refused.
    /// </summary>
    public static bool SupportsClientRevision(int clientRevision) =>
        clientRevision is >= MinimumSupportedClientRevision and <= MaximumSupportedClientRevision;

    public static string IncompatibleClientMessage(
        string clientVersion,
        int clientRevision,
        string serviceVersion,
        bool versionsDiffer,
        bool revisionDiffers,
        bool portableRootDiffers)
    {
        // The capacity of 3 gives one slot per mismatch flag. Each true flag adds exactly one
        // reason, in the order version, revision, folder.
        var reasons = new List<string>(3);
        if (versionsDiffer) reasons.Add("the Peldedex versions differ");
        // The text names CurrentContractRevision. It is also the only revision
        // SupportsClientRevision accepts while the three constants are equal.
        if (revisionDiffers) reasons.Add($"this Service accepts only IPC revision {CurrentContractRevision}");
        if (portableRootDiffers) reasons.Add("they run from different portable folders");

        // Reasons are joined with "; ". For example, differing versions and folders give "the
        // Peldedex versions differ; they run from different portable folders".
        return $"Peldedex client {clientVersion} (IPC revision {clientRevision}) cannot use " +
               $"Peldedex.Service {serviceVersion} (IPC revision {CurrentContractRevision}): {string.Join("; ", reasons)}. " +
               "Desktop, Local Web and the Service must be the same Peldedex version from the same portable folder. " +
               "No inner operation was executed.";
    }
}
