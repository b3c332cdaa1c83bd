using System.Text.Json.Serialization;

namespace Peldedex.Core.Ipc;

/// <summary>What the interface asks for in one dashboard read.</summary>
public sealed record DashboardSnapshotPayload(Guid? SelectedProfileId = null, bool IncludeActivityHistory = true);

/// <summary>The installation and telemetry read of one profile's server.</summary>
public sealed record DashboardServerParts(Guid ProfileId, PipeResponse Installation, PipeResponse Telemetry);

/// <summary>
/// What one dashboard trip delivers. <see cref="SelectedStatus"/> and
/// <see cref="SelectedTelemetry"/> belong only to the currently selected profile.
/// A part is null when the trip did not carry it.
/// </summary>
public sealed record DashboardSnapshotResult(
    Guid? SelectedProfileId, PipeResponse? Servers,
    IReadOnlyList<DashboardServerParts> ServerParts, PipeResponse? SelectedStatus,
    PipeResponse? SelectedTelemetry, PipeResponse? Activity, PipeResponse? ActivityHistory, PipeResponse? Edition)
{
    /// <summary>Who most likely failed to answer, as the interface says it.</summary>
    public const string PartTimedOutMessage = "Peldedex.Service did not answer this dashboard read in time.";

    /// <summary>One party's read, null when the trip did not carry it.</summary>
    public DashboardServerParts? PartsFor(Guid profileId) =>
        ServerParts.FirstOrDefault(parts => parts.ProfileId == profileId);

    /// <summary>The telemetry of a party: its own dashboard read when present, the selected
    /// telemetry when the party is the selected profile, and nothing otherwise.</summary>
    public PipeResponse? TelemetryFor(Guid profileId) =>
        (PartsFor(profileId)?.Telemetry ?? (SelectedProfileId == profileId ? SelectedTelemetry : null));
}
