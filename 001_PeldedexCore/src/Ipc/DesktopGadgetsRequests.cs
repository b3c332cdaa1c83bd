using System.Text.Json.Serialization;

namespace Peldedex.Core.Ipc;

/// <summary>Desktop gadgets setting and current Trust.dll bridge paths returned by Core.</summary>
/// <param name="Enabled">True when the Desktop-only Windows Sidebar bridge is enabled.</param>
/// <param name="SleepRequestsPath">Exact absolute Trust.dll sleep-request path used by PeldedexSidebar.</param>
/// <param name="DifferentDeskGadgetsPath">Current different-mean Trust.dll path, or null when attention is disabled.</param>
public sealed record DesktopGadgetsSettingResult(
    bool Enabled,
    string? SleepRequestsPath = null,
    string? DifferentDeskGadgetsPath = null);

/// <summary>Explicit request to change whether Peldedex publishes its Desktop-only Windows Sidebar bridge.</summary>
/// <param name="Enabled">True to publish and animate PeldedexSidebar; false to withdraw both bridge values.</param>
/// <param name="TrustDeskGadgetsPath">Typed existing absolute Windows folder in Windows PathCollectionEditor entry form, or null to leave the current different-mean target unchanged.</param>
public sealed record SetDesktopGadgetsPayload(
    [property: JsonRequired]
    bool Enabled,
    string? TrustDeskGadgetsPath = null);
