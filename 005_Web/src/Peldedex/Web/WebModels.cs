using System.Text.Json.Serialization;

namespace Peldedex.Web;

internal sealed record WebHealthResponse(
    bool Success,
    string Version,
    string ServiceVersion,
    int WebPort,
    string ComputerName);

/// <summary>
/// StatusCode is left out of the JSON body. Only Success, Message and the optional Code are
/// written.
/// </summary>
internal sealed record WebFailureResponse(
    [property: JsonIgnore] int StatusCode,
    bool Success,
    string Message,
    string? Code = null);

/// <summary>
/// PlayerActivity may be null. PlayerActivityState and PeldedexActivityState carry the availability
/// flag and an optional message for each section.
/// </summary>
internal sealed record WebDashboardResponse(
    bool Success,
    string Version,
    string ComputerName,
    int WebPort,
    bool ServiceReady,
    IReadOnlyList<WebServerTile> Servers,
    WebPlayerActivityReport? PlayerActivity,
    IReadOnlyList<WebPeldedexActivity> PeldedexActivity,
    WebPeldedexActivityState PeldedexActivityState,
    WebPlayerActivityState PlayerActivityState);

internal sealed record WebPlayerActivityState(bool Available, string? Message);

internal sealed record WebPeldedexActivityState(bool Available, string? Message);
