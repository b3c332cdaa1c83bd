using Peldedex.Core.Packages;
using System.Text.Json.Serialization;

namespace Peldedex.Core.Ipc;

/// <summary>
/// Represents the display-ready backend-managed details of a server instance.
/// </summary>
/// <param name="ProfileId">Immutable identifier of the server instance.</param>
/// <param name="DisplayName">Display name shown to the operator.</param>
/// <param name="PackageId">Stable identifier of the installed game package.</param>
/// <param name="PackageDisplayName">Localized catalog name of the installed game package.</param>
/// <param name="NetworkPorts">Primary and managed supplementary network ports.</param>
/// <param name="Status">Backend-owned process state and active session count.</param>
/// <param name="Telemetry">Most recent CPU and physical memory measurements.</param>
/// <param name="Settings">Editable source-backed server configuration entries.</param>
/// <param name="Package">Executable, runtime library, SteamCMD, and save provider metadata.</param>
public sealed record ServerManagementSummaryResult(Guid ProfileId,
    string DisplayName,
    string PackageId,
    string PackageDisplayName,
    IReadOnlyDictionary<string, int> NetworkPorts,
    ServerManagementStatusSummary Status,
    ServerTelemetrySummary Telemetry,
    IReadOnlyList<EditableServerSetting> Settings,
    GamePackageManagementSummary Package,
    GamePackageCapabilities Capabilities,
    SaveProviderPresentation? SavePresentation = null)
{
    /// <summary>
    /// Required game libraries of this server's exact package lifecycle, for the
    /// matching server's sticky status banner (both lifecycles can drive this same
    /// server's status, and the failing one is not always the one the previous
    /// lifecycle targeted).
    /// </summary>
    public IReadOnlyList<GameLibraryRequirement> Prerequisites { get; init; } = [];
    /// <summary>Optional local PNG artwork encoded in Base64.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ArtworkPngBase64 { get; init; }
    /// <summary>True when the selected adapter implements the provider-neutral save
    /// removal contract for this server.</summary>
    public bool SupportsPermanentRemoval { get; init; }
    /// <summary>Localizable explanation when permanent save removal is unavailable.</summary>
    public string? PermanentRemovalUnavailableReason { get; init; }
}
