namespace Peldedex.Core.Ipc;

/// <summary>
/// Represents the normalized settings that were persisted successfully.
/// </summary>
/// <param name="ProfileId">Identifier of the updated server instance.</param>
/// <param name="Settings">Normalized catalog-defined values now persisted.</param>
/// <param name="SavedAtUtc">UTC timestamp assigned by the backend after the save succeeds.</param>
public sealed record SaveServerSettingsResult(Guid ProfileId,
    IReadOnlyList<EditableServerSetting> Settings,
    DateTimeOffset SavedAtUtc);
