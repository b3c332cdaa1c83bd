/*
 * Immutable records define the shapes of health, failure and dashboard replies; the dashboard
 * record nests server tiles, player activity and Peldedex activity together with that activity's
 * availability state.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Peldedex.Web;

internal sealed record WebHealthResponse(bool Success, string Version, string ServiceVersion, int WebPort, string ComputerName);

/// <summary>
/// The JsonIgnore on StatusCode keeps it out of System.Text.Json output, so the serialized body
/// carries only Success, Message and the optional Code.
/// </summary>
internal sealed record WebFailureResponse([property: JsonIgnore] int StatusCode, bool Success, string Message, string? Code = null);
internal sealed record WebDashboardResponse(
    bool Success,
    string Version,
    string ComputerName,
    int WebPort,
    bool ServiceReady,
    IReadOnlyList<WebServerTile> Servers,
    WebPlayerActivityReport PlayerActivity,
    IReadOnlyList<WebPeldedexActivity> PeldedexActivity,
    WebPeldedexActivityState PeldedexActivityState);

internal sealed record WebPeldedexActivityState(bool Available, string Message);
